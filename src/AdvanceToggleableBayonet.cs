/*
 * Toggles a bayonet on a firearm between a stowed and a deployed pose and keeps the firearm's
 * melee setup matched to that state. Awake resolves the firearm, records the blade's starting
 * local pose, backs up the firearm's stab and high damage values and applies the starting state
 * without sound. A simple interaction calls ToggleBayonet, which flips the deployed flag, sets a
 * target value and rewrites the melee setup at once through ApplyBayonetState. FVRUpdate then
 * eases the transform toward that target each frame through ApplyTransformValue. These steps share
 * m_fa, the current and target values and the deployed flag.
 */
using UnityEngine;
using FistVR;

/// <summary>
/// Generalized advanced bayonet controller. 
/// Handles rotational and translational deployment, synchronizes collider layers and melee parameters.
/// </summary>
public class AdvanceToggleableBayonet : FVRInteractiveObject
{
    /// <summary>
    /// Rotate writes the motion value into one local Euler angle of Bayonet, Translate writes it
    /// into one local position component; MotionAxis picks which component.
    /// </summary>
    public enum BayonetMotionMode
    {
        Rotate,
        Translate
    }

    public enum BayonetAxis
    {
        X,
        Y,
        Z
    }

    [Header("Component Connections")]
    [Tooltip("Reference to the parent firearm. Automatically found if null.")]
    public FVRFireArm FA;
    [Tooltip("The moving or rotating transform of the bayonet blade/assembly.")]
    public Transform Bayonet;
    [Tooltip("Optional transform marking the forward tip of the bayonet. Uses Bayonet if null.")]
    public Transform BayonetTip;
    [Tooltip("Optional transform pointing in the forward thrust direction of the bayonet. Uses MuzzlePos if null.")]
    public Transform StabDirectionOverride;
    [Tooltip("Colliders belonging to the bayonet blade. Automatically added to firearm melee stab lists when deployed.")]
    public Collider[] BladeColliders;

    [Header("Audio Events")]
    [Tooltip("Sound played when the bayonet deploys and locks forward.")]
    public AudioEvent AudEvent_Deploy;
    [Tooltip("Sound played when the bayonet folds and locks against the stock.")]
    public AudioEvent AudEvent_Stow;

    /// <summary>
    /// Firearm actually used: FA when set, otherwise the nearest FVRFireArm up the hierarchy, found
    /// in Awake. ApplyBayonetState, ToggleBayonet and SimpleInteraction each check it for null
    /// before using it.
    /// </summary>
    private FVRFireArm m_fa;
    /// <summary>
    /// Value currently written to the transform, in degrees or local units; FVRUpdate moves it
    /// toward m_tarVal.
    /// </summary>
    private float m_curVal;
    /// <summary>
    /// Value the motion is heading to: Value_Open when deployed, Value_Closed when stowed.
    /// </summary>
    private float m_tarVal;
    /// <summary>
    /// Starting local pose. ApplyTransformValue copies it and replaces only the MotionAxis
    /// component, so the other two axes stay as authored.
    /// </summary>
    private Vector3 m_initialLocalPos;
    private Vector3 m_initialLocalRot;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Motion Configuration")]
    [Tooltip("Determines whether the bayonet rotates or translates.")]
    public BayonetMotionMode Mode = BayonetMotionMode.Rotate;
    [Tooltip("Local axis along which the bayonet moves or rotates.")]
    public BayonetAxis MotionAxis = BayonetAxis.X;
    [Tooltip("Value (angle or position) when the bayonet is folded/stowed.")]
    public float Value_Closed = 0f;
    [Tooltip("Value (angle or position) when the bayonet is deployed/locked forward.")]
    public float Value_Open = 180f;
    [Tooltip("Speed of motion in units or degrees per second.")]
    public float MoveSpeed = 720f;
    [Tooltip("If true, the bayonet spawns locked in the deployed position.")]
    public bool StartsDeployed = false;

    [Header("Melee Damage & Penetration")]
    [Tooltip("Exact penetration depth in meters. The rifle physically stops penetrating once this depth is reached.")]
    public float BladeLength = 0.25f;
    [Tooltip("If true, updates the firearm melee damage to piercing/cutting when deployed, and reverts to blunt when stowed.")]
    public bool OverridesMeleeDamage = true;
    [Tooltip("Damage when stabbing while deployed (X=Blunt, Y=Cutting, Z=Piercing).")]
    public Vector3 DeployedStabDamage = new Vector3(10f, 20f, 90f);
    [Tooltip("Damage when slashing/sweeping while deployed (X=Blunt, Y=Cutting, Z=Piercing).")]
    public Vector3 DeployedHighDamage = new Vector3(10f, 60f, 20f);

    // Internal State
    private bool m_bayonetDeployed = false;
    /// <summary>
    /// The firearm's own damage values captured in Awake, written back when the bayonet is stowed.
    /// </summary>
    private Vector3 m_storedStabDamage = Vector3.zero;
    private Vector3 m_storedHighDamage = Vector3.zero;
    private bool m_hasCachedDamage = false;

    public override void Awake()
    {
        base.Awake();

        if (FA != null)
        {
            m_fa = FA;
        }
        else
        {
            m_fa = GetComponentInParent<FVRFireArm>();
        }

        if (m_fa == null)
        {
            Debug.LogError("[AdvanceToggleableBayonet] Missing FVRFireArm reference!");
            return;
        }

        // Set default Bayonet transform if null
        if (Bayonet == null)
        {
            Bayonet = transform;
        }

        m_initialLocalPos = Bayonet.localPosition;
        m_initialLocalRot = Bayonet.localEulerAngles;

        // Force rifle to always be considered a melee weapon
        m_fa.MP.IsMeleeWeapon = true;

        // Back up the original melee damage values of the firearm
        m_storedStabDamage = m_fa.MP.StabDamageBCP;
        m_storedHighDamage = m_fa.MP.HighDamageBCP;
        // ApplyBayonetState skips the damage override until this flag is set. Because the backup
        // runs before ApplyBayonetState(StartsDeployed) below, the stored values are the firearm's
        // originals rather than the deployed ones.
        m_hasCachedDamage = true;

        // Initialize lists defensively
        if (m_fa.MP.StabColliders == null)
        {
            // Both lists are created here because ApplyBayonetState calls Contains, Add and Remove
            // on them without a null check of its own.
            m_fa.MP.StabColliders = new System.Collections.Generic.List<Collider>();
        }
        if (m_fa.MP.HighDamageColliders == null)
        {
            m_fa.MP.HighDamageColliders = new System.Collections.Generic.List<Collider>();
        }

        // Apply starting state without triggering animations or sounds
        m_bayonetDeployed = StartsDeployed;
        // Current and target start equal, so FVRUpdate sees no gap and plays no motion; no sound
        // plays either, since only ToggleBayonet plays audio.
        m_curVal = m_bayonetDeployed ? Value_Open : Value_Closed;
        m_tarVal = m_curVal;

        ApplyTransformValue(m_curVal);
        ApplyBayonetState(m_bayonetDeployed);
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);

        // Toggling is refused while the firearm's melee state reports it is jointed to an object,
        // which the log message treats as being stuck in a target; no haptic pulse or sound is
        // given then.
        if (m_fa != null && m_fa.MP.IsJointedToObject)
        {
            if (EnableDebugLogging)
            {
                Debug.Log("[AdvanceToggleableBayonet] Cannot toggle bayonet while impaled in target!");
            }
            return;
        }

        if (hand != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }

        ToggleBayonet();
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // Inside 0.01 of the target the transform is no longer written. MoveTowards never
        // overshoots, so the last step lands exactly on m_tarVal. Example: at 720 per second from
        // 0 to 180, the swing takes 0.25 s, about 15 frames at 60 fps. A toggle mid-swing reverses
        // from the current value.
        if (Mathf.Abs(m_tarVal - m_curVal) > 0.01f)
        {
            m_curVal = Mathf.MoveTowards(m_curVal, m_tarVal, Time.deltaTime * MoveSpeed);
            ApplyTransformValue(m_curVal);
        }
    }

    /// <summary>
    /// Public, so it can also be driven from outside the interaction. The melee state switches at
    /// once, before the blade finishes moving.
    /// </summary>
    public void ToggleBayonet()
    {
        m_bayonetDeployed = !m_bayonetDeployed;
        m_tarVal = m_bayonetDeployed ? Value_Open : Value_Closed;

        ApplyBayonetState(m_bayonetDeployed);

        if (m_bayonetDeployed)
        {
            if (m_fa != null && AudEvent_Deploy != null)
            {
                // A supplied AudioEvent plays at this object's position; without one, the
                // firearm's stock-open event plays instead, and stock-closed is used the same way
                // on stow.
                m_fa.PlayAudioAsHandling(AudEvent_Deploy, this.transform.position);
            }
            else if (m_fa != null)
            {
                m_fa.PlayAudioEvent(FirearmAudioEventType.StockOpen, 1f);
            }

            if (EnableDebugLogging)
            {
                Debug.Log("[AdvanceToggleableBayonet] Bayonet Deployed. BladeLength set to: " + BladeLength.ToString("F2"));
            }
        }
        else
        {
            if (m_fa != null && AudEvent_Stow != null)
            {
                m_fa.PlayAudioAsHandling(AudEvent_Stow, this.transform.position);
            }
            else if (m_fa != null)
            {
                m_fa.PlayAudioEvent(FirearmAudioEventType.StockClosed, 1f);
            }

            if (EnableDebugLogging)
            {
                Debug.Log("[AdvanceToggleableBayonet] Bayonet Stowed.");
            }
        }
    }

    /// <summary>
    /// Writes every melee field the bayonet affects for the given state. It does not move the
    /// transform, so it can run before the motion has finished.
    /// </summary>
    private void ApplyBayonetState(bool isDeployed)
    {
        if (m_fa == null)
        {
            return;
        }

        // Enable/Disable firearm native stabbing properties
        m_fa.MP.CanNewStab = isDeployed;

        // Enforce exact penetration depth physics using user-specified BladeLength.
        m_fa.MP.BladeLength = isDeployed ? BladeLength : 0.01f;

        // Ensure hand point is valid
        if (m_fa.MP.HandPoint == null)
        {
            // A missing hand point is filled once, preferring the stock position and falling back
            // to the firearm's own transform; an assigned one is never replaced.
            if (m_fa.StockPos != null)
            {
                m_fa.MP.HandPoint = m_fa.StockPos;
            }
            else
            {
                m_fa.MP.HandPoint = m_fa.transform;
            }
        }

        // Set endpoint and stab direction dynamically based on deployed state
        if (isDeployed)
        {
            // Deployed: the end point is the tip marker or else the blade itself, and the
            // direction prefers the override, then the muzzle, then the blade.
            if (BayonetTip != null)
            {
                m_fa.MP.EndPoint = BayonetTip;
            }
            else
            {
                m_fa.MP.EndPoint = Bayonet;
            }

            if (StabDirectionOverride != null)
            {
                m_fa.MP.StabDirection = StabDirectionOverride;
            }
            else if (m_fa.MuzzlePos != null)
            {
                m_fa.MP.StabDirection = m_fa.MuzzlePos;
            }
            else
            {
                m_fa.MP.StabDirection = Bayonet;
            }
        }
        else
        {
            // Stowed: end point and direction both go to the muzzle, or to the firearm transform
            // when there is no muzzle.
            if (m_fa.MuzzlePos != null)
            {
                m_fa.MP.EndPoint = m_fa.MuzzlePos;
                m_fa.MP.StabDirection = m_fa.MuzzlePos;
            }
            else
            {
                m_fa.MP.EndPoint = m_fa.transform;
                m_fa.MP.StabDirection = m_fa.transform;
            }
        }

        // Apply default thresholds if zero
        if (m_fa.MP.StabVelocityRequirement <= 0f)
        {
            // Zero or negative thresholds become 1 and 25; positive values already set on the
            // firearm are kept.
            m_fa.MP.StabVelocityRequirement = 1f;
        }
        if (m_fa.MP.StabAngularThreshold <= 0f)
        {
            m_fa.MP.StabAngularThreshold = 25f;
        }

        // Reinitialize melee parameters
        m_fa.MP.InitMeleeParams(m_fa);

        // Toggle Melee / Stab / Slash damage if enabled
        if (OverridesMeleeDamage && m_hasCachedDamage)
        {
            // Skipped when overriding is off or no backup was taken in Awake, leaving the
            // firearm's damage values alone. These values are written after the InitMeleeParams
            // call above.
            if (isDeployed)
            {
                m_fa.MP.StabDamageBCP = DeployedStabDamage;
                m_fa.MP.HighDamageBCP = DeployedHighDamage;
            }
            else
            {
                m_fa.MP.StabDamageBCP = m_storedStabDamage;
                m_fa.MP.HighDamageBCP = m_storedHighDamage;
            }
        }

        // Update blade colliders: Layer and MP collider list registration
        if (BladeColliders != null)
        {
            // NoCol when stowed and Default when deployed; the layer is looked up by name on every
            // call.
            string layerName = isDeployed ? "Default" : "NoCol";
            int targetLayer = LayerMask.NameToLayer(layerName);

            for (int i = 0; i < BladeColliders.Length; i++)
            {
                Collider col = BladeColliders[i];
                if (col != null)
                {
                    // Set collider layer to enable/disable collision
                    col.gameObject.layer = targetLayer;

                    // The Contains checks keep repeated deploys from adding a collider twice.
                    // List.Remove on a collider that is absent just returns false, so stowing
                    // twice has no effect.
                    if (isDeployed)
                    {
                        // Add to collider lists if not already present
                        if (!m_fa.MP.StabColliders.Contains(col))
                        {
                            m_fa.MP.StabColliders.Add(col);
                        }
                        if (!m_fa.MP.HighDamageColliders.Contains(col))
                        {
                            m_fa.MP.HighDamageColliders.Add(col);
                        }
                    }
                    else
                    {
                        // Remove from collider lists
                        m_fa.MP.StabColliders.Remove(col);
                        m_fa.MP.HighDamageColliders.Remove(col);
                    }
                }
            }
        }
    }

    /// <summary>
    /// val replaces one component instead of being added to the start value. Example: start
    /// rotation (0, 90, 0), axis X and val 45 give (45, 90, 0).
    /// </summary>
    private void ApplyTransformValue(float val)
    {
        if (Bayonet == null)
        {
            return;
        }

        if (Mode == BayonetMotionMode.Rotate)
        {
            Vector3 rot = m_initialLocalRot;
            if (MotionAxis == BayonetAxis.X)
            {
                rot.x = val;
            }
            else if (MotionAxis == BayonetAxis.Y)
            {
                rot.y = val;
            }
            else
            {
                rot.z = val;
            }

            Bayonet.localEulerAngles = rot;
        }
        else
        {
            Vector3 pos = m_initialLocalPos;
            if (MotionAxis == BayonetAxis.X)
            {
                pos.x = val;
            }
            else if (MotionAxis == BayonetAxis.Y)
            {
                pos.y = val;
            }
            else
            {
                pos.z = val;
            }

            Bayonet.localPosition = pos;
        }
    }
}
