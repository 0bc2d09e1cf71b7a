/*
 * Exercises three pistol components, AdvancedHandgunHelper, MarsPistolController and
 * StreamlineDecocker, on pistol rigs from Rigs by setting simulated hand input and stepping the
 * engine loop frame by frame. Each test then checks hammer, trigger, slide, chamber and pose
 * state. Input fields keep their values until a test changes them, so every assertion depends on
 * how many frames have passed since the last input change. Tests that loop over several cases call
 * EngineLoop.Clear first, so each case starts on a fresh loop with a new rig.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

public class AdvancedHandgunHelperTests : EngineTest
{
    /// <summary>
    /// Builds a pistol with a five-round magazine and adds an AdvancedHandgunHelper inside the
    /// rig's setup callback. The optional setup can then change helper fields before any frame
    /// runs.
    /// </summary>
    private static Rigs.PistolRig Helper(System.Action<AdvancedHandgunHelper> setup = null) => Rigs.Pistol(5, p =>
    {
        AdvancedHandgunHelper helper = p.Gun.gameObject.AddComponent<AdvancedHandgunHelper>();
        setup?.Invoke(helper);
    });

    /// <summary>
    /// The trigger value stays set after this returns, so later Steps calls keep pulling with the
    /// same pressure.
    /// </summary>
    private static void Pull(Rigs.PistolRig r, float trigger, int frames = 1)
    {
        r.Hand.Input.TriggerFloat = trigger;
        Rigs.Steps(frames);
    }

    [Fact]
    public void StickTapCocksAndAHoldDecocksWhileStillHeld()
    {
        Rigs.PistolRig r = Helper();
        Rigs.StickClick(r.Hand, 20);
        Assert.True(r.Gun.IsHammerCocked);

        // The touchpad press is a down flag that lasts one frame plus a pressed flag that stays on
        // for the whole hold.
        r.Hand.Input.TouchpadDown = true;
        r.Hand.Input.TouchpadPressed = true;
        Rigs.Steps(1);
        r.Hand.Input.TouchpadDown = false;
        // After the down frame and 30 held frames the hammer is still cocked, and two frames later
        // it is down. The hold length that decocks therefore lies between 31 and 33 frames, and
        // the hand is still holding when it happens.
        Rigs.Steps(30);
        Assert.True(r.Gun.IsHammerCocked);
        Rigs.Steps(2);
        Assert.False(r.Gun.IsHammerCocked);
        r.Hand.Input.TouchpadPressed = false;
        r.Hand.Input.TouchpadUp = true;
        Rigs.Steps(1);
        Assert.False(r.Gun.IsHammerCocked);

        // Outside streamlined mode, a two-frame stick click is expected to leave the hammer down.
        r.Hand.IsInStreamlinedMode = false;
        Rigs.StickClick(r.Hand, 2);
        Assert.False(r.Gun.IsHammerCocked);
    }

    [Fact]
    public void CockedTriggerBreaksAtTheThresholdOnceUntilReset()
    {
        Rigs.PistolRig r = Helper();
        r.Gun.CockHammer(true);
        Pull(r, 0.29f, 2);
        Assert.True(r.Gun.IsHammerCocked);
        // While the hammer is cocked, the gun's own break threshold is expected to read 2, which
        // is out of reach of these trigger values. The shot at 0.3 in the next step therefore
        // comes from the helper's break point.
        Assert.Equal(2f, r.Gun.TriggerBreakThreshold);
        Pull(r, 0.3f);
        Assert.False(r.Gun.IsHammerCocked);
        Assert.Equal(1, r.Gun.ShotsFired);

        // The hammer is recocked while the trigger is still at 0.6, and three frames pass without
        // a shot. A second break needs the trigger to drop to 0.2 first, which plays TriggerReset;
        // 0.21 is not low enough.
        r.Gun.CockHammer(false);
        Pull(r, 0.6f, 3);
        Assert.True(r.Gun.IsHammerCocked);
        Pull(r, 0.21f);
        Assert.DoesNotContain(FirearmAudioEventType.TriggerReset, r.Gun.PlayedEvents);
        Pull(r, 0.2f);
        Assert.Contains(FirearmAudioEventType.TriggerReset, r.Gun.PlayedEvents);
        Assert.True(r.Gun.HasTriggerReset);
        Pull(r, 0.3f);
        Assert.False(r.Gun.IsHammerCocked);

        // With the trigger released and the hammer down, the gun's threshold is expected to be
        // back at 0.85.
        Pull(r, 0f);
        Assert.Equal(0.85f, r.Gun.TriggerBreakThreshold);

        // A double action pull cocks the hammer with the seer still released: the slap fix fires.
        r.Hand.Input.TriggerFloat = 0.9f;
        r.Gun.CockHammer(false);
        Rigs.Steps(1);
        Assert.False(r.Gun.IsHammerCocked);
    }

    [Fact]
    public void NoBreakWithTheSafetyOnTheSlideBackOrAMissingMagazineUnderAMagazineSafety()
    {
        // Three conditions should each stop a fully pulled, cocked trigger from breaking: the
        // safety on, the slide 0.02 back, or a magazine safety with no magazine.
        foreach (System.Action<Rigs.PistolRig> block in new System.Action<Rigs.PistolRig>[]
        {
            p => p.Gun.IsSafetyEngaged = true,
            p => Rigs.SetSlide(p, -0.02f),
            p => { p.Gun.HasMagazineSafety = true; p.Gun.Magazine = null; },
        })
        {
            EngineLoop.Clear();
            Rigs.PistolRig r = Helper();
            block(r);
            r.Gun.CockHammer(true);
            Pull(r, 1f, 3);
            Assert.True(r.Gun.IsHammerCocked);
        }
    }

    [Fact]
    public void TheResetPointIsKeptBelowTheBreakPoint()
    {
        // The configured reset point of 0.4 lies above the 0.3 break. The test expects no reset at
        // 0.29 and a reset at 0.28, so the reset used is pushed below the break point.
        Rigs.PistolRig r = Helper(h => h.SingleActionResetThreshold = 0.4f);
        r.Gun.CockHammer(true);
        // The 0.35 pull fires, and the hammer is then recocked with the trigger still at 0.35 so
        // that it can walk down toward the reset point.
        Pull(r, 0.35f);
        r.Gun.CockHammer(false);
        Pull(r, 0.29f);
        Assert.DoesNotContain(FirearmAudioEventType.TriggerReset, r.Gun.PlayedEvents);
        Pull(r, 0.28f);
        Assert.Contains(FirearmAudioEventType.TriggerReset, r.Gun.PlayedEvents);
    }

    [Fact]
    public void HammerAndTriggerPosesFollowOvertravelCockedRestAndDoubleActionPull()
    {
        // Expected poses: cocked with 0.15 trigger overtravel gives hammer 45 and trigger 12.1
        // degrees, the slide 0.04 back gives hammer 52.5, decocked with the slide still back gives
        // 30, and a 0.425 double action pull with the slide home gives 22.5.
        Rigs.PistolRig r = Helper();
        r.Gun.CockHammer(true);
        Pull(r, 0.15f);
        Near(45f, r.Gun.Hammer.localEulerAngles.x);
        Near(12.1f, r.Gun.Trigger.localEulerAngles.x);

        Rigs.SetSlide(r, -0.04f);
        Pull(r, 0f);
        Near(52.5f, r.Gun.Hammer.localEulerAngles.x);
        r.Gun.DeCockHammer(true, false);
        Pull(r, 0f);
        Near(30f, r.Gun.Hammer.localEulerAngles.x);

        Rigs.SetSlide(r, 0f);
        Pull(r, 0.425f, 2);
        Near(22.5f, r.Gun.Hammer.localEulerAngles.x);
    }
}

public class MarsPistolControllerTests : EngineTest
{
    /// <summary>
    /// The controller is caught in a local variable because a lambda cannot assign an out
    /// parameter. One frame is stepped before returning, so each test starts after the controller's
    /// first update.
    /// </summary>
    private static Rigs.PistolRig Mars(int magRounds, out MarsPistolController c)
    {
        MarsPistolController made = null;
        Rigs.PistolRig r = Rigs.Pistol(magRounds, p => made = Rigs.AddMars(p));
        c = made;
        Rigs.Steps(1);
        return r;
    }

    [Fact]
    public void AShotWalksTheLongRecoilCycleAndEjectsOnlyOnceTheBarrelIsForward()
    {
        // ShootMars returns the states it saw as name:suffix strings. The test expects the suffix
        // to change from 0 to 1 at ElevatorLifting, and the round that was chambered before the
        // shot to be the one ejected.
        Rigs.PistolRig r = Mars(2, out MarsPistolController c);
        FVRFireArmRound fired = r.Gun.Chamber.GetRound();
        List<string> seen = Rigs.ShootMars(r, c);

        Assert.Equal(new[] { "LockedForward:0", "Recoiling:0", "BarrelReturning:0", "ElevatorLifting:1", "SlideReturning:1", "LockedForward:1" }, seen);
        Assert.Same(fired, r.Gun.EjectedRounds[0]);
        // One shot from a two-round magazine leaves one round in it, and the proxy round sits at
        // the chamber position with the slide catch released.
        Assert.Equal(1, r.Magazine.m_numRounds);
        Assert.True(r.Proxy.IsFull);
        Assert.False(r.Gun.IsSlideCatchEngaged());
        Near(r.Gun.transform.Find("RoundPos_Chamber").position, r.Proxy.ProxyRound.position);
        Near(0f, c.Bolt.localEulerAngles.z);
        Near(0.02f, c.Barrel.localPosition.z);
    }

    [Fact]
    public void BarrelLifterBoltAndProxyRoundFollowThePhases()
    {
        Rigs.PistolRig r = Mars(2, out MarsPistolController c);
        // With the slide 0.04 back, the barrel is expected at -0.02 and the proxy round halfway
        // between the magazine and lifter positions.
        Rigs.SetSlide(r, -0.04f);
        Rigs.Steps(2);
        Near(-0.02f, c.Barrel.localPosition.z);
        Vector3 mid = Vector3.Lerp(c.RoundPos_Magazine.position, c.RoundPos_OnLifter.position, 0.5f);
        Near(mid, r.Proxy.ProxyRound.position);

        // At 0.08 of slide travel the bolt turns to 45 degrees and the slide catch engages.
        // ElevatorLifting is expected 12 frames later with the barrel forward at 0.02, and
        // SlideReturning 6 frames after that with the elevator at 320 degrees.
        Rigs.SetSlide(r, -0.08f);
        Rigs.Steps(1);
        Near(45f, c.Bolt.localEulerAngles.z);
        Assert.True(r.Gun.IsSlideCatchEngaged());
        Rigs.Steps(12);
        Assert.Equal("ElevatorLifting", Rigs.MarsState(c));
        Near(0.02f, c.Barrel.localPosition.z);
        Rigs.Steps(6);
        Assert.Equal("SlideReturning", Rigs.MarsState(c));
        Near(320f, c.Elevator.localEulerAngles.x);
        Near(c.RoundPos_OnLifter.position, r.Proxy.ProxyRound.position);
    }

    [Fact]
    public void TheLastRoundClosesTheSlideAndAnEmptyMagazineHoldsItOpen()
    {
        // With one round loaded, the first shot chambers nothing new but the slide still returns
        // forward. A second shot on the empty magazine ends in SlideReturning with the slide
        // locked to the rear.
        Rigs.PistolRig r = Mars(1, out MarsPistolController c);
        Rigs.ShootMars(r, c);
        Assert.Equal(HandgunSlide.SlidePos.Forward, r.Slide.CurPos);
        Assert.Equal(0, r.Magazine.m_numRounds);

        List<string> seen = Rigs.ShootMars(r, c);
        Assert.Equal("SlideReturning", seen[seen.Count - 1].Split(':')[0]);
        Assert.Equal(HandgunSlide.SlidePos.LockedToRear, r.Slide.CurPos);
    }

    [Fact]
    public void RecoilCancelledBeforeFullTravelPutsTheRoundBack()
    {
        Rigs.PistolRig r = Mars(2, out MarsPistolController c);
        // A slide pulled 0.032 back takes the spent round out of the chamber. Moving it forward
        // again before full travel is expected to put that same spent round back, with nothing
        // ejected.
        r.Gun.Chamber.IsSpent = true;
        Rigs.SetSlide(r, -0.032f);
        Rigs.Steps(1);
        Assert.False(r.Gun.Chamber.IsFull);
        Rigs.SetSlide(r, 0f);
        Rigs.Steps(1);
        Assert.Equal("LockedForward", Rigs.MarsState(c));
        Assert.True(r.Gun.Chamber.IsFull);
        Assert.True(r.Gun.Chamber.IsSpent);
        Assert.Empty(r.Gun.EjectedRounds);
    }

    [Fact]
    public void PreviewRunsOneCycleAndResetOrDisableMidCycleKeepTheRound()
    {
        Rigs.PistolRig r = Mars(3, out MarsPistolController c);
        // SimulateRecoilCycle, given 60 frames, should finish exactly one cycle: the state returns
        // to LockedForward, the slide is at 0, one round is ejected and the magazine goes from 3
        // to 2.
        c.SimulateRecoilCycle();
        Rigs.Steps(60);
        Assert.Equal("LockedForward", Rigs.MarsState(c));
        Near(0f, r.Slide.transform.localPosition.z);
        Assert.Single(r.Gun.EjectedRounds);
        Assert.Equal(2, r.Magazine.m_numRounds);

        // A fresh round is chambered before a partial 0.016 pull so that ResetMechanisms can be
        // checked to leave it in place.
        r.Gun.Chamber.SetRound(Rigs.Obj("Round").AddComponent<FVRFireArmRound>(), false);
        Rigs.SetSlide(r, -0.016f);
        Rigs.Steps(1);
        c.ResetMechanisms();
        Assert.True(r.Gun.Chamber.IsFull);
        Assert.Equal("LockedForward", Rigs.MarsState(c));

        Rigs.SetSlide(r, -0.08f);
        Rigs.Steps(2);
        Assert.True(r.Gun.IsSlideCatchEngaged());
        // Disabling the controller mid-cycle is expected to keep the chambered round and release
        // both the slide catch and the external slide lock.
        c.enabled = false;
        Assert.True(r.Gun.Chamber.IsFull);
        Assert.False(r.Gun.IsSlideCatchEngaged());
        Assert.False(r.Gun.IsSlideLockExternalPushedUp);
    }
}

public class StreamlineDecockerTests : EngineTest
{
    /// <summary>
    /// Each decocker test starts from a cocked hammer so that a decock shows as IsHammerCocked
    /// turning false.
    /// </summary>
    private static Rigs.PistolRig Decocker(out StreamlineDecocker d)
    {
        StreamlineDecocker made = null;
        Rigs.PistolRig r = Rigs.Pistol(5, p => made = Rigs.AddDecocker(p));
        d = made;
        r.Gun.CockHammer(true);
        return r;
    }

    [Fact]
    public void HoldingTheTouchpadDirectionDecocksOnceAndPosesTheLever()
    {
        Rigs.PistolRig r = Decocker(out StreamlineDecocker d);
        r.Hand.IsInStreamlinedMode = false;
        d.InputType = StreamlineDecocker.EInputType.TouchpadDown;
        // Pressing straight down on the touchpad decocks in one frame and poses the lever at 25
        // degrees. Recocking while the press is held stays cocked over two frames, so one press
        // decocks only once.
        r.Hand.Input.TouchpadAxes = new Vector2(0f, -1f);
        r.Hand.Input.TouchpadPressed = true;
        Rigs.Steps(1);
        Assert.False(r.Gun.IsHammerCocked);
        Near(25f, d.Decocker.localEulerAngles.x);
        r.Gun.CockHammer(true);
        Rigs.Steps(2);
        Assert.True(r.Gun.IsHammerCocked);
        r.Hand.Input.TouchpadPressed = false;
        Rigs.Steps(1);
        Near(0f, d.Decocker.localEulerAngles.x);

        // With UsesHandgunSafetyObjectInstead set, the same press is expected to pose the gun's
        // Safety at 30 degrees and leave the decocker lever at 0.
        d.UsesHandgunSafetyObjectInstead = true;
        r.Hand.Input.TouchpadPressed = true;
        Rigs.Steps(1);
        Near(30f, r.Gun.Safety.localEulerAngles.x);
        Near(0f, d.Decocker.localEulerAngles.x);
    }

    [Fact]
    public void StreamlinedAXIsHeldWhileBYCountsOnlyOnItsDownFrame()
    {
        Rigs.PistolRig r = Decocker(out StreamlineDecocker d);
        d.StreamlineInputType = StreamlineDecocker.EStreamlineInputType.BYButton;
        // In streamlined mode with the BY type, a held AX button does nothing, while the frame
        // where BYButtonDown is set decocks.
        r.Hand.Input.AXButtonPressed = true;
        Rigs.Steps(1);
        Assert.True(r.Gun.IsHammerCocked);
        r.Hand.Input.BYButtonDown = true;
        Rigs.Steps(1);
        Assert.False(r.Gun.IsHammerCocked);
        r.Hand.Input.BYButtonDown = false;
        Rigs.Steps(1);
        Near(0f, d.Decocker.localEulerAngles.x);

        // AXButtonPressed is still set from earlier, so switching to the AX type poses the lever
        // at 25 degrees within two frames. AX input therefore acts on the held state.
        d.StreamlineInputType = StreamlineDecocker.EStreamlineInputType.AXButton;
        Rigs.Steps(2);
        Near(25f, d.Decocker.localEulerAngles.x);
    }

    [Fact]
    public void TouchesInTheDeadZoneOrOutsideTheWedgeDoNotDecock()
    {
        Rigs.PistolRig r = Decocker(out StreamlineDecocker d);
        r.Hand.IsInStreamlinedMode = false;
        d.InputType = StreamlineDecocker.EInputType.TouchpadRight;
        r.Hand.Input.TouchpadPressed = true;
        // The touch (0.2, 0) has length 0.2 and falls in the dead zone. The touch (0.6, 0.72) has
        // length about 0.94 but lies about 50 degrees off the right direction. The touch (0.8,
        // 0.6) has length 1 at about 37 degrees and decocks, so the wedge edge lies between 37 and
        // 50 degrees.
        foreach (Vector2 axes in new[] { new Vector2(0.2f, 0f), new Vector2(0.6f, 0.72f) })
        {
            r.Hand.Input.TouchpadAxes = axes;
            Rigs.Steps(1);
            Assert.True(r.Gun.IsHammerCocked);
        }
        r.Hand.Input.TouchpadAxes = new Vector2(0.8f, 0.6f);
        Rigs.Steps(1);
        Assert.False(r.Gun.IsHammerCocked);
    }
}
