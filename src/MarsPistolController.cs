/*
 * Drives the barrel, rotating bolt and elevator lifter of a long-recoil pistol, and moves the
 * visible cartridge, all based on where the slide sits along its local Z axis. A five-state
 * machine in Update advances this each frame. Start records the slide's forward and rear Z. Each
 * frame the slide position becomes a 0–1 rearward progress, which both Update and LateUpdate use.
 * Update poses the parts and calls Handgun to extract, hold, eject and release. LateUpdate then
 * places the proxy cartridge for the same state before rendering. The chambered round is pulled
 * out when a cycle starts and put back just before ejection, or on cancel, disable or reset.
 */
using UnityEngine;
using FistVR;

public class MarsPistolController : MonoBehaviour
{
    [Header("Component References")]
    [Tooltip("The main Handgun component on this weapon.")]
    public Handgun Handgun;

    [Tooltip("The HandgunSlide component on this weapon.")]
    public HandgunSlide Slide;

    [Tooltip("The physical barrel transform that recoils linearly with the slide.")]
    public Transform Barrel;

    [Tooltip("The elevator lift mechanism transform.")]
    public Transform Elevator;

    [Header("Rotating Bolt Settings")]
    [Tooltip("The rotating bolt transform (with rear wings) childed under the slide.")]
    public Transform Bolt;

    /// <summary>
    /// Recoiling lerps the barrel from this position toward BarrelLocalPos_Rear by rearward
    /// progress, and BarrelReturning lerps it back. Every other state snaps the barrel here.
    /// </summary>
    [Tooltip("Local position of the barrel when fully forward in battery.")]
    public Vector3 BarrelLocalPos_Forward;

    [Tooltip("Local position of the barrel when fully recoiled to the rear.")]
    public Vector3 BarrelLocalPos_Rear;

    /// <summary>
    /// ApplyElevatorTransform reads this as Euler angles or as a local position depending on
    /// ElevatorMotion; it is the pose at progress 0.
    /// </summary>
    [Tooltip("Local Euler angles (if rotating) or local position (if translating) of the elevator when lowered.")]
    public Vector3 ElevatorLocal_Down;

    [Tooltip("Local Euler angles (if rotating) or local position (if translating) of the elevator when lifted.")]
    public Vector3 ElevatorLocal_Up;

    [Header("Cartridge Waypoint Transforms")]
    [Tooltip("Position where the cartridge sits at the top of the magazine before extraction.")]
    public Transform RoundPos_Magazine;

    [Tooltip("Transform childed directly under the Lifter where the cartridge nests inside the cradle.")]
    public Transform RoundPos_OnLifter;

    [Tooltip("Position where the cartridge is fully seated inside the chamber.")]
    public Transform RoundPos_Chamber;

    [Header("Audio Events")]
    [Tooltip("Audio event played when the elevator raises a cartridge.")]
    public AudioEvent AudioElevatorUp;

    [Tooltip("Audio event played when the elevator drops back down.")]
    public AudioEvent AudioElevatorDown;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Whether the bolt and rear wings rotate during unlocking and locking.")]
    public bool UsesRotatingBolt = true;

    /// <summary>
    /// Pose at bolt progress 0; BoltLocalRot_Unlocked is the pose at progress 1.
    /// </summary>
    [Tooltip("Local Euler angles of the bolt when locked in battery.")]
    public Vector3 BoltLocalRot_Locked = Vector3.zero;

    [Tooltip("Local Euler angles of the bolt when unlocked at the rear.")]
    public Vector3 BoltLocalRot_Unlocked = new Vector3(0, 0, 45.0f);

    /// <summary>
    /// On the way back, rearward progress from this value to 1 is mapped onto bolt progress 0–1.
    /// With 0.8, a slide 90% back gives bolt progress 0.5.
    /// </summary>
    [Tooltip("Slide rearward progress where the bolt begins rotating to unlock.")]
    [Range(0.5f, 0.95f)]
    public float BoltUnlockThreshold = 0.8f;

    [Header("Barrel Recoil Coordinates")]
    [Tooltip("Whether the barrel physically recoils linearly with the slide (authentic long recoil).")]
    public bool BarrelReciprocates = true;

    /// <summary>
    /// Barrel progress gained per second through MoveTowards. At 12, a full return from the rear
    /// takes about 1/12 of a second.
    /// </summary>
    [Tooltip("Speed at which the barrel returns forward under its own spring tension.")]
    public float BarrelReturnSpeed = 12.0f;

    public enum ElevatorMotionType
    {
        Rotation,
        Translation
    }

    [Header("Elevator Motion Settings")]
    [Tooltip("Whether the elevator moves via rotation (pivoting on an axle) or linear translation.")]
    public ElevatorMotionType ElevatorMotion = ElevatorMotionType.Rotation;

    /// <summary>
    /// Elevator progress per second. At 15 a full lift takes about 0.067 s; at ElevatorDropSpeed 25
    /// a full drop takes about 0.04 s.
    /// </summary>
    [Tooltip("Speed at which the elevator raises the fresh cartridge.")]
    public float ElevatorLiftSpeed = 15.0f;

    [Tooltip("Speed at which the elevator lowers back down.")]
    public float ElevatorDropSpeed = 25.0f;

    /// <summary>
    /// Compared with 1 minus rearward progress. At 0.25 the lifter stays up until the slide is at
    /// most 75% of the way back.
    /// </summary>
    [Tooltip("Slide forward progress (0 = at rear, 1 = in battery) where the lifter begins lowering down.")]
    [Range(0, 1)]
    public float ElevatorDropStartProgress = 0.25f;

    [Header("Feeding Parametrization")]
    [Tooltip("Slide rearward threshold where the bolt claws start pulling the cartridge backward from the magazine.")]
    [Range(0.01f, 0.5f)]
    public float ExtractionThreshold = 0.05f;

    [Header("Editor Testing Controls")]
    [Tooltip("Check this box during Play Mode to trigger an automated recoil preview.")]
    public bool TriggerRecoilTest = false;

    /// <summary>
    /// Local Z units per second that UpdateEditorSimulationSlide moves the slide.
    /// </summary>
    [Tooltip("Speed at which the slide translates during editor preview testing.")]
    public float SimulationSlideSpeed = 16.0f;

    // Internal animation states
    public enum MarsState
    {
        LockedForward,      // Barrel and slide forward in battery, lifter down
        Recoiling,          // Slide translating rear, barrel translating rear
        BarrelReturning,    // Barrel returning forward, slide rear, lifter still down
        ElevatorLifting,    // Barrel forward, lifter raising cartridge, slide rear
        SlideReturning      // Barrel forward, lifter skyward clear of face, slide returning forward
    }

    /// <summary>
    /// Only TransitionToState and ResetMechanisms change this; Update and LateUpdate both branch on
    /// it.
    /// </summary>
    private MarsState _currentState = MarsState.LockedForward;
    /// <summary>
    /// Barrel position along its travel: 1 means forward in battery, 0 means fully rearward.
    /// </summary>
    private float _currentBarrelProgress = 1.0f;
    /// <summary>
    /// Elevator position: 0 means down, 1 means up.
    /// </summary>
    private float _currentElevatorProgress = 0.0f;
    /// <summary>
    /// True once this cycle's extraction found a round in the magazine. ElevatorLifting and
    /// UpdateEditorSimulationSlide read it to decide on last-round hold-open.
    /// </summary>
    private bool _hasExtractedThisCycle = false;

    // Slide coordinates (calculated dynamically in Start)
    private float _slideZ_forward = 0.0f;
    private float _slideZ_rear = 0.0f;

    // Caching transforms and states
    private FVRFirearmMovingProxyRound _cachedProxy = null;
    /// <summary>
    /// Set by SimulateRecoilCycle. It makes Update drive the slide itself and start the cycle
    /// without real slide motion. It is cleared when the cycle completes or on reset.
    /// </summary>
    private bool _isSimulatingRecoil = false;
    /// <summary>
    /// Round taken out of the chamber when the cycle starts. ExecuteDelayedEjection or
    /// RestoreChamberRound puts it back, and either one clears this field.
    /// </summary>
    private FVRFireArmRound _interceptedChamberRound = null;
    /// <summary>
    /// The chamber's spent flag is saved separately so it can be reapplied with the round.
    /// </summary>
    private bool _interceptedChamberWasSpent = false;
    /// <summary>
    /// Keeps the elevator-down sound to one play per SlideReturning pass.
    /// </summary>
    private bool _hasPlayedElevatorDownSound = false;

    /// <summary>
    /// Fills missing references from this object and its children, and turns off the tilting-barrel
    /// behaviour before Start runs.
    /// </summary>
    private void Awake()
    {
        if (Handgun == null)
        {
            Handgun = GetComponent<Handgun>();
        }
        if (Slide == null)
        {
            Slide = GetComponentInChildren<HandgunSlide>();
        }
        if (Handgun != null)
        {
            Handgun.HasTiltingBarrel = false;
        }
    }

    /// <summary>
    /// With either reference missing the component disables itself, so Update and LateUpdate never
    /// run without them.
    /// </summary>
    private void Start()
    {
        if (Handgun == null || Slide == null)
        {
            Debug.LogError("[MarsPistolController] Critical Handgun or Slide reference missing. Disabling controller.");
            enabled = false;
            return;
        }

        // Ensure standard tilt barrel is disabled
        Handgun.HasTiltingBarrel = false;

        // Parameterize slide dimensions dynamically
        if (Slide.Point_Slide_Forward != null)
        {
            _slideZ_forward = Slide.Point_Slide_Forward.localPosition.z;
        }
        else
        {
            // Without a forward point, the slide's local Z at Start is taken as battery, so the
            // slide must be forward when Start runs.
            _slideZ_forward = Slide.transform.localPosition.z;
        }

        if (Slide.Point_Slide_Rear != null)
        {
            _slideZ_rear = Slide.Point_Slide_Rear.localPosition.z;
        }
        else
        {
            // All progress values are relative to this span. If the rear point is absent, the rear
            // end is placed 0.08 local units behind forward.
            _slideZ_rear = _slideZ_forward - 0.08f; // Default travel of 80mm
        }

        // The proxy is looked up before the reset pose is applied; LateUpdate retries the lookup
        // if it fails here.
        LocateProxyRound();
        ResetMechanisms();
    }

    private void Update()
    {
        if (TriggerRecoilTest)
        {
            TriggerRecoilTest = false;
            SimulateRecoilCycle();
        }

        // Without an Elevator the whole state machine stops, not only the lifter animation.
        if (Slide == null || Elevator == null)
            return;

        if (_isSimulatingRecoil)
        {
            UpdateEditorSimulationSlide();
        }

        // Calculate normalized rearward slide progress (0.0 = fully forward, 1.0 = fully rearward)
        float currentSlideZ = Slide.transform.localPosition.z;
        // InverseLerp from forward to rear Z. With forward 0, rear -0.08 and the slide at -0.02,
        // rearward progress is 0.25.
        float rearwardProgress = Mathf.Clamp01(Mathf.InverseLerp(_slideZ_forward, _slideZ_rear, currentSlideZ));
        float forwardProgress = Mathf.Clamp01(1.0f - rearwardProgress);

        switch (_currentState)
        {
            // The rest pose is reapplied every frame and the extraction flag is cleared, ready for
            // the next cycle.
            case MarsState.LockedForward:
                if (Barrel != null && BarrelReciprocates) Barrel.localPosition = BarrelLocalPos_Forward;
                ApplyElevatorTransform(0f);
                ApplyBoltTransform(0f); // Bolt in battery
                _currentBarrelProgress = 1.0f;
                _currentElevatorProgress = 0f;
                _hasExtractedThisCycle = false;

                // Check for motion start (slide moves rearward or is manually pulled)
                if (Slide.GetSlideSpeed() < -0.1f || rearwardProgress > 0.05f || Slide.CurPos > HandgunSlide.SlidePos.Forward || _isSimulatingRecoil)
                {
                    // Any of the four conditions starts a cycle: slide moving backward, slide over
                    // 5% back, slide not reported Forward, or a simulation running. The round
                    // comes out of the chamber before Recoiling begins so it cannot be ejected
                    // early.
                    InterceptChamberRound();
                    TransitionToState(MarsState.Recoiling);
                }
                break;

            case MarsState.Recoiling:
                // Phase 1: Slide recoils rearward, barrel hitched and recoiling rearward with it
                if (Barrel != null && BarrelReciprocates)
                {
                    Barrel.localPosition = Vector3.Lerp(BarrelLocalPos_Forward, BarrelLocalPos_Rear, rearwardProgress);
                }
                _currentBarrelProgress = 1.0f - rearwardProgress;

                // Rotate bolt rear to unlock early in recoil
                float unlockProgress = Mathf.Clamp01(Mathf.InverseLerp(BoltUnlockThreshold, 1.0f, rearwardProgress));
                // The bolt stays locked until rearward progress passes BoltUnlockThreshold, then
                // turns over the remaining travel to reach full unlock at the rear.
                ApplyBoltTransform(unlockProgress);

                // Check extraction threshold to pull cartridge into lifter cradle
                if (!_hasExtractedThisCycle && rearwardProgress >= ExtractionThreshold)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[MarsPistolController] Bolt claws extracting cartridge backward into lifter cradle at progress {rearwardProgress:F2}");
                    }

                    // Extract next round from magazine into lifter proxy; the flag records whether
                    // a round was really there to take.
                    _hasExtractedThisCycle = Handgun.Magazine != null && Handgun.Magazine.HasARound();
                    // The flag is computed before ExtractRound runs, so it reflects whether the
                    // magazine held a round at the moment of extraction.
                    Handgun.ExtractRound();
                }

                // Check if recoil reached maximum rear or travel limit
                if (Slide.CurPos >= HandgunSlide.SlidePos.LockedToRear || rearwardProgress >= 0.95f)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MarsPistolController] Full rear recoil reached. Locking bolt rearward and releasing barrel forward.");
                    }
                    
                    // Reaching 95% rearward counts as full travel even if the slide never reports
                    // LockedToRear. The slide catch is engaged so the slide stays back while the
                    // barrel returns alone, and barrel progress is zeroed so BarrelReturning
                    // starts from the rear.
                    ApplyBoltTransform(1.0f);
                    Handgun.IsSlideLockExternalPushedUp = true;
                    Handgun.EngageSlideRelease();
                    _currentBarrelProgress = 0f;
                    
                    TransitionToState(MarsState.BarrelReturning);
                }
                else if (rearwardProgress < 0.02f && Slide.CurPos == HandgunSlide.SlidePos.Forward && !_isSimulatingRecoil)
                {
                    // Recoil cancelled
                    RestoreChamberRound();
                    // Reached only outside simulation, when the slide is back under 2% and reports
                    // Forward before full travel. The round has just been put back, so no ejection
                    // happens.
                    TransitionToState(MarsState.LockedForward);
                }
                break;

            case MarsState.BarrelReturning:
                // Phase 2: Slide held open, bolt locked rearward, barrel recoil spring pulls barrel forward
                Handgun.IsSlideLockExternalPushedUp = true;
                Handgun.EngageSlideRelease();
                ApplyBoltTransform(1.0f);

                // Advance barrel forward along the rail toward battery
                _currentBarrelProgress = Mathf.MoveTowards(_currentBarrelProgress, 1.0f, Time.deltaTime * BarrelReturnSpeed);
                // At BarrelReturnSpeed 12 and 60 frames per second, progress rises by 0.2 per
                // frame, so the barrel returns in about five frames.
                if (Barrel != null && BarrelReciprocates)
                {
                    Barrel.localPosition = Vector3.Lerp(BarrelLocalPos_Rear, BarrelLocalPos_Forward, _currentBarrelProgress);
                }

                // Once barrel locks in battery, execute delayed ejection and trip elevator lift
                if (_currentBarrelProgress >= 1.0f)
                {
                    if (Barrel != null && BarrelReciprocates)
                    {
                        Barrel.localPosition = BarrelLocalPos_Forward;
                    }
                    // The held round goes back into the chamber and is ejected in the same step,
                    // so it leaves only once the barrel is back in battery.
                    ExecuteDelayedEjection();

                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MarsPistolController] Barrel locked into forward battery. Tripping elevator lift.");
                    }

                    PlaySoundSafe(AudioElevatorUp, Elevator.position);
                    // Lifting always starts from the down position.
                    _currentElevatorProgress = 0f;
                    TransitionToState(MarsState.ElevatorLifting);
                }
                break;

            case MarsState.ElevatorLifting:
                // Phase 3: Barrel forward, bolt locked rearward, lifter rotates up to deliver cartridge, slide held open
                Handgun.IsSlideLockExternalPushedUp = true;
                Handgun.EngageSlideRelease();

                if (Barrel != null && BarrelReciprocates)
                {
                    Barrel.localPosition = BarrelLocalPos_Forward;
                }
                ApplyBoltTransform(1.0f);

                // Advance lifter from down to up
                _currentElevatorProgress = Mathf.MoveTowards(_currentElevatorProgress, 1.0f, Time.deltaTime * ElevatorLiftSpeed);
                // At ElevatorLiftSpeed 15 and 60 frames per second, progress rises by 0.25 per
                // frame, so the lift takes four frames.
                ApplyElevatorTransform(_currentElevatorProgress);

                // Wait until lifter points cartridge fully upward
                if (_currentElevatorProgress >= 1.0f)
                {
                    ApplyElevatorTransform(1.0f);

                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MarsPistolController] Elevator fully raised. Releasing slide forward.");
                    }
                    
                    // Hold-open applies only if the slide supports it and the magazine is missing
                    // or empty now.
                    bool hasLastRoundHoldOpen = Slide.HasLastRoundSlideHoldOpen && (Handgun.Magazine == null || !Handgun.Magazine.HasARound());
                    
                    // The slide stays caught only when no round came from the magazine this cycle.
                    // If the last round was extracted, the slide is released so it can chamber
                    // that round.
                    if (hasLastRoundHoldOpen && !_hasExtractedThisCycle)
                    {
                        Handgun.IsSlideLockExternalPushedUp = false;
                        Handgun.EngageSlideRelease();
                        if (EnableDebugLogging)
                        {
                            Debug.Log("[MarsPistolController] Hold-open enabled on slide. Slide locked on empty.");
                        }
                    }
                    else
                    {
                        Handgun.IsSlideLockExternalPushedUp = false;
                        Handgun.DropSlideRelease();
                    }
                    
                    // Cleared here so the down sound can play once during the coming return.
                    _hasPlayedElevatorDownSound = false;
                    TransitionToState(MarsState.SlideReturning);
                }
                break;

            case MarsState.SlideReturning:
                // Phase 4: Slide forward over lifted cartridge (pushing it into chamber), lifter drops vertically once slide clears
                if (Barrel != null && BarrelReciprocates)
                {
                    Barrel.localPosition = BarrelLocalPos_Forward;
                }
                
                // Bolt rotates forward to lock after slide passes unlock threshold
                float returnUnlockProgress = Mathf.Clamp01(Mathf.InverseLerp(0f, BoltUnlockThreshold, rearwardProgress));
                // On the return the bolt maps rearward progress 0–BoltUnlockThreshold instead. It
                // stays fully unlocked behind the threshold and closes as the slide comes forward.
                // With 0.8, a slide 40% back gives bolt progress 0.5.
                ApplyBoltTransform(returnUnlockProgress);

                // Evaluate dropping phase
                if (forwardProgress >= ElevatorDropStartProgress)
                {
                    // The lifter only descends once the slide has come forward past
                    // ElevatorDropStartProgress. Before that, the else branch holds it fully up.
                    _currentElevatorProgress = Mathf.MoveTowards(_currentElevatorProgress, 0f, Time.deltaTime * ElevatorDropSpeed);
                    ApplyElevatorTransform(_currentElevatorProgress);

                    // The sound fires at 0.1 rather than 0, and the flag stops it repeating while
                    // progress rests at zero.
                    if (_currentElevatorProgress <= 0.1f && !_hasPlayedElevatorDownSound)
                    {
                        // Lifter has reached the down position
                        PlaySoundSafe(AudioElevatorDown, Elevator.position);
                        _hasPlayedElevatorDownSound = true;
                    }
                }
                else
                {
                    ApplyElevatorTransform(1.0f);
                }

                // Return to locked forward state when slide reaches battery
                if (Slide.CurPos == HandgunSlide.SlidePos.Forward || rearwardProgress <= 0.05f)
                {
                    // The cycle ends when the slide reports Forward or is within 5% of battery.
                    // The lifter and bolt are snapped to rest even if the drop had not finished.
                    ApplyElevatorTransform(0f);
                    ApplyBoltTransform(0f); // Bolt locked forward in barrel

                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MarsPistolController] Cycle complete. Bolt locked into barrel.");
                    }

                    // Clearing the flag here ends a simulated cycle after one full pass.
                    _isSimulatingRecoil = false;
                    TransitionToState(MarsState.LockedForward);
                }
                break;
        }
    }

    /// <summary>
    /// Runs after Update, so the proxy is placed for the state Update chose this frame. It does
    /// nothing unless all three waypoints are set and the proxy exists, is full and has a
    /// ProxyRound.
    /// </summary>
    private void LateUpdate()
    {
        if (Handgun == null || Slide == null)
            return;

        // Ensure visual cartridge matches current state frame prior to rendering
        if (RoundPos_Magazine == null || RoundPos_OnLifter == null || RoundPos_Chamber == null)
        {
            return;
        }

        // While no proxy has been found, the lookup is retried every frame.
        if (_cachedProxy == null)
        {
            LocateProxyRound();
        }

        if (_cachedProxy == null || !_cachedProxy.IsFull || _cachedProxy.ProxyRound == null)
        {
            return;
        }

        // Rearward progress is recomputed from the slide's current Z, the same way Update computes
        // it.
        float currentSlideZ = Slide.transform.localPosition.z;
        float rearwardProgress = Mathf.Clamp01(Mathf.InverseLerp(_slideZ_forward, _slideZ_rear, currentSlideZ));

        switch (_currentState)
        {
            case MarsState.LockedForward:
                _cachedProxy.ProxyRound.position = RoundPos_Chamber.position;
                _cachedProxy.ProxyRound.rotation = RoundPos_Chamber.rotation;
                break;

            case MarsState.Recoiling:
                // The round travels from the magazine to the lifter cradle with the slide. At
                // rearward progress 0.5 it sits halfway and reaches the cradle at full travel.
                _cachedProxy.ProxyRound.position = Vector3.Lerp(RoundPos_Magazine.position, RoundPos_OnLifter.position, rearwardProgress);
                _cachedProxy.ProxyRound.rotation = Quaternion.Slerp(RoundPos_Magazine.rotation, RoundPos_OnLifter.rotation, rearwardProgress);
                break;

            case MarsState.BarrelReturning:
            case MarsState.ElevatorLifting:
                // The round tracks the lifter waypoint every frame, so it rides the elevator while
                // it rises.
                _cachedProxy.ProxyRound.position = RoundPos_OnLifter.position;
                _cachedProxy.ProxyRound.rotation = RoundPos_OnLifter.rotation;
                break;

            case MarsState.SlideReturning:
                float forwardProgress = Mathf.Clamp01(1.0f - rearwardProgress);
                // Forward progress 0, with the slide at the rear, leaves the round on the lifter;
                // progress 1 seats it in the chamber.
                _cachedProxy.ProxyRound.position = Vector3.Lerp(RoundPos_OnLifter.position, RoundPos_Chamber.position, forwardProgress);
                _cachedProxy.ProxyRound.rotation = Quaternion.Slerp(RoundPos_OnLifter.rotation, RoundPos_Chamber.rotation, forwardProgress);
                break;
        }
    }

    /// <summary>
    /// Acts only on a full chamber. It saves the round and its spent flag, then empties the
    /// chamber.
    /// </summary>
    private void InterceptChamberRound()
    {
        if (Handgun != null && Handgun.Chamber != null && Handgun.Chamber.IsFull)
        {
            _interceptedChamberRound = Handgun.Chamber.GetRound();
            _interceptedChamberWasSpent = Handgun.Chamber.IsSpent;

            // Remove from chamber so vanilla TimedUpdate/Update does not eject it rearward prematurely
            Handgun.Chamber.SetRound(null, false);
            
            if (EnableDebugLogging)
            {
                Debug.Log("[MarsPistolController] Intercepted chamber round to suppress premature rearward ejection.");
            }
        }
    }

    /// <summary>
    /// Puts the held round back with its spent flag and immediately calls EjectExtractedRound.
    /// Clearing the reference afterward makes a later RestoreChamberRound do nothing.
    /// </summary>
    private void ExecuteDelayedEjection()
    {
        if (_interceptedChamberRound != null && Handgun != null && Handgun.Chamber != null)
        {
            Handgun.Chamber.SetRound(_interceptedChamberRound, false);
            Handgun.Chamber.IsSpent = _interceptedChamberWasSpent;
            Handgun.EjectExtractedRound();
            
            _interceptedChamberRound = null;

            if (EnableDebugLogging)
            {
                Debug.Log("[MarsPistolController] Barrel reached battery. Delayed ejection executed forward of bolt face.");
            }
        }
    }

    /// <summary>
    /// Returns the held round to the chamber without ejecting it. With nothing held it does
    /// nothing, so repeated calls from cancel, reset and disable have no further effect.
    /// </summary>
    private void RestoreChamberRound()
    {
        if (_interceptedChamberRound != null && Handgun != null && Handgun.Chamber != null)
        {
            Handgun.Chamber.SetRound(_interceptedChamberRound, false);
            Handgun.Chamber.IsSpent = _interceptedChamberWasSpent;
            _interceptedChamberRound = null;

            if (EnableDebugLogging)
            {
                Debug.Log("[MarsPistolController] Restored un-ejected round back into chamber.");
            }
        }
    }

    /// <summary>
    /// Moves the slide transform in place of real slide motion: rearward during Recoiling, forward
    /// during SlideReturning. Other states leave it alone. The forward move is skipped under the
    /// same hold-open test ElevatorLifting uses, so the simulated slide stays back when the catch
    /// holds it.
    /// </summary>
    private void UpdateEditorSimulationSlide()
    {
        if (_currentState == MarsState.Recoiling)
        {
            // At 16 units per second and 60 frames per second, the step is about 0.27 per frame.
            // With the default 0.08 travel, the slide reaches the rear in one frame.
            float targetZ = Mathf.MoveTowards(Slide.transform.localPosition.z, _slideZ_rear, Time.deltaTime * SimulationSlideSpeed);
            Vector3 pos = Slide.transform.localPosition;
            pos.z = targetZ;
            Slide.transform.localPosition = pos;
        }
        else if (_currentState == MarsState.SlideReturning)
        {
            bool hasLastRoundHoldOpen = Slide.HasLastRoundSlideHoldOpen && (Handgun.Magazine == null || !Handgun.Magazine.HasARound());
            
            if (!hasLastRoundHoldOpen || _hasExtractedThisCycle)
            {
                float targetZ = Mathf.MoveTowards(Slide.transform.localPosition.z, _slideZ_forward, Time.deltaTime * SimulationSlideSpeed);
                Vector3 pos = Slide.transform.localPosition;
                pos.z = targetZ;
                Slide.transform.localPosition = pos;
            }
        }
    }

    /// <summary>
    /// Progress 0 is the Down pose and 1 is the Up pose. Rotation mode slerps between the two Euler
    /// vectors as quaternions; Translation mode lerps between them as positions.
    /// </summary>
    private void ApplyElevatorTransform(float progress)
    {
        if (Elevator == null)
            return;

        if (ElevatorMotion == ElevatorMotionType.Rotation)
        {
            Elevator.localRotation = Quaternion.Slerp(Quaternion.Euler(ElevatorLocal_Down), Quaternion.Euler(ElevatorLocal_Up), progress);
        }
        else
        {
            Elevator.localPosition = Vector3.Lerp(ElevatorLocal_Down, ElevatorLocal_Up, progress);
        }
    }

    /// <summary>
    /// Progress 0 is locked and 1 is unlocked. Nothing happens without a Bolt or when
    /// UsesRotatingBolt is off.
    /// </summary>
    private void ApplyBoltTransform(float unlockProgress)
    {
        if (Bolt == null || !UsesRotatingBolt)
            return;

        Bolt.localRotation = Quaternion.Slerp(Quaternion.Euler(BoltLocalRot_Locked), Quaternion.Euler(BoltLocalRot_Unlocked), unlockProgress);
    }

    /// <summary>
    /// Skips null events and catches any exception from SM.PlayGenericSound, so a failed sound does
    /// not stop the rest of Update.
    /// </summary>
    private void PlaySoundSafe(AudioEvent audioEvent, Vector3 position)
    {
        if (audioEvent == null)
            return;

        try
        {
            SM.PlayGenericSound(audioEvent, position);
        }
        catch
        {
            // Fallback if generic sound manager differs
        }
    }

    /// <summary>
    /// Looks up the proxy by name under the handgun's transform through Transform.Find and stops
    /// searching once one is cached.
    /// </summary>
    private void LocateProxyRound()
    {
        if (_cachedProxy != null)
            return;

        if (Handgun != null)
        {
            Transform proxyTransform = Handgun.transform.Find("m_proxyRound");
            if (proxyTransform != null)
            {
                _cachedProxy = proxyTransform.GetComponent<FVRFirearmMovingProxyRound>();
            }
        }
    }

    /// <summary>
    /// Every state change in Update goes through here, so debug logs show each transition.
    /// </summary>
    private void TransitionToState(MarsState newState)
    {
        if (EnableDebugLogging)
        {
            Debug.Log($"[MarsPistolController] State transition: {_currentState} -> {newState}");
        }
        _currentState = newState;
    }

    [ContextMenu("Simulate Recoil Cycle")]
    public void SimulateRecoilCycle()
    {
        _isSimulatingRecoil = true;
        if (Slide != null)
        {
            // Trigger manual slide knock to rear
            Slide.KnockToRear();
        }
    }

    /// <summary>
    /// Puts the held round back first, then sets the barrel, lifter and bolt to their rest poses
    /// and clears every cycle flag. The slide itself is not moved.
    /// </summary>
    public void ResetMechanisms()
    {
        RestoreChamberRound();

        if (Barrel != null && BarrelReciprocates)
        {
            Barrel.localPosition = BarrelLocalPos_Forward;
        }

        ApplyElevatorTransform(0f);
        ApplyBoltTransform(0f);

        _currentState = MarsState.LockedForward;
        _currentBarrelProgress = 1.0f;
        _currentElevatorProgress = 0.0f;
        _hasExtractedThisCycle = false;
        _isSimulatingRecoil = false;
        _hasPlayedElevatorDownSound = false;
    }

    /// <summary>
    /// Puts the held round back, clears the external slide lock and drops an engaged catch so the
    /// slide is not left held, then resets the mechanisms.
    /// </summary>
    private void OnDisable()
    {
        RestoreChamberRound();
        if (Handgun != null)
        {
            Handgun.IsSlideLockExternalPushedUp = false;
            if (Handgun.IsSlideCatchEngaged())
            {
                Handgun.DropSlideRelease();
            }
        }
        ResetMechanisms();
    }
}
