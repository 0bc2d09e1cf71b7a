/*
 * Adds a toggled vaporizing charge to a melee weapon. While the weapon is held, each trigger press
 * flips the charged state. Update fades a shared weight toward 0 or 1, and that weight drives the
 * material's _EmissionWeight, the particle rate and the hum volume. While charged, FixedUpdate
 * measures penetration on held stabs whose stab link implements IVaporizable, and OnCollisionEnter
 * catches hits while the weapon is not held. Both hand off to TriggerVaporization, which releases
 * the stab joint, plays the hit sound and vaporizes the target either at once or after
 * VaporizeDelay through a coroutine.
 */
using System.Collections;
using UnityEngine;
using FistVR;

public class VaporizerMelee : MonoBehaviour
{
    [Header("Alloy Emission Settings")]
    [Tooltip("Renderer holding the Alloy material.")]
    public Renderer WeaponRenderer;

    [Tooltip("Particle system attached to the dagger whose rateOverTime will scale with the charge fade.")]
    public ParticleSystem ParticleFx;

    [Header("Looping Audio (Ambient Hum)")]
    [Tooltip("AudioSource component on the dagger prefab with an ambient looping clip (loop = true) that hums while active.")]
    public AudioSource LoopAudioSource;

    [Header("H3VR Native Audio Events")]
    [Tooltip("Native AudioEvent played when the dagger charge is activated via trigger.")]
    public AudioEvent AudioActivate;

    [Tooltip("Native AudioEvent played when the dagger charge is deactivated via trigger.")]
    public AudioEvent AudioDeactivate;

    [Tooltip("Native AudioEvent played on the impact frame when an enemy begins disintegration.")]
    public AudioEvent AudioVaporizeHit;

    /// <summary>
    /// Required sibling component; Awake disables this script without it, and every charge check
    /// reads held state and blade data through it.
    /// </summary>
    private FVRMeleeWeapon m_meleeWeapon;
    /// <summary>
    /// Taken from Renderer.materials, which gives per-renderer instances, so emission changes
    /// affect only this renderer.
    /// </summary>
    private Material m_material;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Charge Timing")]
    [Tooltip("Time in seconds for emission, audio loop, and particle rate to fully ramp up or down.")]
    public float FadeDuration = 0.8f;

    [Tooltip("Delay in seconds after full penetration before the enemy disintegrates. Set to 0 for instant vaporization.")]
    public float VaporizeDelay = 0.2f;

    [Header("Stab Penetration Depth")]
    [Tooltip("Penetration depth in meters the blade must sink into the target before triggering vaporization. E.g., 0.08 is 8 cm. Set to 0 to trigger as soon as the stab joint locks.")]
    public float RequiredStabDepth = 0.08f;

    [Tooltip("If true, automatically sets RequiredStabDepth to match MeleeParams.BladeLength.")]
    public bool UseFullBladeLength = false;

    [Tooltip("Material index on the WeaponRenderer to drive _EmissionWeight on.")]
    public int MaterialIndex = 0;

    [Tooltip("Target _EmissionWeight applied to the Alloy material when fully active (e.g., 0.75 or 1.0).")]
    public float TargetEmissionWeight = 1.0f;

    [Tooltip("Maximum volume applied to LoopAudioSource when fully charged.")]
    public float MaxLoopVolume = 0.6f;

    private bool m_isCharged = false;
    /// <summary>
    /// m_currentWeight eases toward m_targetWeight (0 or 1) over FadeDuration, and all three
    /// effects scale from it.
    /// </summary>
    private float m_currentWeight = 0f;
    private float m_targetWeight = 0f;
    private bool m_hasMaterial = false;
    /// <summary>
    /// Seconds left before another trigger press is accepted.
    /// </summary>
    private float m_triggerDebounce = 0f;
    /// <summary>
    /// Particle rate at full charge, read from the particle system in Awake when one is assigned.
    /// </summary>
    private float m_baseEmissionRate = 20f;
    private bool m_wasJointedLastFrame = false;

    public bool IsCharged => m_isCharged;

    private void Awake()
    {
        m_meleeWeapon = GetComponent<FVRMeleeWeapon>();
        if (m_meleeWeapon == null)
        {
            Debug.LogError("[VaporizerMelee] Missing mandatory FVRMeleeWeapon component on this GameObject.");
            // Disabling stops Update and FixedUpdate, so the weapon never charges.
            enabled = false;
            return;
        }

        if (UseFullBladeLength && m_meleeWeapon.MP != null)
        {
            // Awake copies BladeLength once; FixedUpdate also rereads it on every step while the
            // flag is set.
            RequiredStabDepth = m_meleeWeapon.MP.BladeLength;
        }

        if (WeaponRenderer == null)
        {
            WeaponRenderer = GetComponentInChildren<Renderer>();
        }

        if (WeaponRenderer != null)
        {
            Material[] mats = WeaponRenderer.materials;
            // An out-of-range index leaves m_hasMaterial false, and every emission write is then
            // skipped.
            if (MaterialIndex >= 0 && MaterialIndex < mats.Length)
            {
                m_material = mats[MaterialIndex];
                m_hasMaterial = true;
            }
        }

        if (m_hasMaterial)
        {
            // Starts dark to match the uncharged weight of 0.
            m_material.SetFloat("_EmissionWeight", 0f);
        }

        if (LoopAudioSource != null)
        {
            LoopAudioSource.loop = true;
            LoopAudioSource.volume = 0f;
            // The hum starts at zero volume and is played only once the fade begins.
            LoopAudioSource.Stop();
        }

        if (ParticleFx != null)
        {
            ParticleSystem.EmissionModule emission = ParticleFx.emission;
            m_baseEmissionRate = emission.rateOverTime.constant;
            if (m_baseEmissionRate < 1f)
            {
                // A near-zero authored rate would leave nothing to fade, so 25 is used instead.
                m_baseEmissionRate = 25f;
            }

            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // The system runs from the start at zero rate; charging only raises the rate, so no
            // restart is needed.
            ParticleFx.Play();
        }
    }

    private void Update()
    {
        if (m_triggerDebounce > 0f)
        {
            m_triggerDebounce -= Time.deltaTime;
        }

        // Toggle charge state via trigger press while held
        if (m_meleeWeapon != null && m_meleeWeapon.IsHeld && m_meleeWeapon.m_hand != null)
        {
            if (m_triggerDebounce <= 0f && m_meleeWeapon.m_hand.Input.TriggerDown)
            {
                // A 0.25 s lockout keeps further TriggerDown reports in that window from toggling
                // again.
                m_triggerDebounce = 0.25f;
                SetChargeState(!m_isCharged);
            }
        }

        // Animate emission and audio weight continuously over FadeDuration
        if (Mathf.Abs(m_currentWeight - m_targetWeight) > 0.001f)
        {
            // Per-frame step as a fraction of the full range. FadeDuration 0.8 at dt 0.011 moves
            // about 0.014 per frame and reaches 1 in about 73 frames. A duration of 0.01 or less
            // steps by 10, which jumps straight to the target.
            float speed = FadeDuration > 0.01f ? (Time.deltaTime / FadeDuration) : 10f;
            m_currentWeight = Mathf.MoveTowards(m_currentWeight, m_targetWeight, speed);

            if (m_hasMaterial)
            {
                m_material.SetFloat("_EmissionWeight", m_currentWeight * TargetEmissionWeight);
            }

            if (ParticleFx != null)
            {
                ParticleSystem.EmissionModule emission = ParticleFx.emission;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(m_baseEmissionRate * m_currentWeight);
            }

            if (LoopAudioSource != null)
            {
                LoopAudioSource.volume = m_currentWeight * MaxLoopVolume;
                // Play and Stop use different thresholds: the hum starts once the weight passes
                // 0.01 and stops at 0.001 or below. A fade that lands exactly on 0 still runs this
                // last pass, because the outer check happened before the step.
                if (m_currentWeight > 0.01f && !LoopAudioSource.isPlaying)
                {
                    LoopAudioSource.Play();
                }
                else if (m_currentWeight <= 0.001f && LoopAudioSource.isPlaying)
                {
                    LoopAudioSource.Stop();
                }
            }
        }
    }

    private void FixedUpdate()
    {
        // Stab checks run only while charged and held; hits while not held go through
        // OnCollisionEnter instead.
        if (!m_isCharged || m_meleeWeapon == null || !m_meleeWeapon.IsHeld || m_meleeWeapon.MP == null)
        {
            m_wasJointedLastFrame = false;
            return;
        }

        bool isJointedNow = m_meleeWeapon.MP.IsJointedToObject;

        // If joint is locked in this physics frame, check penetration distance
        if (isJointedNow)
        {
            SosigLink link = m_meleeWeapon.MP.GetStabLink();
            if (link != null)
            {
                // Only stab links that themselves implement IVaporizable qualify; other links are
                // ignored.
                IVaporizable vaporizable = link as IVaporizable;
                if (vaporizable != null)
                {
                    float targetDepth = RequiredStabDepth;
                    if (UseFullBladeLength)
                    {
                        targetDepth = m_meleeWeapon.MP.BladeLength;
                    }

                    bool shouldVaporize = false;

                    // A target depth of 5 mm or less treats the joint locking as enough.
                    if (targetDepth <= 0.005f)
                    {
                        shouldVaporize = true;
                    }
                    else
                    {
                        float bladeLen = m_meleeWeapon.MP.BladeLength;
                        Vector3 handPos = m_meleeWeapon.MP.HandPoint != null ? m_meleeWeapon.MP.HandPoint.position : transform.position;

                        // Closest point on victim's collider mesh/collider toward the stabbing hand
                        Vector3 closestPointOnCollider = link.C.ClosestPoint(handPos);
                        // The distance from the hand point to the nearest surface point of the
                        // stabbed collider approximates how much blade is still outside.
                        float distanceOutside = Vector3.Distance(handPos, closestPointOnCollider);

                        // Actual blade penetration depth inside target geometry
                        float actualPenetration = Mathf.Max(0f, bladeLen - distanceOutside);

                        if (EnableDebugLogging)
                        {
                            Debug.Log("[VaporizerMelee] Jointed stab depth: " + actualPenetration.ToString("F3") + " / " + targetDepth.ToString("F3") + "m");
                        }

                        // Penetration is blade length minus that outside distance: a 0.15 blade
                        // with the hand 0.05 from the surface gives 0.10, which meets the default
                        // 0.08.
                        if (actualPenetration >= targetDepth)
                        {
                            shouldVaporize = true;
                        }
                    }

                    if (shouldVaporize)
                    {
                        // The blade's end point marks the impact, falling back to this transform.
                        Vector3 impactPos = m_meleeWeapon.MP.EndPoint != null ? m_meleeWeapon.MP.EndPoint.position : transform.position;
                        TriggerVaporization(vaporizable, impactPos);
                    }
                }
            }
        }

        m_wasJointedLastFrame = isJointedNow;
    }

    public void SetChargeState(bool active)
    {
        // Only the target weight changes here; Update performs the visible fade.
        m_isCharged = active;
        m_targetWeight = active ? 1.0f : 0f;

        if (active)
        {
            if (AudioActivate != null)
            {
                SM.PlayGenericSound(AudioActivate, transform.position);
            }
        }
        else
        {
            if (AudioDeactivate != null)
            {
                SM.PlayGenericSound(AudioDeactivate, transform.position);
            }
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[VaporizerMelee] Charge state: " + active.ToString());
        }
    }

    public void OnCollisionEnter(Collision col)
    {
        if (!m_isCharged || col == null || col.collider == null)
        {
            return;
        }

        // Check if held by player
        if (m_meleeWeapon != null && m_meleeWeapon.IsHeld)
        {
            // Held strikes are ignored here because stabs are handled by the penetration check in
            // FixedUpdate.
            return;
        }

        // Check if collision target has an IVaporizable component
        IVaporizable target = col.collider.GetComponentInParent<IVaporizable>();
        // Falls back to the collider's rigidbody when neither the collider nor its parents carry
        // an IVaporizable.
        if (target == null && col.collider.attachedRigidbody != null)
        {
            target = col.collider.attachedRigidbody.GetComponent<IVaporizable>();
        }

        if (target != null)
        {
            Vector3 impactPos = transform.position;
            if (col.contacts.Length > 0)
            {
                // Uses the first contact point, or this transform when the collision reports no
                // contacts.
                impactPos = col.contacts[0].point;
            }

            if (EnableDebugLogging)
            {
                Debug.Log("[VaporizerMelee] Thrown strike hit target. Triggering vaporization.");
            }

            TriggerVaporization(target, impactPos);
        }
    }

    private void TriggerVaporization(IVaporizable target, Vector3 impactPos)
    {
        // Releases an active stab joint before the target is vaporized.
        if (m_meleeWeapon != null && m_meleeWeapon.MP != null && m_meleeWeapon.MP.IsJointedToObject)
        {
            m_meleeWeapon.MP.DeJoint();
        }

        if (AudioVaporizeHit != null)
        {
            SM.PlayGenericSound(AudioVaporizeHit, impactPos);
        }

        // The player's IFF is captured now and passed on, including to the delayed call.
        int playerIFF = GM.CurrentPlayerBody.GetPlayerIFF();

        if (VaporizeDelay <= 0f)
        {
            target.Vaporize(playerIFF);
        }
        else
        {
            // The coroutine runs on this component, so it stops if this object is deactivated or
            // destroyed before the delay ends.
            StartCoroutine(ExecuteDelayedVaporize(target, VaporizeDelay, playerIFF));
        }

        // Trigger haptic feedback pulse if held
        if (m_meleeWeapon != null && m_meleeWeapon.IsHeld && m_meleeWeapon.m_hand != null && m_meleeWeapon.m_hand.Vibration != null)
        {
            m_meleeWeapon.m_hand.Vibration.Execute(0f, Time.fixedDeltaTime, 160f, 0.9f, m_meleeWeapon.m_hand.HandSource);
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[VaporizerMelee] Vaporization dispatched to target.");
        }
    }

    private IEnumerator ExecuteDelayedVaporize(IVaporizable target, float delay, int iff)
    {
        yield return new WaitForSeconds(delay);

        // Verify target is still valid before calling vaporize
        MonoBehaviour mb = target as MonoBehaviour;
        // Unity's equality treats a destroyed MonoBehaviour as null, so a target removed during
        // the delay is skipped; a target that is not a MonoBehaviour is skipped as well.
        if (mb != null)
        {
            target.Vaporize(iff);
        }
    }
}
