// Stand-in for the game's world, sound and player types (FistVR); not the real game. Sounds and
// vaporizing are recorded so that what a script asked for can be read back.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class AudioEvent { }

    public enum FirearmAudioEventType { HammerHit, HandleGrab, MagazineIn, StockOpen, StockClosed, TriggerReset }

    public static class SM
    {
        public static readonly List<AudioEvent> Played = new List<AudioEvent>();
        public static void PlayGenericSound(AudioEvent audioEvent, Vector3 position) => Played.Add(audioEvent);
    }

    public class FVRPlayerBody
    {
        public int PlayerIFF;
        public int GetPlayerIFF() => PlayerIFF;
    }

    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody = new FVRPlayerBody();
    }

    public interface IVaporizable
    {
        void Vaporize(int iff);
    }

    public class SosigLink : MonoBehaviour, IVaporizable
    {
        public Collider C;
        public bool IsVaporized;
        public int VaporizedIFF;

        public void Vaporize(int iff)
        {
            IsVaporized = true;
            VaporizedIFF = iff;
        }
    }

    public class FVRMeleeWeapon : FVRPhysicalObject { }

    public class LadderSight : MonoBehaviour
    {
        public Transform Ladder;
        public Transform Bead;
        public List<string> RangeNames;
        public List<float> LadderRots;
        public List<Vector3> BeadLocalPoses;
        public int Setting;
    }
}
