/*
 * Decocks a held Handgun's hammer when a chosen button or touchpad direction is pressed, and
 * animates either a separate decocker part or the gun's own safety part to its pressed pose.
 * _wasDecocked catches the first frame of a press, so each press decocks once, and it returns the
 * part to its released pose on the first frame the input stops.
 */
using FistVR;
using UnityEngine;

public class StreamlineDecocker : MonoBehaviour
{
    [Header("Manual Handgun Decocker")]
    public Handgun Handgun;

    [Header("Streamlined Controls Input")]
    public EStreamlineInputType StreamlineInputType;

    [Header("Classic Controls Input")]
    public EInputType InputType;

    [Header("Standalone decocker object.")]
    public Transform Decocker;
    public FVRPhysicalObject.Axis DecockerAxis;
    public FVRPhysicalObject.InterpStyle DecockerInterpStyle;
    public float DecockerReleased;
    public float DecockerPressed;
    [Tooltip("Use this if you wanna use the safety as it is configured on the handgun itself.")]
    public bool UsesHandgunSafetyObjectInstead = false;

    /// <summary>
    /// True from the decock until the input goes false, so it both limits each press to one decock
    /// and triggers the single return to the released pose.
    /// </summary>
    private bool _wasDecocked = false;

    public void Update()
    {
        if (Handgun == null)
        {
            return;
        }
        FVRViveHand hand = Handgun.m_hand;
        // Dropping the gun makes this test false, so the else branch also returns the part to its
        // released pose.
        if (hand != null && CorrectInput(hand))
        {
            if (!_wasDecocked)
            {
                Handgun.DeCockHammer(true, true);
                if (!UsesHandgunSafetyObjectInstead)
                    Handgun.SetAnimatedComponent(Decocker, DecockerPressed, DecockerInterpStyle, DecockerAxis);
                else
                    Handgun.SetAnimatedComponent(Handgun.Safety, Handgun.SafetyOn, Handgun.Safety_Interp, Handgun.SafetyAxis);
                _wasDecocked = true;
            }
        }
        else if (_wasDecocked)
        {
            if (!UsesHandgunSafetyObjectInstead)
                Handgun.SetAnimatedComponent(Decocker, DecockerReleased, DecockerInterpStyle, DecockerAxis);
            else
                Handgun.SetAnimatedComponent(Handgun.Safety, Handgun.SafetyOff, Handgun.Safety_Interp, Handgun.SafetyAxis);
            _wasDecocked = false;
        }
    }

    private bool CorrectInput(FVRViveHand hand)
    {
        // AXButton uses the held state, but BYButton uses the press frame only. With BY, the next
        // frame therefore takes the release branch, and the part shows its pressed pose for a
        // single frame.
        if (hand.IsInStreamlinedMode)
        {
            switch (StreamlineInputType)
            {
                case EStreamlineInputType.AXButton:
                    return hand.Input.AXButtonPressed;
                case EStreamlineInputType.BYButton:
                    return hand.Input.BYButtonDown;
                default:
                    return false;
            }
        }
        // In classic mode, each option becomes a unit direction vector that the touchpad position
        // is compared against.
        Vector2 dir;
        switch (InputType)
        {
            case EInputType.TouchpadUp:
                dir = Vector2.up;
                break;
            case EInputType.TouchpadDown:
                dir = Vector2.down;
                break;
            case EInputType.TouchpadLeft:
                dir = Vector2.left;
                break;
            case EInputType.TouchpadRight:
                dir = Vector2.right;
                break;
            default:
                return false;
        }
        return TouchpadDirPressed(hand, dir);
    }

    /// <summary>
    /// Needs the touchpad position beyond a 0.2 radius and within 45° of dir. A position of (0.5,
    /// 0.5) sits exactly 45° from both up and right, so it counts for either.
    /// </summary>
    private bool TouchpadDirPressed(FVRViveHand hand, Vector2 dir)
    {
        Vector2 touchpadAxes = hand.Input.TouchpadAxes;
        if (touchpadAxes.magnitude <= 0.2f)
        {
            return false;
        }
        float angle = Vector2.Angle(touchpadAxes, dir);
        if (angle > 45f)
        {
            return false;
        }
        if (hand.Input.TouchpadDown || hand.Input.TouchpadPressed)
        {
            return true;
        }
        return false;
    }

    public enum EInputType
    {
        TouchpadUp,
        TouchpadDown,
        TouchpadLeft,
        TouchpadRight
    }

    public enum EStreamlineInputType
    {
        AXButton,
        BYButton
    }
}
