using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Piles together loose stacks of the same item on the ground, Minecraft-style. A player standing
    /// on a stack scoops it into a matching stack in their inventory until that one is full; the rest
    /// stays on the ground. A bare stack pulls in matching stacks within a block of it, as long as the
    /// result fits in one stack. Stacks of scrap that carry a value are never piled.
    /// </summary>
    public static class StackMerging
    {
        // Scratch for each tick: the candidates and a coarse grid of them, so the pile comparison
        // only ever looks at stacks sharing or rimming a cell. Lists cycle through a stack so the
        // buckets don't become garbage.
        private static readonly List<StackItem> ground = new List<StackItem>();
        /// <summary>
        /// Each key is the floored x, y and z of a position, so a stack at (2.7, 0.1, -0.3) lands
        /// in cell (2, 0, -1); floor keeps negative coordinates from sharing cell 0 with positive
        /// ones.
        /// </summary>
        private static readonly Dictionary<(int, int, int), List<StackItem>> cells =
            new Dictionary<(int, int, int), List<StackItem>>();
        private static readonly Stack<List<StackItem>> spareLists = new Stack<List<StackItem>>();

        private static (int, int, int) CellOf(Vector3 p) =>
            (Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));

        public static void Tick()
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null) return; // not in a round (menu, lobby)
            // The stacks lying about, free for the taking.
            ground.Clear();
            foreach (StackItem st in StackItem.Live)
            {
                if (st == null || !st.IsSpawned || st.isHeld || st.isHeldByEnemy || st.isPocketed
                    || st.Count <= 0 || st.playerHeldBy != null || st.Despawning) continue;
                ground.Add(st);
            }
            if (ground.Count == 0) return;
            // Bucket them by cell; pile comparison only looks at stacks sharing or rimming a cell.
            foreach (List<StackItem> bucket in cells.Values)
            {
                bucket.Clear();
                // Emptied buckets go back on the spare stack before the dictionary is cleared, so
                // next tick's cells reuse them instead of allocating.
                spareLists.Push(bucket);
            }
            cells.Clear();
            foreach (StackItem st in ground)
            {
                var cell = CellOf(st.transform.position);
                if (!cells.TryGetValue(cell, out List<StackItem> bucket))
                    cells[cell] = bucket = spareLists.Count > 0 ? spareLists.Pop() : new List<StackItem>();
                bucket.Add(st);
            }
            foreach (StackItem a in ground)
            {
                // A stack younger than 0.6 seconds, or one held off by NoMergeUntil, neither
                // scoops nor piles this tick.
                if (a.Despawning || Time.time - a.SpawnTime < 0.6f
                    || Time.time < a.NoMergeUntil) continue;

                // 1) Pickup: a player standing on a stack scoops it into the same stack in their hand, which
                //    fills and leaves the rest on the ground.
                foreach (PlayerControllerB p in s.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                    // The player's point is lifted half a unit, so a stack at their feet is about
                    // 0.5 away and counts within the 1.6 reach.
                    if (Vector3.Distance(p.transform.position + Vector3.up * 0.5f, a.transform.position) > 1.6f) continue;
                    foreach (GrabbableObject slot in p.ItemSlots)
                    {
                        if (slot is not StackItem h || h == a || h.ItemKey != a.ItemKey || h.Count >= h.MaxStack) continue;
                        // Only as much as the held stack has room for moves, e.g. 40 on the ground
                        // into 50 of 64 moves 14 and leaves 26.
                        int move = Mathf.Min(a.Count, h.MaxStack - h.Count);
                        // The value moves over only when the whole stack does; a partial pour leaves it on the ground stack.
                        if (a.scrapValue > 0 && move == a.Count)
                        {
                            h.SetScrapValue(h.scrapValue + a.scrapValue);
                            BlockNet.ServerScrapValue(h.NetworkObjectId, h.scrapValue);
                        }
                        h.ServerSetCount(h.Count + move);
                        a.ServerSetCount(a.Count - move, true);
                        BlockNet.ServerSound(p.transform.position, "pop", Random.Range(1.4f, 2f), 0.35f);
                        // One matching slot takes from the stack per player; further slots are not
                        // tried.
                        break;
                    }
                    // Once the ground stack is empty, the remaining players are skipped.
                    if (a.Count <= 0) break;
                }

                // 2) Pile: a bare stack pulls matching ones within a block-ring in, until it is full.
                if (a.Count <= 0 || a.Despawning || a.itemProperties.isScrap && a.scrapValue > 0) continue;
                // The 3x3x3 cells around the stack cover everything within the 1-unit distance
                // check below.
                var o = CellOf(a.transform.position);
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!cells.TryGetValue((o.Item1 + dx, o.Item2 + dy, o.Item3 + dz), out List<StackItem> cell)) continue;
                        foreach (StackItem b in cell)
                        {
                            if (b == a || b.Despawning || a.Despawning || b.ItemKey != a.ItemKey || b.Count <= 0
                                || Time.time - b.SpawnTime < 0.6f) continue;
                            if (b.itemProperties.isScrap && b.scrapValue > 0) continue;
                            if (Vector3.Distance(b.transform.position, a.transform.position) > 1f) continue;
                            // A pile is only made when the whole of the other stack fits; partial
                            // pours between ground stacks never happen.
                            if (b.Count + a.Count > a.MaxStack) continue;
                            // Of two matching stacks only the one with the lower network id
                            // absorbs, so a pair is merged once and not both ways.
                            if (b.NetworkObjectId < a.NetworkObjectId) continue; // tiebreak, the newer joins the older
                            a.ServerSetCount(a.Count + b.Count);
                            b.ServerSetCount(0, true);
                        }
                    }
            }
        }
    }
}
