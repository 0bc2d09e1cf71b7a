using UnityEngine;
using FistVR;

/// <summary>
/// A sheath that takes a LinearBayonet along a straight track: the blade's root enters at
/// TrackStart and sits fully sheathed at TrackEnd, both lying along the sheath's forward axis.
/// </summary>
public class LinearSheath : MonoBehaviour
{
    public enum SheathState
    {
        Empty,
        Inserting,
        Sheathed
    }

    [Tooltip("Where the bayonet's root sits when its tip enters the sheath mouth.")]
    public Transform TrackStart;

    [Tooltip("Where the bayonet's root sits when the blade is fully sheathed.")]
    public Transform TrackEnd;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool DebugMode = false;

    public SheathState CurrentState = SheathState.Empty;

    [Tooltip("The bayonet on the track or in the sheath, if any.")]
    public LinearBayonet Bayonet;

    /// <summary>
    /// Stops or restores collisions between every collider of the sheath and every collider of its
    /// bayonet, so the blade can pass through the sheath walls while on the track.
    /// </summary>
    public void SetCollidersIgnore(bool ignore)
    {
        if (Bayonet == null)
            return;

        Collider[] sheathColliders = GetComponentsInChildren<Collider>(true);
        Collider[] bladeColliders = Bayonet.GetComponentsInChildren<Collider>(true);
        foreach (Collider s in sheathColliders)
        {
            foreach (Collider b in bladeColliders)
            {
                Physics.IgnoreCollision(s, b, ignore);
            }
        }

        if (DebugMode)
        {
            Debug.Log("[LinearSheath] Colliders ignored: " + ignore);
        }
    }
}
