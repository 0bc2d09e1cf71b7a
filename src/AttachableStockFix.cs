using UnityEngine;
using FistVR;

/// <summary>
/// Restores the firearm's own shoulder stock whenever it has been cleared and no AttachableStock is
/// mounted, so the rifle can still be shouldered after an accessory stock is removed.
/// </summary>
public class AttachableStockFix : MonoBehaviour
{
    [Tooltip("Manually assign the base stock position transform if it is not automatically detected from the firearm.")]
    public Transform OverrideBaseStockPos;

    [Tooltip("Forces the base firearm to register an active shoulder stock upon restoring.")]
    public bool OverrideHasActiveStock = true;

    private FVRFireArm m_firearm;
    private Transform m_savedBaseStockPos;
    private bool m_savedBaseHasStock = false;
    private bool m_hasInitializedBaseStock = false;

    public void Awake()
    {
        InitializeFirearm();
    }

    public void Update()
    {
        if (m_firearm == null)
        {
            InitializeFirearm();
            if (m_firearm == null) return;
        }

        // Capture base stock info on first update if not done in Awake (e.g., if script is added at runtime)
        if (!m_hasInitializedBaseStock)
        {
            CaptureBaseStock();
        }

        // If base gun does not normally support stocking, do nothing
        if (!m_savedBaseHasStock) return;

        // If the firearm has lost its stock position or active shoulder stock status,
        // and no accessory stock is currently attached, restore the base firearm stock.
        if (!m_firearm.HasActiveShoulderStock || m_firearm.StockPos == null)
        {
            if (!HasMountedStockAttachment())
            {
                // Reuses the reference captured at startup; if the base StockPos was null and no
                // override was assigned, this writes null back.
                m_firearm.StockPos = m_savedBaseStockPos;
                m_firearm.HasActiveShoulderStock = true;
            }
        }
    }

    private void InitializeFirearm()
    {
        m_firearm = GetComponent<FVRFireArm>();
        if (m_firearm == null)
        {
            m_firearm = GetComponentInParent<FVRFireArm>();
        }

        if (m_firearm != null && !m_hasInitializedBaseStock)
        {
            CaptureBaseStock();
        }
    }

    private void CaptureBaseStock()
    {
        if (m_firearm == null) return;

        if (OverrideBaseStockPos != null)
        {
            m_savedBaseStockPos = OverrideBaseStockPos;
        }
        else
        {
            m_savedBaseStockPos = m_firearm.StockPos;
        }

        // If it has a valid base stock position or is explicitly configured to have one
        m_savedBaseHasStock = m_firearm.HasActiveShoulderStock || 
                              (m_savedBaseStockPos != null && OverrideHasActiveStock);

        // Set even when nothing useful was found, so the capture runs once and a later stock state
        // is never taken as the base one.
        m_hasInitializedBaseStock = true;
    }

    private bool HasMountedStockAttachment()
    {
        if (m_firearm == null) return false;

        // Search child components for any active AttachableStock mounted on a mount
        AttachableStock[] childStocks = m_firearm.GetComponentsInChildren<AttachableStock>(true);
        foreach (AttachableStock stock in childStocks)
        {
            if (stock != null && stock.Attachment != null && stock.Attachment.curMount != null)
            {
                return true;
            }
        }
        return false;
    }
}
