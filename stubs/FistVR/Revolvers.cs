// Stand-in for the game's revolver and speedloader types (FistVR); not the real game. Loading moves
// the speedloader's rounds into the gun's empty chambers.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class Speedloader : FVRPhysicalObject
    {
        public int SLType;
        public List<SpeedloaderChamber> Chambers = new List<SpeedloaderChamber>();
        public Object ProfileOverride;
        public bool IsPretendingToBeAMagazine;
        public float forwardEjectionDisplacement;
        public bool InjectsOnInsertion;
        public bool CanManuallyEjectRounds;
        public bool IgnoreAlignmentCheck;

        internal void MoveRoundsInto(FVRFireArmChamber[] chambers)
        {
            for (int i = 0; i < Chambers.Count && i < chambers.Length; i++)
            {
                if (Chambers[i] == null || !Chambers[i].IsLoaded || chambers[i] == null || chambers[i].IsFull) continue;
                chambers[i].SetRound(new GameObject("Round").AddComponent<FVRFireArmRound>(), false);
                chambers[i].IsSpent = Chambers[i].IsSpent;
                Chambers[i].IsLoaded = false;
            }
        }
    }

    public class SpeedloaderChamber : MonoBehaviour
    {
        public int Type;
        public bool IsLoaded;
        public bool IsSpent;
        public bool IsRoundVisible;

        /// <summary>Redraws the round as loaded or empty.</summary>
        public void UpdateViz() => IsRoundVisible = IsLoaded;
    }

    public class Revolver : FVRFireArm
    {
        public FVRFireArmChamber[] Chambers;
    }

    public class RevolverCylinder : FVRInteractiveObject
    {
        public Revolver Revolver;
        public bool IsSwungOut;

        public bool IsInteractable() => IsSwungOut;
        public void LoadFromSpeedLoader(Speedloader loader) => loader.MoveRoundsInto(Revolver.Chambers);
    }

    public class RevolvingShotgun : FVRFireArm
    {
        public FVRFireArmChamber[] Chambers;
        public bool CylinderLoaded;
        public float EjectDelay;
        public int SLType;
        public Transform CyclinderMountPoint;

        public void LoadCylinder(Speedloader loader)
        {
            loader.MoveRoundsInto(Chambers);
            CylinderLoaded = true;
        }
    }

    public class RevolvingShotgunTrigger : FVRInteractiveObject
    {
        public RevolvingShotgun Shotgun;
    }
}
