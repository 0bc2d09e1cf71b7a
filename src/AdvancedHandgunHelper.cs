/*
 * Extends a Handgun with thumbstick cocking and decocking, a rescaled single-action trigger break
 * with its own disconnector reset, and overridden hammer and trigger poses. Awake binds four
 * private Handgun fields by reflection, and every later read and write of those fields goes
 * through the Get/Set helpers at the bottom. Each Update handles stick input first and then
 * trigger tuning. While the hammer is cocked, the native break threshold is pushed above 1 and
 * this component releases the seer itself, using m_hasFiredThisPull and the previous frame's
 * cocked state as shared state. LateUpdate then writes the hammer and trigger transforms after
 * every Update call has run.
 */
using System;
using System.Reflection;
using FistVR;
using UnityEngine;

public class AdvancedHandgunHelper : MonoBehaviour
{
    [Header("Component References")]
    [Tooltip("Reference to the Handgun component. Automatically resolved if left unassigned.")]
    public Handgun Handgun;
    [Tooltip("Transform of the hammer to animate.")]
    public Transform Hammer;

    /// <summary>
    /// Bound once in Awake to private Handgun fields. Any of them can stay null, and the helpers
    /// then return false or 0 (or skip the write) instead of throwing.
    /// </summary>
    private FieldInfo m_hammerCockedField;
    private FieldInfo m_hammerDALerpField;
    private FieldInfo m_triggerFloatField;
    private FieldInfo m_isSeerReadyField;

    /// <summary>
    /// Tap-versus-hold state for the stick. The timer counts up only while the stick is held, and
    /// m_hasExecutedDecock allows one decock per hold and also stops the cock that would otherwise
    /// follow on release.
    /// </summary>
    private float m_stickHeldTimer = 0f;
    private bool m_isStickHeld = false;
    private bool m_hasExecutedDecock = false;

    // Specific handling for resetting the disconnector in Single Action and checking Double Action slap conditions
    private bool m_wasHammerCockedLastFrame = false;
    /// <summary>
    /// Set whenever this component releases the seer. While it is set, no further single-action
    /// break can happen until the trigger falls to the reset threshold. It is also cleared when the
    /// gun is not held, and in double action when the trigger is let out.
    /// </summary>
    private bool m_hasFiredThisPull = false;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Streamlined Hammer Controls")]
    [Tooltip("Enables thumbstick click controls for cocking and decocking the hammer in Streamlined Mode.")]
    public bool EnableStreamlinedHammerControl = true;
    [Tooltip("Duration in seconds the thumbstick must be held down to trigger decocking instead of cocking.")]
    public float DecockHoldDuration = 0.35f;

    [Header("Hammer Posing Override")]
    [Tooltip("Overrides the hammer transform in LateUpdate to allow a dedicated cocked rest angle separate from slide overtravel.")]
    public bool OverrideHammerPosing = true;
    [Tooltip("Interpolation style for the hammer (Rotation or Translate).")]
    public FVRPhysicalObject.InterpStyle HammerInterp = FVRPhysicalObject.InterpStyle.Rotation;
    [Tooltip("Axis of movement for the hammer.")]
    public FVRPhysicalObject.Axis HammerAxis = FVRPhysicalObject.Axis.X;
    [Tooltip("Hammer value when resting forward against the firing pin (uncocked).")]
    public float HammerForward = 0f;
    [Tooltip("Hammer value when resting at full cock on the sear notch.")]
    public float HammerCocked = 45f;
    [Tooltip("Hammer value when pushed fully rearward by slide overtravel.")]
    public float HammerRearward = 60f;

    [Header("Trigger Tuning & Animation")]
    [Tooltip("Enables re-scaled Single Action trigger pull and disconnector management.")]
    public bool EnableTriggerTuning = true;
    [Tooltip("Overrides the 3D trigger visual transform in LateUpdate during Single Action to eliminate take-up delay.")]
    public bool OverrideTriggerPosing = true;
    [Tooltip("Amount of physical VR controller trigger squeeze (0.0 to 1.0) required to break the shot in Single Action.")]
    public float SingleActionBreakThreshold = 0.30f;
    [Tooltip("Amount of physical VR controller trigger release (0.0 to 1.0) required to reset the sear and disconnector in Single Action.")]
    public float SingleActionResetThreshold = 0.20f;

    [Tooltip("Trigger break threshold when the handgun is in Double Action (hammer uncocked).")]
    public float DoubleActionBreakThreshold = 0.85f;

    [Tooltip("Eliminates the native 2-frame delay in Double Action firing, preventing fast trigger pulls from cocking without discharging.")]
    public bool FixDoubleActionSlapBug = true;

    /// <summary>
    /// If no Handgun can be found, it stays null, and Update and LateUpdate return at once for the
    /// life of the component.
    /// </summary>
    private void Awake()
    {
        if (Handgun == null)
        {
            Handgun = GetComponent<Handgun>();
        }

        if (Handgun == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Mandatory Handgun component reference could not be found!");
            return;
        }

        if (Hammer == null)
        {
            Hammer = Handgun.Hammer;
        }

        // The name strings must match Handgun's private fields exactly, because a mismatch leaves
        // the FieldInfo null and is only logged.
        m_hammerCockedField = typeof(Handgun).GetField("m_isHammerCocked", BindingFlags.Instance | BindingFlags.NonPublic);
        m_hammerDALerpField = typeof(Handgun).GetField("m_hammerDALerp", BindingFlags.Instance | BindingFlags.NonPublic);
        m_triggerFloatField = typeof(Handgun).GetField("m_triggerFloat", BindingFlags.Instance | BindingFlags.NonPublic);
        m_isSeerReadyField = typeof(Handgun).GetField("m_isSeerReady", BindingFlags.Instance | BindingFlags.NonPublic);

        if (m_hammerCockedField == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Failed to bind internal field: m_isHammerCocked");
        }
        if (m_hammerDALerpField == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Failed to bind internal field: m_hammerDALerp");
        }
        if (m_triggerFloatField == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Failed to bind internal field: m_triggerFloat");
        }
        if (m_isSeerReadyField == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Failed to bind internal field: m_isSeerReady");
        }
    }

    /// <summary>
    /// Input runs before tuning, so a hammer cocked by a stick tap is already seen as cocked by the
    /// trigger logic in the same frame.
    /// </summary>
    private void Update()
    {
        if (Handgun == null)
        {
            return;
        }

        ProcessStreamlinedInput();
        ProcessTriggerTuning();
    }

    /// <summary>
    /// This runs after every Update call, so the poses written here replace any Update-time posing
    /// of the same transforms.
    /// </summary>
    private void LateUpdate()
    {
        if (Handgun == null)
        {
            return;
        }

        ProcessHammerPose();
        ProcessTriggerPose();
    }

    /// <summary>
    /// A press followed by a release before DecockHoldDuration cocks the hammer on TouchpadUp. For
    /// example, held 0.2 s, it cocks on release. Held 0.4 s, it decocks once at 0.35 s, and the
    /// release then only clears the state.
    /// </summary>
    private void ProcessStreamlinedInput()
    {
        if (!EnableStreamlinedHammerControl)
        {
            return;
        }

        // Clearing here keeps a half-finished hold from carrying over to the next time the gun is
        // grabbed.
        if (Handgun.m_hand == null)
        {
            m_isStickHeld = false;
            m_hasExecutedDecock = false;
            m_stickHeldTimer = 0f;
            return;
        }

        FVRViveHand hand = Handgun.m_hand;
        // Outside streamlined mode it returns without clearing, so the hold state stays as it was.
        if (!hand.IsInStreamlinedMode)
        {
            return;
        }

        if (hand.Input.TouchpadDown)
        {
            m_isStickHeld = true;
            m_hasExecutedDecock = false;
            m_stickHeldTimer = 0f;
            if (EnableDebugLogging)
            {
                Debug.Log("[AdvancedHandgunHelper] Streamlined stick click initiated.");
            }
        }

        // m_isStickHeld is set only by a TouchpadDown seen in streamlined mode, so a press that
        // began elsewhere never times a decock.
        if (m_isStickHeld && hand.Input.TouchpadPressed)
        {
            m_stickHeldTimer += Time.deltaTime;
            if (!m_hasExecutedDecock && m_stickHeldTimer >= DecockHoldDuration)
            {
                if (EnableDebugLogging)
                {
                    Debug.Log("[AdvancedHandgunHelper] Hold threshold reached. Decocking hammer.");
                }
                Handgun.DeCockHammer(true, false);
                m_hasExecutedDecock = true;
            }
        }

        if (hand.Input.TouchpadUp)
        {
            if (m_isStickHeld && !m_hasExecutedDecock)
            {
                if (EnableDebugLogging)
                {
                    Debug.Log("[AdvancedHandgunHelper] Tap detected. Cocking hammer.");
                }
                Handgun.CockHammer(true);
            }
            m_isStickHeld = false;
            m_hasExecutedDecock = false;
            m_stickHeldTimer = 0f;
        }
    }

    /// <summary>
    /// Switches between two modes each frame. When cocked, the native break is disabled and the
    /// shot is released at the tuned squeeze. When uncocked, the native double-action break is
    /// restored and only the fired flag is cleared.
    /// </summary>
    private void ProcessTriggerTuning()
    {
        if (!EnableTriggerTuning)
        {
            return;
        }

        if (Handgun.m_hand == null)
        {
            m_hasFiredThisPull = false;
            return;
        }

        bool isHammerCocked = GetIsHammerCocked();
        // The hand's raw input drives the break and reset checks, while the slap check below reads
        // the Handgun's own m_triggerFloat.
        float currentTriggerFloat = Handgun.m_hand.Input.TriggerFloat;
        // With the defaults 0.30 and 0.20, reset = Clamp(0.20, 0.01, 0.28) = 0.20. A reset set to
        // 0.5 becomes 0.28, and a break of 0.02 becomes 0.05, giving reset 0.03.
        float breakThreshold = Mathf.Max(0.05f, SingleActionBreakThreshold);
        float resetThreshold = Mathf.Clamp(SingleActionResetThreshold, 0.01f, breakThreshold - 0.02f);

        // Setting the threshold to 2.0 means the native check can never trigger, because a trigger
        // float never exceeds 1.
        if (isHammerCocked)
        {
            // Single Action Break Tuning
            Handgun.TriggerBreakThreshold = 2.0f; // > 1.0 to bypass native trigger break

            // Fix native Double Action 2-frame fire delay. It runs on the first cocked frame,
            // before the single action break, which then sees the shot through m_hasFiredThisPull.
            if (FixDoubleActionSlapBug && !m_wasHammerCockedLastFrame)
            {
                // This block only runs on the first cocked frame. With the default 0.85, the slap
                // fires once the Handgun's trigger value reaches 0.8075.
                if (isHammerCocked)
                {
                    // Native game processed a cocking transition this frame
                    if (Handgun.Slide != null && Handgun.Slide.CurPos == HandgunSlide.SlidePos.Forward)
                    {
                        if (!Handgun.IsSafetyEngaged && (!Handgun.HasMagazineSafety || Handgun.Magazine != null))
                        {
                            float currentTriggerVal = GetTriggerFloat();
                            if (currentTriggerVal >= DoubleActionBreakThreshold * 0.95f)
                            {
                                if (EnableDebugLogging)
                                {
                                    Debug.Log("[AdvancedHandgunHelper] Double Action slap condition detected. Discharging sear on current frame.");
                                }
                                // The flag is set before ReleaseSeer, so this frame's
                                // single-action block goes to the reset check and does not release
                                // again.
                                m_hasFiredThisPull = true;
                                Handgun.ReleaseSeer();
                            }
                        }
                    }
                }
            }

            // This acts as the disconnector. After a shot, nothing more fires until the trigger
            // drops to the reset threshold. The reset then marks the trigger as reset, readies the
            // seer and plays the reset sound.
            if (m_hasFiredThisPull)
            {
                // Check disconnector reset condition
                if (currentTriggerFloat <= resetThreshold)
                {
                    m_hasFiredThisPull = false;
                    Handgun.HasTriggerReset = true;
                    SetIsSeerReady(true);
                    Handgun.PlayAudioEvent(FirearmAudioEventType.TriggerReset, 1f);
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[AdvancedHandgunHelper] Single Action disconnector re-engaged. Trigger reset.");
                    }
                }
            }
            else
            {
                // Break condition: trigger float exceeds threshold, IsSeerReady, slide locked forward
                if (currentTriggerFloat >= breakThreshold && GetIsSeerReady())
                {
                    // The same gate as the slap path: slide fully forward, safety off, and a
                    // magazine present when the gun has a magazine safety.
                    if (Handgun.Slide != null && Handgun.Slide.CurPos == HandgunSlide.SlidePos.Forward)
                    {
                        if (!Handgun.IsSafetyEngaged && (!Handgun.HasMagazineSafety || Handgun.Magazine != null))
                        {
                            if (EnableDebugLogging)
                            {
                                Debug.Log("[AdvancedHandgunHelper] Single Action break reached. Discharging shot.");
                            }
                            m_hasFiredThisPull = true;
                            Handgun.ReleaseSeer();
                        }
                    }
                }
            }
        }
        else
        {
            // Double Action State
            Handgun.TriggerBreakThreshold = DoubleActionBreakThreshold;

            // In double action, firing is left to the native logic, and only the fired flag is
            // cleared so the next cocked pull can break.
            if (currentTriggerFloat <= resetThreshold)
            {
                m_hasFiredThisPull = false;
            }
        }

        // Stored last, so next frame's check for a newly cocked hammer compares against this
        // frame.
        m_wasHammerCockedLastFrame = isHammerCocked;
    }

    /// <summary>
    /// With the defaults and the slide halfway back (overtravel 0.5), a cocked hammer is posed at
    /// 52.5 and an uncocked one at 30. With the slide forward, a cocked hammer rests at 45, and an
    /// uncocked one with a DA lerp of 0.4 rests at 18.
    /// </summary>
    private void ProcessHammerPose()
    {
        if (!OverrideHammerPosing || Hammer == null)
        {
            return;
        }

        bool isCocked = GetIsHammerCocked();
        float overtravelLerp = 0f;

        // With no slide, overtravel stays 0, so only the cocked or double-action poses apply.
        if (Handgun.Slide != null)
        {
            // GetSlideLerpBetweenLockAndFore() returns 0.0 when locked back and 1.0 when fully forward
            overtravelLerp = 1f - Handgun.Slide.GetSlideLerpBetweenLockAndFore();
        }

        float val;
        // Any overtravel of 0.001 or less counts as slide forward, so a slide that is only barely
        // off its forward position does not move the hammer off its rest pose.
        if (overtravelLerp > 0.001f)
        {
            if (isCocked)
            {
                val = Mathf.Lerp(HammerCocked, HammerRearward, overtravelLerp);
            }
            else
            {
                val = Mathf.Lerp(HammerForward, HammerRearward, overtravelLerp);
            }
        }
        else if (isCocked)
        {
            val = HammerCocked;
        }
        else
        {
            // Double Action state: interpolate between forward and cocked based on trigger pull lerp
            float daLerp = GetHammerDALerp();
            val = Mathf.Lerp(HammerForward, HammerCocked, daLerp);
        }

        ApplyHammerTransform(val);
    }

    /// <summary>
    /// Only poses the trigger while the gun is cocked and held. Hand squeeze from 0 to the
    /// single-action break maps onto a pose fraction from 0.9 × TriggerResetThreshold up to the
    /// double-action break, so the model reaches its double-action break pose exactly when the
    /// single-action shot breaks.
    /// </summary>
    private void ProcessTriggerPose()
    {
        if (!OverrideTriggerPosing || Handgun.Trigger == null)
        {
            return;
        }

        bool isCocked = GetIsHammerCocked();
        if (!isCocked || Handgun.m_hand == null)
        {
            return; // Native double action handles the 3D model pose dynamically
        }

        // Single Action pose matching trigger float
        float currentTriggerFloat = Handgun.m_hand.Input.TriggerFloat;
        float breakThreshold = Mathf.Max(0.05f, SingleActionBreakThreshold);
        // For example, with a break of 0.30 and a squeeze of 0.15, triggerLerp is 0.5, and any
        // squeeze of 0.30 or more gives 1.
        float triggerLerp = Mathf.Clamp01(currentTriggerFloat / breakThreshold);

        float singleActionMax = Handgun.TriggerResetThreshold * 0.9f;
        float doubleActionMax = DoubleActionBreakThreshold;
        float scaledLerp = Mathf.Lerp(singleActionMax, doubleActionMax, triggerLerp);

        // The scaled fraction picks a point between the Handgun's own unheld and held trigger
        // values.
        float targetVal = Mathf.Lerp(Handgun.TriggerUnheld, Handgun.TriggerHeld, scaledLerp);

        // Apply transform
        if (Handgun.TriggerInterp == FVRPhysicalObject.InterpStyle.Translate)
        {
            // Translate writes local position, and any other style writes local Euler angles. In
            // both cases only the component on TriggerAxis is replaced.
            Vector3 localPos = Handgun.Trigger.localPosition;
            if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.X) localPos.x = targetVal;
            else if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.Y) localPos.y = targetVal;
            else if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.Z) localPos.z = targetVal;
            Handgun.Trigger.localPosition = localPos;
        }
        else
        {
            Vector3 localEuler = Handgun.Trigger.localEulerAngles;
            if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.X) localEuler.x = targetVal;
            else if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.Y) localEuler.y = targetVal;
            else if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.Z) localEuler.z = targetVal;
            Handgun.Trigger.localEulerAngles = localEuler;
        }
    }

    /// <summary>
    /// Mirrors the trigger write: only the one component on HammerAxis is replaced, and the other
    /// two keep their current values.
    /// </summary>
    private void ApplyHammerTransform(float val)
    {
        if (HammerInterp == FVRPhysicalObject.InterpStyle.Translate)
        {
            Vector3 localPos = Hammer.localPosition;
            if (HammerAxis == FVRPhysicalObject.Axis.X) localPos.x = val;
            else if (HammerAxis == FVRPhysicalObject.Axis.Y) localPos.y = val;
            else if (HammerAxis == FVRPhysicalObject.Axis.Z) localPos.z = val;
            Hammer.localPosition = localPos;
        }
        else
        {
            Vector3 localEuler = Hammer.localEulerAngles;
            if (HammerAxis == FVRPhysicalObject.Axis.X) localEuler.x = val;
            else if (HammerAxis == FVRPhysicalObject.Axis.Y) localEuler.y = val;
            else if (HammerAxis == FVRPhysicalObject.Axis.Z) localEuler.z = val;
            Hammer.localEulerAngles = localEuler;
        }
    }

    /// <summary>
    /// The getters cast to bool or float, so the bound fields must have those types. An unbound
    /// field reads as false or 0, which makes the gun look uncocked with no trigger pull.
    /// </summary>
    private bool GetIsHammerCocked()
    {
        if (m_hammerCockedField != null && Handgun != null)
        {
            return (bool)m_hammerCockedField.GetValue(Handgun);
        }
        return false;
    }

    private float GetHammerDALerp()
    {
        if (m_hammerDALerpField != null && Handgun != null)
        {
            return (float)m_hammerDALerpField.GetValue(Handgun);
        }
        return 0f;
    }

    private float GetTriggerFloat()
    {
        if (m_triggerFloatField != null && Handgun != null)
        {
            return (float)m_triggerFloatField.GetValue(Handgun);
        }
        return 0f;
    }

    private bool GetIsSeerReady()
    {
        if (m_isSeerReadyField != null && Handgun != null)
        {
            return (bool)m_isSeerReadyField.GetValue(Handgun);
        }
        return false;
    }

    /// <summary>
    /// Does nothing if the field could not be bound, so the reset path still sets HasTriggerReset
    /// but leaves the seer flag untouched.
    /// </summary>
    private void SetIsSeerReady(bool val)
    {
        if (m_isSeerReadyField != null && Handgun != null)
        {
            m_isSeerReadyField.SetValue(Handgun, val);
        }
    }
}
