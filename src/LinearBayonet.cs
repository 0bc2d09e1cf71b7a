using UnityEngine;
using FistVR;

/// <summary>
/// A detachable bayonet that can be pushed into a LinearSheath. On the track it moves only along
/// the sheath's axis, following the hand; at the end of the track it stays in the sheath, and
/// pulled back past the entry it leaves the track.
/// </summary>
public class LinearBayonet : FVRFireArmAttachment
{
    public enum BayonetState
    {
        Idle,
        OnTrack,
        Sheathed
    }

    public BayonetState CurrentState = BayonetState.Idle;

    private LinearSheath m_sheath;
    // The hand's distance along the track minus the blade's, so the grip point keeps its offset.
    private float m_handOffset;

    /// <summary>
    /// Puts the blade on the sheath's track at the entry point, aligned with the sheath, and marks
    /// the sheath as inserting.
    /// </summary>
    public void MountToTrackForInsertion(LinearSheath sheath, FVRViveHand hand)
    {
        m_sheath = sheath;
        CurrentState = BayonetState.OnTrack;
        sheath.CurrentState = LinearSheath.SheathState.Inserting;
        PlaceOnTrack(0f);
        m_handOffset = hand != null ? DistanceAlongTrack(hand.Input.Pos) : 0f;
        if (RootRigidbody != null)
        {
            RootRigidbody.isKinematic = true;
        }

        if (sheath.DebugMode)
        {
            Debug.Log("[LinearBayonet] Mounted to track of " + sheath.gameObject.name);
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        // Grabbing a sheathed blade puts it back on the track so it is drawn out the same way.
        if (CurrentState == BayonetState.Sheathed && m_sheath != null)
        {
            CurrentState = BayonetState.OnTrack;
            m_sheath.CurrentState = LinearSheath.SheathState.Inserting;
            m_handOffset = DistanceAlongTrack(hand.Input.Pos) - TrackLength();
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (CurrentState != BayonetState.OnTrack || m_sheath == null)
            return;

        float along = DistanceAlongTrack(hand.Input.Pos) - m_handOffset;
        if (along < 0f)
        {
            LeaveTrack();
        }
        else if (along >= TrackLength())
        {
            PlaceOnTrack(TrackLength());
            CurrentState = BayonetState.Sheathed;
            m_sheath.CurrentState = LinearSheath.SheathState.Sheathed;
            // Parented so the blade stays in the sheath wherever the sheath goes.
            transform.SetParent(m_sheath.transform);
            hand.EndInteractionIfHeld(this);
        }
        else
        {
            PlaceOnTrack(along);
        }
    }

    private void LeaveTrack()
    {
        m_sheath.SetCollidersIgnore(false);
        m_sheath.Bayonet = null;
        m_sheath.CurrentState = LinearSheath.SheathState.Empty;
        CurrentState = BayonetState.Idle;
        transform.SetParent(null);
        if (RootRigidbody != null)
        {
            RootRigidbody.isKinematic = false;
        }
        if (m_sheath.DebugMode)
        {
            Debug.Log("[LinearBayonet] Drawn out of " + m_sheath.gameObject.name);
        }
        m_sheath = null;
    }

    private float TrackLength()
    {
        return Vector3.Dot(m_sheath.TrackEnd.position - m_sheath.TrackStart.position, m_sheath.transform.forward);
    }

    private float DistanceAlongTrack(Vector3 point)
    {
        return Vector3.Dot(point - m_sheath.TrackStart.position, m_sheath.transform.forward);
    }

    private void PlaceOnTrack(float along)
    {
        transform.position = m_sheath.TrackStart.position + m_sheath.transform.forward * along;
        transform.rotation = m_sheath.transform.rotation;
    }
}
