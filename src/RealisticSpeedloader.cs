/*
 * Makes a speedloader that has to be guided onto a revolver cylinder or a revolving shotgun's
 * reload well and pushed along that mechanism's axis before it loads. A trigger contact checks
 * round type, clearance, distance and angle, then engages: the rigidbody turns kinematic and the
 * per-frame interaction update replaces the normal hand-following pose with a position locked to
 * the target axis. Pushing the hand forward past the rear point fires a single load, after which
 * the speedloader disengages; pulling back too far also disengages. The flags _isEngaged and
 * _hasLoaded are shared by the trigger, update and release paths, and only releasing the hand
 * clears _hasLoaded. Separately, chamber visuals are refreshed only when a chamber's loaded state
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FistVR;

/// <summary>
/// Subclass of the game's Speedloader that keeps the base loader's data and overrides the
/// interaction, update and trigger hooks.
/// </summary>
public class RealisticSpeedloader : Speedloader
{
        // ==========================================
        // GUIDANCE SETTINGS
        // ==========================================
        [Header("Guidance Settings")]
        [Tooltip("Maximum allowed distance from the rear chamber openings to snap onto the loading guide.")]
        public float SnapDistance = 0.08f;

        /// <summary>
        /// Compared with the angle between the two forward vectors, so the speedloader must face
        /// the same way as the target's forward axis to engage.
        /// </summary>
        [Tooltip("Maximum allowed angle in degrees between speedloader and cylinder to allow snapping.")]
        public float AngleTolerance = 35f;

        /// <summary>
        /// Also fixes the disengage distance: the hand may pull back InsertionStroke + 0.04 m
        /// (0.075 m with the defaults) before the lock releases.
        /// </summary>
        [Tooltip("Distance in meters the speedloader travels forward from entry to fully seated.")]
        public float InsertionStroke = 0.035f;

        // Internal runtime state
        private RevolverCylinder _activeCylinder = null;
        /// <summary>
        /// At most one of _activeCylinder and _activeRSTrigger is set while engaged;
        /// UpdateInteraction and ExecuteLoad branch on which one it is.
        /// </summary>
        private RevolvingShotgunTrigger _activeRSTrigger = null;
        private bool _isEngaged = false;
        /// <summary>
        /// Set when a load fires, so one push loads once; it also makes OnTriggerEnter ignore
        /// contacts until EndInteraction clears it.
        /// </summary>
        private bool _hasLoaded = false;
        /// <summary>
        /// Distance still to travel along the target axis: InsertionStroke at entry, 0 when fully
        /// seated.
        /// </summary>
        private float _insertionTravel = 0f;
        /// <summary>
        /// Last seen IsLoaded per chamber, indexed like Chambers, so FVRUpdate can spot changes.
        /// </summary>
        private bool[] _lastChamberLoadedStates;

        /// <summary>
        /// Editor context-menu action that copies inspector values from a second, plain Speedloader
        /// component on the same GameObject onto this one.
        /// </summary>
        [ContextMenu("Copy Settings From Base Speedloader")]
        public void CopySettingsFromBaseSpeedloader()
        {
                // Get all Speedloader components attached to this object
                Speedloader[] components = GetComponents<Speedloader>();
                Speedloader originalLoader = null;

                // Find the first component that is a plain Speedloader
                for (int i = 0; i < components.Length; i++)
                {
                        // The exact type test skips this component and any other Speedloader
                        // subclass, so only a base Speedloader can be the source.
                        if (components[i] != this && components[i].GetType() == typeof(Speedloader))
                        {
                                originalLoader = components[i];
                                break;
                        }
                }

                if (originalLoader == null)
                {
                        Debug.LogWarning("[RealisticSpeedloader] No original Speedloader component found on this GameObject to copy from!");
                        return;
                }

                // --- Copy FVRInteractiveObject & FVRPhysicalObject Properties ---
                this.ControlType = originalLoader.ControlType;
                this.IsSimpleInteract = originalLoader.IsSimpleInteract;
                this.HandlingGrabSound = originalLoader.HandlingGrabSound;
                this.HandlingReleaseSound = originalLoader.HandlingReleaseSound;
                this.PoseOverride = originalLoader.PoseOverride;
                this.QBPoseOverride = originalLoader.QBPoseOverride;
                this.PoseOverride_Touch = originalLoader.PoseOverride_Touch;
                this.UseGrabPointChild = originalLoader.UseGrabPointChild;
                this.UseGripRotInterp = originalLoader.UseGripRotInterp;
                this.PositionInterpSpeed = originalLoader.PositionInterpSpeed;
                this.RotationInterpSpeed = originalLoader.RotationInterpSpeed;
                this.EndInteractionIfDistant = originalLoader.EndInteractionIfDistant;
                this.EndInteractionDistance = originalLoader.EndInteractionDistance;
                this.UXGeo_Hover = originalLoader.UXGeo_Hover;
                this.UXGeo_Held = originalLoader.UXGeo_Held;
                this.UseFilteredHandTransform = originalLoader.UseFilteredHandTransform;
                this.UseFilteredHandPosition = originalLoader.UseFilteredHandPosition;
                this.UseFilteredHandRotation = originalLoader.UseFilteredHandRotation;
                this.UseSecondStepRotationFiltering = originalLoader.UseSecondStepRotationFiltering;
                this.ObjectWrapper = originalLoader.ObjectWrapper;
                this.SpawnLockable = originalLoader.SpawnLockable;
                this.Harnessable = originalLoader.Harnessable;
                this.HandlingReleaseIntoSlotSound = originalLoader.HandlingReleaseIntoSlotSound;
                this.Size = originalLoader.Size;
                this.QBSlotType = originalLoader.QBSlotType;
                this.DoesReleaseOverrideVelocity = originalLoader.DoesReleaseOverrideVelocity;
                this.DoesReleaseAddVelocity = originalLoader.DoesReleaseAddVelocity;
                this.ThrowVelMultiplier = originalLoader.ThrowVelMultiplier;
                this.ThrowAngMultiplier = originalLoader.ThrowAngMultiplier;
                this.MoveIntensity = originalLoader.MoveIntensity;
                this.RotIntensity = originalLoader.RotIntensity;
                this.UsesGravity = originalLoader.UsesGravity;
                this.DependantRBs = originalLoader.DependantRBs;
                this.DistantGrabbable = originalLoader.DistantGrabbable;
                this.IsDebug = originalLoader.IsDebug;
                this.IsKinematicLocked = originalLoader.IsKinematicLocked;
                this.DoesQuickbeltSlotFollowHead = originalLoader.DoesQuickbeltSlotFollowHead;
                this.IsInWater = originalLoader.IsInWater;
                this.CollisionSound = originalLoader.CollisionSound;
                this.IsPickUpLocked = originalLoader.IsPickUpLocked;
                this.OverridesObjectToHand = originalLoader.OverridesObjectToHand;

                // --- Copy Speedloader Properties ---
                this.SLType = originalLoader.SLType;
                if (originalLoader.Chambers != null)
                {
                        // Builds a new list that holds the same SpeedloaderChamber objects, so
                        // both components share the chambers while the lists themselves stay
                        // separate.
                        this.Chambers = new List<SpeedloaderChamber>(originalLoader.Chambers);
                }
                this.ProfileOverride = originalLoader.ProfileOverride;
                this.IsPretendingToBeAMagazine = originalLoader.IsPretendingToBeAMagazine;
                this.forwardEjectionDisplacement = originalLoader.forwardEjectionDisplacement;
                this.InjectsOnInsertion = originalLoader.InjectsOnInsertion;
                this.CanManuallyEjectRounds = originalLoader.CanManuallyEjectRounds;
                this.IgnoreAlignmentCheck = originalLoader.IgnoreAlignmentCheck;

                Debug.Log("[RealisticSpeedloader] Successfully copied all settings from base Speedloader!");
        }

        public override void Start()
        {
                base.Start();
                // Takes a snapshot of the initial loaded states so FVRUpdate only reacts to later
                // changes, and draws each chamber once to match its state.
                if (Chambers != null && Chambers.Count > 0)
                {
                        _lastChamberLoadedStates = new bool[Chambers.Count];
                        for (int i = 0; i < Chambers.Count; i++)
                        {
                                if (Chambers[i] != null)
                                {
                                        _lastChamberLoadedStates[i] = Chambers[i].IsLoaded;
                                        Chambers[i].UpdateViz();
                                }
                        }
                }
        }

        // ==========================================
        // SESSION-ACTIVE ENGAGEMENT LOGIC
        // ==========================================

        public override void UpdateInteraction(FVRViveHand hand)
        {
                // While engaged, base.UpdateInteraction is not called, so the hand no longer
                // drives the pose; ProcessGuidedPush sets position and rotation directly.
                if (_isEngaged)
                {
                        // Find where this speedloader is meant to be loaded
                        Transform targetTransform = null;
                        Vector3 rearFacePoint = Vector3.zero;

                        // The target is checked again every frame: a revolver cylinder must still
                        // be interactable, and a shotgun must still have no cylinder and no eject
                        // delay running.
                        if (_activeCylinder != null && _activeCylinder.IsInteractable())
                        {
                                targetTransform = _activeCylinder.transform;
                                rearFacePoint = GetCylinderRearFace(_activeCylinder);
                        }
                        else if (_activeRSTrigger != null && _activeRSTrigger.Shotgun != null && !_activeRSTrigger.Shotgun.CylinderLoaded && _activeRSTrigger.Shotgun.EjectDelay <= 0f)
                        {
                                targetTransform = _activeRSTrigger.transform;
                                rearFacePoint = GetShotgunRearFace(_activeRSTrigger.Shotgun);
                        }
                        else
                        {
                                // Target no longer valid
                                DisengageFromCylinder();
                                // After disengaging, the base update runs in the same frame so the
                                // object goes back to following the hand at once.
                                base.UpdateInteraction(hand);
                                return;
                        }

                        ProcessGuidedPush(hand, targetTransform, rearFacePoint);
                }
                else
                {
                        base.UpdateInteraction(hand);
                }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
                if (_isEngaged)
                {
                        DisengageFromCylinder();
                }
                // Releasing the speedloader is the only place _hasLoaded is cleared, which lets it
                // engage again after being grabbed anew.
                _hasLoaded = false;
                base.EndInteraction(hand);
        }

        public override void FVRUpdate()
        {
                base.FVRUpdate();

                // Refresh chamber visuals whenever a chamber's loaded state changes
                if (Chambers != null)
                {
                        // A missing array or a change in chamber count rebuilds the array as all
                        // false. On the next pass every chamber that is loaded then differs and
                        // gets its visual refreshed; for example, 6 chambers with 4 loaded give 4
                        // UpdateViz calls.
                        if (_lastChamberLoadedStates == null || _lastChamberLoadedStates.Length != Chambers.Count)
                        {
                                _lastChamberLoadedStates = new bool[Chambers.Count];
                        }
                        for (int i = 0; i < Chambers.Count; i++)
                        {
                                // The bounds check guards chambers added between the resize and
                                // this loop.
                                if (Chambers[i] != null && i < _lastChamberLoadedStates.Length)
                                {
                                        if (Chambers[i].IsLoaded != _lastChamberLoadedStates[i])
                                        {
                                                _lastChamberLoadedStates[i] = Chambers[i].IsLoaded;
                                                Chambers[i].UpdateViz();
                                        }
                                }
                        }
                }
        }

        // ==========================================
        // TRIGGER DETECTION
        // ==========================================

        public void OnTriggerEnter(Collider c)
        {
                // No engagement while stored in a quickbelt slot, while already locked to a
                // target, or after a load until the hand lets go.
                if (QuickbeltSlot != null || _isEngaged || _hasLoaded) return;
                // The first chamber's round type stands for the whole speedloader in both
                // compatibility checks below.
                if (Chambers == null || Chambers.Count == 0 || Chambers[0] == null) return;

                // 1. Detect Revolver Cylinder
                RevolverCylinder cyl = c.GetComponent<RevolverCylinder>();
                // The search widens from the collider to its parents and then its children, since
                // the trigger collider may sit anywhere in the firearm's hierarchy.
                if (cyl == null) cyl = c.GetComponentInParent<RevolverCylinder>();
                if (cyl == null) cyl = c.GetComponentInChildren<RevolverCylinder>();

                if (cyl != null && cyl.IsInteractable() && cyl.Revolver != null && cyl.Revolver.RoundType == Chambers[0].Type)
                {
                        // Any chamber holding a round blocks engagement. The player instead gets a
                        // haptic buzz and a hammer-hit sound at volume 0.8.
                        if (!IsCylinderClear(cyl))
                        {
                                if (m_hand != null)
                                {
                                        m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
                                }
                                cyl.Revolver.PlayAudioEvent(FirearmAudioEventType.HammerHit, 0.8f);
                                return;
                        }

                        Vector3 rearFace = GetCylinderRearFace(cyl);
                        // Snapping needs both checks. With the defaults, a rear point 0.05 m away
                        // at 20° engages; at 0.1 m, or at 40°, it does not.
                        Vector3 toSL = rearFace - transform.position;
                        float angle = Vector3.Angle(transform.forward, cyl.transform.forward);

                        if (angle <= AngleTolerance && toSL.magnitude <= SnapDistance)
                        {
                                EngageCylinder(cyl, null);
                        }
                        // Returns even when the snap checks fail, so a collider that resolves to a
                        // matching revolver is never also tested as a shotgun.
                        return;
                }

                // 2. Detect Revolving Shotgun Trigger Housing
                RevolvingShotgunTrigger rst = c.GetComponent<RevolvingShotgunTrigger>();
                if (rst == null) rst = c.GetComponentInParent<RevolvingShotgunTrigger>();
                if (rst == null) rst = c.GetComponentInChildren<RevolvingShotgunTrigger>();

                if (rst != null && rst.Shotgun != null)
                {
                        // The reload-well tag may be on the touched collider or on the
                        // trigger-housing object itself.
                        bool isTriggerZone = c.gameObject.CompareTag("FVRFireArmReloadTriggerWell") || rst.gameObject.CompareTag("FVRFireArmReloadTriggerWell");
                        bool matchesRound = rst.Shotgun.RoundType == Chambers[0].Type;
                        bool matchesSLType = SLType == rst.Shotgun.SLType;
                        bool isEmpty = !rst.Shotgun.CylinderLoaded;
                        bool notEjecting = rst.Shotgun.EjectDelay <= 0f;

                        if (isTriggerZone && matchesRound && matchesSLType && isEmpty && notEjecting)
                        {
                                Vector3 rearFace = GetShotgunRearFace(rst.Shotgun);
                                Vector3 toSL = rearFace - transform.position;
                                float angle = Vector3.Angle(transform.forward, rst.transform.forward);

                                if (angle <= AngleTolerance && toSL.magnitude <= SnapDistance)
                                {
                                        EngageCylinder(null, rst);
                                }
                        }
                }
        }

        // ==========================================
        // ENGAGEMENT & GUIDANCE LOGIC
        // ==========================================

        private void EngageCylinder(RevolverCylinder cyl, RevolvingShotgunTrigger rst)
        {
                _activeCylinder = cyl;
                _activeRSTrigger = rst;
                _isEngaged = true;
                _hasLoaded = false;
                // Engagement starts at the entry end of the stroke, before ProcessGuidedPush first
                // measures the hand.
                _insertionTravel = InsertionStroke;

                if (RootRigidbody != null)
                {
                        // Kinematic mode stops physics from fighting the positions written each
                        // frame while locked.
                        RootRigidbody.isKinematic = true;
                }

                // Haptic feedback
                if (m_hand != null)
                {
                        m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
                }
                if (cyl != null && cyl.Revolver != null)
                {
                        // The grab sound plays through whichever firearm was engaged, at volume
                        // 1.2.
                        cyl.Revolver.PlayAudioEvent(FirearmAudioEventType.HandleGrab, 1.2f);
                }
                else if (rst != null && rst.Shotgun != null)
                {
                        rst.Shotgun.PlayAudioEvent(FirearmAudioEventType.HandleGrab, 1.2f);
                }
        }

        private void DisengageFromCylinder()
        {
                _isEngaged = false;
                _activeCylinder = null;
                _activeRSTrigger = null;

                if (RootRigidbody != null)
                {
                        // Physics is handed back so the speedloader can be held or dropped
                        // normally again.
                        RootRigidbody.isKinematic = false;
                }
        }

        private void ProcessGuidedPush(FVRViveHand hand, Transform targetTransform, Vector3 rearFacePoint)
        {
                // The target's forward axis is the insertion direction: the speedloader sits at
                // rearFacePoint minus this axis times the remaining travel.
                Vector3 targetAxis = targetTransform.forward;
                Vector3 handPos = hand.Input.Pos;

                // Project hand position onto mechanism's forward axis
                float travelFromRear = Vector3.Dot(rearFacePoint - handPos, targetAxis);

                // Disengage if the hand is pulled too far back from the mechanism
                if (travelFromRear > InsertionStroke + 0.04f)
                {
                        DisengageFromCylinder();
                        return;
                }

                // Clamp travel progress [InsertionStroke (entry) -> 0 (fully seated)]
                _insertionTravel = Mathf.Clamp(travelFromRear, 0f, InsertionStroke);

                // Force the speedloader to glide forward strictly along mechanism axis
                Vector3 lockedPos = rearFacePoint - (targetAxis * _insertionTravel);
                transform.position = lockedPos;
                // Copying the target's rotation keeps the speedloader square to the chambers for
                // the whole stroke, whatever the hand's rotation is.
                transform.rotation = targetTransform.rotation;

                // Check if fully seated to trigger load
                if (_insertionTravel <= 0.004f && !_hasLoaded)
                {
                        _hasLoaded = true;
                        ExecuteLoad(hand);
                }
        }

        private void ExecuteLoad(FVRViveHand hand)
        {
                if (hand != null)
                {
                        hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }

                if (_activeCylinder != null)
                {
                        if (_activeCylinder.Revolver != null)
                        {
                                _activeCylinder.Revolver.PlayAudioEvent(FirearmAudioEventType.MagazineIn, 1.0f);
                        }

                        // The revolver cylinder takes the rounds from this speedloader. The
                        // speedloader object stays in the hand afterwards and is not destroyed
                        // here.
                        _activeCylinder.LoadFromSpeedLoader(this);

                        DisengageFromCylinder();
                }
                else if (_activeRSTrigger != null && _activeRSTrigger.Shotgun != null)
                {
                        // Kept here because releasing the hand ends the interaction, which
                        // disengages and clears _activeRSTrigger.
                        RevolvingShotgun shotgun = _activeRSTrigger.Shotgun;
                        if (hand != null)
                        {
                                // The hand is released before the cylinder is handed to the
                                // shotgun, so the object is no longer held when it is destroyed.
                                hand.EndInteractionIfHeld(this);
                        }

                        shotgun.LoadCylinder(this);

                        // Called again because the hand-release path is not guaranteed to have
                        // disengaged, for example when hand is null.
                        DisengageFromCylinder();

                        // The whole speedloader object is removed once the shotgun has been given
                        // it as its cylinder.
                        Destroy(this.gameObject);
                }
        }

        // ==========================================
        // UTILITY METHODS
        // ==========================================

        private Vector3 GetCylinderRearFace(RevolverCylinder cylinder)
        {
                // Returns the average position of the revolver's non-null chambers. For example,
                // chambers at x = -1 and x = +1 give x = 0. Null entries are left out of both the
                // sum and the count.
                if (cylinder.Revolver != null && cylinder.Revolver.Chambers != null && cylinder.Revolver.Chambers.Length > 0)
                {
                        Vector3 sum = Vector3.zero;
                        int count = 0;
                        for (int i = 0; i < cylinder.Revolver.Chambers.Length; i++)
                        {
                                if (cylinder.Revolver.Chambers[i] != null)
                                {
                                        sum += cylinder.Revolver.Chambers[i].transform.position;
                                        count++;
                                }
                        }
                        if (count > 0)
                        {
                                return sum / count;
                        }
                }
                // Used when there are no chambers or all are null, so the caller always gets a
                // point.
                return cylinder.transform.position;
        }

        private Vector3 GetShotgunRearFace(RevolvingShotgun shotgun)
        {
                // Same averaging as for a revolver, but it falls back in stages: the cylinder
                // mount point, then the shotgun's own transform, then this speedloader's own
                // position.
                if (shotgun != null && shotgun.Chambers != null && shotgun.Chambers.Length > 0)
                {
                        Vector3 sum = Vector3.zero;
                        int count = 0;
                        for (int i = 0; i < shotgun.Chambers.Length; i++)
                        {
                                if (shotgun.Chambers[i] != null)
                                {
                                        sum += shotgun.Chambers[i].transform.position;
                                        count++;
                                }
                        }
                        if (count > 0)
                        {
                                return sum / count;
                        }
                }
                if (shotgun != null && shotgun.CyclinderMountPoint != null)
                {
                        return shotgun.CyclinderMountPoint.position;
                }
                // With a null shotgun this returns the speedloader's own position, which puts the
                // rear point at the object itself.
                return shotgun != null ? shotgun.transform.position : transform.position;
        }

        /// <summary>
        /// Used only for revolvers: the shotgun path checks that no cylinder is loaded instead.
        /// </summary>
        private bool IsCylinderClear(RevolverCylinder cylinder)
        {
                if (cylinder == null || cylinder.Revolver == null || cylinder.Revolver.Chambers == null)
                {
                        // A revolver whose data cannot be inspected is treated as blocked, so
                        // engagement is refused instead of risking a load into an unknown
                        // cylinder.
                        return false;
                }
                for (int i = 0; i < cylinder.Revolver.Chambers.Length; i++)
                {
                        FVRFireArmChamber chamber = cylinder.Revolver.Chambers[i];
                        // IsFull is what blocks here. Chambers that are null, or not full, do not
                        // stop the speedloader.
                        if (chamber != null && chamber.IsFull)
                        {
                                return false;
                        }
                }
                return true;
        }
}
