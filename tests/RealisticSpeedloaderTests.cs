/*
 * Tests RealisticSpeedloader against a revolver cylinder and a revolving shotgun's reload well.
 * The loader's OnTriggerEnter is called through SendMessage with the target collider, and its
 * rigidbody's isKinematic flag shows whether it has snapped on. Once snapped, the loader follows
 * the hand along the cylinder axis and loads every round when pushed far enough. Pulling back or
 * closing the cylinder releases it, and refused entries leave the body non-kinematic. The tests
 * also cover copying settings from a plain speedloader and redrawing the chamber visuals.
 */
using System;
using FistVR;
using UnityEngine;
using Xunit;

public class RealisticSpeedloaderTests : EngineTest
{
    /// <summary>
    /// The entry position used by every loader that should be accepted. The refusal cases move or
    /// turn a loader away from it.
    /// </summary>
    private static readonly Vector3 Entry = new Vector3(0.01f, 1f, 0.045f);

    /// <summary>
    /// Counts how many of the given chambers are full.
    /// </summary>
    private static int Full(FVRFireArmChamber[] chambers) => Array.FindAll(chambers, c => c.IsFull).Length;

    [Fact]
    public void CopiesTheSettingsOfAPlainSpeedloaderOnTheSameObject()
    {
        Rigs.LoaderRig r = Rigs.Speedloader(6, 1, Vector3.zero);
        Assert.Equal(2, r.Loader.SLType);
        Assert.Equal(1.5f, r.Loader.ThrowVelMultiplier);
        Assert.True(r.Loader.IsSimpleInteract);
        // Chambers is expected to hold equal elements but be a different array, so the copy gets
        // its own array.
        Assert.Equal(r.Plain.Chambers, r.Loader.Chambers);
        Assert.NotSame(r.Plain.Chambers, r.Loader.Chambers);

        GameObject alone = Rigs.Obj("Alone");
        // With no plain speedloader on the object, the copy keeps SLType 7 and leaves Chambers
        // empty.
        RealisticSpeedloader lone = alone.AddComponent<RealisticSpeedloader>();
        lone.SLType = 7;
        lone.CopySettingsFromBaseSpeedloader();
        Assert.Equal(7, lone.SLType);
        Assert.Empty(lone.Chambers);
    }

    [Fact]
    public void SnapsToAnOpenEmptyCylinderAndLoadsItWhenPushedHome()
    {
        Rigs.RevolverRig gun = Rigs.Revolver(1);
        Rigs.LoaderRig r = Rigs.Speedloader(5, 1, Entry);
        r.Loader.SendMessage("OnTriggerEnter", gun.CylinderCollider);
        Assert.True(r.Body.isKinematic);
        Assert.Equal(FirearmAudioEventType.HandleGrab, gun.Gun.PlayedEvents[0]);

        // The hand at (0.03, 1.02, 0.06) places the loader at (0, 1, 0.06): it keeps the hand's
        // depth but stays on the cylinder axis.
        r.Hand.Input.Pos = new Vector3(0.03f, 1.02f, 0.06f);
        Rigs.Steps(1);
        Near(new Vector3(0f, 1f, 0.06f), r.Loader.transform.position);
        Assert.Equal(0, Full(gun.Gun.Chambers));
        // Pushing to 0.08 fills all five chambers, empties the loader, plays MagazineIn and
        // unsnaps the loader while the hand keeps holding it.
        Rigs.PushHand(r.Hand, 0.08f);
        Assert.Equal(5, Full(gun.Gun.Chambers));
        Assert.False(r.Loader.Chambers[0].IsLoaded);
        Assert.Contains(FirearmAudioEventType.MagazineIn, gun.Gun.PlayedEvents);
        Assert.False(r.Body.isKinematic);
        Assert.True(r.Loader.IsHeld);

        // An emptied loader is not snapped again. A full loader offered to the cylinder, which is
        // no longer empty, is refused with a HammerHit sound and one buzz.
        r.Loader.SendMessage("OnTriggerEnter", gun.CylinderCollider);
        Assert.False(r.Body.isKinematic);
        Rigs.LoaderRig second = Rigs.Speedloader(6, 1, Entry);
        second.Loader.SendMessage("OnTriggerEnter", gun.CylinderCollider);
        Assert.False(second.Body.isKinematic);
        Assert.Equal(FirearmAudioEventType.HammerHit, gun.Gun.PlayedEvents[gun.Gun.PlayedEvents.Count - 1]);
        Assert.Single(second.Hand.Buzzes);
    }

    [Fact]
    public void PullingBackOffTheAxisOrClosingTheCylinderLetsGo()
    {
        Rigs.RevolverRig gun = Rigs.Revolver(1);
        Rigs.LoaderRig r = Rigs.Speedloader(6, 1, Entry);
        r.Loader.SendMessage("OnTriggerEnter", gun.CylinderCollider);
        // A PushHand to 0 takes the loader off the axis, and the test expects it to let go.
        Rigs.PushHand(r.Hand, 0.0f);
        Assert.False(r.Body.isKinematic);

        r.Loader.SendMessage("OnTriggerEnter", gun.CylinderCollider);
        Assert.True(r.Body.isKinematic);
        // Closing the cylinder releases a snapped loader on the next frame, before anything is
        // loaded.
        gun.Cylinder.IsSwungOut = false;
        Rigs.Steps(1);
        Assert.False(r.Body.isKinematic);
        Assert.Equal(0, Full(gun.Gun.Chambers));
    }

    [Fact]
    public void AWrongRoundTypeATooDistantOrTooSteepLoaderIsRefused()
    {
        // The refused cases are a round type of 2 against the revolver's 1, an entry 0.06 short, a
        // 40-degree turn about the up axis, and a loader stored in a quickbelt slot.
        foreach (Func<Rigs.LoaderRig> bad in new Func<Rigs.LoaderRig>[]
        {
            () => Rigs.Speedloader(6, 2, Entry),
            () => Rigs.Speedloader(6, 1, Entry - new Vector3(0f, 0f, 0.06f)),
            () => { Rigs.LoaderRig l = Rigs.Speedloader(6, 1, Entry); l.Loader.transform.rotation = Quaternion.AngleAxis(40f, Vector3.up); return l; },
            () => { Rigs.LoaderRig l = Rigs.Speedloader(6, 1, Entry); l.Loader.QuickbeltSlot = Rigs.Obj("Slot").AddComponent<FVRQuickBeltSlot>(); return l; },
        })
        {
            EngineLoop.Clear();
            Rigs.RevolverRig gun = Rigs.Revolver(1);
            Rigs.LoaderRig r = bad();
            r.Loader.SendMessage("OnTriggerEnter", gun.CylinderCollider);
            Assert.False(r.Body.isKinematic);
        }
    }

    [Fact]
    public void LoadsARevolvingShotgunThroughItsTriggerWellAndIsConsumed()
    {
        Rigs.ShotgunRig gun = Rigs.RevolvingShotgun(3, 2);
        Rigs.LoaderRig r = Rigs.Speedloader(6, 3, Entry);
        r.Loader.SendMessage("OnTriggerEnter", gun.WellCollider);
        Assert.True(r.Body.isKinematic);
        Rigs.PushHand(r.Hand, 0.08f);
        Assert.True(gun.Gun.CylinderLoaded);
        Assert.Equal(6, Full(gun.Gun.Chambers));
        // Unity's overloaded == reports a destroyed component as null, so this checks that the
        // loader is destroyed after loading and that the hand is freed.
        Assert.True(r.Loader == null);
        Assert.Null(r.Hand.CurrentInteractable);
    }

    [Fact]
    public void TheShotgunWellTagMaySitOnTheColliderOrTheTriggerAndAnEjectingOrLoadedShotgunIsRefused()
    {
        Rigs.ShotgunRig gun = Rigs.RevolvingShotgun(3, 2);
        // With the trigger untagged, an untagged child collider is refused, and tagging that child
        // as the reload well is enough.
        gun.Trigger.gameObject.tag = "Untagged";
        Collider inner = Rigs.Obj("WellCollider", gun.Trigger.transform).AddComponent<SphereCollider>();
        Rigs.LoaderRig r = Rigs.Speedloader(6, 3, Entry);
        r.Loader.SendMessage("OnTriggerEnter", inner);
        Assert.False(r.Body.isKinematic);
        inner.gameObject.tag = "FVRFireArmReloadTriggerWell";
        r.Loader.SendMessage("OnTriggerEnter", inner);
        Assert.True(r.Body.isKinematic);

        // A pending EjectDelay, a cylinder already loaded and an SLType of 5 each cause the well
        // entry to be refused.
        foreach (Action<RevolvingShotgun> bad in new Action<RevolvingShotgun>[] { s => s.EjectDelay = 0.2f, s => s.CylinderLoaded = true, s => s.SLType = 5 })
        {
            EngineLoop.Clear();
            gun = Rigs.RevolvingShotgun(3, 2);
            bad(gun.Gun);
            r = Rigs.Speedloader(6, 3, Entry);
            r.Loader.SendMessage("OnTriggerEnter", gun.WellCollider);
            Assert.False(r.Body.isKinematic);
        }
    }

    [Fact]
    public void WithoutChambersTheShotgunRearFaceIsItsMountPoint()
    {
        Rigs.ShotgunRig gun = Rigs.RevolvingShotgun(3, 2);
        // With no chambers, the rear face comes from CyclinderMountPoint at Z 0.3. A loader at the
        // usual 0.045 is refused and one at 0.27 is accepted.
        gun.Gun.Chambers = new FVRFireArmChamber[0];
        gun.Gun.CyclinderMountPoint.localPosition = new Vector3(0f, 0f, 0.3f);
        Rigs.LoaderRig near = Rigs.Speedloader(6, 3, Entry);
        near.Loader.SendMessage("OnTriggerEnter", gun.WellCollider);
        Assert.False(near.Body.isKinematic);
        Rigs.LoaderRig atMount = Rigs.Speedloader(6, 3, new Vector3(0f, 1f, 0.27f));
        atMount.Loader.SendMessage("OnTriggerEnter", gun.WellCollider);
        Assert.True(atMount.Body.isKinematic);
    }

    [Fact]
    public void ChamberVisualsAreDrawnAtStartAndRedrawnTheFrameAfterAChange()
    {
        // Four rounds fill chambers 0 to 3 and leave chamber 4 empty. Swapping the loaded flags
        // shows up in the visuals after one more frame.
        Rigs.LoaderRig r = Rigs.Speedloader(4, 1, Vector3.zero);
        Rigs.Steps(1);
        Assert.True(r.Loader.Chambers[3].IsRoundVisible);
        Assert.False(r.Loader.Chambers[4].IsRoundVisible);
        r.Loader.Chambers[3].IsLoaded = false;
        r.Loader.Chambers[4].IsLoaded = true;
        Rigs.Steps(1);
        Assert.False(r.Loader.Chambers[3].IsRoundVisible);
        Assert.True(r.Loader.Chambers[4].IsRoundVisible);
    }
}
