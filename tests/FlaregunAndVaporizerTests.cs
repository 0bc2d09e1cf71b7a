/*
 * Tests two weapon scripts on rigs built by Rigs and driven frame by frame with Rigs.Steps: the
 * flare gun's hinged barrel and the vaporizer dagger. Each test builds a rig, feeds it hand
 * positions, angular speeds, trigger presses, joints or collisions, then checks states, angles,
 * buzzes, emission, hum volume and vaporized links. EngineTest's constructor clears the engine and
 * the game state first, so nothing carries over between tests.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class FlaregunBarrelHandleTests : EngineTest
{
    /// <summary>
    /// Degrees between world forward and the line from the world origin to the grip, so 0 when the
    /// grip sits straight ahead; the tests read it as the barrel's swing.
    /// </summary>
    private static float Hinge(Rigs.FlaregunRig r) => Vector3.Angle(Vector3.forward, r.Grip.transform.position.normalized);

    [Fact]
    public void TheBarrelClosesByHandPositionOrSpeedAndThenServesAsTheAltGrip()
    {
        // With a 60 degree hinge, a hand at 0.5 gives 30 degrees (0.5 × 60) while the barrel stays
        // Open and the grip stays off; at 0.75 it latches Closed, snaps to 0 and buzzes the barrel
        // hand once.
        Rigs.FlaregunRig r = Rigs.FlarePistolGrabbed(60f);
        Rigs.BarrelHandAt(r, 0.5f, 0.5f);
        Assert.False(r.Grip.FunctionalityEnabled);
        Near(30f, Hinge(r));
        Assert.Equal(Flaregun.HingeState.Open, r.Gun.m_hingeState);
        Rigs.BarrelHandAt(r, 0.75f);
        Assert.Equal(Flaregun.HingeState.Closed, r.Gun.m_hingeState);
        Near(0f, Hinge(r));
        Assert.Single(r.BarrelHand.Buzzes);

        // The grip becomes the AltGrip and turns on only after the gun itself is held and a frame
        // has run.
        r.Gun.BeginInteraction(r.GunHand);
        Rigs.Steps(1);
        Assert.Same(r.Grip, r.Gun.AltGrip);
        Assert.True(r.Grip.FunctionalityEnabled);
        r.Grip.EndInteraction(r.BarrelHand);
        Assert.Null(r.Gun.AltGrip);

        r = Rigs.FlarePistolGrabbed(60f);
        // Per the test's name, a position as low as 0.2 still closes when the second argument, the
        // speed, is high enough.
        Rigs.BarrelHandAt(r, 0.2f, 1.2f);
        Assert.Equal(Flaregun.HingeState.Closed, r.Gun.m_hingeState);
    }

    [Fact]
    public void LetGoTheBarrelHangsOpenAndAWristFlickSwingsItShut()
    {
        Rigs.FlaregunRig r = Rigs.FlarePistol(60f);
        r.Gun.BeginInteraction(r.GunHand);
        // A forced Closing state on a free barrel falls back to Open within a frame; after 60
        // frames the barrel hangs at the full 60 degrees with m_hingeLerp at 1.
        r.Gun.m_hingeState = Flaregun.HingeState.Closing;
        Rigs.Steps(1);
        Assert.Equal(Flaregun.HingeState.Open, r.Gun.m_hingeState);
        Near(60f, Hinge(r));
        Rigs.Steps(60);
        Near(60f, Hinge(r));
        Near(1f, r.Gun.m_hingeLerp);

        // A negative spin about X keeps it open; the same spin positive shuts it, with the one
        // buzz on the gun hand.
        r.GunHand.Input.VelAngularWorld = new Vector3(-12f, 0f, 0f);
        Rigs.Steps(20);
        Assert.Equal(Flaregun.HingeState.Open, r.Gun.m_hingeState);
        r.GunHand.Input.VelAngularWorld = new Vector3(12f, 0f, 0f);
        Rigs.Steps(20);
        Assert.Equal(Flaregun.HingeState.Closed, r.Gun.m_hingeState);
        Assert.Single(r.GunHand.Buzzes);
    }

    [Fact]
    public void NoLatchBeforeTheBarrelWasArmedOpenAndNoSpeedLatchBelowFifteenPercent()
    {
        Rigs.FlaregunRig r = Rigs.FlarePistol(60f);
        r.Gun.m_hingeState = Flaregun.HingeState.Closing;
        r.BarrelHand.Input.Pos = r.ClosedPos;
        r.Grip.BeginInteraction(r.BarrelHand);
        // The grip was taken at the closed position, so 0.9 does not latch until the hand has been
        // back to 0.3 to arm it.
        Rigs.BarrelHandAt(r, 0.9f);
        Assert.Equal(Flaregun.HingeState.Open, r.Gun.m_hingeState);
        Rigs.BarrelHandAt(r, 0.3f);
        Rigs.BarrelHandAt(r, 0.9f);
        Assert.Equal(Flaregun.HingeState.Closed, r.Gun.m_hingeState);

        r = Rigs.FlarePistolGrabbed(60f);
        // Per the test's name, speed cannot latch below fifteen percent, so a fast move at 0.1
        // stays Open.
        Rigs.BarrelHandAt(r, 0.1f, 5f);
        Assert.Equal(Flaregun.HingeState.Open, r.Gun.m_hingeState);
    }

    [Fact]
    public void AHingeOpeningTheOtherWayHangsAndClosesTheSame()
    {
        Rigs.FlaregunRig r = Rigs.FlarePistolGrabbed(-60f);
        Rigs.BarrelHandAt(r, 0.5f);
        // Half of a -60 hinge is -30 degrees, which eulerAngles wraps into 0..360 as 330.
        Near(330f, r.Gun.Hinge.localEulerAngles.x);
        Rigs.BarrelHandAt(r, 0.8f);
        Assert.Equal(Flaregun.HingeState.Closed, r.Gun.m_hingeState);

        r = Rigs.FlarePistol(-60f);
        r.Gun.BeginInteraction(r.GunHand);
        // Moved to -20, the barrel still hangs at -60, read as 300; the same positive spin as for
        // +60 closes it.
        r.Gun.SetAnimatedComponent(r.Gun.Hinge, -20f, FVRPhysicalObject.InterpStyle.Rotation, FVRPhysicalObject.Axis.X);
        Rigs.Steps(60);
        Near(300f, r.Gun.Hinge.localEulerAngles.x);
        r.GunHand.Input.VelAngularWorld = new Vector3(12f, 0f, 0f);
        Rigs.Steps(20);
        Assert.Equal(Flaregun.HingeState.Closed, r.Gun.m_hingeState);
    }
}

public class VaporizerMeleeTests : EngineTest
{
    [Fact]
    public void TriggerTogglesTheChargeAndTheEffectsFadeOverFadeDuration()
    {
        Rigs.VaporizerRig r = Rigs.Dagger();
        Assert.True(r.Particles.isPlaying);
        Assert.Equal(0f, r.Particles.emission.rateOverTime.constant);
        Rigs.PressTrigger(r.Hand);
        Rigs.Steps(20);
        Rigs.PressTrigger(r.Hand);
        Assert.True(r.Vaporizer.IsCharged);
        Rigs.Steps(14);
        // Rate and hum volume follow emission: at 0.5 they are 15 and 0.3, half of the 30 and 0.6
        // at full charge.
        Near(0.5f, Rigs.Emission(r));
        Near(15f, r.Particles.emission.rateOverTime.constant);
        Near(0.3f, r.Hum.volume);
        Assert.True(r.Hum.isPlaying);
        Rigs.Steps(40);
        Near(1f, Rigs.Emission(r));
        Near(30f, r.Particles.emission.rateOverTime.constant);
        Near(0.6f, r.Hum.volume);

        Rigs.PressTrigger(r.Hand);
        Assert.False(r.Vaporizer.IsCharged);
        Rigs.Steps(75);
        Near(0f, Rigs.Emission(r));
        Near(0f, r.Hum.volume);
        Assert.False(r.Hum.isPlaying);
        // Repeated reads return the same material object, so the renderer's materials are copied
        // only once.
        Assert.Equal(r.Renderer.materials[0], r.Renderer.materials[0]);
    }

    [Fact]
    public void AFadeDurationNearZeroSwitchesAtOnce()
    {
        Rigs.VaporizerRig r = Rigs.Dagger(v => v.FadeDuration = 0f);
        Rigs.PressTrigger(r.Hand);
        // With FadeDuration 0 the switch completes on the press itself, before any frame runs.
        Near(1f, Rigs.Emission(r));
        Assert.True(r.Hum.isPlaying);
    }

    [Fact]
    public void ADeepEnoughStabOrAThrownHitVaporizesAfterTheDelay()
    {
        GM.CurrentPlayerBody.PlayerIFF = 3;
        Rigs.VaporizerRig r = Rigs.Dagger();
        SosigLink shallow = Rigs.Link(new Vector3(0f, 0f, 0.4f), 0.15f);
        r.Dagger.MP.JointTo(shallow);
        Rigs.Steps(30);
        Assert.False(shallow.IsVaporized);

        Rigs.PressTrigger(r.Hand);
        Rigs.Steps(30);
        Assert.False(shallow.IsVaporized);
        // Charged, a link at z 0.4 is still too shallow, while one at 0.3 is deep enough.
        SosigLink deep = Rigs.Link(new Vector3(0f, 0f, 0.3f), 0.15f);
        r.Dagger.MP.JointTo(deep);
        Rigs.Steps(1);
        // The hit frees the joint and pulses once at once; the vaporize itself lands between 17
        // and 20 frames later, and the player's IFF of 3 is stored on the link.
        Assert.False(r.Dagger.MP.IsJointedToObject);
        Assert.Equal(1, r.Hand.Vibration.Pulses);
        Rigs.Steps(16);
        Assert.False(deep.IsVaporized);
        Rigs.Steps(3);
        Assert.True(deep.IsVaporized);
        Assert.Equal(3, deep.VaporizedIFF);

        r.Dagger.EndInteraction(r.Hand);
        SosigLink thrown = Rigs.Link(new Vector3(0f, 0f, 1f), 0.15f);
        GameObject limb = Rigs.Obj("Limb", thrown.transform);
        // A thrown hit counts through a collider on an object under the link's transform, but only
        // while charged, as the cold dagger shows.
        r.Vaporizer.SendMessage("OnCollisionEnter", new Collision { collider = limb.AddComponent<SphereCollider>() });
        Rigs.Steps(20);
        Assert.True(thrown.IsVaporized);

        Rigs.VaporizerRig cold = Rigs.Dagger();
        cold.Dagger.EndInteraction(cold.Hand);
        SosigLink missed = Rigs.Link(new Vector3(0f, 0f, 1f), 0.15f);
        cold.Vaporizer.SendMessage("OnCollisionEnter", new Collision { collider = missed.C });
        Rigs.Steps(20);
        Assert.False(missed.IsVaporized);
    }

    [Fact]
    public void ZeroDepthVaporizesAtOnceAndFullBladeLengthNeedsTheWholeBlade()
    {
        Rigs.VaporizerRig r = Rigs.Dagger(v => { v.RequiredStabDepth = 0f; v.VaporizeDelay = 0f; });
        Rigs.PressTrigger(r.Hand);
        SosigLink touched = Rigs.Link(new Vector3(0f, 0f, 0.5f), 0.15f);
        r.Dagger.MP.JointTo(touched);
        Rigs.Steps(1);
        Assert.True(touched.IsVaporized);

        Rigs.VaporizerRig full = Rigs.Dagger(v => { v.UseFullBladeLength = true; v.VaporizeDelay = 0f; });
        Rigs.PressTrigger(full.Hand);
        SosigLink half = Rigs.Link(new Vector3(0f, 0f, 0.3f), 0.15f);
        // With UseFullBladeLength a link at 0.3 is not deep enough but one at 0.1 is.
        full.Dagger.MP.JointTo(half);
        Rigs.Steps(1);
        Assert.False(half.IsVaporized);
        SosigLink whole = Rigs.Link(new Vector3(0f, 0f, 0.1f), 0.15f);
        full.Dagger.MP.JointTo(whole);
        Rigs.Steps(1);
        Assert.True(whole.IsVaporized);
    }

    [Fact]
    public void ATargetDestroyedDuringTheDelayIsSkipped()
    {
        Rigs.VaporizerRig r = Rigs.Dagger();
        Rigs.PressTrigger(r.Hand);
        SosigLink link = Rigs.Link(new Vector3(0f, 0f, 0.3f), 0.15f);
        r.Dagger.MP.JointTo(link);
        Rigs.Steps(1);
        // The stub treats a destroyed object as null, so the pending vaporize is skipped and the
        // link stays unmarked.
        Object.Destroy(link);
        Rigs.Steps(30);
        Assert.False(link.IsVaporized);
    }
}
