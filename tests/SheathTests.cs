/*
 * Drives a sheath and bayonet rig by sending the trigger message to the sheath mouth directly,
 * then moves the holding hand to push or pull the blade along its track. The tests check the
 * states of both components, which blade the sheath holds, and whether collisions between the
 * blade tip and the mouth are ignored. Each test starts from a fresh rig.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class SheathTests : EngineTest
{
    /// <summary>
    /// SendMessage delivers the contact at once, with no physics step or collider overlap needed.
    /// </summary>
    private static void Touch(Rigs.SheathRig r, Collider c) => r.Mouth.SendMessage("OnTriggerEnter", c);

    [Fact]
    public void AnAlignedIdleBayonetIsSheathedByPushingAndDrawnOutByPulling()
    {
        Rigs.SheathRig r = Rigs.Sheath();
        Collider mouth = r.Mouth.GetComponent<Collider>();
        Touch(r, r.Tip);
        Assert.Equal(LinearBayonet.BayonetState.OnTrack, r.Bayonet.CurrentState);
        Assert.Equal(LinearSheath.SheathState.Inserting, r.Sheath.CurrentState);
        Assert.Same(r.Bayonet, r.Sheath.Bayonet);
        Assert.True(Physics.GetIgnoreCollision(r.Tip, mouth));
        // Capture puts the blade on the track at z -0.2.
        Near(-0.2f, r.Bayonet.transform.position.z);

        // The 0.05 sideways offset is absent from the expected position, so the blade moves only
        // along the track's axis.
        r.Hand.Input.Pos += new Vector3(0.05f, 0f, 0f);
        Rigs.PushHand(r.Hand, -0.15f);
        Near(new Vector3(0f, 1f, -0.1f), r.Bayonet.transform.position);

        // A small further push completes insertion, and the hand lets go of the blade.
        Rigs.PushHand(r.Hand, 0.02f);
        Assert.Equal(LinearBayonet.BayonetState.Sheathed, r.Bayonet.CurrentState);
        Assert.Equal(LinearSheath.SheathState.Sheathed, r.Sheath.CurrentState);
        Assert.False(r.Bayonet.IsHeld);
        Near(0f, r.Bayonet.transform.position.z);
        // The sheathed blade follows the sheath when the sheath is moved.
        r.Sheath.transform.position = new Vector3(0f, 1.5f, 0f);
        Near(1.5f, r.Bayonet.transform.position.y);

        // The hand is placed on the blade first, so the grab starts from where the blade is.
        r.Hand.Input.Pos = r.Bayonet.transform.position;
        r.Bayonet.BeginInteraction(r.Hand);
        Assert.Equal(LinearSheath.SheathState.Inserting, r.Sheath.CurrentState);
        Rigs.PushHand(r.Hand, -0.1f);
        Assert.Equal(LinearBayonet.BayonetState.OnTrack, r.Bayonet.CurrentState);
        // Pulling past the track's end frees the blade, empties the sheath and restores
        // tip-to-mouth collisions.
        Rigs.PushHand(r.Hand, -0.21f);
        Assert.Equal(LinearBayonet.BayonetState.Idle, r.Bayonet.CurrentState);
        Assert.Equal(LinearSheath.SheathState.Empty, r.Sheath.CurrentState);
        Assert.Null(r.Sheath.Bayonet);
        Assert.False(Physics.GetIgnoreCollision(r.Tip, mouth));
    }

    [Fact]
    public void MisalignedOrReversedBladesAreRefused()
    {
        // One angle is misaligned and the other is reversed; the loop is cleared before each pass
        // so each rig starts fresh.
        foreach (float yaw in new[] { 45f, 180f })
        {
            EngineLoop.Clear();
            Rigs.SheathRig r = Rigs.Sheath();
            r.Bayonet.transform.rotation = Quaternion.AngleAxis(yaw, Vector3.up);
            Touch(r, r.Tip);
            Assert.Equal(LinearBayonet.BayonetState.Idle, r.Bayonet.CurrentState);
            Assert.Equal(LinearSheath.SheathState.Empty, r.Sheath.CurrentState);
        }
    }

    [Fact]
    public void AMountedOrBusyBladeAndANonTipColliderAreIgnored()
    {
        Rigs.SheathRig r = Rigs.Sheath();
        r.Bayonet.curMount = Rigs.Obj("Mount").AddComponent<FVRFireArmAttachmentMount>();
        Touch(r, r.Tip);
        Assert.Equal(LinearSheath.SheathState.Empty, r.Sheath.CurrentState);

        r.Bayonet.curMount = null;
        r.Bayonet.CurrentState = LinearBayonet.BayonetState.Sheathed;
        Touch(r, r.Tip);
        Assert.Null(r.Sheath.Bayonet);

        r.Bayonet.CurrentState = LinearBayonet.BayonetState.Idle;
        // Only the tip's name changes here, yet the touch is ignored under this name and accepted
        // under "BladeTip".
        r.Tip.gameObject.name = "Cube Edge";
        Touch(r, r.Tip);
        Assert.Equal(LinearBayonet.BayonetState.Idle, r.Bayonet.CurrentState);
        r.Tip.gameObject.name = "BladeTip";
        Touch(r, r.Tip);
        Assert.Equal(LinearBayonet.BayonetState.OnTrack, r.Bayonet.CurrentState);
    }

    [Fact]
    public void AnOccupiedSheathIgnoresASecondBlade()
    {
        Rigs.SheathRig r = Rigs.Sheath();
        Touch(r, r.Tip);
        GameObject other = Rigs.Obj("Bayonet2", null, new Vector3(0f, 1f, -0.25f));
        LinearBayonet second = other.AddComponent<LinearBayonet>();
        Collider tip = Rigs.Obj("Cube Tip", other.transform, new Vector3(0f, 0f, 0.2f)).AddComponent<SphereCollider>();
        // The second blade's tip touches while the first blade occupies the sheath.
        Touch(r, tip);
        Assert.Same(r.Bayonet, r.Sheath.Bayonet);
        Assert.Equal(LinearBayonet.BayonetState.Idle, second.CurrentState);
    }
}
