using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from a cleared engine and a fresh game state.</summary>
public abstract class EngineTest
{
    protected EngineTest()
    {
        EngineLoop.Clear();
        SM.Played.Clear();
        GM.CurrentPlayerBody.PlayerIFF = 0;
    }

    protected static void Near(Vector3 expected, Vector3 actual) => Near(0f, Vector3.Distance(expected, actual));

    protected static void Near(float expected, float actual) => Assert.True(Mathf.Abs(expected - actual) < 1e-3f, $"expected {expected}, got {actual}");
}
