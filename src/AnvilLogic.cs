/*
 * Works out what a Minecraft-style anvil produces from a left stack, an optional right stack and
 * the typed name, and returns an AnvilResult or null when there is nothing to do. The left item's
 * packed enchantments and prior-work count are read first. The right stack then either repairs the
 * left by material units or is sacrificed (a same-type item or an enchanted book) to merge damage
 * and enchantments. A rename charge is added, and both inputs' prior-work penalties are added to
 * the levels. A total of 40 or more outside creative returns a result flagged TooExpensive with no
 * Key; otherwise the enchantments are repacked with a bumped work count and items.Make builds the
 * output.
 */
using System;
using System.Linq;

namespace LethalMinecraft
{
    /// <summary>What the anvil makes of its two inputs.</summary>
    public class AnvilResult
    {
        public string Key;           // output stack-form, or the left item unchanged when it carries no data
        public int Count;
        public int Cost;             // levels spent
        public int RightUsed;        // items consumed on the right
        public string Rename;        // the new name, else null when unchanged
        public bool ClearName;       // input had a name, the player cleared it → remove it
        public bool TooExpensive;    // ≥40 outside creative: vanilla forbids
    }

    /// <summary>Every recipe a Minecraft anvil knows: repair with the material, sacrifice for damage and
    /// enchantment books, combine enchantments by vanilla rules, rename with surcharge.</summary>
    public static class AnvilLogic
    {
        public const int TooExpensive = 40;
        public const string Book = "enchanted_book";

        public static int AnvilCost(EnchKind k) => Enchants.AnvilCost(k);   // vanilla Enchantment#getAnvilCost

        public static AnvilResult Compute(IAnvilItems items, string left, int leftCount, string right, int rightCount,
                                          string currentName, string defaultName, string typed, bool creative)
        {
            if (left == null || leftCount <= 0) return null;
            bool tool = items.HasData(left);
            int leftEnch = tool ? Enchants.EnchOf(ItemData.Of(left)) : 0;
            int leftWork = Enchants.WorkOf(leftEnch);
            // Damage is read only for items that carry data; an item with no data counts as
            // undamaged.
            int rightWork = 0, maxD = items.MaxUses(left), d = tool ? items.Damage(left) : 0;
            var ench = Enchants.Unpack(leftEnch).ToDictionary(e => e.Item1, e => e.Item2);
            int levels = 0, rename = 0, rightUsed = 0;
            // The prior-work penalty is charged in the total but does not count toward levels, so
            // it alone can never make a result.
            int penalty = Enchants.RepairCost(leftWork);
            if (right != null && rightCount > 0)
            {
                int rightEnch = items.HasData(right) ? Enchants.EnchOf(ItemData.Of(right)) : 0;
                rightWork = Enchants.WorkOf(rightEnch);
                penalty += Enchants.RepairCost(rightWork);
                if (maxD > 0 && items.RepairsWith(left, ItemData.TypeOf(right)))    // actual material repair
                {
                    // Each unit restores a quarter of max uses. With maxD 100 and d 60: 60→35→10→0
                    // uses three units for 3 levels, if at least three are offered.
                    int per = System.Math.Min(d, maxD / 4);
                    if (per <= 0) return null;                                      // full: nothing to do
                    int n = 0;
                    while (per > 0 && n < rightCount) { d -= per; levels += 1; per = System.Math.Min(d, maxD / 4); n++; }
                    rightUsed = n;
                }
                else
                {
                    bool book = ItemData.TypeOf(right) == Book;
                    // A non-book sacrifice is refused when its type differs, when the left has no
                    // data, or when the left is unbreakable and has no enchantment target.
                    if (!book && (ItemData.TypeOf(right) != ItemData.TypeOf(left) || !tool || maxD <= 0 && items.Target(left) == EnchTarget.None)) return null;
                    if (book && (!tool || items.Target(left) == EnchTarget.None)) return null;
                    rightUsed = 1;
                    if (maxD > 0 && !book)                                          // combine damage, +12% bonus below max
                    {
                        // The sacrifice's remaining uses plus 12% of max are added. With maxD 100,
                        // left damage 70 and right damage 50: 30 + (50 + 12) = 92, so new damage
                        // is 8 and the charge is 2 levels.
                        int remaining = maxD - d, give = maxD - items.Damage(right) + maxD * 12 / 100, after = remaining + give;
                        int newDamage = System.Math.Max(0, maxD - after);
                        if (newDamage < d) { d = newDamage; levels += 2; }
                    }
                    var fits = Enchants.For(items.Target(left)).ToList();
                    bool any = false, refused = false;
                    foreach (var (k, l2) in Enchants.Unpack(rightEnch))
                    {
                        int mine = ench.TryGetValue(k, out int have) ? have : 0;
                        // Equal levels merge one higher (II + II → III), capped below by MaxLevel;
                        // otherwise the higher level wins.
                        int lvl = mine == l2 ? l2 + 1 : Math.Max(l2, mine);
                        bool comp = creative || fits.Contains(k);
                        foreach (EnchKind other in ench.Keys)
                            if (other != k && Enchants.Exclusive(k, other)) { comp = false; levels += 1; }
                        if (!comp) { refused = true; continue; }
                        any = true;
                        lvl = Math.Min(lvl, Enchants.MaxLevel(k));
                        ench[k] = lvl;
                        // Books charge half the enchantment's anvil cost, at least 1, per
                        // resulting level.
                        levels += (book ? Math.Max(1, AnvilCost(k) / 2) : AnvilCost(k)) * lvl;
                        if (leftCount > 1) levels = TooExpensive;
                    }
                    // Null only when everything offered was refused; a sacrifice with no
                    // enchantments still goes through.
                    if (refused && !any) return null;
                }
            }
            var r = new AnvilResult { Count = leftCount, RightUsed = rightUsed };
            if (typed != null)
            {
                string t = typed.Trim();
                // Blank text clears an existing name for 1 level; with no name present it does
                // nothing.
                if (t.Length == 0) { if (currentName != null) { rename = 1; levels += rename; r.ClearName = true; } }
                else if (t != (currentName ?? defaultName))
                { rename = 1; levels += rename; r.Rename = t.Length > 50 ? t.Substring(0, 50) : t; }
            }
            if (levels <= 0) return null;
            int totalC = penalty + levels;
            // When the renaming is the only work, the total is held at 39, so it never reports too
            // expensive.
            if (rename == levels && rename > 0 && totalC >= TooExpensive) totalC = 39;  // vanilla caps a rename at 39
            r.Cost = totalC;
            if (totalC >= TooExpensive && !creative) { r.TooExpensive = true; return r; }
            int newWork = Math.Max(leftWork, right != null ? rightWork : 0);
            // The work count becomes the higher of the two inputs and goes up by one unless the
            // job was only a rename.
            if (rename != levels || rename == 0) newWork++;
            if (tool)
            {
                int packed = Enchants.Pack(ench.Select(kv => (kv.Key, kv.Value)), newWork, Enchants.ColorOf(leftEnch));
                // A negative result from Pack means the enchantments cannot be packed, so there is
                // no output.
                if (packed < 0) return null;
                r.Key = items.Make(left, d, packed);
            }
            else r.Key = left;                                           // no data to carry: leave it alone
            // Name id 0 strips the custom name.
            if (r.ClearName) r.Key = ItemData.WithName(r.Key, 0);
            return r;
        }
    }
}
