/*
 * Checks that LadderSightMaker bakes range names, ladder rotations and bead heights into its
 * ladder sight from poses recorded on the rig. The expected results begin with a folded "Battle"
 * entry at 350 degrees and height 0.005. Numeric or custom entries follow at 90 degrees, with bead
 * heights running from 0.01 at the first range to 0.046 at the last. Baking again replaces the
 * earlier lists, an invalid configuration leaves them unchanged, and clearing empties them.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class LadderSightMakerTests : EngineTest
{
    /// <summary>
    /// The poses are recorded before setup runs, so the setup changes only the range settings and
    /// never the poses the bake reads.
    /// </summary>
    private static Rigs.LadderRig Bake(System.Action<LadderSightMaker> setup)
    {
        Rigs.LadderRig r = Rigs.LadderSight();
        Rigs.RecordLadderPoses(r);
        setup(r.Maker);
        r.Maker.BakeToLadderSight();
        return r;
    }

    private static List<float> BeadHeights(Rigs.LadderRig r) => r.Sight.BeadLocalPoses.ConvertAll(p => p.y);

    [Fact]
    public void BakesFoldedAndNumericSettingsFromTheRecordedPoses()
    {
        // For 100 to 400 in steps of 100 there are four numeric entries. The heights rise by 0.012
        // each, which is 0.036 split over three gaps. Setting 1, the first numeric range, is
        // applied to the bead and to the ladder.
        Rigs.LadderRig r = Bake(m => { m.MinRangeValue = 100; m.MaxRangeValue = 400; m.RangeStep = 100; });

        Assert.Equal(new[] { "Battle", "100m", "200m", "300m", "400m" }, r.Sight.RangeNames);
        Assert.Equal(new[] { 350f, 90f, 90f, 90f, 90f }, r.Sight.LadderRots);
        Assert.Equal(new[] { 0.005f, 0.01f, 0.022f, 0.034f, 0.046f }, BeadHeights(r).ConvertAll(y => (float)System.Math.Round(y, 4)));
        Assert.Equal(1, r.Sight.Setting);
        Near(0.01f, r.Bead.localPosition.y);
        Near(90f, Vector3.Angle(Vector3.forward, r.Ladder.forward));
    }

    [Fact]
    public void IntegerStepsDropAPartialLastStepAndRebakingReplacesTheOldSettings()
    {
        // A step of 300 fits 100 to 1000 exactly. A step of 400 gives 100, 500 and 900, and drops
        // 1300 because it lies past the maximum.
        Rigs.LadderRig r = Bake(m => { m.MinRangeValue = 100; m.MaxRangeValue = 1000; m.RangeStep = 300; });
        Assert.Equal(new[] { "Battle", "100m", "400m", "700m", "1000m" }, r.Sight.RangeNames);

        r.Maker.RangeStep = 400;
        r.Maker.BakeToLadderSight();
        Assert.Equal(new[] { "Battle", "100m", "500m", "900m" }, r.Sight.RangeNames);
        // The 900m bead sits 800 of the 900-metre span above the minimum, about 0.042, so the last
        // kept step does not stretch to the top height.
        Near(0.01f + 0.036f * 800f / 900f, r.Sight.BeadLocalPoses[3].y);
    }

    [Fact]
    public void CustomNamesSpreadEvenlyAndTheSpacingCurveReshapesThem()
    {
        // Three custom names spread evenly over the span: Mid sits at half of 0.036 above 0.01,
        // giving 0.028, and Far at 0.046.
        Rigs.LadderRig r = Bake(m => { m.UseCustomRangeNames = true; m.CustomRangeNames = new List<string> { "Near", "Mid", "Far" }; });
        Assert.Equal(new[] { "Battle", "Near", "Mid", "Far" }, r.Sight.RangeNames);
        Near(0.028f, r.Sight.BeadLocalPoses[2].y);
        Near(0.046f, r.Sight.BeadLocalPoses[3].y);

        // A linear curve from 0 to 0.5 halves each fraction: Mid moves from 0.5 to 0.25 of the
        // span, giving 0.019, and Far from 1 to 0.5, giving 0.028.
        r.Maker.UseSpacingCurve = true;
        r.Maker.SpacingCurve = AnimationCurve.Linear(0f, 0f, 1f, 0.5f);
        r.Maker.BakeToLadderSight();
        Near(0.019f, r.Sight.BeadLocalPoses[2].y);
        Near(0.028f, r.Sight.BeadLocalPoses[3].y);
    }

    [Fact]
    public void InvalidRangesAreRefusedLeavingTheBakedSettings()
    {
        // The invalid cases are a zero step, a minimum above the maximum, and custom names
        // switched on without setting a list. After each one, the earlier 100 to 200 bake must be
        // left as it was.
        foreach (System.Action<LadderSightMaker> bad in new System.Action<LadderSightMaker>[]
        {
            m => m.RangeStep = 0,
            m => { m.MinRangeValue = 500; m.MaxRangeValue = 100; },
            m => m.UseCustomRangeNames = true,
        })
        {
            Rigs.LadderRig r = Bake(m => { m.MinRangeValue = 100; m.MaxRangeValue = 200; });
            bad(r.Maker);
            r.Maker.BakeToLadderSight();
            Assert.Equal(new[] { "Battle", "100m", "200m" }, r.Sight.RangeNames);
            Assert.Equal(3, r.Sight.BeadLocalPoses.Count);
            Assert.Equal(1, r.Sight.Setting);
        }
    }

    [Fact]
    public void ClearEmptiesTheListsAndLeavesTheSetting()
    {
        Rigs.LadderRig r = Bake(m => { m.MinRangeValue = 100; m.MaxRangeValue = 300; });
        r.Maker.ClearTargetData();
        Assert.Empty(r.Sight.RangeNames);
        Assert.Empty(r.Sight.LadderRots);
        Assert.Empty(r.Sight.BeadLocalPoses);
        Assert.Equal(1, r.Sight.Setting);
    }
}
