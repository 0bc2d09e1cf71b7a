// Stand-in for the game's firearm types (FistVR); not the real game. Plain state and plain methods;
// the few values the game derives each frame are derived here the plain way.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRFireArm : FVRPhysicalObject
    {
        public Transform MuzzlePos;
        public Transform StockPos;
        public bool HasActiveShoulderStock;
        public int RoundType;
        public FVRFireArmMagazine Magazine;
        public readonly List<FirearmAudioEventType> PlayedEvents = new List<FirearmAudioEventType>();
        public readonly List<AudioEvent> HandlingSounds = new List<AudioEvent>();

        /// <summary>
        /// Only records the event type and ignores pitchMod; the game plays the firearm's sound for
        /// that event.
        /// </summary>
        public void PlayAudioEvent(FirearmAudioEventType eventType, float pitchMod) => PlayedEvents.Add(eventType);
        /// <summary>
        /// Only records the sound and ignores the position; nothing is played, unlike the game,
        /// which plays the handling sound at that point.
        /// </summary>
        public void PlayAudioAsHandling(AudioEvent audioEvent, Vector3 position) => HandlingSounds.Add(audioEvent);
    }

    public class FVRFireArmRound : FVRPhysicalObject { }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public int m_numRounds;
        public bool HasARound() => m_numRounds > 0;
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        private FVRFireArmRound m_round;
        public bool IsSpent;
        public bool IsFull => m_round != null;
        public FVRFireArmRound GetRound() => m_round;

        /// <summary>A round set into the chamber starts unspent.</summary>
        public void SetRound(FVRFireArmRound round, bool animate)
        {
            m_round = round;
            IsSpent = false;
        }
    }

    public class FVRFirearmMovingProxyRound : MonoBehaviour
    {
        public bool IsFull;
        public Transform ProxyRound;
    }

#pragma warning disable 0414 // m_hammerDALerp and m_triggerFloat are read by reflection only
    public class Handgun : FVRFireArm
    {
        public HandgunSlide Slide;
        public FVRFireArmChamber Chamber;
        public Transform Hammer;
        public Transform Trigger;
        public InterpStyle TriggerInterp = InterpStyle.Rotation;
        public Axis TriggerAxis;
        public float TriggerUnheld;
        public float TriggerHeld;
        public float TriggerBreakThreshold = 0.85f;
        public float TriggerResetThreshold = 0.4f;
        public bool HasTriggerReset = true;
        public Transform Safety;
        public InterpStyle Safety_Interp = InterpStyle.Rotation;
        public Axis SafetyAxis;
        public float SafetyOn;
        public float SafetyOff;
        public bool IsSafetyEngaged;
        public bool HasMagazineSafety;
        public bool HasTiltingBarrel = true;
        public bool IsSlideLockExternalPushedUp;
        public readonly List<FVRFireArmRound> EjectedRounds = new List<FVRFireArmRound>();
        public int ShotsFired;

        private bool m_isHammerCocked;
        private float m_hammerDALerp;
        private float m_triggerFloat;
        private bool m_isSeerReady = true;
        private bool m_isSlideCatchEngaged;

        public bool IsHammerCocked => m_isHammerCocked;

        /// <summary>The trigger follows the holding hand; uncocked, the hammer follows the pull toward the break.</summary>
        public override void FVRUpdate()
        {
            m_triggerFloat = m_hand != null ? m_hand.Input.TriggerFloat : 0f;
            m_hammerDALerp = m_isHammerCocked ? 0f : Mathf.InverseLerp(0f, TriggerBreakThreshold, m_triggerFloat);
        }

        public void CockHammer(bool isManual) => m_isHammerCocked = true;
        public void DeCockHammer(bool isManual, bool isLoud) => m_isHammerCocked = false;

        /// <summary>Drops a cocked hammer, leaving the seer released, and fires a full unspent chamber.</summary>
        public void ReleaseSeer()
        {
            if (!m_isHammerCocked) return;
            m_isHammerCocked = false;
            m_isSeerReady = false;
            if (Chamber != null && Chamber.IsFull && !Chamber.IsSpent)
            {
                Chamber.IsSpent = true;
                ShotsFired++;
            }
        }

        /// <summary>Takes the magazine's top round into the moving proxy round, where there is one.</summary>
        public void ExtractRound()
        {
            if (Magazine == null || !Magazine.HasARound()) return;
            Magazine.m_numRounds--;
            Transform proxyTransform = transform.Find("m_proxyRound");
            FVRFirearmMovingProxyRound proxy = proxyTransform != null ? proxyTransform.GetComponent<FVRFirearmMovingProxyRound>() : null;
            if (proxy != null) proxy.IsFull = true;
        }

        public void EjectExtractedRound()
        {
            if (Chamber == null || !Chamber.IsFull) return;
            EjectedRounds.Add(Chamber.GetRound());
            Chamber.SetRound(null, false);
        }

        public void EngageSlideRelease() => m_isSlideCatchEngaged = true;
        public void DropSlideRelease() => m_isSlideCatchEngaged = false;
        public bool IsSlideCatchEngaged() => m_isSlideCatchEngaged;
    }
#pragma warning restore 0414

    /// <summary>Position is the local z between Point_Slide_Rear and Point_Slide_Forward, siblings of the slide.</summary>
    public class HandgunSlide : FVRInteractiveObject
    {
        public enum SlidePos { Forward, Mid, Rear, LockedToRear }

        public Transform Point_Slide_Forward;
        public Transform Point_Slide_Rear;
        public bool HasLastRoundSlideHoldOpen;

        private float m_lastZ;
        private float m_speed;

        /// <summary>1 fully forward, 0 at the rear.</summary>
        public float GetSlideLerpBetweenLockAndFore() =>
            Mathf.InverseLerp(Point_Slide_Rear.localPosition.z, Point_Slide_Forward.localPosition.z, transform.localPosition.z);

        public SlidePos CurPos
        {
            get
            {
                float lerp = GetSlideLerpBetweenLockAndFore();
                if (lerp >= 0.99f) return SlidePos.Forward;
                if (lerp > 0.01f) return SlidePos.Mid;
                Handgun gun = GetComponentInParent<Handgun>();
                return gun != null && gun.IsSlideCatchEngaged() ? SlidePos.LockedToRear : SlidePos.Rear;
            }
        }

        /// <summary>Local z speed over the last frame; negative while moving rearward.</summary>
        public float GetSlideSpeed() => m_speed;

        public void KnockToRear()
        {
            Vector3 p = transform.localPosition;
            p.z = Point_Slide_Rear.localPosition.z;
            transform.localPosition = p;
        }

        public override void Start() => m_lastZ = transform.localPosition.z;

        public override void FVRUpdate()
        {
            float z = transform.localPosition.z;
            m_speed = Time.deltaTime > 0f ? (z - m_lastZ) / Time.deltaTime : 0f;
            m_lastZ = z;
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
        public ClosedBoltHandle Handle;
        public FVRFireArmClip Clip;

        public void EjectClip() => Clip = null;
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_LockPoint;
        public float Speed_Forward;
        public float m_curBoltSpeed;
        public float m_boltZ_current;
        public bool m_isBoltLocked;

        public bool IsBoltLocked() => m_isBoltLocked;
    }

    public class ClosedBoltHandle : FVRInteractiveObject { }

    public class FVRFireArmClip : FVRPhysicalObject
    {
        public int m_numRounds;
        public int m_capacity;
        public bool HasARound() => m_numRounds > 0;
    }

    public class Flaregun : FVRFireArm
    {
        public enum HingeState { Open, Closing, Closed }

        public Transform Hinge;
        public Axis HingeAxis;
        public float RotOut;
        public HingeState m_hingeState;
        public float m_hingeLerp;

        public void Latch() => m_hingeState = HingeState.Closed;
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour { }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
    }

    public class AttachableStock : MonoBehaviour
    {
        public FVRFireArmAttachment Attachment;
    }
}
