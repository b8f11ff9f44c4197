using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalMinecraft
{
    /// <summary>Item families enchantments apply to and the enchanting tables consult.</summary>
    public enum EnchTarget : byte
    {
        None = 0, Sword, Axe, Hoe, Tool, Bow, Crossbow, FishingRod,
        Shears, FlintAndSteel, Armor, Helmet, Leggings, Boots, Elytra, Book,
    }

    /// <summary>
    /// The enchantment catalogue, the packing of enchantment sets into item data,
    /// the enchanting table model and the arithmetic of each effect.
    /// </summary>
    public static class Enchants
    {
        public struct Info
        {
            public string Name; public int Max, Weight, Anvil, MinBase, MinPer, MaxBase, MaxPer;
            public bool Treasure;   // never offered at a table
        }
        static readonly Dictionary<EnchKind, Info> info = new Dictionary<EnchKind, Info>
        {
            [EnchKind.Efficiency]        = I("Efficiency",           5, 10, 1,  1, 10, 51, 10),
            [EnchKind.Unbreaking]        = I("Unbreaking",           3,  5, 2,  5,  8, 55,  8),
            [EnchKind.Sharpness]         = I("Sharpness",            5, 10, 1,  1, 11, 21, 11),
            [EnchKind.Protection]        = I("Protection",           4, 10, 1,  1, 11, 12, 11),
            [EnchKind.FeatherFalling]    = I("Feather Falling",      4,  5, 2,  5,  6, 11,  6),
            [EnchKind.QuickCharge]       = I("Quick Charge",         3,  5, 2, 12, 20, 50,  0),
            [EnchKind.Multishot]         = I("Multishot",            1,  2, 4, 20,  0, 50,  0),
            [EnchKind.Piercing]          = I("Piercing",             4, 10, 1,  1, 10, 50,  0),
            [EnchKind.FireProtection]    = I("Fire Protection",      4,  5, 2, 10,  8, 18,  8),
            [EnchKind.BlastProtection]   = I("Blast Protection",     4,  2, 4,  5,  8, 13,  8),
            [EnchKind.ProjectileProtection]=I("Projectile Protection",4,5,2, 3,  6,  9,  6),
            [EnchKind.Thorns]            = I("Thorns",               3,  1, 8, 10, 20, 60, 20),
            [EnchKind.Respiration]       = I("Respiration",          3,  2, 4, 10, 10, 40, 10),
            [EnchKind.AquaAffinity]      = I("Aqua Affinity",        1,  2, 4,  1,  0, 41,  0),
            [EnchKind.DepthStrider]      = I("Depth Strider",        3,  2, 4, 10, 10, 25, 10),
            [EnchKind.Smite]             = I("Smite",                5,  5, 2,  5,  8, 25,  8),
            [EnchKind.BaneOfArthropods]  = I("Bane of Arthropods",   5,  5, 2,  5,  8, 25,  8),
            [EnchKind.Knockback]         = I("Knockback",            2,  5, 2,  5, 20, 55, 20),
            [EnchKind.FireAspect]        = I("Fire Aspect",          2,  2, 4, 10, 20, 60, 20),
            [EnchKind.Looting]           = I("Looting",              3,  2, 4, 15,  9, 65,  9),
            [EnchKind.SweepingEdge]      = I("Sweeping Edge",        3,  2, 4,  5,  9, 20,  9),
            [EnchKind.SilkTouch]         = I("Silk Touch",           1,  1, 8, 15,  0, 65,  0),
            [EnchKind.Fortune]           = I("Fortune",              3,  2, 4, 15,  9, 65,  9),
            [EnchKind.Power]             = I("Power",                5, 10, 1,  1, 10, 16, 10),
            [EnchKind.Punch]             = I("Punch",                2,  2, 4, 12, 20, 37, 20),
            [EnchKind.Flame]             = I("Flame",                1,  2, 4, 20,  0, 50,  0),
            [EnchKind.Infinity]          = I("Infinity",             1,  1, 8, 20,  0, 50,  0),
            [EnchKind.LuckOfTheSea]      = I("Luck of the Sea",      3,  2, 4, 15,  9, 65,  9),
            [EnchKind.Lure]              = I("Lure",                 3,  2, 4, 15,  9, 65,  9),
            [EnchKind.Mending]           = I("Mending",              1,  2, 4, 25, 25, 75, 25, true),
        };
        static Info I(string name, int max, int weight, int anvil, int minBase, int minPer, int maxBase, int maxPer, bool treasure = false)
            => new Info { Name = name, Max = max, Weight = weight, Anvil = anvil,
                MinBase = minBase, MinPer = minPer, MaxBase = maxBase, MaxPer = maxPer, Treasure = treasure };

        public static IEnumerable<EnchKind> AllKinds => info.Keys;
        /// <summary>
        /// Unknown kinds get the default Info: weight 0, max level 0 and all cost bands 0.
        /// Available never offers them.
        /// </summary>
        public static Info InfoOf(EnchKind k) => info.TryGetValue(k, out var i) ? i : default;
        public static string Name(EnchKind k) => info.TryGetValue(k, out var i) ? i.Name : "";
        public static int MaxLevel(EnchKind k) => info.TryGetValue(k, out var i) ? i.Max : 0;
        /// <summary>What an anvil charges to apply this enchantment at all.</summary>
        public static int AnvilCost(EnchKind k) => info.TryGetValue(k, out var i) ? i.Anvil : 1;
        /// <summary>
        /// Example: Sharpness V needs 1 + 11 × 4 = 45, and its band ends at 21 + 44 = 65.
        /// </summary>
        public static int MinCost(EnchKind k, int level) { var i = InfoOf(k); return i.MinBase + i.MinPer * (level - 1); }
        public static int MaxCost(EnchKind k, int level) { var i = InfoOf(k); return i.MaxBase + i.MaxPer * (level - 1); }

        /// <summary>True when the enchantment can be placed on the item family at all.</summary>
        public static bool Supports(EnchKind k, EnchTarget t)
        {
            // Books accept every catalogued kind, and exclusivity is not checked here.
            if (t == EnchTarget.Book) return info.ContainsKey(k);
            switch (k)
            {
                case EnchKind.Protection: case EnchKind.FireProtection: case EnchKind.BlastProtection:
                case EnchKind.ProjectileProtection: case EnchKind.Thorns:
                    return AllArmor.Contains(t);
                case EnchKind.Respiration: case EnchKind.AquaAffinity: return t == EnchTarget.Helmet;
                case EnchKind.FeatherFalling: case EnchKind.DepthStrider: return t == EnchTarget.Boots;
                case EnchKind.Sharpness: case EnchKind.Smite: case EnchKind.BaneOfArthropods:
                    return t == EnchTarget.Sword || t == EnchTarget.Axe;
                case EnchKind.Knockback: case EnchKind.FireAspect: case EnchKind.Looting: case EnchKind.SweepingEdge:
                    return t == EnchTarget.Sword;
                case EnchKind.Efficiency:  return Mining.Contains(t) || t == EnchTarget.Shears;
                case EnchKind.SilkTouch:   return Mining.Contains(t);
                case EnchKind.Fortune:     return Mining.Contains(t);
                case EnchKind.Unbreaking:  case EnchKind.Mending: return Durable.Contains(t);
                case EnchKind.Power: case EnchKind.Punch: case EnchKind.Flame: case EnchKind.Infinity:
                    return t == EnchTarget.Bow;
                case EnchKind.LuckOfTheSea: case EnchKind.Lure: return t == EnchTarget.FishingRod;
                case EnchKind.QuickCharge: case EnchKind.Multishot: case EnchKind.Piercing:
                    return t == EnchTarget.Crossbow;
            }
            return false;
        }

        /// <summary>True when an enchanting table can land on this — Fortune only once
        /// <see cref="FortuneOn"/>, and never axes for Sharpness/Smite/Bane.</summary>
        public static bool AtTable(EnchKind k, EnchTarget t)
        {
            // Treasure kinds and unsupported targets are rejected before any table-only rule.
            if (InfoOf(k).Treasure || !Supports(k, t)) return false;
            if (k == EnchKind.Fortune && !FortuneOn) return false;
            if (t == EnchTarget.Book) return true;
            if ((k == EnchKind.Sharpness || k == EnchKind.Smite || k == EnchKind.BaneOfArthropods) && t == EnchTarget.Axe) return false;
            // Supports admits Thorns on every armour piece, but tables only roll it on the chest
            // family.
            if (k == EnchKind.Thorns && t != EnchTarget.Armor) return false;   // per-piece form not rolled at tables
            return true;
        }

        public static IEnumerable<EnchKind> For(EnchTarget t) => info.Keys.Where(k => Supports(k, t));

        /// <summary>Whether two on one item are mutually exclusive.</summary>
        public static bool Exclusive(EnchKind a, EnchKind b)
        {
            // The same kind twice is never exclusive, so exclusivity cannot block re-applying a
            // kind.
            if (a == b) return false;
            foreach (var g in exclusive)
                if (g.Contains(a) && g.Contains(b)) return true;
            return false;
        }

        // --- packing ------------------------------------------------------------

        // Inline form: up to three 6-bit records, each `kind | (level<<3)`. Kind code 6 is
        // Quick Charge; code 7 is Multishot at level 1 and Piercing above it. Anything that
        // does not fit is registered with EnchSets and stored as a list id: the low six bits
        // are the marker 56, the id sits above them.

        /// <summary>How many records the inline form holds.</summary>
        public const int MaxPerItem = 3;

        /// <summary>True when Fortune rolls at tables.</summary>
        public static bool FortuneOn;

        static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        static bool Packable(EnchKind k, int level)
            => (byte)k >= 1 && (byte)k <= 8 && level >= 1 && level <= 7;
        static int Code(EnchKind k, int level)
        {
            level = Math.Min(level, 7);
            // Quick Charge has its own kind code, and its level is capped at 3 when packed.
            if (k == EnchKind.QuickCharge) return 6 | (Math.Min(level, 3) << 3);
            if (k == EnchKind.Multishot)   return 15;   // code 7, level 1
            // Piercing's level is stored one higher, so that level 1 of code 7 stays Multishot.
            // Piercing IV is written as 7 | (5 << 3) = 47, and FromCode subtracts the 1 again.
            if (k == EnchKind.Piercing)    return 7 | ((1 + Math.Min(level, 4)) << 3);
            return ((byte)k & 7) | (level << 3);
        }
        static (EnchKind, int) FromCode(int b)
        {
            int kind = b & 7, lvl = b >> 3;
            if (kind == 6) return (EnchKind.QuickCharge, lvl);
            if (kind == 7) return lvl > 1 ? (EnchKind.Piercing, lvl - 1) : (EnchKind.Multishot, 1);
            return ((EnchKind)kind, lvl);
        }

        // Item data: the low 13 bits hold the uses, the bits above them the enchantment set.
        public const int UsesBits = 13;
        public const int UsesMask = (1 << UsesBits) - 1;

        public static int UsesOf(int data) => data & UsesMask;
        public static int EnchOf(int data) => data >>> UsesBits;
        /// <summary>
        /// Uses are clamped to 0..8191 and a negative set becomes 0, so Pack's -1 is stored as "no
        /// enchantments". An inline value below 2^18 or a list id up to 4095 (262136 at most)
        /// shifted by 13 stays under 2^31, so the data stays positive. Example: Data(100, 15) = 100
        /// + (15 &lt;&lt; 13) = 122980.
        /// </summary>
        public static int Data(int uses, int ench)
            => Math.Max(0, Math.Min(uses, UsesMask)) | (Math.Max(0, ench) << UsesBits);

        /// <summary>A low record of 56 (kind 0, level 7) is never a real record — it marks
        /// a list id above it.</summary>
        static bool IsSet(int ench) => (ench & 63) == EnchSets.Marker;

        /// <summary>Packs a ladder (plus anvil work penalty and shell colour) inline when it
        /// fits, otherwise registers the list with <see cref="EnchSets"/> and returns its
        /// marked id. -1 when no id could be had.</summary>
        public static int Pack(IEnumerable<(EnchKind k, int l)> list, int work = 0, int color = -1)
        {
            // Entries with kind 0 or level 0 or below are dropped, so they can never form the
            // marker. Order is kept.
            var l = list.Where(e => (byte)e.k != 0 && e.l > 0).ToList();
            work = Math.Max(0, work);
            // Short uncoloured ladders with a small work penalty fit inline.
            if (color < 0 && l.Count <= MaxPerItem && l.All(e => Packable(e.k, e.l)) && work <= 7 && (work == 0 || l.Count < MaxPerItem))
            {
                int bits = 0;
                // Record i goes in bits 6i..6i+5. Example: [Quick Charge III, Multishot] gives 30
                // | (15 << 6) = 990, and with work 2 it becomes 990 | (2 << 15) = 66526.
                for (int i = 0; i < l.Count; i++) bits |= Code(l[i].k, l[i].l) << (6 * i);
                if (work > 0) bits |= work << 15;   // bits 15..17
                return bits;
            }
            // Coloured lists, lists longer than three, kinds or levels outside the inline range,
            // and work above 7 (or any work on a three-record list) are all stored in the
            // registry.
            int id = EnchSets.IdOf(l, work, color);
            // The list id sits above the six marker bits. For example, id 5 gives 56 | (5 << 6) =
            // 376. Any id of 0 or below, including the 0 Register returns once the id space is
            // used up, becomes -1.
            return id > 0 ? (EnchSets.Marker | (id << 6)) : -1;   // -1: nothing fit
        }
        /// <summary>The ladder a packed value holds; a list id that is not registered
        /// yields nothing.</summary>
        public static List<(EnchKind k, int l)> Unpack(int ench)
        {
            // A list id that is not registered (for example, one still waiting on the host)
            // unpacks as empty rather than failing.
            if (ench <= 0) return new List<(EnchKind, int)>();
            if (IsSet(ench))
                return EnchSets.TryGet((ench >> 6) & EnchSets.MaxId, out var list, out _)
                    ? new List<(EnchKind, int)>(list)
                    : new List<(EnchKind, int)>();
            var r = new List<(EnchKind, int)>();
            for (int i = 0; i < MaxPerItem; i++)
            {
                int v = (ench >> (6 * i)) & 63;
                // A record with kind bits of 0 is an unused slot, or the third slot carrying work.
                if ((v & 7) != 0) r.Add(FromCode(v));
            }
            return r;
        }

        /// <summary>The anvil's work penalty: how many times an item has been through the
        /// anvil, raising the next <see cref="RepairCost"/>. Inline values keep it in bits
        /// 15..17; a list id keeps it in the registered list.</summary>
        public static int WorkOf(int ench)
        {
            if (ench > 0 && IsSet(ench))
                return EnchSets.TryGet((ench >> 6) & EnchSets.MaxId, out _, out int work) ? work : 0;
            int w = (ench >> 12) & 63;
            // If the third record's kind bits are non-zero it is a real enchantment and the work
            // is 0. Example: 66526 gives w = 16; the kind bits are 0, so the work is 16 >> 3 = 2.
            return (w & 7) != 0 ? 0 : (w >> 3) & 7;
        }
        /// <summary>
        /// Repacking can move a value between the inline and the list-id forms. For example, adding
        /// work to a three-record ladder registers it, and this can call Allocate.
        /// </summary>
        public static int WithWork(int ench, int work) => Pack(Unpack(ench), work, ColorOf(ench));

        /// <summary>The shell colour kept with a registered list; -1 when uncoloured.</summary>
        public static int ColorOf(int ench)
        {
            if (ench <= 0) return -1;
            return IsSet(ench) && EnchSets.TryGet((ench >> 6) & EnchSets.MaxId, out _, out _, out int col)
                ? col : -1;
        }
        public static int WithColor(int ench, int color) => Pack(Unpack(ench), WorkOf(ench), color);

        /// <summary>The ladder without its anvil-work penalty.</summary>
        public static int Only(int ench) => WithWork(ench, 0);
        public static bool Any(int ench) => ench > 0 && Unpack(ench).Count > 0;
        /// <summary>The anvil repair cost, 2^work − 1, with the exponent capped at 30.</summary>
        public static int RepairCost(int work) => (1 << Math.Max(0, Math.Min(work, 30))) - 1;

        // --- lookups on a packed set -----------------------------------------------

        public static int Level(int ench, EnchKind k)
        { foreach (var (kk, l) in Unpack(ench)) if (kk == k) return l; return 0; }

        static readonly EnchTarget[] AllArmor = { EnchTarget.Helmet, EnchTarget.Armor, EnchTarget.Leggings, EnchTarget.Boots };
        static readonly EnchTarget[] Mining   = { EnchTarget.Tool, EnchTarget.Axe, EnchTarget.Hoe };
        static readonly EnchTarget[] Durable  = { EnchTarget.Tool, EnchTarget.Axe, EnchTarget.Hoe, EnchTarget.Sword, EnchTarget.Shears,
                                                  EnchTarget.Helmet, EnchTarget.Armor, EnchTarget.Leggings, EnchTarget.Boots,
                                                  EnchTarget.Bow, EnchTarget.Crossbow, EnchTarget.FishingRod, EnchTarget.Elytra, EnchTarget.FlintAndSteel };
        static readonly EnchKind[][] exclusive =
        {
            new[] { EnchKind.Sharpness, EnchKind.Smite, EnchKind.BaneOfArthropods },
            new[] { EnchKind.Protection, EnchKind.FireProtection, EnchKind.BlastProtection, EnchKind.ProjectileProtection },
            new[] { EnchKind.Fortune, EnchKind.SilkTouch },
            new[] { EnchKind.Infinity, EnchKind.Mending },
            new[] { EnchKind.Multishot, EnchKind.Piercing },
        };

        public static string Roman(int n) => n >= 1 && n <= 10
            ? new[] { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" }[n - 1] : n.ToString();

        /// <summary>"Sharpness V, Smite, Sweeping Edge III".</summary>
        public static string Describe(int ench)
            => string.Join(", ", Unpack(ench).Select(e => Name(e.Item1) + (MaxLevel(e.Item1) == 1 ? "" : " " + Roman(e.Item2))));

        // --- the table, as modelled (vanilla's EnchantmentHelper.selectEnchantment) ----

        /// <summary>A row of an enchanting table: the level required, the cost, the
        /// rolled ladder packed and unpacked, and the one entry shown as a clue.</summary>
        public struct Offer { public int Required; public int Cost; public int Ench; public List<(EnchKind, int)> List; public (EnchKind, int) Clue; }

        /// <summary>The three rows for a seed and a target — a pure function, so three
        /// players at one table all read the same thing. A row stays empty where its
        /// required level is below its cost or nothing could be rolled.</summary>
        public static Offer[] Offers(int seed, int shelves, EnchTarget t) => Offers(seed, shelves, t, Enchantability(t, null));

        public static Offer[] Offers(int seed, int shelves, EnchTarget t, int enchantability)
        {
            var rows = new Offer[3];
            // An enchantability of 0 or below, or no target, gives three empty rows.
            if (enchantability <= 0 || t == EnchTarget.None) return rows;
            int bookshelves = Math.Max(0, Math.Min(15, shelves));
            var r = new Random(seed);
            // With 15 shelves, aug is 1..8 + 7 + 0..15, which is 8..30, and the top row is at
            // least 2 × 15 = 30. With no shelves and aug = 9, the costs are 3, 7 and 9.
            int aug = r.Next(8) + 1 + (bookshelves >> 1) + r.Next(bookshelves + 1);
            int[] costs = { Math.Max(aug / 3, 1), aug * 2 / 3 + 1, Math.Max(aug, bookshelves * 2) };
            for (int i = 0; i < 3; i++)
            {
                // A row is skipped when its level requirement is below the row's cost. This only
                // happens for aug = 1 in the middle row, or for aug ≤ 2 in the top row with no
                // shelves.
                if (costs[i] < i + 1) { rows[i] = default; continue; }
                // Each row has its own seeded generator, so a row's roll does not depend on how
                // many draws the other rows used.
                var rr = new Random(seed + i);
                var list = Select(rr, t, enchantability, costs[i]);
                // A book drops one random entry when several were rolled. The clue is drawn
                // afterwards from what remains.
                if (t == EnchTarget.Book && list.Count > 1) list.RemoveAt(rr.Next(list.Count));
                if (list.Count == 0) { rows[i] = default; continue; }
                rows[i] = new Offer { Required = costs[i], Cost = i + 1, List = list,
                                      Ench = Pack(list), Clue = list[rr.Next(list.Count)] };
            }
            return rows;
        }

        /// <summary>Modelled on vanilla's <c>EnchantmentHelper.selectEnchantment</c>: the
        /// cost is raised by the enchantability and jittered by ±15%, the first entry is
        /// always taken, and each further one comes only after a
        /// <c>random.nextInt(50) ≤ cost</c> — halving the cost each time — and only if
        /// something compatible with what was already chosen remains.</summary>
        public static List<(EnchKind, int)> Select(Random r, EnchTarget t, int enchantability, int cost, bool treasure = false)
        {
            var result = new List<(EnchKind, int)>();
            // This adds 1 plus two draws of 0..enchantability/4. At enchantability 10 that is 1 +
            // 0..2 + 0..2.
            cost += 1 + r.Next(enchantability / 4 + 1) + r.Next(enchantability / 4 + 1);
            // The sum of two uniform draws minus 1 lies in (-1, 1), so the jitter stays within
            // ±15% and clusters near 0.
            float bonus = ((float)r.NextDouble() + (float)r.NextDouble() - 1f) * 0.15f;
            // Math.Round defaults to rounding ties to even. The floor of 1 keeps every band
            // reachable from its minimum.
            cost = Math.Max(1, (int)Math.Round(cost + cost * bonus));
            var candidates = Available(cost, t, treasure);
            if (candidates.Count == 0) return result;
            result.Add(Weighted(r, candidates));
            // A further pick happens with chance (cost + 1) / 50. From a cost of 49 upward it
            // always happens until candidates run out. The halving comes after the add, so the
            // first check uses the full cost.
            while (r.Next(50) <= cost)
            {
                var last = result[result.Count - 1].Item1;
                // The candidate list shrinks in place, so each pass removes the newest pick,
                // everything exclusive with it and anything already chosen. Exclusions from
                // earlier picks therefore carry forward.
                candidates.RemoveAll(e => e.Item1 == last || Exclusive(e.Item1, last) || result.Any(x => x.Item1 == e.Item1));
                if (candidates.Count == 0) break;
                result.Add(Weighted(r, candidates));
                cost /= 2;
            }
            return result;
        }

        /// <summary>Every kind the target admits, at the highest level whose cost band
        /// holds the cost.</summary>
        public static List<(EnchKind, int)> Available(int cost, EnchTarget t, bool treasure = false)
        {
            var r = new List<(EnchKind, int)>();
            foreach (var k in info.Keys)
            {
                // Treasure selection checks only Supports. This admits Mending, Fortune without
                // FortuneOn, and axes for Sharpness, Smite and Bane.
                if (treasure ? !Supports(k, t) : !AtTable(k, t)) continue;
                // The kind is taken at the highest level whose band holds the cost. For example,
                // Sharpness at cost 25 is level 3 (23..43), because level 4 starts at 34.
                for (int l = MaxLevel(k); l >= 1; l--)
                    if (cost >= MinCost(k, l) && cost <= MaxCost(k, l)) { r.Add((k, l)); break; }
            }
            return r;
        }

        static (EnchKind, int) Weighted(Random r, List<(EnchKind, int)> list)
        {
            // Example: Sharpness (10) and Unbreaking (5) give picks 0..9 for Sharpness and 10..14
            // for Unbreaking.
            int total = list.Sum(e => InfoOf(e.Item1).Weight);
            // The floor of 1 keeps the draw valid when every weight is 0. The final return covers
            // that case.
            int pick = r.Next(Math.Max(1, total));
            foreach (var e in list) { pick -= InfoOf(e.Item1).Weight; if (pick < 0) return e; }
            return list[list.Count - 1];
        }

        /// <summary>How much of a pool an item supports — by material for armour and
        /// held tools and weapons, a fixed value for the other families.</summary>
        public static int Enchantability(EnchTarget t, string key)
        {
            switch (t)
            {
                // Bows, crossbows, rods and books roll at a fixed 1. The families returning 0 get
                // no table offers.
                case EnchTarget.Bow: case EnchTarget.Crossbow: case EnchTarget.FishingRod: case EnchTarget.Book: return 1;
                case EnchTarget.None: case EnchTarget.Shears: case EnchTarget.Elytra: case EnchTarget.FlintAndSteel: return 0;
            }
            var k = key ?? "";
            bool armor = t == EnchTarget.Helmet || t == EnchTarget.Armor || t == EnchTarget.Leggings || t == EnchTarget.Boots;
            // Prefixes are checked in order, so an unmatched key, including a null key, falls back
            // to the same values as iron.
            if (k.StartsWith("netherite")) return 15;
            if (k.StartsWith("golden") || k.StartsWith("gold")) return armor ? 25 : 22;
            // The bare key "pickaxe" is rated like diamond.
            if (k.StartsWith("diamond") || k == "pickaxe") return 10;
            if (k.StartsWith("iron")) return armor ? 9 : 14;
            if (k.StartsWith("chainmail")) return 12;
            if (k.StartsWith("leather")) return 15;
            if (k.StartsWith("copper")) return armor ? 8 : 13;
            if (k.StartsWith("stone")) return 5;
            if (k.StartsWith("wooden")) return 15;
            if (k.StartsWith("turtle")) return 9;
            return armor ? 9 : 14;
        }

        // --- the arithmetic -----------------------------------------------------

        /// <summary>Efficiency's divisor: (v + n² + 1)/v at level n (v = the tool's base
        /// speed). 1 below level 1 or on a non-positive speed.</summary>
        public static float EfficiencyFactor(int level, float toolSpeed)
            => level > 0 && toolSpeed > 0 ? (toolSpeed + (float)level * level + 1f) / toolSpeed : 1f;
        /// <summary>Efficiency's divisor at a base speed of 8.</summary>
        public static float EfficiencyFactor(int level) => EfficiencyFactor(level, 8f);
        /// <summary>Sharpness's bonus (0.5·level + 0.5); the factor adds a sixth of it.</summary>
        public static float SharpnessBonus(int level) => level > 0 ? 0.5f + 0.5f * level : 0f;
        /// <summary>
        /// Example: level 5 gives a bonus of 3 and a factor of 1.5.
        /// </summary>
        public static float SharpnessFactor(int level) => 1f + SharpnessBonus(level) / 6f;

        /// <summary>Smite's bonus — a fixed 2.5 per level.</summary>
        public static float SmiteBonus(int level) => 2.5f * Math.Max(0, level);

        /// <summary>Feather Falling: each level negates twelve percent of fall damage,
        /// down to a fifth.</summary>
        public static float FeatherFallingFactor(int level) => Math.Max(0.2f, 1f - 0.12f * Math.Max(0, level));
        /// <summary>Protection: each point negates four percent, points capped at twenty.</summary>
        public static float ProtectionFactor(int points) => 1f - Math.Min(20, Math.Max(0, points)) * 0.04f;

        /// <summary>Quick Charge: a full crossbow pull takes this many seconds instead of 1.25.</summary>
        public static float CrossbowChargeSeconds(int quickCharge) => Math.Max(0f, 1.25f - 0.25f * Math.Max(0, quickCharge));

        /// <summary>The chance an item loses a point of durability — Unbreaking's own formula.</summary>
        public static float WearChance(int level) => 1f / (1 + Math.Max(0, level));
        /// <summary>Unbreaking on armour: at least 60% chance to wear (always for a
        /// plain piece).</summary>
        public static float ArmorWearChance(int level)
            => level > 0 ? 0.6f + WearChance(level) * 0.4f : 1f;
    }

    /// <summary>
    /// Shared registry of enchantment lists too large for the inline form, addressed by
    /// id. New ids come from <see cref="Allocate"/> when it is wired up, a local counter
    /// otherwise; mappings from the host arrive through <see cref="Receive"/>.
    /// </summary>
    public static class EnchSets
    {
        /// <summary>The low six bits that mark a packed value as a list id.</summary>
        public const int Marker = 56;
        /// <summary>Twelve bits of id: 4095 distinct lists.</summary>
        public const int IdBits = 12;
        public const int MaxId = (1 << IdBits) - 1;

        static readonly Dictionary<int, (List<(EnchKind, int)> list, int work, int color)> byId
            = new Dictionary<int, (List<(EnchKind, int)>, int, int)>();
        static readonly Dictionary<string, int> byText = new Dictionary<string, int>();
        /// <summary>Raw strings registered verbatim beside the enchantment lists.</summary>
        static readonly Dictionary<int, string> raw = new Dictionary<int, string>();
        static int nextId = 1;

        /// <summary>True for strings that register verbatim instead of as enchantment
        /// lists — those tagged "F:".</summary>
        public static bool IsRaw(string text) => text != null && text.StartsWith("F:");

        /// <summary>The raw string a raw id stands for, or null.</summary>
        public static string RawOf(int id) => raw.TryGetValue(id, out var t) ? t : null;
        /// <summary>Size of the map.</summary>
        public static int Count => byId.Count + raw.Count;

        /// <summary>Everything the map knows, as (id, text) pairs ordered by id.</summary>
        public static IEnumerable<(int, string)> All
            => byId.Keys.Select(k => (k, Text(byId[k].list, byId[k].work, byId[k].color)))
                .Concat(raw.Select(kv => (kv.Key, kv.Value))).OrderBy(e => e.Item1);

        /// <summary>Forgets every mapping and restarts the local counter.</summary>
        public static void Reset()
        {
            byId.Clear(); byText.Clear(); raw.Clear();
            nextId = 1; Asked.Clear();
        }

        /// <summary>The id for a raw string: a known one, or a new one from
        /// <see cref="Allocate"/> or the local counter.</summary>
        public static int IdOfRaw(string text)
        {
            if (byText.TryGetValue(text, out var id)) return id;
            return Allocate != null ? Allocate(text) : Register(text);
        }

        /// <summary>Ids the client has asked the host about that have not been answered yet.</summary>
        public static readonly HashSet<string> Asked = new HashSet<string>();

        /// <summary>A list's wire spelling: "kind:level,…;work;rrggbb" (the colour field
        /// is left off when uncoloured).</summary>
        public static string Text(IEnumerable<(EnchKind, int)> list, int work, int color = -1)
            => string.Join(",", list.Select(e => ((int)e.Item1) + ":" + e.Item2)) + ";" + Math.Max(0, work)
               + (color >= 0 ? ";" + (color & 0xFFFFFF).ToString("X6") : "");
        public static (List<(EnchKind, int)> list, int work, int color) Parse(string text)
        {
            var list = new List<(EnchKind, int)>(); int work = 0, color = -1;
            if (string.IsNullOrEmpty(text)) return (list, 0, -1);
            var sections = text.Split(';');
            foreach (var pair in sections[0].Split(','))
            {
                var f = pair.Split(':');
                // Malformed pairs and kinds or levels of 0 or below are dropped without failing
                // the rest.
                if (f.Length == 2 && int.TryParse(f[0], out var k) && int.TryParse(f[1], out var l) && k > 0 && l > 0)
                    list.Add(((EnchKind)k, l));
            }
            // If parsing fails, TryParse leaves work at 0.
            if (sections.Length > 1) int.TryParse(sections[1], out work);
            // The colour is hex and masked to 24 bits. A third section that is not hex leaves the
            // set uncoloured.
            if (sections.Length > 2 && int.TryParse(sections[2], System.Globalization.NumberStyles.HexNumber, null, out var c))
                color = c & 0xFFFFFF;
            return (list, work, color);
        }

        /// <summary>The list an id stands for. False while the mapping is unknown.</summary>
        public static bool TryGet(int id, out List<(EnchKind, int)> list, out int work)
            => TryGet(id, out list, out work, out _);
        public static bool TryGet(int id, out List<(EnchKind, int)> list, out int work, out int color)
        {
            if (byId.TryGetValue(id, out var e)) { list = e.list; work = e.work; color = e.color; return true; }
            list = null; work = 0; color = -1; return false;
        }

        /// <summary>The id for one book's contents: the exact same ladder, shell tint
        /// and anvil work always share one id; new contents go through <see cref="Allocate"/>.</summary>
        public static int IdOf(IEnumerable<(EnchKind, int)> list, int work, int color = -1)
        {
            var text = Text(list, work, color);
            if (byText.TryGetValue(text, out var id)) return id;
            // When Allocate is set, nothing is registered here, and the result is whatever it
            // returns. Pack treats an id of 0 or below as failure.
            return Allocate != null ? Allocate(text) : Register(text);
        }

        /// <summary>Allocates ids. Left null, ids come from a local counter.</summary>
        public static Func<string, int> Allocate;

        /// <summary>Registers a string under the next free id (idempotent); 0 once the
        /// id space is used up.</summary>
        public static int Register(string text)
        {
            if (byText.TryGetValue(text, out var have)) return have;
            // Ids run from 1 to 4095. Once these are used up, 0 is returned.
            if (nextId > MaxId) return 0;
            int id = nextId++;
            // Raw strings are kept verbatim and never parsed. They draw ids from the same counter
            // as the lists, so the two never collide locally.
            if (IsRaw(text)) { raw[id] = text; byText[text] = id; return id; }
            var e = Parse(text);
            byId[id] = e;
            // Both the canonical spelling and the spelling passed in map to the id, so differently
            // written forms of the same list resolve to it.
            byText[Text(e.list, e.work, e.color)] = id;
            byText[text] = id;
            return id;
        }

        /// <summary>Applies a synced mapping from the host; the local counter only moves
        /// forward past it.</summary>
        public static void Receive(int id, string text)
        {
            // Ids outside 1..4095 are ignored, since they could not be packed.
            if (id <= 0 || id > MaxId) return;
            if (IsRaw(text)) { raw[id] = text; byText[text] = id;
                // Asked is keyed by the text as received.
                if (id >= nextId) nextId = id + 1; Asked.Remove(text); return; }
            var e = Parse(text);
            byId[id] = e;
            byText[Text(e.list, e.work, e.color)] = id;
            byText[text] = id;
            // Moving the counter past a host id means a later local Register will not reuse it.
            if (id >= nextId) nextId = id + 1;
            Asked.Remove(text);
        }
    }
}
