// The host's part, shared by the example and the tests: builds the objects a weapon prefab would
// hold, sets their fields while inactive, then activates them so the engine stand-in wakes them.
using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using UnityEngine;

public static class Rigs
{
    public const float Frame = 1f / 90f;

    public static GameObject Obj(string name, Transform parent = null, Vector3 localPos = default(Vector3))
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent);
        go.transform.localPosition = localPos;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }

    public static Transform Point(string name, Transform parent, float x, float y, float z) =>
        Obj(name, parent, new Vector3(x, y, z)).transform;

    public static GameObject Prefab(string name)
    {
        GameObject root = Obj(name);
        root.SetActive(false);
        return root;
    }

    public static FVRViveHand Hand() => Obj("Hand").AddComponent<FVRViveHand>();

    public static void Steps(int frames)
    {
        for (int i = 0; i < frames; i++) EngineLoop.Step(Frame);
    }

    /// <summary>Reads a script's private field, for printing what the script holds.</summary>
    public static object Private(object script, string field) =>
        script.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(script);

    // ---- AdvanceToggleableBayonet on a rifle ----
    public class BayonetRig { public FVRFireArm Rifle; public AdvanceToggleableBayonet Toggle; public Transform Blade; public Collider BladeCollider; public FVRViveHand Hand; }

    public static BayonetRig BayonetRifle(Action<AdvanceToggleableBayonet> setup = null)
    {
        GameObject root = Prefab("Rifle");
        BayonetRig r = new BayonetRig { Hand = Hand() };
        r.Rifle = root.AddComponent<FVRFireArm>();
        r.Rifle.MuzzlePos = Point("Muzzle", root.transform, 0f, 0f, 0.9f);
        r.Rifle.StockPos = Point("StockPos", root.transform, 0f, 0f, -0.3f);
        r.Rifle.MP.StabDamageBCP = new Vector3(40f, 0f, 0f);
        r.Rifle.MP.HighDamageBCP = new Vector3(60f, 0f, 0f);
        r.Blade = Point("Blade", root.transform, 0f, -0.03f, 0.85f);
        r.BladeCollider = r.Blade.gameObject.AddComponent<SphereCollider>();
        r.Toggle = Obj("BayonetLatch", root.transform).AddComponent<AdvanceToggleableBayonet>();
        r.Toggle.Bayonet = r.Blade;
        r.Toggle.BladeColliders = new Collider[] { r.BladeCollider };
        setup?.Invoke(r.Toggle);
        root.SetActive(true);
        return r;
    }

    // ---- Handgun with slide, chamber, magazine and proxy round ----
    public class PistolRig { public Handgun Gun; public HandgunSlide Slide; public FVRFireArmMagazine Magazine; public FVRFirearmMovingProxyRound Proxy; public FVRViveHand Hand; }

    public static PistolRig Pistol(int magRounds, Action<PistolRig> setup = null)
    {
        GameObject root = Prefab("Pistol");
        PistolRig r = new PistolRig { Hand = Hand() };
        r.Gun = root.AddComponent<Handgun>();
        r.Gun.Hammer = Point("Hammer", root.transform, 0f, 0.03f, -0.06f);
        r.Gun.Trigger = Point("Trigger", root.transform, 0f, -0.02f, -0.02f);
        r.Gun.TriggerHeld = 20f;
        r.Gun.Safety = Point("Safety", root.transform, 0.01f, 0.02f, -0.05f);
        r.Gun.SafetyOn = 30f;
        r.Slide = Obj("Slide", root.transform).AddComponent<HandgunSlide>();
        r.Slide.Point_Slide_Forward = Point("Point_Slide_Forward", root.transform, 0f, 0f, 0f);
        r.Slide.Point_Slide_Rear = Point("Point_Slide_Rear", root.transform, 0f, 0f, -0.08f);
        r.Slide.HasLastRoundSlideHoldOpen = true;
        r.Gun.Slide = r.Slide;
        r.Gun.Chamber = Obj("Chamber", root.transform).AddComponent<FVRFireArmChamber>();
        r.Gun.Chamber.SetRound(Obj("Round").AddComponent<FVRFireArmRound>(), false);
        r.Magazine = Obj("Magazine", root.transform).AddComponent<FVRFireArmMagazine>();
        r.Magazine.m_numRounds = magRounds;
        r.Gun.Magazine = r.Magazine;
        r.Proxy = Obj("m_proxyRound", root.transform).AddComponent<FVRFirearmMovingProxyRound>();
        r.Proxy.ProxyRound = Point("ProxyGeo", r.Proxy.transform, 0f, 0f, 0f);
        setup?.Invoke(r);
        root.SetActive(true);
        r.Gun.BeginInteraction(r.Hand);
        r.Hand.IsInStreamlinedMode = true;
        return r;
    }

    /// <summary>A thumbstick click: down on the first frame, held for heldFrames, up on the last.</summary>
    public static void StickClick(FVRViveHand hand, int heldFrames)
    {
        hand.Input.TouchpadDown = true;
        hand.Input.TouchpadPressed = true;
        EngineLoop.Step(Frame);
        hand.Input.TouchpadDown = false;
        Steps(heldFrames);
        hand.Input.TouchpadPressed = false;
        hand.Input.TouchpadUp = true;
        EngineLoop.Step(Frame);
        hand.Input.TouchpadUp = false;
    }

    public static MarsPistolController AddMars(PistolRig r)
    {
        Transform root = r.Gun.transform;
        MarsPistolController c = root.gameObject.AddComponent<MarsPistolController>();
        c.Barrel = Point("Barrel", root, 0f, 0f, 0.02f);
        c.BarrelLocalPos_Forward = new Vector3(0f, 0f, 0.02f);
        c.BarrelLocalPos_Rear = new Vector3(0f, 0f, -0.06f);
        c.Elevator = Point("Elevator", root, 0f, -0.02f, -0.03f);
        c.ElevatorLocal_Up = new Vector3(-40f, 0f, 0f);
        c.Bolt = Point("Bolt", r.Slide.transform, 0f, 0f, -0.01f);
        c.RoundPos_Magazine = Point("RoundPos_Magazine", root, 0f, -0.04f, -0.03f);
        c.RoundPos_OnLifter = Point("RoundPos_OnLifter", c.Elevator, 0f, 0.01f, 0f);
        c.RoundPos_Chamber = Point("RoundPos_Chamber", root, 0f, 0f, 0.01f);
        return c;
    }

    public static string MarsState(MarsPistolController c) => Private(c, "_currentState").ToString();

    public static void SetSlide(PistolRig r, float z) => r.Slide.transform.localPosition = new Vector3(0f, 0f, z);

    /// <summary>
    /// One shot as the slide's spring would play it: the slide recoils to the rear, stays there
    /// while the slide catch is up, and runs forward once the catch drops. Returns the states seen, each with the count of rounds ejected by then.
    /// </summary>
    public static List<string> ShootMars(PistolRig r, MarsPistolController c)
    {
        string last = MarsState(c);
        List<string> seen = new List<string> { last + ":" + r.Gun.EjectedRounds.Count };
        Action step = () =>
        {
            EngineLoop.Step(Frame);
            if (MarsState(c) != last) seen.Add((last = MarsState(c)) + ":" + r.Gun.EjectedRounds.Count);
        };
        for (int i = 1; i <= 5; i++)
        {
            SetSlide(r, -0.016f * i);
            step();
        }
        for (int i = 0; i < 60 && r.Gun.IsSlideCatchEngaged(); i++) step();
        for (int i = 4; i >= 0 && !r.Gun.IsSlideCatchEngaged(); i--)
        {
            SetSlide(r, -0.016f * i);
            step();
        }
        return seen;
    }

    // ---- AttachableStockFix on a rifle with an accessory stock ----
    public class StockRig { public FVRFireArm Rifle; public Transform BaseStock; public FVRFireArmAttachment Accessory; }

    public static StockRig StockRifle(bool hasBaseStock)
    {
        GameObject root = Prefab("Rifle");
        StockRig r = new StockRig();
        r.Rifle = root.AddComponent<FVRFireArm>();
        r.BaseStock = Point("StockPos", root.transform, 0f, 0f, -0.3f);
        r.Rifle.StockPos = hasBaseStock ? r.BaseStock : null;
        r.Rifle.HasActiveShoulderStock = hasBaseStock;
        root.AddComponent<AttachableStockFix>();
        GameObject accessory = Obj("FoldingStock", root.transform);
        r.Accessory = accessory.AddComponent<FVRFireArmAttachment>();
        accessory.AddComponent<AttachableStock>().Attachment = r.Accessory;
        root.SetActive(true);
        return r;
    }

    // ---- ClosedBoltClipRemoval on a closed bolt rifle with a stripper clip ----
    public class ClosedBoltRig { public ClosedBoltWeapon Weapon; public ClosedBolt Bolt; public FVRFireArmClip Clip; public ClosedBoltClipRemoval Remover; public FVRViveHand Hand; }

    public static ClosedBoltRig ClosedBoltRifle(int rounds, Action<ClosedBoltClipRemoval> setup = null)
    {
        GameObject root = Prefab("Rifle");
        ClosedBoltRig r = new ClosedBoltRig { Hand = Hand() };
        r.Weapon = root.AddComponent<ClosedBoltWeapon>();
        r.Bolt = Obj("Bolt", root.transform, new Vector3(0f, 0f, -0.15f)).AddComponent<ClosedBolt>();
        r.Bolt.Point_Bolt_Forward = Point("Point_Bolt_Forward", root.transform, 0f, 0f, 0f);
        r.Bolt.Point_Bolt_LockPoint = Point("Point_Bolt_LockPoint", root.transform, 0f, 0f, -0.05f);
        r.Bolt.m_isBoltLocked = true;
        r.Weapon.Bolt = r.Bolt;
        r.Clip = Obj("StripperClip", root.transform).AddComponent<FVRFireArmClip>();
        r.Clip.m_capacity = 5;
        r.Clip.m_numRounds = rounds;
        r.Weapon.Clip = r.Clip;
        r.Remover = root.AddComponent<ClosedBoltClipRemoval>();
        setup?.Invoke(r.Remover);
        root.SetActive(true);
        return r;
    }

    /// <summary>Moves the bolt to z and runs a frame, as the spring or the hand would move it.</summary>
    public static void MoveBolt(ClosedBoltRig r, float z)
    {
        r.Bolt.transform.localPosition = new Vector3(0f, 0f, z);
        EngineLoop.Step(Frame);
    }

    // ---- FlaregunBarrelHandle on a break-open flare pistol ----
    public class FlaregunRig { public Flaregun Gun; public FlaregunBarrelHandle Grip; public FVRViveHand GunHand; public FVRViveHand BarrelHand; public Vector3 OpenPos; public Vector3 ClosedPos; }

    /// <summary>The barrel grip sits under the hinge, 0.15 ahead of it; the gun is then broken open.</summary>
    public static FlaregunRig FlarePistol(float rotOut)
    {
        GameObject root = Prefab("Flaregun");
        FlaregunRig r = new FlaregunRig { GunHand = Hand(), BarrelHand = Hand() };
        r.Gun = root.AddComponent<Flaregun>();
        r.Gun.Hinge = Point("Hinge", Obj("Frame", root.transform).transform, 0f, 0f, 0f);
        r.Gun.HingeAxis = FVRPhysicalObject.Axis.X;
        r.Gun.RotOut = rotOut;
        r.Grip = Obj("BarrelGrip", r.Gun.Hinge, new Vector3(0f, 0f, 0.15f)).AddComponent<FlaregunBarrelHandle>();
        root.SetActive(true);
        r.ClosedPos = new Vector3(0f, 0f, 0.15f);
        r.OpenPos = Quaternion.AngleAxis(rotOut, Vector3.right) * r.ClosedPos;
        r.Gun.m_hingeState = Flaregun.HingeState.Open;
        r.Gun.SetAnimatedComponent(r.Gun.Hinge, rotOut, FVRPhysicalObject.InterpStyle.Rotation, FVRPhysicalObject.Axis.X);
        return r;
    }

    /// <summary>A flare pistol broken open, its barrel grabbed by the second hand at the open point.</summary>
    public static FlaregunRig FlarePistolGrabbed(float rotOut)
    {
        FlaregunRig r = FlarePistol(rotOut);
        r.BarrelHand.Input.Pos = r.OpenPos;
        r.Grip.BeginInteraction(r.BarrelHand);
        return r;
    }

    /// <summary>Puts the barrel hand at progress along the closing stroke, moving along it at speed, for one frame.</summary>
    public static void BarrelHandAt(FlaregunRig r, float progress, float speed = 0f)
    {
        r.BarrelHand.Input.Pos = Vector3.Lerp(r.OpenPos, r.ClosedPos, progress);
        r.BarrelHand.Input.VelLinearWorld = (r.ClosedPos - r.OpenPos).normalized * speed;
        EngineLoop.Step(Frame);
    }

    // ---- LadderSightMaker beside a LadderSight ----
    public class LadderRig { public LadderSight Sight; public LadderSightMaker Maker; public Transform Ladder; public Transform Bead; }

    public static LadderRig LadderSight()
    {
        GameObject root = Prefab("RearSight");
        LadderRig r = new LadderRig();
        r.Sight = root.AddComponent<LadderSight>();
        r.Ladder = Point("Ladder", root.transform, 0f, 0f, 0f);
        r.Bead = Point("Bead", r.Ladder, 0f, 0.005f, 0f);
        r.Sight.Ladder = r.Ladder;
        r.Sight.Bead = r.Bead;
        r.Maker = root.AddComponent<LadderSightMaker>();
        root.SetActive(true);
        // The editor sends Reset when the component is added, which fills its references.
        r.Maker.SendMessage("Reset", null);
        return r;
    }

    /// <summary>Poses the ladder and bead as a modder would and records folded, min and max.</summary>
    public static void RecordLadderPoses(LadderRig r)
    {
        r.Ladder.localEulerAngles = new Vector3(-10f, 0f, 0f);
        r.Bead.localPosition = new Vector3(0f, 0.005f, 0f);
        r.Maker.RecordFoldedPosition();
        r.Ladder.localEulerAngles = new Vector3(90f, 0f, 0f);
        r.Bead.localPosition = new Vector3(0f, 0.01f, 0f);
        r.Maker.RecordMinPosition();
        r.Bead.localPosition = new Vector3(0f, 0.046f, 0f);
        r.Maker.RecordMaxPosition();
    }

    // ---- RealisticSpeedloader, a revolver and a revolving shotgun ----
    public class LoaderRig { public Speedloader Plain; public RealisticSpeedloader Loader; public Rigidbody Body; public FVRViveHand Hand; }

    /// <summary>A loader held at pos, pointing forward, with six chambers of one round type.</summary>
    public static LoaderRig Speedloader(int rounds, int roundType, Vector3 pos)
    {
        GameObject root = Prefab("Speedloader");
        root.transform.position = pos;
        LoaderRig r = new LoaderRig { Hand = Hand() };
        r.Body = root.AddComponent<Rigidbody>();
        r.Plain = root.AddComponent<Speedloader>();
        r.Plain.SLType = 2;
        r.Plain.ThrowVelMultiplier = 1.5f;
        r.Plain.IsSimpleInteract = true;
        for (int i = 0; i < 6; i++)
        {
            SpeedloaderChamber ch = Obj("SLChamber" + i, root.transform, Ring(i, 0f)).AddComponent<SpeedloaderChamber>();
            ch.Type = roundType;
            ch.IsLoaded = i < rounds;
            r.Plain.Chambers.Add(ch);
        }
        r.Loader = root.AddComponent<RealisticSpeedloader>();
        r.Loader.RootRigidbody = r.Body;
        r.Loader.CopySettingsFromBaseSpeedloader();
        root.SetActive(true);
        r.Hand.Input.Pos = pos;
        r.Loader.BeginInteraction(r.Hand);
        return r;
    }

    private static Vector3 Ring(int i, float z) =>
        new Vector3(0.015f * (float)Math.Cos(i * Math.PI / 3), 0.015f * (float)Math.Sin(i * Math.PI / 3), z);

    private static FVRFireArmChamber[] Chambers(Transform parent, float z)
    {
        FVRFireArmChamber[] chambers = new FVRFireArmChamber[6];
        for (int i = 0; i < 6; i++) chambers[i] = Obj("Chamber" + i, parent, Ring(i, z)).AddComponent<FVRFireArmChamber>();
        return chambers;
    }

    public class RevolverRig { public Revolver Gun; public RevolverCylinder Cylinder; public Collider CylinderCollider; }

    /// <summary>Swung-out cylinder at (0, 1, 0.1) facing +z; its chambers' rear face is at z 0.08.</summary>
    public static RevolverRig Revolver(int roundType)
    {
        GameObject root = Prefab("Revolver");
        root.transform.position = new Vector3(0f, 1f, 0f);
        RevolverRig r = new RevolverRig();
        r.Gun = root.AddComponent<Revolver>();
        r.Gun.RoundType = roundType;
        GameObject cylinder = Obj("Cylinder", root.transform, new Vector3(0f, 0f, 0.1f));
        r.Cylinder = cylinder.AddComponent<RevolverCylinder>();
        r.Cylinder.Revolver = r.Gun;
        r.Cylinder.IsSwungOut = true;
        r.CylinderCollider = cylinder.AddComponent<SphereCollider>();
        r.Gun.Chambers = Chambers(cylinder.transform, -0.02f);
        root.SetActive(true);
        return r;
    }

    public class ShotgunRig { public RevolvingShotgun Gun; public RevolvingShotgunTrigger Trigger; public Collider WellCollider; }

    /// <summary>Trigger well at (0, 1, 0.1) facing +z, tagged as a reload well; chambers' rear face at z 0.08.</summary>
    public static ShotgunRig RevolvingShotgun(int roundType, int loaderType)
    {
        GameObject root = Prefab("RevolvingShotgun");
        root.transform.position = new Vector3(0f, 1f, 0f);
        ShotgunRig r = new ShotgunRig();
        r.Gun = root.AddComponent<RevolvingShotgun>();
        r.Gun.RoundType = roundType;
        r.Gun.SLType = loaderType;
        GameObject well = Obj("TriggerWell", root.transform, new Vector3(0f, 0f, 0.1f));
        well.tag = "FVRFireArmReloadTriggerWell";
        r.Trigger = well.AddComponent<RevolvingShotgunTrigger>();
        r.Trigger.Shotgun = r.Gun;
        r.WellCollider = well.AddComponent<SphereCollider>();
        r.Gun.CyclinderMountPoint = Point("CylinderMount", root.transform, 0f, 0f, 0.08f);
        r.Gun.Chambers = Chambers(root.transform, 0.08f);
        root.SetActive(true);
        return r;
    }

    /// <summary>Pushes the holding hand forward along +z to z, a few millimetres a frame.</summary>
    public static void PushHand(FVRViveHand hand, float z)
    {
        for (int i = 0; i < 40 && Math.Abs(hand.Input.Pos.z - z) > 1e-5f; i++)
        {
            Vector3 p = hand.Input.Pos;
            p.z = Mathf.MoveTowards(p.z, z, 0.006f);
            hand.Input.Pos = p;
            EngineLoop.Step(Frame);
        }
    }

    // ---- SheathTrigger, LinearSheath and a LinearBayonet ----
    public class SheathRig { public LinearSheath Sheath; public SheathTrigger Mouth; public LinearBayonet Bayonet; public Collider Tip; public FVRViveHand Hand; }

    /// <summary>
    /// Sheath at (0, 1, 0) facing +z, mouth at its origin, track from z -0.2 to 0. The held bayonet,
    /// 0.2 long, points +z with its root at z -0.25 and its tip just short of the mouth.
    /// </summary>
    public static SheathRig Sheath()
    {
        GameObject root = Prefab("Sheath");
        root.transform.position = new Vector3(0f, 1f, 0f);
        SheathRig r = new SheathRig { Hand = Hand() };
        r.Sheath = root.AddComponent<LinearSheath>();
        r.Sheath.TrackStart = Point("TrackStart", root.transform, 0f, 0f, -0.2f);
        r.Sheath.TrackEnd = Point("TrackEnd", root.transform, 0f, 0f, 0f);
        root.AddComponent<SphereCollider>().center = new Vector3(0f, 0f, 0.1f);
        GameObject mouth = Obj("Mouth", root.transform);
        r.Mouth = mouth.AddComponent<SheathTrigger>();
        r.Mouth.Sheath = r.Sheath;
        mouth.AddComponent<SphereCollider>().radius = 0.03f;
        root.SetActive(true);

        GameObject blade = Prefab("Bayonet");
        blade.transform.position = new Vector3(0f, 1f, -0.25f);
        r.Bayonet = blade.AddComponent<LinearBayonet>();
        r.Tip = Obj("Cube Tip", blade.transform, new Vector3(0f, 0f, 0.2f)).AddComponent<SphereCollider>();
        blade.SetActive(true);
        r.Hand.Input.Pos = blade.transform.position;
        r.Bayonet.BeginInteraction(r.Hand);
        return r;
    }

    // ---- StreamlineDecocker on a handgun ----
    public static StreamlineDecocker AddDecocker(PistolRig r)
    {
        StreamlineDecocker d = r.Gun.gameObject.AddComponent<StreamlineDecocker>();
        d.Handgun = r.Gun;
        d.Decocker = Point("Decocker", r.Gun.transform, -0.01f, 0.02f, -0.05f);
        d.DecockerInterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
        d.DecockerPressed = 25f;
        return d;
    }

    // ---- VaporizerMelee on a melee weapon, and a target link ----
    public class VaporizerRig { public FVRMeleeWeapon Dagger; public VaporizerMelee Vaporizer; public Renderer Renderer; public ParticleSystem Particles; public AudioSource Hum; public FVRViveHand Hand; }

    /// <summary>A dagger held at the origin, blade 0.3 along +z; the particles are authored at 30 a second.</summary>
    public static VaporizerRig Dagger(Action<VaporizerMelee> setup = null)
    {
        GameObject root = Prefab("Dagger");
        VaporizerRig r = new VaporizerRig { Hand = Hand() };
        r.Dagger = root.AddComponent<FVRMeleeWeapon>();
        r.Dagger.MP.BladeLength = 0.3f;
        r.Dagger.MP.HandPoint = Point("HandPoint", root.transform, 0f, 0f, 0f);
        r.Dagger.MP.EndPoint = Point("EndPoint", root.transform, 0f, 0f, 0.3f);
        r.Renderer = Obj("Mesh", root.transform).AddComponent<Renderer>();
        r.Renderer.sharedMaterials = new[] { new Material() };
        r.Particles = Obj("Sparks", root.transform).AddComponent<ParticleSystem>();
        ParticleSystem.EmissionModule emission = r.Particles.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(30f);
        r.Hum = root.AddComponent<AudioSource>();
        r.Vaporizer = root.AddComponent<VaporizerMelee>();
        r.Vaporizer.ParticleFx = r.Particles;
        r.Vaporizer.LoopAudioSource = r.Hum;
        setup?.Invoke(r.Vaporizer);
        root.SetActive(true);
        r.Dagger.BeginInteraction(r.Hand);
        return r;
    }

    public static float Emission(VaporizerRig r) => r.Renderer.materials[0].GetFloat("_EmissionWeight");

    /// <summary>One trigger press: down for a frame, then up.</summary>
    public static void PressTrigger(FVRViveHand hand)
    {
        hand.Input.TriggerDown = true;
        EngineLoop.Step(Frame);
        hand.Input.TriggerDown = false;
    }

    /// <summary>A body part with a sphere collider of the given radius at pos.</summary>
    public static SosigLink Link(Vector3 pos, float radius)
    {
        GameObject go = Obj("SosigTorso", null, pos);
        SphereCollider c = go.AddComponent<SphereCollider>();
        c.radius = radius;
        SosigLink link = go.AddComponent<SosigLink>();
        link.C = c;
        return link;
    }
}
