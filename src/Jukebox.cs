/*
 * The host records the inserted disc key for each jukebox in Discs and writes a playing bit and
 * the disc's index into the block state. Each peer's ClientTick turns that state into a looping
 * AudioSource on the block, and removes it when the bit clears or the block is gone. Indices come
 * from Known, which every peer computes the same way from the registered item keys.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Jukebox blocks: the host keeps which disc sits in each; the block's state carries it to
    /// everyone (bit 0 playing, bits 1-7 the disc's place among the known discs), and every peer
    /// plays the disc's own sound on a loop from the block.
    /// </summary>
    public static class Jukebox
    {
        public const string DiscPrefix = "music_disc_";
        public static readonly Dictionary<BlockKey, string> Discs = new Dictionary<BlockKey, string>();
        static readonly Dictionary<BlockKey, AudioSource> playing = new Dictionary<BlockKey, AudioSource>();

        /// <summary>
        /// Sorting by key means an index names the same disc on every peer, as long as the peers
        /// hold the same item set.
        /// </summary>
        static List<string> Known() => ModItems.ByKey.Keys.Where(k => k.StartsWith(DiscPrefix)).OrderBy(k => k).ToList();

        static float Volume => SoundOptions.Get(SoundOptions.Cat.Master) * SoundOptions.Get(SoundOptions.Cat.Records);

        public static bool ServerPutDisc(BlockKey k, string key)
        {
            var w = BlockWorld.Instance;
            var b = w != null ? w.Get(k) : null;
            // The full key is kept in Discs, but the index is looked up by the key's type.
            string type = ItemData.TypeOf(key) ?? key;
            int i = Known().IndexOf(type);
            // The index is capped at 126, so the state is at most 126 << 1 | 1 = 253; a jukebox
            // that already holds a disc is refused.
            if (b == null || b.Data.Def != Blocks.Jukebox || Discs.ContainsKey(k) || i < 0 || i > 126) return false;
            Discs[k] = key;
            // Disc index 3 gives state 1 | 6 = 7.
            var d = b.Data; d.State = (byte)(1 | (i << 1));
            BlockNet.ServerBroadcastOp(Op.State(k, d));
            Redstone.MarkDirty();
            return true;
        }

        public static string ServerTakeDisc(BlockKey k)
        {
            if (!Discs.TryGetValue(k, out var key)) return null;
            Discs.Remove(k);
            var b = BlockWorld.Instance?.Get(k);
            // State 0 clears both the playing bit and the index.
            if (b != null) { var d = b.Data; d.State = 0; BlockNet.ServerBroadcastOp(Op.State(k, d)); }
            Redstone.MarkDirty();
            return key;
        }

        /// <summary>A broken jukebox lets its disc fall out.</summary>
        public static void ServerDrop(BlockKey k, Vector3 at)
        {
            var key = ServerTakeDisc(k);
            if (key != null) ModItems.ServerSpawnPlainKeyed(key, at);
        }

        public static bool PlayingNear(Vector3 at, float radius)
        {
            var w = BlockWorld.Instance;
            if (w == null) return false;
            foreach (var b in w.Blocks.Values)
                if (b.Data.Def == Blocks.Jukebox && (b.Data.State & 1) != 0 && Vector3.Distance(w.WorldCenter(b.Key), at) <= radius) return true;
            return false;
        }

        public static void ApplyVolume()
        {
            foreach (var s in playing.Values) if (s != null) s.volume = Volume;
        }

        /// <summary>Every peer: starts and stops the loops to match the jukeboxes' state.</summary>
        public static void ClientTick(BlockWorld w)
        {
            var known = Known();
            foreach (var b in w.Blocks.Values)
            {
                if (b.Data.Def != Blocks.Jukebox || (b.Data.State & 1) == 0 || playing.ContainsKey(b.Key) || b.Go == null) continue;
                // State 7 gives index 3; an index beyond the known list leaves the clip null.
                int i = b.Data.State >> 1;
                var clip = i < known.Count && ModItems.ByKey.TryGetValue(known[i], out var it) && it.spawnPrefab != null
                    ? it.spawnPrefab.GetComponentInChildren<AudioSource>()?.clip : null;
                var src = b.Go.AddComponent<AudioSource>();
                src.clip = clip; src.loop = true; src.spatialBlend = 1f; src.maxDistance = 40f; src.volume = Volume;
                if (clip != null) src.Play();
                // The source is recorded even when it has no clip, so the block is not retried
                // every tick.
                playing[b.Key] = src;
            }
            // Loops over a copy of the keys because entries are removed inside the loop. A source
            // is dropped when its block is gone, when the block is no longer a playing jukebox, or
            // when its component was destroyed.
            foreach (var k in playing.Keys.ToList())
            {
                var b = w.Get(k);
                if (b != null && b.Data.Def == Blocks.Jukebox && (b.Data.State & 1) != 0 && playing[k] != null) continue;
                if (playing[k] != null) Object.Destroy(playing[k]);
                playing.Remove(k);
            }
        }
    }
}
