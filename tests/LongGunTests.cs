/*
 * Covers three rifle components: a bayonet that toggles when touched, a fix that puts back a
 * shoulder stock that was cleared, and a closed-bolt part that knocks out a stripper clip. Each
 * test builds a rifle rig from Rigs, acts through a hand interaction, a bolt move or by clearing
 * fields, and then checks melee parameters, stock fields or whether the clip is still in the
 * weapon.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class AdvanceToggleableBayonetTests : EngineTest
{
    [Fact]
    public void TouchTogglesTheBladeAndTheRifleMeleeStateUnlessImpaled()
    {
        // The blade collider starts on layer 8. Deploying moves it to layer 0 and adds it to the
        // stab and high-damage collider lists, and folding moves it back to layer 8.
        Rigs.BayonetRig r = Rigs.BayonetRifle();
        MeleeParams mp = r.Rifle.MP;
        Assert.Equal(8, r.BladeCollider.gameObject.layer);
        r.Toggle.SimpleInteraction(r.Hand);

        Assert.True(mp.CanNewStab);
        Assert.Equal(0.25f, mp.BladeLength);
        Assert.Same(r.Blade, mp.EndPoint);
        Assert.Same(r.Rifle.MuzzlePos, mp.StabDirection);
        Assert.Same(r.Rifle.StockPos, mp.HandPoint);
        // While deployed, the stab damage is expected to be replaced with (10, 20, 90). Folding is
        // expected to put the rifle's own stab (40, 0, 0) and high (60, 0, 0) values back.
        Assert.Equal(new Vector3(10f, 20f, 90f), mp.StabDamageBCP);
        Assert.Equal(0, r.BladeCollider.gameObject.layer);
        Assert.Contains(r.BladeCollider, mp.StabColliders);
        Assert.Contains(r.BladeCollider, mp.HighDamageColliders);
        Assert.Single(r.Hand.Buzzes);
        Assert.Equal(new[] { FirearmAudioEventType.StockOpen }, r.Rifle.PlayedEvents);
        Near(0f, Vector3.Angle(Vector3.forward, r.Blade.forward));
        // The blade swings over time, reaching 96 degrees after 12 frames and the full 180 by 32
        // frames.
        Rigs.Steps(12);
        Near(96f, Vector3.Angle(Vector3.forward, r.Blade.forward));
        Rigs.Steps(20);
        Near(180f, Vector3.Angle(Vector3.forward, r.Blade.forward));

        r.Toggle.SimpleInteraction(r.Hand);
        Assert.False(mp.CanNewStab);
        Assert.Equal(0.01f, mp.BladeLength);
        Assert.Same(r.Rifle.MuzzlePos, mp.EndPoint);
        Assert.Equal(new Vector3(40f, 0f, 0f), mp.StabDamageBCP);
        Assert.Equal(new Vector3(60f, 0f, 0f), mp.HighDamageBCP);
        Assert.Equal(8, r.BladeCollider.gameObject.layer);
        Assert.Empty(mp.StabColliders);

        // Once the melee params are jointed to a link, a toggle keeps CanNewStab false and the
        // blade does not move over 40 frames.
        mp.JointTo(Rigs.Link(Vector3.zero, 0.1f));
        r.Toggle.SimpleInteraction(r.Hand);
        Assert.False(mp.CanNewStab);
        Rigs.Steps(40);
        Near(0f, Vector3.Angle(Vector3.forward, r.Blade.forward));
    }

    [Fact]
    public void TranslateAndRotateMoveOnlyTheChosenAxis()
    {
        // In translate mode on Z with speed 1, the blade starts at 0.7 and is expected within 0.01
        // of the open value 0.95 after 30 frames. The X and Y of its local position stay at 0 and
        // -0.03.
        Rigs.BayonetRig slide = Rigs.BayonetRifle(t => { t.Mode = AdvanceToggleableBayonet.BayonetMotionMode.Translate; t.MotionAxis = AdvanceToggleableBayonet.BayonetAxis.Z; t.Value_Closed = 0.7f; t.Value_Open = 0.95f; t.MoveSpeed = 1f; });
        Near(0.7f, slide.Blade.localPosition.z);
        slide.Toggle.SimpleInteraction(slide.Hand);
        Rigs.Steps(30);
        Near(new Vector3(0f, -0.03f, 0f), new Vector3(slide.Blade.localPosition.x, slide.Blade.localPosition.y, 0f));
        Assert.InRange(slide.Blade.localPosition.z, 0.94f, 0.95f);

        // Rotate mode on the Y axis with an open value of 90 turns the blade's forward onto world
        // +X.
        Rigs.BayonetRig turn = Rigs.BayonetRifle(t => { t.MotionAxis = AdvanceToggleableBayonet.BayonetAxis.Y; t.Value_Open = 90f; });
        turn.Toggle.SimpleInteraction(turn.Hand);
        Rigs.Steps(30);
        Near(new Vector3(1f, 0f, 0f), turn.Blade.forward);
    }

    [Fact]
    public void StartsDeployedWithoutAnimationAndKeepsDamageWhenNotOverriding()
    {
        // A bayonet that starts deployed is posed open at once with no sound. Because it does not
        // override damage, the rifle keeps (40, 0, 0) both deployed and folded.
        Rigs.BayonetRig r = Rigs.BayonetRifle(t => { t.StartsDeployed = true; t.OverridesMeleeDamage = false; });
        Assert.True(r.Rifle.MP.CanNewStab);
        Near(180f, Vector3.Angle(Vector3.forward, r.Blade.forward));
        Assert.Empty(r.Rifle.PlayedEvents);
        Assert.Equal(new Vector3(40f, 0f, 0f), r.Rifle.MP.StabDamageBCP);
        r.Toggle.SimpleInteraction(r.Hand);
        Assert.Equal(new Vector3(40f, 0f, 0f), r.Rifle.MP.StabDamageBCP);
        Assert.Equal(new[] { FirearmAudioEventType.StockClosed }, r.Rifle.PlayedEvents);
    }
}

public class AttachableStockFixTests : EngineTest
{
    /// <summary>
    /// Clears the stock reference and the shoulder-stock flag, then steps one frame so the
    /// component can respond.
    /// </summary>
    private static void ClearStock(Rigs.StockRig r)
    {
        r.Rifle.StockPos = null;
        r.Rifle.HasActiveShoulderStock = false;
        Rigs.Steps(1);
    }

    [Fact]
    public void AClearedStockIsRestoredUnlessAnAccessoryStockIsMounted()
    {
        Rigs.StockRig r = Rigs.StockRifle(true);
        ClearStock(r);
        Assert.Same(r.BaseStock, r.Rifle.StockPos);
        Assert.True(r.Rifle.HasActiveShoulderStock);

        // Any non-null curMount on the accessory stock counts as mounted, and the cleared stock is
        // then left cleared.
        r.Accessory.curMount = Rigs.Obj("Mount").AddComponent<FVRFireArmAttachmentMount>();
        ClearStock(r);
        Assert.Null(r.Rifle.StockPos);
        Assert.False(r.Rifle.HasActiveShoulderStock);
    }

    [Fact]
    public void ARifleThatNeverHadAStockIsLeftAlone()
    {
        // A rifle built without a base stock stays without one after two frames.
        Rigs.StockRig r = Rigs.StockRifle(false);
        Rigs.Steps(2);
        Assert.Null(r.Rifle.StockPos);
        Assert.False(r.Rifle.HasActiveShoulderStock);
    }
}

public class ClosedBoltClipRemovalTests : EngineTest
{
    /// <summary>
    /// Grabs the bolt with the rig's hand and sets the hand's Z velocity before moving the bolt.
    /// The ejection check therefore sees this speed at the moment of the move.
    /// </summary>
    private static Rigs.ClosedBoltRig Pushed(int rounds, float speed, float toZ, System.Action<ClosedBoltClipRemoval> setup = null)
    {
        Rigs.ClosedBoltRig r = Rigs.ClosedBoltRifle(rounds, setup);
        r.Bolt.BeginInteraction(r.Hand);
        r.Hand.Input.VelLinearWorld = new Vector3(0f, 0f, speed);
        Rigs.MoveBolt(r, toZ);
        return r;
    }

    [Fact]
    public void SpringSlamOrAFastPushKnocksTheClipOutAndASlowPushIsClamped()
    {
        // With no hand on it, an unlocked bolt moved to -0.12 knocks the clip out.
        Rigs.ClosedBoltRig slam = Rigs.ClosedBoltRifle(5);
        slam.Bolt.m_isBoltLocked = false;
        Rigs.MoveBolt(slam, -0.12f);
        Assert.Null(slam.Weapon.Clip);

        Rigs.ClosedBoltRig fast = Pushed(5, 3f, -0.06f);
        Assert.Null(fast.Weapon.Clip);
        Assert.Single(fast.Hand.Buzzes);

        // A 2.9 push with five rounds does not eject. The move to -0.03 stops at -0.05, in both
        // the transform and m_boltZ_current.
        Rigs.ClosedBoltRig slow = Pushed(5, 2.9f, -0.03f);
        Assert.Same(slow.Clip, slow.Weapon.Clip);
        Near(-0.05f, slow.Bolt.transform.localPosition.z);
        Near(-0.05f, slow.Bolt.m_boltZ_current);
    }

    [Fact]
    public void TheRequiredSpeedScalesWithTheRoundsLeft()
    {
        // The ejection speeds fit 1.0 plus 0.4 per round: 0 rounds need over 1.0, 2 rounds 1.8, 4
        // rounds 2.6, and 5 rounds 3.0, which matches the 3 and 2.9 pushes above.
        Assert.Null(Pushed(0, 1.01f, -0.06f).Weapon.Clip);
        Assert.NotNull(Pushed(2, 1.79f, -0.06f).Weapon.Clip);
        Assert.Null(Pushed(2, 1.81f, -0.06f).Weapon.Clip);
        Assert.NotNull(Pushed(4, 2.59f, -0.06f).Weapon.Clip);
        Assert.Null(Pushed(4, 2.61f, -0.06f).Weapon.Clip);
    }

    [Fact]
    public void PullingBackNeverEjectsAndNoClipKeepsTheLastPositionFresh()
    {
        // A negative hand speed moves the bolt back to -0.04 and never ejects.
        Rigs.ClosedBoltRig back = Pushed(0, -5f, -0.04f);
        Assert.NotNull(back.Weapon.Clip);
        Near(-0.04f, back.Bolt.transform.localPosition.z);

        // The bolt moves while the clip is out and the clip is put back afterward. The test
        // expects the next frame not to treat that earlier movement as a push that knocks it out.
        Rigs.ClosedBoltRig r = Rigs.ClosedBoltRifle(0);
        FVRFireArmClip clip = r.Weapon.Clip;
        r.Weapon.Clip = null;
        r.Bolt.m_isBoltLocked = false;
        Rigs.MoveBolt(r, -0.04f);
        r.Weapon.Clip = clip;
        Rigs.Steps(1);
        Assert.Same(clip, r.Weapon.Clip);
    }

    [Fact]
    public void HardLockoutHoldsTheBoltWhileTheClipHasRounds()
    {
        // With BlockWhenClipHasRounds set and one round in the clip, the move to -0.01 holds the
        // bolt at -0.05. With the clip emptied, a bolt speed of 2 exceeds the 1.0 that zero rounds
        // need, and the clip comes out.
        Rigs.ClosedBoltRig r = Rigs.ClosedBoltRifle(1, c => c.BlockWhenClipHasRounds = true);
        r.Bolt.m_isBoltLocked = false;
        Rigs.MoveBolt(r, -0.01f);
        Assert.NotNull(r.Weapon.Clip);
        Near(-0.05f, r.Bolt.transform.localPosition.z);

        r.Clip.m_numRounds = 0;
        r.Bolt.m_curBoltSpeed = 2f;
        Rigs.MoveBolt(r, -0.04f);
        Assert.Null(r.Weapon.Clip);
    }
}
