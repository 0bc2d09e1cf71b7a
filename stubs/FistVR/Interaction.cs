// Stand-in for the game's interaction types (FistVR); not the real game. Plain state: each method
// does the one thing its name says, so that what a script did can be read back.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
        public bool IsHeld;

        public int ControlType;
        public bool IsSimpleInteract;
        public int HandlingGrabSound;
        public int HandlingReleaseSound;
        public Transform PoseOverride;
        public Transform QBPoseOverride;
        public Transform PoseOverride_Touch;
        public bool UseGrabPointChild;
        public bool UseGripRotInterp;
        public float PositionInterpSpeed;
        public float RotationInterpSpeed;
        public bool EndInteractionIfDistant;
        public float EndInteractionDistance;
        public GameObject UXGeo_Hover;
        public GameObject UXGeo_Held;
        public bool UseFilteredHandTransform;
        public bool UseFilteredHandPosition;
        public bool UseFilteredHandRotation;
        public bool UseSecondStepRotationFiltering;

        public virtual void Awake() { }
        public virtual void Start() { }

        /// <summary>Every frame FVRUpdate, and while held UpdateInteraction with the holding hand.</summary>
        private void Update()
        {
            FVRUpdate();
            if (IsHeld && m_hand != null) UpdateInteraction(m_hand);
        }

        public virtual void FVRUpdate() { }
        public virtual void SimpleInteraction(FVRViveHand hand) { }
        public virtual void UpdateInteraction(FVRViveHand hand) { }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            IsHeld = true;
            hand.CurrentInteractable = this;
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            if (hand != null && hand.CurrentInteractable == this) hand.CurrentInteractable = null;
            m_hand = null;
            IsHeld = false;
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum Axis { X, Y, Z }
        public enum InterpStyle { Translate, Rotation }

        public MeleeParams MP = new MeleeParams();
        public Rigidbody RootRigidbody;
        public FVRQuickBeltSlot QuickbeltSlot;
        public FVRAlternateGrip AltGrip;

        public Object ObjectWrapper;
        public bool SpawnLockable;
        public bool Harnessable;
        public int HandlingReleaseIntoSlotSound;
        public int Size;
        public int QBSlotType;
        public bool DoesReleaseOverrideVelocity;
        public bool DoesReleaseAddVelocity;
        public float ThrowVelMultiplier;
        public float ThrowAngMultiplier;
        public float MoveIntensity;
        public float RotIntensity;
        public bool UsesGravity;
        public Rigidbody[] DependantRBs;
        public bool DistantGrabbable;
        public bool IsDebug;
        public bool IsKinematicLocked;
        public bool DoesQuickbeltSlotFollowHead;
        public bool IsInWater;
        public AudioEvent CollisionSound;
        public bool IsPickUpLocked;
        public bool OverridesObjectToHand;

        /// <summary>Writes one axis of the part's local position or local Euler angles.</summary>
        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            Vector3 v = interp == InterpStyle.Rotation ? t.localEulerAngles : t.localPosition;
            if (axis == Axis.X) v.x = val;
            else if (axis == Axis.Y) v.y = val;
            else v.z = val;
            if (interp == InterpStyle.Rotation) t.localEulerAngles = v;
            else t.localPosition = v;
        }
    }

    public class MeleeParams
    {
        private SosigLink m_stabLink;

        public bool IsMeleeWeapon;
        public bool CanNewStab;
        public float BladeLength;
        public float StabVelocityRequirement;
        public float StabAngularThreshold;
        public Transform HandPoint;
        public Transform EndPoint;
        public Transform StabDirection;
        public Vector3 StabDamageBCP;
        public Vector3 HighDamageBCP;
        public List<Collider> StabColliders;
        public List<Collider> HighDamageColliders;
        public FVRPhysicalObject Owner { get; private set; }

        public void InitMeleeParams(FVRPhysicalObject o) => Owner = o;

        /// <summary>Host side: the physics made a stab joint into this link.</summary>
        public void JointTo(SosigLink link) => m_stabLink = link;

        public bool IsJointedToObject => m_stabLink != null;
        public SosigLink GetStabLink() => m_stabLink;
        public void DeJoint() => m_stabLink = null;
    }

    public class FVRViveHand : MonoBehaviour
    {
        /// <summary>The controller's values, set by the host side each frame.</summary>
        public HandInput Input = new HandInput();
        public bool IsInStreamlinedMode;
        public HandBuzzer Buzzer = new HandBuzzer();
        public HandVibration Vibration = new HandVibration();
        public int HandSource;
        public FVRInteractiveObject CurrentInteractable;
        public readonly List<FVRHapticBuzzProfile> Buzzes = new List<FVRHapticBuzzProfile>();

        /// <summary>
        /// Only records the profile; the game's hand vibrates the controller with it.
        /// </summary>
        public void Buzz(FVRHapticBuzzProfile profile) => Buzzes.Add(profile);

        public void EndInteractionIfHeld(FVRInteractiveObject o)
        {
            if (o != null && CurrentInteractable == o) o.EndInteraction(this);
        }
    }

    public class HandInput
    {
        public bool TouchpadDown;
        public bool TouchpadPressed;
        public bool TouchpadUp;
        public Vector2 TouchpadAxes;
        public bool AXButtonPressed;
        public bool BYButtonDown;
        public float TriggerFloat;
        public bool TriggerDown;
        public Vector3 Pos;
        public Vector3 VelLinearWorld;
        public Vector3 VelAngularWorld;
    }

    public class FVRHapticBuzzProfile { }

    public class HandBuzzer
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
    }

    public class HandVibration
    {
        public int Pulses;
        /// <summary>
        /// Only counts calls and ignores every argument; the controller would otherwise get a
        /// haptic pulse with this delay, duration, frequency and amplitude.
        /// </summary>
        public void Execute(float secondsFromNow, float duration, float frequency, float amplitude, int source) => Pulses++;
    }

    public class FVRQuickBeltSlot : MonoBehaviour { }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public bool FunctionalityEnabled = true;
    }
}
