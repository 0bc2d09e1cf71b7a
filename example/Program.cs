// The example start: plays the game's part for every script (builds the objects, wakes them, steps
// frames, plays the hand and the physics) and prints one line per job with what the script did.
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

/// <summary>
/// Main runs eleven sections in turn. Each section builds its own objects through Rigs, drives them
/// frame by frame with Rigs.Steps at 1/90 s a frame, and prints numbered jobs.
/// </summary>
public static class Program
{
    public static void Main()
    {
        // The order of this array is the order the jobs print, since each section numbers its own
        // jobs. EngineLoop.Clear is called before each section, and Speedloader calls it once more
        // between its own parts.
        foreach (Action section in new Action[] { Bayonet, HandgunHelper, Stock, ClipRemoval, FlaregunBarrel, Ladder, Mars, Speedloader, Sheath, Decocker, Vaporizer })
        {
            EngineLoop.Clear();
            section();
        }
    }

    /// <summary>
    /// The number is right-aligned in two places, so job 7 prints as "job  7 ..." and job 12 prints
    /// as "job 12 ...".
    /// </summary>
    private static void Job(int number, string text) => Console.WriteLine($"job {number,2} {text}");

    /// <summary>
    /// Formats with at most two decimals and drops trailing zeros: 3f prints "3", 2.5f prints "2.5"
    /// and 0.126f prints "0.13".
    /// </summary>
    private static string F(float v) => v.ToString("0.##");

    private static void Bayonet()
    {
        Rigs.BayonetRig r = Rigs.BayonetRifle();
        r.Toggle.SimpleInteraction(r.Hand);
        // Read straight after the touch with no frame stepped, so this string shows only what
        // SimpleInteraction set synchronously.
        string atOnce = $"stab {r.Rifle.MP.CanNewStab}, blade {F(r.Rifle.MP.BladeLength)}, end {r.Rifle.MP.EndPoint.name}, stab damage {r.Rifle.MP.StabDamageBCP}, layer {r.BladeCollider.gameObject.layer}, in stab list {r.Rifle.MP.StabColliders.Contains(r.BladeCollider)}";
        Rigs.Steps(5);
        // The blade is created with identity rotation under an unrotated root, so this angle
        // starts at 0. It is sampled after 5 frames (about 0.06 s), then after 35 in all (about
        // 0.39 s).
        float midway = Vector3.Angle(Vector3.forward, r.Blade.forward);
        Rigs.Steps(30);
        float open = Vector3.Angle(Vector3.forward, r.Blade.forward);
        r.Toggle.SimpleInteraction(r.Hand);
        string stowed = $"stab {r.Rifle.MP.CanNewStab}, damage {r.Rifle.MP.StabDamageBCP}, layer {r.BladeCollider.gameObject.layer}, in stab list {r.Rifle.MP.StabColliders.Contains(r.BladeCollider)}";
        // Joints the rifle's melee part to a link at the origin so that the third touch happens
        // while impaled.
        r.Rifle.MP.JointTo(Rigs.Link(Vector3.zero, 0.1f));
        r.Toggle.SimpleInteraction(r.Hand);
        Job(1, $"bayonet: touch deploys at once ({atOnce}); blade turns {F(midway)} then {F(open)} degrees; touch stows ({stowed}); touch while impaled leaves stab {r.Rifle.MP.CanNewStab}");
    }

    private static void HandgunHelper()
    {
        // The setup callback runs before the prefab is activated, so the helper wakes together
        // with the gun. After activation, Pistol grabs the gun and turns streamlined mode on.
        Rigs.PistolRig r = Rigs.Pistol(5, p => p.Gun.gameObject.AddComponent<AdvancedHandgunHelper>());
        FVRViveHand hand = r.Hand;
        // A click with 3 held frames spans 5 frames in all. The later click with 40 held frames
        // holds 40 × 1/90 ≈ 0.44 s.
        Rigs.StickClick(hand, 3);
        bool tapped = r.Gun.IsHammerCocked;
        Rigs.StickClick(hand, 40);
        Job(2, $"streamlined hammer: short click cocks: {tapped}; click held 0.44 s leaves cocked: {r.Gun.IsHammerCocked}");

        r.Gun.CockHammer(true);
        // The trigger sits at 0.25 and then at 0.35, which brackets the break point the job text
        // tests.
        hand.Input.TriggerFloat = 0.25f;
        Rigs.Steps(2);
        string at25 = $"{r.Gun.IsHammerCocked}";
        hand.Input.TriggerFloat = 0.35f;
        Rigs.Steps(1);
        int shots = r.Gun.ShotsFired;
        // The hammer is re-cocked while the trigger stays at 0.35, to check that holding alone
        // gives no second break.
        r.Gun.CockHammer(false);
        Rigs.Steps(3);
        bool heldNoBreak = r.Gun.IsHammerCocked;
        // 0.1 is below the 0.20 reset level named in the job text, and the played events are
        // checked for TriggerReset after one frame.
        hand.Input.TriggerFloat = 0.1f;
        Rigs.Steps(1);
        bool reset = r.Gun.PlayedEvents.Contains(FirearmAudioEventType.TriggerReset);
        hand.Input.TriggerFloat = 0.35f;
        Rigs.Steps(2);
        Job(3, $"trigger tuning: cocked at 0.25 still cocked {at25}; at 0.35 breaks ({shots} shot); re-cocked and held no second break {heldNoBreak}; under 0.20 TriggerReset {reset}; next pull breaks {!r.Gun.IsHammerCocked}; uncocked break threshold {F(r.Gun.TriggerBreakThreshold)}");

        // The trigger is parked at 0.15 before cocking, so the cocked rest pose is read with the
        // trigger below reset.
        hand.Input.TriggerFloat = 0.15f;
        r.Gun.CockHammer(true);
        Rigs.Steps(1);
        string cocked = $"hammer {F(r.Gun.Hammer.localEulerAngles.x)}, trigger {F(r.Gun.Trigger.localEulerAngles.x)}";
        // The slide's rear point is at z -0.08, so -0.04 is half its travel.
        Rigs.SetSlide(r, -0.04f);
        Rigs.Steps(1);
        string overtravel = F(r.Gun.Hammer.localEulerAngles.x);
        Rigs.SetSlide(r, 0f);
        r.Gun.DeCockHammer(true, false);
        hand.Input.TriggerFloat = 0.425f;
        Rigs.Steps(2);
        Job(4, $"poses: cocked rest {cocked}; slide half back {overtravel}; uncocked half pull hammer {F(r.Gun.Hammer.localEulerAngles.x)}");
    }

    private static void Stock()
    {
        Rigs.StockRig r = Rigs.StockRifle(true);
        Rigs.Steps(1);
        // A frame has already run with the base stock set. Clearing both values shows whether the
        // fix writes them back on the next frame.
        r.Rifle.StockPos = null;
        r.Rifle.HasActiveShoulderStock = false;
        Rigs.Steps(1);
        string restored = $"{r.Rifle.StockPos?.name} {r.Rifle.HasActiveShoulderStock}";
        // Giving the accessory stock a mount is the case the job expects the fix to leave alone;
        // both values are cleared again the same way.
        r.Accessory.curMount = Rigs.Obj("StockMount").AddComponent<FVRFireArmAttachmentMount>();
        r.Rifle.StockPos = null;
        r.Rifle.HasActiveShoulderStock = false;
        Rigs.Steps(1);
        Job(5, $"stock fix: cleared stock restored to {restored}; with an accessory stock mounted it stays cleared: {r.Rifle.StockPos == null && !r.Rifle.HasActiveShoulderStock}");
    }

    private static void ClipRemoval()
    {
        // Each rig has a stripper clip of capacity 5, and its bolt is parked at z -0.15. The lock
        // point is -0.05 and forward is 0. Here the bolt is unlocked and jumped to -0.04 in one
        // frame with no hand.
        Rigs.ClosedBoltRig slam = Rigs.ClosedBoltRifle(5);
        slam.Bolt.m_isBoltLocked = false;
        Rigs.MoveBolt(slam, -0.04f);
        Rigs.ClosedBoltRig fast = Rigs.ClosedBoltRifle(5);
        // The hand holds the bolt and moves at 3.5 m/s along +z. The bolt is taken to -0.06, past
        // the lock point.
        fast.Bolt.BeginInteraction(fast.Hand);
        fast.Hand.Input.VelLinearWorld = new Vector3(0f, 0f, 3.5f);
        Rigs.MoveBolt(fast, -0.06f);
        Rigs.ClosedBoltRig slow = Rigs.ClosedBoltRifle(5);
        slow.Bolt.BeginInteraction(slow.Hand);
        slow.Hand.Input.VelLinearWorld = new Vector3(0f, 0f, 2.5f);
        Rigs.MoveBolt(slow, -0.04f);
        // This clip has 2 of 5 rounds and BlockWhenClipHasRounds is on. The bolt is then asked to
        // go nearly home, to -0.01.
        Rigs.ClosedBoltRig locked = Rigs.ClosedBoltRifle(2, c => c.BlockWhenClipHasRounds = true);
        locked.Bolt.m_isBoltLocked = false;
        Rigs.MoveBolt(locked, -0.01f);
        Job(6, $"clip removal: spring slam knocks clip out {slam.Weapon.Clip == null}; push 3.5 m/s on a full clip (needs 3) knocks out {fast.Weapon.Clip == null}; push 2.5 m/s keeps clip {slow.Weapon.Clip != null} and bolt clamped at z {F(slow.Bolt.transform.localPosition.z)}; lockout holds bolt at z {F(locked.Bolt.transform.localPosition.z)} with clip {locked.Weapon.Clip != null}");
    }

    private static void FlaregunBarrel()
    {
        // Broken open 60 degrees, with the barrel hand at the open point. BarrelHandAt lerps the
        // hand from OpenPos toward the closed point (0, 0, 0.15), so 0.5 is halfway along that
        // chord, with zero speed.
        Rigs.FlaregunRig r = Rigs.FlarePistolGrabbed(60f);
        Rigs.BarrelHandAt(r, 0.5f);
        float half = r.Gun.Hinge.localEulerAngles.x;
        Rigs.BarrelHandAt(r, 0.8f);
        string byHand = $"{r.Gun.m_hingeState}, hinge {F(r.Gun.Hinge.localEulerAngles.x)}, buzzes {r.BarrelHand.Buzzes.Count}";
        // The gun hand grabs the frame only after the barrel hand's stroke, and one frame later
        // the grip is checked as AltGrip.
        r.Gun.BeginInteraction(r.GunHand);
        Rigs.Steps(1);
        bool altGrip = r.Gun.AltGrip == r.Grip && r.Grip.FunctionalityEnabled;

        r = Rigs.FlarePistolGrabbed(60f);
        // A fresh rig: the hand is placed 30% along the stroke while moving toward closed at 2
        // m/s.
        Rigs.BarrelHandAt(r, 0.3f, 2f);
        string fast = r.Gun.m_hingeState.ToString();

        // The barrel is not grabbed here. The state is forced to Closing while the gun is held, to
        // see what one frame does with it.
        r = Rigs.FlarePistol(60f);
        r.Gun.BeginInteraction(r.GunHand);
        r.Gun.m_hingeState = Flaregun.HingeState.Closing;
        Rigs.Steps(1);
        string cancelled = r.Gun.m_hingeState.ToString();
        Rigs.Steps(60);
        float hanging = r.Gun.Hinge.localEulerAngles.x;
        // After about 0.67 s hanging, an angular velocity of 12 about x is held for 20 frames.
        r.GunHand.Input.VelAngularWorld = new Vector3(12f, 0f, 0f);
        Rigs.Steps(20);
        Job(7, $"flaregun barrel: hand at half stroke poses hinge {F(half)}, at 80% {byHand}; closed grip is AltGrip {altGrip}; fast push at 30% -> {fast}; Closing turned back to {cancelled}; let go it hangs at {F(hanging)} and a wrist flick swings it {r.Gun.m_hingeState}");
    }

    private static void Ladder()
    {
        Rigs.LadderRig r = Rigs.LadderSight();
        // Poses are recorded as follows: folded at -10 degrees with the bead at y 0.005, min at 90
        // degrees with y 0.01, and max at 90 degrees with y 0.046.
        Rigs.RecordLadderPoses(r);
        r.Maker.MinRangeValue = 100;
        r.Maker.MaxRangeValue = 400;
        r.Maker.RangeStep = 100;
        r.Maker.BakeToLadderSight();
        List<string> settings = new List<string>();
        // The loop walks whatever RangeNames the bake produced and reads LadderRots and
        // BeadLocalPoses at the same index.
        for (int i = 0; i < r.Sight.RangeNames.Count; i++)
        {
            settings.Add($"{r.Sight.RangeNames[i]} rot {F(r.Sight.LadderRots[i])} bead {r.Sight.BeadLocalPoses[i]}");
        }
        Job(8, $"ladder bake: {string.Join("; ", settings)}; setting {r.Sight.Setting}");
    }

    private static void Mars()
    {
        // Two rounds are in the magazine and one is chambered by Pistol. ShootMars draws the slide
        // back in five 0.016 steps to -0.08, waits up to 60 frames while the catch is up, then
        // walks it forward. Three calls cover a full round, the last round and an empty cycle.
        Rigs.PistolRig r = Rigs.Pistol(2, p => Rigs.AddMars(p));
        MarsPistolController c = r.Gun.GetComponent<MarsPistolController>();
        Rigs.Steps(1);
        string first = string.Join(" > ", Rigs.ShootMars(r, c));
        string afterFirst = $"magazine {r.Magazine.m_numRounds}, proxy full {r.Proxy.IsFull}, bolt {F(c.Bolt.localEulerAngles.z)}, lifter {F(c.Elevator.localEulerAngles.x)}";
        Rigs.ShootMars(r, c);
        string lastRound = $"{r.Slide.CurPos}";
        Rigs.ShootMars(r, c);
        Job(9, $"long recoil: {first} (state:rounds ejected); then {afterFirst}; last round cycle slide {lastRound}; empty cycle slide {r.Slide.CurPos}");

        r = Rigs.Pistol(3, p => Rigs.AddMars(p));
        c = r.Gun.GetComponent<MarsPistolController>();
        Rigs.Steps(1);
        // The state is read after 60 frames (about 0.67 s) with no slide movement from outside.
        c.SimulateRecoilCycle();
        Rigs.Steps(60);
        string preview = $"{Rigs.MarsState(c)}, slide z {F(r.Slide.transform.localPosition.z)}, magazine {r.Magazine.m_numRounds}, ejected {r.Gun.EjectedRounds.Count}";
        r.Gun.Chamber.SetRound(Rigs.Obj("Round").AddComponent<FVRFireArmRound>(), false);
        // A round is chambered and the slide is held one step (0.016) back. The state is read
        // after a frame, and ResetMechanisms is then read before any further frame.
        Rigs.SetSlide(r, -0.016f);
        Rigs.Steps(1);
        string held = $"{Rigs.MarsState(c)} chamber {r.Gun.Chamber.IsFull}";
        c.ResetMechanisms();
        string reset = $"{Rigs.MarsState(c)} chamber {r.Gun.Chamber.IsFull}";
        Rigs.Steps(1);
        c.enabled = false;
        Job(10, $"preview and reset: SimulateRecoilCycle ends {preview}; mid-recoil {held}; ResetMechanisms -> {reset}; disabled mid-cycle -> chamber {r.Gun.Chamber.IsFull}, catch {r.Gun.IsSlideCatchEngaged()}");
    }

    private static void Speedloader()
    {
        // CopySettingsFromBaseSpeedloader reads the plain Speedloader set up in Rigs: SLType 2,
        // ThrowVelMultiplier 1.5, IsSimpleInteract true and six chambers.
        Rigs.LoaderRig copy = Rigs.Speedloader(6, 1, Vector3.zero);
        Job(11, $"copy settings: SLType {copy.Loader.SLType}, chambers {copy.Loader.Chambers.Count}, throw {F(copy.Loader.ThrowVelMultiplier)}, simple interact {copy.Loader.IsSimpleInteract}");
        EngineLoop.Clear();

        Rigs.RevolverRig revolver = Rigs.Revolver(1);
        // The loader starts 1 cm off the cylinder's axis at z 0.05, and the cylinder is at z 0.1.
        Rigs.LoaderRig l = Rigs.Speedloader(6, 1, new Vector3(0.01f, 1f, 0.05f));
        Rigs.Steps(1);
        bool drawn = l.Plain.Chambers[0].IsRoundVisible;
        // OnTriggerEnter is delivered by SendMessage with the cylinder's collider.
        l.Loader.SendMessage("OnTriggerEnter", revolver.CylinderCollider);
        string snapped = $"kinematic {l.Body.isKinematic}";
        // PushHand moves 6 mm a frame, so going from 0.05 to 0.08 takes 5 frames. Chambers are
        // counted before the next frame, and visuals are checked only after it.
        Rigs.PushHand(l.Hand, 0.08f);
        int loaded = Array.FindAll(revolver.Gun.Chambers, ch => ch.IsFull).Length;
        Rigs.Steps(1);
        bool redrawn = !l.Plain.Chambers[0].IsRoundVisible;
        // Pulling back from 0.08 to -0.05 takes 22 frames, under PushHand's 40-frame cap.
        Rigs.PushHand(l.Hand, -0.05f);
        string released = $"kinematic {l.Body.isKinematic}";
        // A centred second loader meets a cylinder that is now loaded. The job prints the
        // revolver's last played event and the second hand's buzzes.
        Rigs.LoaderRig second = Rigs.Speedloader(6, 1, new Vector3(0f, 1f, 0.05f));
        second.Loader.SendMessage("OnTriggerEnter", revolver.CylinderCollider);
        Job(12, $"revolver: snaps {snapped}; pushed in loads {loaded} chambers; pulled back {released}; loaded cylinder refused (kinematic {second.Body.isKinematic}, {revolver.Gun.PlayedEvents[revolver.Gun.PlayedEvents.Count - 1]}, buzzes {second.Hand.Buzzes.Count})");

        Rigs.ShotgunRig shotgun = Rigs.RevolvingShotgun(3, 2);
        // The shells are type 3, matching the shotgun's RoundType. The loader's SLType is copied
        // as 2, matching the shotgun's loader type.
        Rigs.LoaderRig s = Rigs.Speedloader(4, 3, new Vector3(0f, 1f, 0.05f));
        s.Loader.SendMessage("OnTriggerEnter", shotgun.WellCollider);
        Rigs.PushHand(s.Hand, 0.08f);
        Job(13, $"revolving shotgun: loaded {shotgun.Gun.CylinderLoaded} with {Array.FindAll(shotgun.Gun.Chambers, ch => ch.IsFull).Length} shells; loader destroyed {s.Loader == null}, hand empty {s.Hand.CurrentInteractable == null}");
        Job(14, $"chamber visuals: drawn loaded at start {drawn}; redrawn empty the frame after loading {redrawn}");
    }

    private static void Sheath()
    {
        Rigs.SheathRig r = Rigs.Sheath();
        List<string> seen = new List<string>();
        // Each note records the bayonet and sheath states plus the bayonet root's world z.
        Action note = () => seen.Add($"{r.Bayonet.CurrentState}/{r.Sheath.CurrentState} z {F(r.Bayonet.transform.position.z)}");
        note();
        // The tip collider sits 0.2 ahead of the bayonet root, at world z -0.05, when it enters
        // the mouth.
        r.Mouth.SendMessage("OnTriggerEnter", r.Tip);
        note();
        bool ignored = Physics.GetIgnoreCollision(r.Tip, r.Mouth.GetComponent<Collider>());
        // The hand starts at the bayonet root, z -0.25. Reaching -0.1 takes 25 frames, and
        // reaching 0 takes 17 more.
        Rigs.PushHand(r.Hand, -0.1f);
        note();
        Rigs.PushHand(r.Hand, 0f);
        note();
        bool letGo = !r.Bayonet.IsHeld;
        // The hand is regrabbed at z 0, then drawn back to -0.1 and -0.23, in 17 and 22 frames.
        r.Bayonet.BeginInteraction(r.Hand);
        Rigs.PushHand(r.Hand, -0.1f);
        note();
        Rigs.PushHand(r.Hand, -0.23f);
        note();
        Job(15, $"sheath: {string.Join(" > ", seen)}; hand let go when sheathed {letGo}; blade and sheath collisions ignored on the track {ignored}, after drawing {Physics.GetIgnoreCollision(r.Tip, r.Mouth.GetComponent<Collider>())}");
    }

    private static void Decocker()
    {
        // d is assigned inside the setup callback, which Pistol runs before activation, so it is
        // set by the next line.
        StreamlineDecocker d = null;
        Rigs.PistolRig r = Rigs.Pistol(5, p => d = Rigs.AddDecocker(p));
        // Pistol turns streamlined mode on, so it is switched off here for the touchpad part. The
        // axes (0.1, -0.9) point mostly down.
        r.Hand.IsInStreamlinedMode = false;
        d.InputType = StreamlineDecocker.EInputType.TouchpadDown;
        r.Gun.CockHammer(true);
        r.Hand.Input.TouchpadAxes = new Vector2(0.1f, -0.9f);
        r.Hand.Input.TouchpadPressed = true;
        Rigs.Steps(2);
        string pressed = $"hammer cocked {r.Gun.IsHammerCocked}, lever {F(d.Decocker.localEulerAngles.x)}";
        r.Hand.Input.TouchpadPressed = false;
        Rigs.Steps(1);
        string released = F(d.Decocker.localEulerAngles.x);
        r.Hand.IsInStreamlinedMode = true;
        d.UsesHandgunSafetyObjectInstead = true;
        r.Gun.CockHammer(true);
        r.Hand.Input.AXButtonPressed = true;
        Rigs.Steps(1);
        Job(16, $"decocker: touchpad down held -> {pressed}; released lever {released}; streamlined AX with the safety -> cocked {r.Gun.IsHammerCocked}, safety {F(r.Gun.Safety.localEulerAngles.x)}");
    }

    private static void Vaporizer()
    {
        // The player's IFF is set before the dagger is built; job 18 prints the IFF the deep link
        // records.
        GM.CurrentPlayerBody.PlayerIFF = 1;
        Rigs.VaporizerRig r = Rigs.Dagger();
        Rigs.PressTrigger(r.Hand);
        // Each PressTrigger is a single frame, so the two presses land on consecutive frames. 80
        // frames is about 0.89 s.
        Rigs.PressTrigger(r.Hand);
        Rigs.Steps(80);
        string charged = $"charged {r.Vaporizer.IsCharged}, emission {F(Rigs.Emission(r))}, particles {F(r.Particles.emission.rateOverTime.constant)}, hum {F(r.Hum.volume)} playing {r.Hum.isPlaying}";
        Rigs.Steps(25);
        Rigs.PressTrigger(r.Hand);
        Rigs.Steps(80);
        Job(17, $"vaporizer charge: press (second press in the debounce ignored), after 0.9 s {charged}; press again, after 0.9 s emission {F(Rigs.Emission(r))}, hum playing {r.Hum.isPlaying}");

        Rigs.PressTrigger(r.Hand);
        // The blade ends at z 0.3. This sphere's near surface is at 0.45 - 0.15 = 0.3, giving 0
        // depth. The deep link at 0.3 has its near surface at 0.15, giving 0.15 depth.
        SosigLink shallow = Rigs.Link(new Vector3(0f, 0f, 0.45f), 0.15f);
        r.Dagger.MP.JointTo(shallow);
        Rigs.Steps(30);
        bool shallowSpared = !shallow.IsVaporized;
        SosigLink deep = Rigs.Link(new Vector3(0f, 0f, 0.3f), 0.15f);
        r.Dagger.MP.JointTo(deep);
        Rigs.Steps(1);
        bool beforeDelay = deep.IsVaporized;
        Rigs.Steps(20);
        string stab = $"shallow (0.0 deep) spared {shallowSpared}; deep (0.15) vaporized {deep.IsVaporized} with IFF {deep.VaporizedIFF}, not before the delay {!beforeDelay}, blade de-jointed {!r.Dagger.MP.IsJointedToObject}";
        r.Dagger.EndInteraction(r.Hand);
        SosigLink thrown = Rigs.Link(new Vector3(0f, 0f, 1f), 0.15f);
        // The dagger has been released, and the hit is delivered as an OnCollisionEnter whose
        // collider is the link's own.
        r.Vaporizer.SendMessage("OnCollisionEnter", new Collision { collider = thrown.C });
        Rigs.Steps(20);
        Job(18, $"vaporize: {stab}; thrown charged hit vaporized {thrown.IsVaporized}");
    }
}
