using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>Items landing close together become a stack; same as pocketing.</summary>
public static class StackMerging
{
    /// <summary>
    /// Reused every tick and cleared at the start, so the per-frame scan allocates nothing new.
    /// </summary>
    private static readonly List<StackItem> ground = new();
    private static readonly Dictionary<(int, int, int), List<StackItem>> cells = new();
    /// <summary>
    /// Bucket lists are cleared and kept here between ticks, then handed out again as cells fill.
    /// </summary>
    private static readonly Stack<List<StackItem>> spareLists = new();

    /// <summary>
    /// Cells are one unit wide and floor negative values, so (1.7, -0.2, 3.0) falls in (1, -1, 3).
    /// </summary>
    private static (int, int, int) CellOf(Vector3 p) => (Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));

    public static void Tick()
    {
        var round = StartOfRound.Instance;
        if (round == null) return;
        ground.Clear();
        foreach (var s in StackItem.Live)
        {
            // Only loose piles with something in them take part; anything held, pocketed or on its
            // way out is skipped.
            if (s == null || !s.IsSpawned || s.isHeld || s.isHeldByEnemy || s.isPocketed ||
                s.Count <= 0 || s.playerHeldBy != null || s.Despawning) continue;
            ground.Add(s);
        }
        if (ground.Count == 0) return;
        // Bucket by floor cell; merging stays local instead of checking every stack against every other one.
        foreach (var b in cells.Values) { b.Clear(); spareLists.Push(b); }
        cells.Clear();
        foreach (var s in ground)
        {
            var c = CellOf(s.transform.position);
            if (!cells.TryGetValue(c, out var bucket)) cells[c] = bucket = spareLists.Count > 0 ? spareLists.Pop() : new List<StackItem>();
            bucket.Add(s);
        }
        foreach (var s in ground)
        {
            // A pile gets 0.6 s after spawning, and whatever NoMergeUntil holds, before it is
            // picked up or merges.
            if (s.Despawning || Time.time - s.SpawnTime < 0.6f || Time.time < s.NoMergeUntil) continue;
            // A stack the player is standing in gets handed back into their inventory; that is the
            // pickup gesture, same as walking over it. Checked before anything merges onto it.
            foreach (var p in round.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                // Distance is taken from half a unit above the player's feet, with a 1.6 reach.
                if (Vector3.Distance(p.transform.position + Vector3.up*0.5f, s.transform.position) > 1.6f) continue;
                foreach (var slot in p.ItemSlots)
                {
                    // A slot only takes the pile if key, id and stack data all match and it still
                    // has room.
                    if (slot is not StackItem held || held == s || held.ItemKey != s.ItemKey ||
                        ItemNames.IdOf(held) != ItemNames.IdOf(s) || StackData.Of(held) != StackData.Of(s) || held.Count >= held.MaxStack) continue;
                    // Holding 60 of 64 while the pile has 10 moves 4 and leaves 6 on the ground.
                    int move = Mathf.Min(s.Count, held.MaxStack - held.Count);
                    // A partial move leaves the scrap value with the pile still on the ground.
                    if (s.scrapValue > 0 && move == s.Count) // whole pile scrap; just hand over its worth
                    {
                        held.SetScrapValue(held.scrapValue + s.scrapValue);
                        BlockNet.ServerScrapValue(held.NetworkObjectId, held.scrapValue, true);
                    }
                    held.ServerSetCount(held.Count + move);
                    s.ServerSetCount(s.Count - move, true);
                    BlockNet.ServerSound(p.transform.position, "pop", Random.Range(1.4f, 2f), 0.35f);
                    break;
                }
                // Once the pile is used up, the remaining players are not checked.
                if (s.Count <= 0) break;
            }
            if (s.Count <= 0 || s.Despawning) continue;
            if (s.itemProperties.isScrap && s.scrapValue > 0) continue; // valued scrap never stacks off the ground
            var k = CellOf(s.transform.position);
            // A neighbour within the 1-unit reach can be at most one cell away on each axis, so
            // these 27 cells hold every candidate.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!cells.TryGetValue((k.Item1 + dx, k.Item2 + dy, k.Item3 + dz), out var bucket)) continue;
                        foreach (var o in bucket)
                        {
                            if (o == s || o.Despawning || s.Despawning || o.ItemKey != s.ItemKey || o.Count <= 0) continue;
                            if (ItemNames.IdOf(o) != ItemNames.IdOf(s) || StackData.Of(o) != StackData.Of(s)) continue;
                            if (o.itemProperties.isScrap && o.scrapValue > 0) continue; // one card drifting past must not eat the stack under it
                            if (Time.time - o.SpawnTime < 0.6f) continue; // just landed; let the settle happen first
                            if (Vector3.Distance(o.transform.position, s.transform.position) > 1f) continue;
                            // If the two together would pass MaxStack, neither moves and both stay
                            // as they are.
                            if (o.Count + s.Count > s.MaxStack) continue;
                            // The pile with the lower id absorbs the other, so each pair is merged
                            // once, from one side. The emptied pile then fails the count check for
                            // the rest of the tick.
                            if (o.NetworkObjectId >= s.NetworkObjectId) // only one side does it; whoever survives keeps both
                            {
                                s.ServerSetCount(s.Count + o.Count);
                                o.ServerSetCount(0, forceModel: true);
                            }
                        }
                    }
        }
    }
}
