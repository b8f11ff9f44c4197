namespace LethalMinecraft;

/// <summary>
/// Dye colors and their item keys, and bone meal: growing grass and flowers.
/// </summary>
public static class Dyes
{
    /// <summary>The sixteen dye colors.</summary>
    public static readonly string[] Colors = {
        "white", "orange", "magenta", "light_blue", "yellow", "lime",
        "pink", "gray", "light_gray", "cyan", "purple", "blue",
        "brown", "green", "red", "black"
    };

    /// <summary>
    /// Key("light_blue") gives "light_blue_dye".
    /// </summary>
    public static string Key(string color) => color + "_dye";

    public static int IndexOf(string key)
    {
        key = ItemData.TypeOf(key);
        if (key == null || !key.EndsWith("_dye")) return -1;
        // Strips the four characters of "_dye": "light_blue_dye" becomes "light_blue", which is
        // index 3. An unknown color gives -1.
        return System.Array.IndexOf(Colors, key.Substring(0, key.Length - 4));
    }

    public static string Wool(string color) => "wool_" + color;

    // --- Bone meal ---

    static BlockWorld W => BlockWorld.Instance;

    /// <summary>Where a plant can rest and is free to grow into.</summary>
    static bool Growable(BlockKey below)
    {
        // A placed block decides. Terrain material counts only for undug ground, never for the
        // air over it.
        var b = W.DefAt(below);
        if (b != null) return b == Blocks.Grass || b == Blocks.Dirt;
        if (Ground.IsUndugGround(below))
        {
            var gm = Ground.MaterialOf(below.Pos);
            return gm == Blocks.Dirt || gm == Blocks.Grass;
        }
        return false;
    }

    /// <summary>Free room for somebody to grow into (a placed world piece blocks it).</summary>
    static bool Free(BlockKey k)
    {
        if (W.DefAt(k) != null) return false;
        // And the built world: undug ground is never somewhere to grow into.
        if (k.Frame == 0 && Ground.IsUndugGround(k)) return false;
        // Also needs 0.6 of clearance from anything in the way.
        return !ServerLogic.Obstructed(k, 0.6f);
    }

    public static readonly string[] Flowers =
    {
        "dandelion", "poppy", "blue_orchid", "allium", "azure_bluet",
        "red_tulip", "orange_tulip", "white_tulip", "pink_tulip",
        "oxeye_daisy", "cornflower", "lily_of_the_valley"
    };

    public static readonly System.Collections.Generic.Dictionary<string, string> FlowerDye = new()
    {
        ["dandelion"] = "yellow", ["poppy"] = "red", ["blue_orchid"] = "light_blue",
        ["allium"] = "magenta", ["azure_bluet"] = "light_gray",
        ["red_tulip"] = "red", ["orange_tulip"] = "orange", ["white_tulip"] = "light_gray",
        ["pink_tulip"] = "pink", ["oxeye_daisy"] = "light_gray",
        ["cornflower"] = "blue", ["lily_of_the_valley"] = "white"
    };

    /// <summary>
    /// Bone meal on short grass: it grows into tall grass, two blocks high, if there's
    /// room above it.
    /// </summary>
    public static bool ServerBoneMealPlant(BlockKey k)
    {
        var w = W;
        // A missing world gives null here, which is not ShortGrass, so the method returns false.
        if (w?.DefAt(k) != Blocks.ShortGrass) return false;
        var ops = new System.Collections.Generic.List<Op>();
        GrowTall(k, ops, new());
        if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
        // Returns true and plays the sound even when there is no room above and nothing grew.
        BlockNet.ServerSound(w.WorldCenter(k), "bonemeal", 1f, 0.8f);
        return true;
    }

    /// <summary>
    /// Bone meal on grass or dirt: a patch of short grass and the odd flower spreads
    /// out over the area around it.
    /// </summary>
    public static bool ServerBoneMeal(BlockKey k)
    {
        var w = W;
        if (w == null || !Growable(k)) return false;
        var anchor = k.Offset(1);
        var ops = new System.Collections.Generic.List<Op>();
        var taken = new System.Collections.Generic.HashSet<BlockKey>();
        var rng = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        int tries = 128;
        // Walk length is i/16: zero steps for the first 16 tries, up to seven for the last 16, so
        // growth thins out with distance.
        for (int i = 0; i < tries; i++)
        {
            var p = anchor;
            bool ok = true;
            for (int j = 0; j < i / 16; j++)
            {
                // The height step is (-1..1)*(0..2)/2 with truncation. Only -1*2 and 1*2 move it,
                // so it changes with a chance of 2 in 9.
                p = new(p.Frame, p.YOff, p.Pos + new UnityEngine.Vector3Int(rng.Next(3) - 1, (rng.Next(3) - 1) * rng.Next(3) / 2, rng.Next(3) - 1));
                // A walk that leaves grass or dirt, or enters a solid, throws away the whole try.
                if (!Growable(p.Offset(0)) || w.IsSolidAt(p)) { ok = false; break; }
            }
            // taken keeps two ops from landing on the same spot.
            if (!ok || taken.Contains(p)) continue;
            var existing = w.DefAt(p);
            if (existing == null && Free(p) && Growable(p.Offset(0)))
            {
                // 1 in 8 is a flower. If that flower is not registered, the try is skipped.
                var def = rng.Next(8) == 0 ? Blocks.Get(Flowers[rng.Next(Flowers.Length)]) : Blocks.ShortGrass;
                if (def == null) continue;
                ops.Add(Op.Set(p, new(def.Id, 1)));
                taken.Add(p);
            }
            else if (existing == Blocks.ShortGrass && rng.Next(10) == 0)
                GrowTall(p, ops, taken);
        }
        if (ops.Count > 0) BlockNet.ServerBroadcastOps(ops);
        // The sound plays even if nothing grew, and the method still returns true.
        BlockNet.ServerSound(w.WorldCenter(anchor), "bonemeal", 1f, 0.8f);
        // Counts ops, so one tall grass adds 2.
        Grown += ops.Count;
        return true;
    }

    /// <summary>How many things bone meal has grown.</summary>
    public static int Grown;

    static void GrowTall(BlockKey k, System.Collections.Generic.List<Op> ops, System.Collections.Generic.HashSet<BlockKey> taken)
    {
        // The short grass becomes the bottom half; the top half goes in the free spot above.
        var above = k.Offset(1);
        if (!Free(above) || taken.Contains(above)) return;
        // State 0 is the bottom half and 1 the top. ServerGrassDrop reads bit 1 as the top.
        ops.Add(Op.Set(k, new(Blocks.TallGrass.Id, 1, 0)));
        ops.Add(Op.Set(above, new(Blocks.TallGrass.Id, 1, 1)));
        taken.Add(above);
    }

    /// <summary>
    /// Short or tall grass broken: with shears it drops itself, otherwise now and then
    /// a wheat seed.
    /// </summary>
    public static bool ServerGrassDrop(BlockData d, UnityEngine.Vector3 at, GameNetcodeStuff.PlayerControllerB breaker)
    {
        // Other blocks return false, so they are not handled here.
        if (d.Def != Blocks.ShortGrass && d.Def != Blocks.TallGrass) return false;
        // The top half of tall grass drops nothing; the bottom half does the dropping.
        if (d.Def == Blocks.TallGrass && (d.State & 1) != 0) return true;
        if (breaker is { currentlyHeldObjectServer: ToolItem t } && t.Kind == ToolKind.Shears)
        {
            ServerLogic.SpawnDrop(d.Def, at);
            return true;
        }
        // A 1 in 8 chance, and only if wheat seeds are registered.
        if (UnityEngine.Random.value < 1f / 8 && ModItems.ByKey.TryGetValue("wheat_seeds", out var seeds))
            ModItems.ServerSpawnStack(seeds, 1, at);
        return true;
    }
}
