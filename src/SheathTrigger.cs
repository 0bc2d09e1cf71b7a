/*
 * Begins sheathing a bayonet when its tip enters this trigger. The sheath must be empty, and the
 * bayonet must be idle, unmounted and pointed roughly along the sheath. It is then assigned to the
 * sheath and handed to MountToTrackForInsertion together with its hand.
 */
using UnityEngine;
using FistVR;

public class SheathTrigger : MonoBehaviour
{
    [Tooltip("Reference to the LinearSheath controller managing this trigger.")]
    public LinearSheath Sheath;

    [Tooltip("The GameObject name of the bayonet blade tip collider.")]
    public string TipColliderName = "Cube Tip";

    /// <summary>
    /// Both forward vectors are unit length, so the dot product is the cosine of the angle between
    /// them; 0.75 allows up to about 41 degrees.
    /// </summary>
    [Tooltip("Minimum directional alignment dot product required to allow sheathing.")]
    public float AlignmentThreshold = 0.75f;

    private void OnTriggerEnter(Collider other)
    {
        if (Sheath == null)
            return;

        if (Sheath.DebugMode)
        {
            Debug.Log($"[SheathTrigger] OnTriggerEnter detected: {other.gameObject.name}");
        }

        if (Sheath.CurrentState != LinearSheath.SheathState.Empty)
            return;

        // Check if the collider is the blade tip of a held bayonet
        if (other.gameObject.name == TipColliderName || 
            other.gameObject.name == "BayonetTip" || 
            other.gameObject.name.EndsWith("Tip"))
        {
            // The name test accepts TipColliderName, "BayonetTip" or any name ending in "Tip", and
            // the bayonet is found among the collider's parents.
            LinearBayonet bayonet = other.GetComponentInParent<LinearBayonet>();
            if (bayonet != null && bayonet.CurrentState == LinearBayonet.BayonetState.Idle && bayonet.curMount == null)
            {
                float dot = Vector3.Dot(Sheath.transform.forward, bayonet.transform.forward);
                if (Sheath.DebugMode)
                {
                    Debug.Log($"[SheathTrigger] Tip detected. Alignment Dot: {dot}");
                }

                if (dot > AlignmentThreshold)
                {
                    if (Sheath.DebugMode)
                    {
                        Debug.Log("[SheathTrigger] Alignment valid. Mounting bayonet to track.");
                    }
                    Sheath.Bayonet = bayonet;
                    // Collider ignoring is switched on before the bayonet is mounted to the
                    // insertion track.
                    Sheath.SetCollidersIgnore(true);

                    FVRViveHand hand = bayonet.m_hand;
                    bayonet.MountToTrackForInsertion(Sheath, hand);
                }
            }
        }
    }
}
