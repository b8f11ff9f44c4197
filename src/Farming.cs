using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Crops (state bits 0-2 are the age, 7 is ripe) grow on the host now and then, and bone
    /// meal makes anything that grows go faster: crops, saplings, short grass, grass and dirt.
    /// A ripe melon or pumpkin stem sets its fruit beside it.
    /// </summary>
    public static class Farming
    {
        /// <summary>Average seconds a crop takes per stage.</summary>
        public const float StageSeconds = 45f;
        static float nextLook;

        public static void Reset() { nextLook = 0f; }

        static bool IsCrop(BlockDef d) => d != null && d.Shape == BlockShape.Crop;

        public static bool ServerBoneMeal(BlockKey k)
        {
            var w = BlockWorld.Instance;
            if (w == null) return false;
            var b = w.Get(k);
            if (b != null && IsCrop(b.Data.Def))
            {
                if ((b.Data.State & 7) >= 7) return false;
                Grow(w, b, Random.Range(2, 6));
                BlockNet.ServerSound(w.WorldCenter(k), "bonemeal", 1f, 0.8f);
                return true;
            }
            return Saplings.ServerBoneMeal(k) || Dyes.ServerBoneMealPlant(k) || Dyes.ServerBoneMeal(k);
        }

        static void Grow(BlockWorld w, BlockInstance b, int by)
        {
            var d = b.Data;
            int age = Mathf.Min(7, (d.State & 7) + by);
            d.State = (byte)((d.State & ~7) | age);
            var ops = new List<Op> { Op.State(b.Key, d) };
            if (age == 7) Fruit(w, b, ops);
            BlockNet.ServerBroadcastOps(ops);
            Redstone.MarkDirty();
        }

        /// <summary>A ripe stem puts a melon or pumpkin on a free side that has something under it.</summary>
        static void Fruit(BlockWorld w, BlockInstance b, List<Op> ops)
        {
            var fruit = b.Data.Def.Key == "melon_stem" ? Blocks.Get("melon") : b.Data.Def.Key == "pumpkin_stem" ? Blocks.Get("pumpkin") : null;
            if (fruit == null) return;
            int f = Random.Range(2, 6);
            var at = b.Key.Offset(f);
            if (w.Has(at) || ServerLogic.Obstructed(at, 0.6f)) return;
            if (!w.Has(at.Offset(0)) && !Ground.IsUndugGround(at.Offset(0))) return;
            ops.Add(Op.Set(at, new BlockData(fruit.Id, (byte)f, 0)));
        }

        /// <summary>Host, once a second: each unripe crop grows a stage by chance.</summary>
        public static void ServerTick()
        {
            var w = BlockWorld.Instance;
            if (w == null || Time.time < nextLook) return;
            nextLook = Time.time + 1f;
            var due = new List<BlockInstance>();
            foreach (var b in w.Blocks.Values)
                if (IsCrop(b.Data.Def) && (b.Data.State & 7) < 7 && Random.value < 1f / StageSeconds) due.Add(b);
            foreach (var b in due) Grow(w, b, 1);
        }
    }
}
