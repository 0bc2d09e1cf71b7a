/*
 * Editor helper that fills a LadderSight's three parallel lists (range names, ladder angles and
 * bead local positions) from a few recorded poses and range settings. The Record context-menu
 * actions copy the current ladder angle and bead position into the folded, min or max fields.
 * BakeToLadderSight checks the settings and clears the lists. It then writes an optional folded
 * entry at index 0, followed by one upright entry per range, and moves the transforms to the first
 * upright setting. Entries line up by index across the three lists; ClearTargetData empties them
 * again.
 */
using System.Collections.Generic;
using UnityEngine;
using FistVR;

/// <summary>
/// Helper component to generate range/setting lists for FistVR.LadderSight dynamically in the editor.
/// Attach this to a GameObject, capture the folded and upright positions of the bead, and bake
/// the sight settings onto the target LadderSight component.
/// </summary>
public class LadderSightMaker : MonoBehaviour
{
    [Tooltip("The target LadderSight component on the prefab.")]
    public LadderSight TargetSight;

    [Tooltip("The ladder transform that rotates on the local X axis.")]
    public Transform Ladder;

    [Tooltip("The bead or slider transform that moves along the ladder track.")]
    public Transform Bead;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Folded State Configuration")]
    [Tooltip("Whether the sight includes a folded or battle-sight position as setting 0.")]
    public bool IncludeFoldedState = true;
    [Tooltip("The rotation in degrees around the local X axis of the ladder when folded.")]
    public float FoldedLadderRotX = 0f;
    [Tooltip("The local position of the bead relative to its parent when folded.")]
    public Vector3 FoldedBeadLocalPos = Vector3.zero;
    [Tooltip("The range display name for the folded position.")]
    public string FoldedRangeName = "Battle";

    [Header("Upright Ladder Configuration")]
    [Tooltip("The rotation in degrees around the local X axis of the ladder when raised upright.")]
    public float UprightLadderRotX = 90f;
    [Tooltip("The local position of the bead at the lowest range mark on the upright ladder.")]
    public Vector3 MinBeadLocalPos = Vector3.zero;
    [Tooltip("The local position of the bead at the highest range mark on the upright ladder.")]
    public Vector3 MaxBeadLocalPos = Vector3.zero;

    [Header("Range Generation")]
    [Tooltip("If true, uses explicit CustomRangeNames instead of calculating numeric steps.")]
    public bool UseCustomRangeNames = false;
    [Tooltip("Minimum numeric range value (for example, 100 for 100m).")]
    public int MinRangeValue = 100;
    [Tooltip("Maximum numeric range value (for example, 1000 for 1000m).")]
    public int MaxRangeValue = 1000;
    [Tooltip("Range step increment between notches (for example, 100 for every 100m).")]
    public int RangeStep = 100;
    [Tooltip("Suffix appended to each generated numeric range name.")]
    public string RangeSuffix = "m";
    [Tooltip("Explicit list of custom range names used when UseCustomRangeNames is true.")]
    public List<string> CustomRangeNames = new List<string>();

    [Header("Spacing Curve")]
    [Tooltip("If true, uses SpacingCurve to distribute notch positions. If false, uses linear spacing.")]
    public bool UseSpacingCurve = false;
    [Tooltip("Curve from 0 to 1 mapping range progression to bead position along the track.")]
    public AnimationCurve SpacingCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    /// <summary>
    /// Entry count from the last bake, or zero after a clear; it is read only for the log message.
    /// </summary>
    private int m_bakedSettingCount = 0;

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset. It copies Ladder and
    /// Bead from a LadderSight on the same GameObject and keeps any already assigned.
    /// </summary>
    private void Reset()
    {
        if (TargetSight == null)
        {
            TargetSight = GetComponent<LadderSight>();
        }

        if (TargetSight != null)
        {
            if (Ladder == null)
            {
                Ladder = TargetSight.Ladder;
            }
            if (Bead == null)
            {
                Bead = TargetSight.Bead;
            }
        }
    }

    private void Awake()
    {
        if (EnableDebugLogging)
        {
            Debug.Log("[LadderSightMaker] Awake on " + gameObject.name);
        }
    }

    [ContextMenu("Record Current Bead As Folded Position")]
    public void RecordFoldedPosition()
    {
        if (Ladder != null)
        {
            // localEulerAngles reports angles in 0 to 360, so a ladder tilted to -10 is stored as
            // 350.
            FoldedLadderRotX = Ladder.localEulerAngles.x;
        }
        if (Bead != null)
        {
            FoldedBeadLocalPos = Bead.localPosition;
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[LadderSightMaker] Recorded Folded Position: RotX=" + FoldedLadderRotX + ", Pos=" + FoldedBeadLocalPos);
        }
    }

    [ContextMenu("Record Current Bead As Min Position")]
    public void RecordMinPosition()
    {
        if (Bead != null)
        {
            MinBeadLocalPos = Bead.localPosition;
            if (EnableDebugLogging)
            {
                Debug.Log("[LadderSightMaker] Recorded Min Bead Position: " + MinBeadLocalPos);
            }
        }
        else
        {
            Debug.LogError("[LadderSightMaker] Cannot record Min Position: Bead is not assigned!");
        }
    }

    [ContextMenu("Record Current Bead As Max Position")]
    public void RecordMaxPosition()
    {
        if (Bead != null)
        {
            MaxBeadLocalPos = Bead.localPosition;
            if (EnableDebugLogging)
            {
                Debug.Log("[LadderSightMaker] Recorded Max Bead Position: " + MaxBeadLocalPos);
            }
        }
        else
        {
            Debug.LogError("[LadderSightMaker] Cannot record Max Position: Bead is not assigned!");
        }
    }

    [ContextMenu("Bake To LadderSight")]
    public void BakeToLadderSight()
    {
        if (TargetSight == null)
        {
            Debug.LogError("[LadderSightMaker] TargetSight is null! Cannot bake.");
            return;
        }

        // Fallback assign Ladder/Bead to target sight if not assigned
        if (Ladder == null && TargetSight.Ladder != null)
        {
            // Transforms missing here are taken from the sight. If either is still missing, the
            // bake stops before the sight is changed.
            Ladder = TargetSight.Ladder;
        }
        if (Bead == null && TargetSight.Bead != null)
        {
            Bead = TargetSight.Bead;
        }

        if (Ladder == null)
        {
            Debug.LogError("[LadderSightMaker] Ladder transform is not assigned!");
            return;
        }
        if (Bead == null)
        {
            Debug.LogError("[LadderSightMaker] Bead transform is not assigned!");
            return;
        }

        // Reference transforms on LadderSight object
        TargetSight.Ladder = Ladder;
        TargetSight.Bead = Bead;

        // The settings are checked before the old data is cleared, so a refused bake leaves the
        // sight as it was.
        if (UseCustomRangeNames)
        {
            // A null or empty custom list would produce no upright entries, so it is refused.
            if (CustomRangeNames == null || CustomRangeNames.Count == 0)
            {
                Debug.LogError("[LadderSightMaker] UseCustomRangeNames is true but CustomRangeNames list is empty!");
                return;
            }
        }
        else
        {
            // A zero step would divide by zero below. A Max below Min would make the count zero or
            // less, e.g. 100 to 0 in steps of 100 gives -100/100 + 1 = 0.
            if (RangeStep <= 0)
            {
                Debug.LogError("[LadderSightMaker] RangeStep must be greater than zero!");
                return;
            }
            if (MaxRangeValue < MinRangeValue)
            {
                Debug.LogError("[LadderSightMaker] MaxRangeValue cannot be less than MinRangeValue!");
                return;
            }
        }

        // Clear old data
        if (TargetSight.RangeNames == null)
        {
            // Existing lists are emptied in place; only missing ones are created.
            TargetSight.RangeNames = new List<string>();
        }
        else
        {
            TargetSight.RangeNames.Clear();
        }

        if (TargetSight.LadderRots == null)
        {
            TargetSight.LadderRots = new List<float>();
        }
        else
        {
            TargetSight.LadderRots.Clear();
        }

        if (TargetSight.BeadLocalPoses == null)
        {
            TargetSight.BeadLocalPoses = new List<Vector3>();
        }
        else
        {
            TargetSight.BeadLocalPoses.Clear();
        }

        // Add Folded State at index 0 if active
        if (IncludeFoldedState)
        {
            // The folded entry keeps its own ladder angle, while the upright entries all share
            // UprightLadderRotX.
            TargetSight.RangeNames.Add(FoldedRangeName);
            TargetSight.LadderRots.Add(FoldedLadderRotX);
            TargetSight.BeadLocalPoses.Add(FoldedBeadLocalPos);
        }

        // Generate upright settings
        if (UseCustomRangeNames)
        {
            // Custom names are spread evenly from min to max. Example: four names give fractions
            // 0, 1/3, 2/3 and 1; a single name gets 0 and sits at MinBeadLocalPos.
            int customCount = CustomRangeNames.Count;
            for (int i = 0; i < customCount; i++)
            {
                float normalized = 0f;
                if (customCount > 1)
                {
                    normalized = (float)i / (customCount - 1);
                }

                if (UseSpacingCurve && SpacingCurve != null)
                {
                    // The curve remaps the fraction. Vector3.Lerp clamps its t to 0..1, so curve
                    // values outside that range pin the bead at min or max.
                    normalized = SpacingCurve.Evaluate(normalized);
                }

                Vector3 pose = Vector3.Lerp(MinBeadLocalPos, MaxBeadLocalPos, normalized);

                TargetSight.RangeNames.Add(CustomRangeNames[i]);
                TargetSight.LadderRots.Add(UprightLadderRotX);
                TargetSight.BeadLocalPoses.Add(pose);
            }
        }
        else
        {
            int totalRange = MaxRangeValue - MinRangeValue;
            // Integer division drops any remainder. Example: 100 to 1000 in steps of 100 gives
            // 900/100 + 1 = 10 entries, 100m to 1000m. With a step of 400 it gives 3 entries, 100,
            // 500 and 900, and 1000 itself is not emitted.
            int uprightCount = (totalRange / RangeStep) + 1;

            for (int i = 0; i < uprightCount; i++)
            {
                int currentRange = MinRangeValue + (i * RangeStep);
                if (currentRange > MaxRangeValue)
                {
                    currentRange = MaxRangeValue;
                }

                float normalized = 0f;
                // When Min equals Max there is one entry; this check keeps its fraction at 0
                // instead of dividing by zero.
                if (totalRange > 0)
                {
                    // Position along the span, e.g. 400 in 100..1000 gives 300/900 = 0.333, a
                    // third of the way from the min to the max bead position.
                    normalized = (float)(currentRange - MinRangeValue) / totalRange;
                }

                if (UseSpacingCurve && SpacingCurve != null)
                {
                    normalized = SpacingCurve.Evaluate(normalized);
                }

                Vector3 pose = Vector3.Lerp(MinBeadLocalPos, MaxBeadLocalPos, normalized);
                // The integer followed by the suffix, e.g. 400m.
                string rangeName = currentRange.ToString() + RangeSuffix;

                TargetSight.RangeNames.Add(rangeName);
                TargetSight.LadderRots.Add(UprightLadderRotX);
                TargetSight.BeadLocalPoses.Add(pose);
            }
        }

        // Initialize Setting and Transforms to the lowest upright range
        int initialSetting = 0;
        // With a folded entry the sight starts on index 1, the lowest upright range; without one,
        // index 0 is already that range.
        if (IncludeFoldedState && TargetSight.RangeNames.Count > 1)
        {
            initialSetting = 1;
        }

        TargetSight.Setting = initialSetting;

        // Apply transforms immediately in Editor
        if (Ladder != null && TargetSight.LadderRots.Count > initialSetting)
        {
            // Only the X angle is taken from the list; the ladder's local Y and Z angles are set
            // to 0.
            Ladder.localEulerAngles = new Vector3(TargetSight.LadderRots[initialSetting], 0f, 0f);
        }
        if (Bead != null && TargetSight.BeadLocalPoses.Count > initialSetting)
        {
            Bead.localPosition = TargetSight.BeadLocalPoses[initialSetting];
        }

        m_bakedSettingCount = TargetSight.RangeNames.Count;

        if (EnableDebugLogging)
        {
            Debug.Log("[LadderSightMaker] Successfully baked " + m_bakedSettingCount + " sight settings to " + TargetSight.gameObject.name);
        }
    }

    [ContextMenu("Clear Target LadderSight Data")]
    public void ClearTargetData()
    {
        // Empties the three lists but leaves Setting and the Ladder and Bead references as they
        // are.
        if (TargetSight != null)
        {
            if (TargetSight.RangeNames != null) TargetSight.RangeNames.Clear();
            if (TargetSight.LadderRots != null) TargetSight.LadderRots.Clear();
            if (TargetSight.BeadLocalPoses != null) TargetSight.BeadLocalPoses.Clear();
            m_bakedSettingCount = 0;
            if (EnableDebugLogging)
            {
                Debug.Log("[LadderSightMaker] Cleared all data on TargetSight.");
            }
        }
        else
        {
            Debug.LogError("[LadderSightMaker] Cannot clear data: TargetSight is null!");
        }
    }
}
