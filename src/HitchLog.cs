/*
 * Checks each frame's unscaled duration and, at or above the threshold, writes one warning with
 * the frame's cost, heap size and counts of monsters, items, blocks and players. Lines are at
 * least 5 seconds apart, and hitches in between are only tallied for the next line.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;

namespace LethalMinecraft;

// Logs what a frame hitch actually was: any frame over 250 ms, with the spike,
// whether it was a garbage collect, and what's standing around. Self-rate-limited so a
// stutter storm can't itself spam the log.
public class HitchLog : MonoBehaviour
{
    private const float Threshold = 0.25f;   // seconds; well above any normal frame
    private int lastGc;
    private float nextLine;
    private int skipped;
    private float worstSkipped;

    private void Update()
    {
        // This runs every frame, before the threshold check, so gcHappened covers only collections
        // since the previous frame.
        int gc = GC.CollectionCount(0);
        bool gcHappened = gc != lastGc;
        lastGc = gc;

        float dt = Time.unscaledDeltaTime;
        if (dt < Threshold) return;
        // If frames of 300, 400 and 280 ms fall inside the 5 s window, the next line reports "3
        // more (worst 400 ms)".
        if (Time.realtimeSinceStartup < nextLine)
        { skipped++; worstSkipped = Mathf.Max(worstSkipped, dt); return; }
        nextLine = Time.realtimeSinceStartup + 5f;
        try
        {
            var round = RoundManager.Instance;
            var som = StartOfRound.Instance;
            // A value of -1 means the manager is absent, not that the count is zero.
            int monsters = round != null ? round.SpawnedEnemies.Count : -1;
            int items = FindObjectsOfType<GrabbableObject>().Length;
            int blocks = BlockWorld.Instance != null ? BlockWorld.Instance.Blocks.Count : -1;
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool inNether = me != null && NetherFortress.Root != null && NetherFortress.Contains(me.transform.position);
            Plugin.Log.LogWarning(
                $"[hitch] {dt * 1000f:F0} ms frame; garbage collection in it: {(gcHappened ? "yes" : "no")} (gc count {gc}); " +
                $"heap {Profiler.GetMonoUsedSizeLong() / (1024 * 1024)} MB; monsters {monsters}, items {items}, blocks {blocks}; " +
                $"Nether {(NetherFortress.Root != null ? "up" : "none")}{(inNether ? " (I'm in it)" : "")}; players {(som != null ? som.connectedPlayersAmount + 1 : 0)}; " +
                $"since the last line: {skipped} more over 250 ms (worst {worstSkipped * 1000f:F0} ms)");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[hitch] {dt * 1000f:F0} ms ({e.GetType().Name})"); }
        // This also runs after the catch, so the tally restarts even when the detailed line
        // failed.
        skipped = 0; worstSkipped = 0f;
    }
}
