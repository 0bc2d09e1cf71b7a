/*
 * Watches a closed-bolt weapon's bolt each frame and knocks out the loaded stripper clip when the
 * bolt moves forward into the lock-point window fast enough, or springs forward with no hand on
 * it. Awake resolves the weapon, bolt and handle from the inspector fields or the weapon and seeds
 * the cached bolt Z and lock state. Update compares the current bolt against that cache to measure
 * motion, then refreshes the cache before each exit once a weapon and bolt exist.
 * CalculateRequiredThreshold sets the speed needed from how full the clip is, ClampBoltAtLock pins
 * a bolt that is too slow, and EjectClipWithFeedback buzzes a hand and ejects the clip.
 */
using UnityEngine;
using FistVR;

public class ClosedBoltClipRemoval : MonoBehaviour
{
    [Header("Component Connections")]
    [Tooltip("Reference to the ClosedBoltWeapon. If unassigned, will be retrieved from this GameObject.")]
    public ClosedBoltWeapon Weapon;

    [Tooltip("Reference to the ClosedBolt component. If unassigned, will be retrieved automatically.")]
    public ClosedBolt Bolt;

    [Tooltip("Optional reference to the ClosedBoltHandle component.")]
    public ClosedBoltHandle Handle;

    private ClosedBoltWeapon m_weapon;
    private ClosedBolt m_bolt;
    private ClosedBoltHandle m_handle;

    /// <summary>
    /// Previous frame's bolt local Z and lock state, used for the per-frame deltaZ, lock-point
    /// crossing and lock-release checks.
    /// </summary>
    private float m_lastBoltZ;
    private bool m_lastBoltLocked;
    /// <summary>
    /// Accumulates frame time so debug logging prints at most about four times per second.
    /// </summary>
    private float m_debugTimer = 0f;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Spring Slam Behavior")]
    [Tooltip("If true, releasing the bolt under spring tension will always knock out the stripper clip.")]
    public bool EjectOnSpringSlam = true;

    [Header("3-Tier Velocity Thresholds (Manual Manipulation)")]
    [Tooltip("Minimum forward velocity in m/s required to eject an empty stripper clip (0% ammo) when hand-driven.")]
    public float EmptyClipThreshold = 1.0f;

    [Tooltip("Minimum forward velocity in m/s required to eject a half-full stripper clip (50% ammo) when hand-driven.")]
    public float HalfClipThreshold = 2.0f;

    [Tooltip("Minimum forward velocity in m/s required to eject a full stripper clip (100% ammo) when hand-driven.")]
    public float FullClipThreshold = 3.0f;

    [Header("Hard Lockout Option")]
    [Tooltip("If true, completely prevents bolt forward movement past the lock point while rounds remain on the clip.")]
    public bool BlockWhenClipHasRounds = false;

    [Header("Haptics")]
    [Tooltip("If true, delivers haptic feedback to the controlling hand or weapon holding hand when the clip is knocked out.")]
    public bool UseHaptics = true;

    private void Awake()
    {
        if (Weapon != null)
        {
            m_weapon = Weapon;
        }
        else
        {
            m_weapon = GetComponent<ClosedBoltWeapon>();
        }

        if (Bolt != null)
        {
            m_bolt = Bolt;
        }
        else if (m_weapon != null)
        {
            m_bolt = m_weapon.Bolt;
        }

        if (Handle != null)
        {
            m_handle = Handle;
        }
        else if (m_weapon != null)
        {
            m_handle = m_weapon.Handle;
        }

        if (m_bolt != null)
        {
            // Seeding from the real bolt keeps the first Update from reading a jump from zero as
            // forward motion or a lock release.
            m_lastBoltZ = m_bolt.transform.localPosition.z;
            m_lastBoltLocked = m_bolt.IsBoltLocked();
        }
    }

    private void Update()
    {
        if (m_weapon == null || m_bolt == null) return;
        
        FVRFireArmClip clip = m_weapon.Clip;
        if (clip == null)
        {
            // The cache keeps updating with no clip, so inserting one later is not compared
            // against a stale position and mistaken for a crossing.
            m_lastBoltZ = m_bolt.transform.localPosition.z;
            m_lastBoltLocked = m_bolt.IsBoltLocked();
            return;
        }

        float currentZ = m_bolt.transform.localPosition.z;

        // Extract key bolt position reference points
        float weaponLockZ = 0f;
        // A missing lock point or forward point leaves its Z at zero.
        if (m_bolt.Point_Bolt_LockPoint != null)
        {
            weaponLockZ = m_bolt.Point_Bolt_LockPoint.localPosition.z;
        }

        float weaponForwardZ = 0f;
        if (m_bolt.Point_Bolt_Forward != null)
        {
            weaponForwardZ = m_bolt.Point_Bolt_Forward.localPosition.z;
        }

        // Dynamically evaluate required strip velocity threshold based on clip fill percentage
        float movingThreshold = CalculateRequiredThreshold(clip);

        // Determine if a hand is attached to either the bolt or the handle
        FVRViveHand attachedHand = null;
        if (m_bolt.IsHeld && m_bolt.m_hand != null)
        {
            attachedHand = m_bolt.m_hand;
        }
        else if (m_handle != null && m_handle.IsHeld && m_handle.m_hand != null)
        {
            attachedHand = m_handle.m_hand;
        }

        // Calculate current velocity
        float currentVelocity = 0f;
        bool handDriven = false;

        float deltaZ = currentZ - m_lastBoltZ;

        if (attachedHand != null)
        {
            Vector3 handVelWorld = attachedHand.Input.VelLinearWorld;
            // Projects the hand's world velocity onto the weapon's forward axis; only positive,
            // forward motion counts as driving the bolt.
            float vForwardHand = Vector3.Dot(m_weapon.transform.forward, handVelWorld);
            if (vForwardHand > 0f)
            {
                currentVelocity = vForwardHand;
                handDriven = true;
            }
        }
        else
        {
            // With no hand attached, speed comes from the bolt's own Z change, and Max avoids
            // dividing by a zero deltaTime. For example, 0.002 m in 0.01 s gives 0.2 m/s, above
            // the 0.05 cutoff. Otherwise the bolt's internal speed is used if it exceeds 0.5.
            float vTransform = deltaZ / Mathf.Max(0.0001f, Time.deltaTime);
            if (vTransform > 0.05f)
            {
                currentVelocity = vTransform;
                handDriven = true;
            }
            else if (m_bolt.m_curBoltSpeed > 0.5f)
            {
                currentVelocity = m_bolt.m_curBoltSpeed;
                handDriven = true;
            }
        }

        // Near the lock point: from 15 mm behind it up to fully forward
        bool isNearLockPoint = (currentZ >= weaponLockZ - 0.015f) && (currentZ <= weaponForwardZ);

        // Debug logging
        if (EnableDebugLogging)
        {
            m_debugTimer += Time.deltaTime;
            if (m_debugTimer > 0.25f)
            {
                m_debugTimer = 0f;
                Debug.Log($"[ClosedBoltClipRemoval] Clip: {clip.m_numRounds}/{clip.m_capacity} | Speed: {currentVelocity:F2} m/s | Threshold: {movingThreshold:F2} | HandHeld: {(attachedHand != null)} | NearClip: {isNearLockPoint}");
            }
        }

        // Hard Lockout check
        if (BlockWhenClipHasRounds && clip.HasARound())
        {
            // While the lockout is on and the clip holds a round, the bolt is pinned whenever it
            // is in the window, whatever its speed, and no ejection is tried.
            if (isNearLockPoint)
            {
                ClampBoltAtLock(weaponLockZ);
            }
            m_lastBoltZ = currentZ;
            m_lastBoltLocked = m_bolt.IsBoltLocked();
            return;
        }

        bool shouldEjectNow = false;

        // 1. Spring slam check
        if (attachedHand == null && EjectOnSpringSlam)
        {
            // Any of three signs counts as a spring slam: the bolt moved from behind to within 2
            // mm of the lock point this frame, its lock released since last frame, or it is in the
            // window and still moving forward.
            bool crossedLock = m_lastBoltZ < (weaponLockZ - 0.002f) && currentZ >= (weaponLockZ - 0.002f);
            bool slammed = m_lastBoltLocked && !m_bolt.IsBoltLocked();
            bool slamMoving = isNearLockPoint && (deltaZ > 0.001f || m_bolt.m_curBoltSpeed > 0.1f);

            if (crossedLock || slammed || slamMoving)
            {
                shouldEjectNow = true;
            }
        }

        if (shouldEjectNow)
        {
            // Fire with high default spring speed
            float spd = m_bolt.Speed_Forward;
            // Speed_Forward only feeds the logged velocity here, with 5 as a fallback when it is
            // not positive; the logged threshold is zero because a slam has none.
            if (spd <= 0f) spd = 5.0f;
            EjectClipWithFeedback(null, spd, 0f);
        }
        // 2. Hand-driven velocity check near lock point
        else if (handDriven && isNearLockPoint)
        {
            // A hand-held bolt below the threshold is held at the lock point; unheld motion below
            // it is left alone.
            if (currentVelocity >= movingThreshold)
            {
                EjectClipWithFeedback(attachedHand, currentVelocity, movingThreshold);
            }
            else if (attachedHand != null)
            {
                ClampBoltAtLock(weaponLockZ);
            }
        }

        m_lastBoltZ = currentZ;
        m_lastBoltLocked = m_bolt.IsBoltLocked();
    }

    private float CalculateRequiredThreshold(FVRFireArmClip clip)
    {
        if (clip == null) return EmptyClipThreshold;
        
        // Fill fraction, with Max guarding a zero capacity. For example, 3 of 5 rounds gives 0.6,
        // so t is 0.2 and the defaults give 2.0 + 0.2 × (3.0 − 2.0) = 2.2 m/s.
        float fillPercent = Mathf.Clamp01((float)clip.m_numRounds / Mathf.Max(1, clip.m_capacity));
        
        if (fillPercent <= 0.5f)
        {
            float t = fillPercent / 0.5f; // 0% to 50% -> 0.0 to 1.0 range
            return Mathf.Lerp(EmptyClipThreshold, HalfClipThreshold, t);
        }
        else
        {
            float t = (fillPercent - 0.5f) / 0.5f; // 50% to 100% -> 0.0 to 1.0 range
            return Mathf.Lerp(HalfClipThreshold, FullClipThreshold, t);
        }
    }

    private void ClampBoltAtLock(float lockZ)
    {
        m_bolt.transform.localPosition = new Vector3(
            m_bolt.transform.localPosition.x,
            m_bolt.transform.localPosition.y,
            lockZ
        );
        // Sets the bolt's stored current Z as well as its transform so both agree at the lock
        // point.
        m_bolt.m_boltZ_current = lockZ;
    }

    private void EjectClipWithFeedback(FVRViveHand hand, float velocity, float threshold)
    {
        // Returns if the weapon no longer holds a clip.
        if (m_weapon.Clip == null) return;

        if (UseHaptics)
        {
            // Buzzes the hand driving the bolt if one is passed; a spring slam passes null, so the
            // hand holding the weapon gets the buzz instead.
            if (hand != null)
            {
                hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            }
            else if (m_weapon.m_hand != null)
            {
                m_weapon.m_hand.Buzz(m_weapon.m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }

        // Knock out the clip
        m_weapon.EjectClip();

        if (EnableDebugLogging)
        {
            Debug.Log($"[ClosedBoltClipRemoval] SUCCESS: Clip knocked out on {m_weapon.gameObject.name} at speed: {velocity:F2} m/s (Threshold: {threshold:F2} m/s)");
        }
    }
}
