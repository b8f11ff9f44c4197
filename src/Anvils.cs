/*
 * Handles the anvil from both ends: a screen where the local player loads an item and a material,
 * and server code that hands out the result and wears the anvil down. Each refresh, AnvilUI asks
 * AnvilLogic.Compute what its two slots make, passing Anvils.Items as the source of item facts.
 * Take then spends levels, empties the inputs and sends BlockNet.RequestAnvil. ServerUse spawns a
 * given result for a sender and may step the anvil from normal to chipped to damaged to gone.
 * ServerLanded handles a fallen anvil's sound, damage and wear, and ClientHit applies a crush to
 * the local player only when it stands under the block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LethalMinecraft
{
    // The anvil itself: the server side of a use (make the result, maybe wear one step),
    // an anvil landing after a fall, and the hit on the local player below it.
    public static class Anvils
    {
        /// <summary>
        /// Raised once the result has been spawned, even when the anvil then turns out to be gone;
        /// DevContent prints it.
        /// </summary>
        public static int Used;
        /// <summary>
        /// Counts only landings that deal damage, which means a fall of two or more blocks.
        /// </summary>
        public static int Landed;

        /// <summary>
        /// The one instance the screen passes to AnvilLogic.Compute.
        /// </summary>
        public static readonly GameItems Items = new GameItems();

        // the name an item goes by before anyone renames it
        public static string DefaultName(string key)
        {
            // Drops any custom name by writing name id 0, then tries the mod item registry, then
            // the block table by type, then falls back to the key itself; a null result gives an
            // empty string.
            var plain = ItemData.WithName(key, 0);
            if (plain == null)
                return "";
            Item it;
            if (ModItems.ByKey.TryGetValue(plain, out it))
                return it.itemName;
            return Blocks.Get(ItemData.TypeOf(plain))?.Name ?? plain;
        }

        // one GameItems serves both ends: it reads the registry, so it knows the same things
        public class GameItems : IAnvilItems
        {
            /// <summary>
            /// Null when the key is not registered, has no prefab, or its prefab has no ToolItem
            /// component.
            /// </summary>
            private static ToolItem Tool(string key)
            {
                Item it;
                return ModItems.ByKey.TryGetValue(key, out it) && it.spawnPrefab != null
                    ? it.spawnPrefab.GetComponent<ToolItem>() : null;
            }

            private static bool IsElytra(string key)
            {
                return ItemData.Is(key, "elytra");
            }

            // what a piece of armour of this material is mended with
            private static string ArmorRepairItem(string material)
            {
                // An unknown material returns "-", so RepairsWith matches it only against a
                // material whose type is literally that.
                switch (material)
                {
                    case "golden": return "gold_ingot";
                    case "iron":
                    case "chainmail": return "iron_ingot";
                    case "copper": return "copper_ingot";
                    case "diamond": return "diamond";
                    case "netherite": return "netherite_ingot";
                    case "leather": return "leather";
                    case "turtle": return "turtle_scute";
                    default: return "-";
                }
            }

            /// <summary>
            /// Elytra is tested before armour because ArmorWear.Max returns 0 for elytra. A result
            /// of 0 means the item does not wear, and Make then keeps its existing uses unchanged.
            /// </summary>
            public int MaxUses(string key)
            {
                if (IsElytra(key))
                    return Elytra.MaxUses;
                if (Armor.Get(key) != null)
                    return ArmorWear.Max(key);
                var t = Tool(key);
                return t != null ? t.MaxUses : 0;
            }

            /// <summary>
            /// Armour reports wear rebuilt from its sixteenth steps. Crossbows read wear from their
            /// own data layout, and everything else, elytra included, reads the plain uses field.
            /// </summary>
            public int Damage(string key)
            {
                var data = ItemData.Of(key);
                if (!IsElytra(key) && Armor.Get(key) != null)
                    return ArmorWear.Damage(key);
                return Tool(key) is CrossbowItem ? CrossbowData.WearOf(data) : Enchants.UsesOf(data);
            }

            /// <summary>
            /// Armour with durability keeps its current uses bits, takes the new enchant word, and
            /// then has its step set from damage. A crossbow rebuilds its data with the new damage
            /// and its current load, kept to the low 13 bits (8191). Items with no durability, such
            /// as armour whose Max is 0, keep their old uses, so only the enchant changes.
            /// </summary>
            public string Make(string key, int damage, int ench)
            {
                var data = ItemData.Of(key);
                if (!IsElytra(key) && Armor.Get(key) != null && ArmorWear.Max(key) > 0)
                    return ArmorWear.WithDamage(ItemData.With(key,
                        Enchants.Data(Enchants.UsesOf(data), ench)), damage);
                var uses = Tool(key) is CrossbowItem
                    ? (CrossbowData.Data(damage, CrossbowData.LoadOf(data), 0) & 8191)
                    : MaxUses(key) > 0 ? damage : Enchants.UsesOf(data);
                return ItemData.With(key, Enchants.Data(uses, ench));
            }

            // any item that CAN carry a book: repairable or not, so a diamond gets its Unbreaking
            public bool HasData(string key)
            {
                // Pumpkin armour is the one armour piece left out.
                return Tool(key) != null || (Armor.Get(key) != null && Armor.Get(key).Material != "pumpkin")
                    || EnchantTargets.Of(key) == EnchTarget.Book
                    || EnchantTargets.Of(key) == EnchTarget.Bow
                    || EnchantTargets.Of(key) == EnchTarget.FishingRod
                    || EnchantTargets.Of(key) == EnchTarget.FlintAndSteel;
            }

            /// <summary>
            /// Compares only the material's type, so a named or enchanted material still counts.
            /// Armour with no durability, crossbows, shears and tools of kind None never repair.
            /// </summary>
            public bool RepairsWith(string key, string material)
            {
                var m = ItemData.TypeOf(material);
                if (IsElytra(key))
                    return m == "phantom_membrane";
                var a = Armor.Get(key);
                if (a != null)
                    return ArmorWear.Max(key) > 0 && m == ArmorRepairItem(a.Material);
                var t = Tool(key);
                if (t == null || t is CrossbowItem || t.Kind == ToolKind.Shears || t.Kind == ToolKind.None)
                    return false;
                // golden, netherite and copper are their own metal; stone gear mends with any stone
                var tn = ItemData.TypeOf(key);
                // The prefixes are checked before the tier, so a golden tool asks for gold
                // whatever its tier says.
                if (tn.StartsWith("golden_"))
                    return m == "gold_ingot";
                if (tn.StartsWith("netherite_"))
                    return m == "netherite_ingot";
                if (tn.StartsWith("copper_"))
                    return m == "copper_ingot";
                // Tier 1 takes planks, 2 any stone material, 3 iron, 4 a diamond or
                // scrap_diamond_ore, and anything higher takes netherite.
                switch (t.Tier)
                {
                    case 1: return m.EndsWith("_planks") || m == "dark_planks";
                    case 2: return Crafting.StoneMaterials.Contains(m);
                    case 3: return m == "iron_ingot";
                    case 4: return m == "diamond" || m == "scrap_diamond_ore";
                    default: return m == "netherite_ingot";
                }
            }

            public EnchTarget Target(string key)
            {
                // A key of type "book" reports no target; every other key goes to EnchantTargets.
                return ItemData.TypeOf(key) == "book" ? EnchTarget.None : EnchantTargets.Of(key);
            }
        }

        // what an anvil makes of its being used by `sender`
        public static void ServerUse(ulong sender, BlockKey anvil, string key, int count, string rename)
        {
            // Returns silently for an unknown sender, no world, a null key or a count of zero or
            // less.
            var who = ServerLogic.PlayerFor(sender);
            var world = BlockWorld.Instance;
            if (who == null || world == null || key == null || count <= 0)
                return;
            if (!string.IsNullOrEmpty(rename))
            {
                // The new name is registered on the server, and its id is written into the key
                // before spawning.
                key = ItemData.WithName(key, ItemNames.ServerRegister(rename));
            }
            // The result is handed out before the anvil is checked, so a player whose anvil broke
            // during the use still receives it.
            Inventory.ServerSpawnFor(sender, key, count, true, -1);
            Used++;
            var inst = world.Get(anvil);
            if (inst == null || !Blocks.IsAnvil(inst.Data.Def))
                return;                                            // broke mid-use: no wear, no thud
            var pos = world.WorldCenter(anvil);
            // Creative players never wear the anvil. Otherwise each use has a 12% chance: normal
            // goes to chipped, chipped goes to damaged, and a damaged anvil is removed, plays the
            // break sound and skips the use sound.
            if (!GameModes.IsCreative(who) && UnityEngine.Random.value < 0.12f)
            {
                var worn = inst.Data.Def == Blocks.Anvil ? Blocks.ChippedAnvil
                    : inst.Data.Def == Blocks.ChippedAnvil ? Blocks.DamagedAnvil : null;
                if (worn == null)
                {
                    BlockNet.ServerBroadcastOps(new List<Op>()
                        { Op.Remove(anvil, false) });
                    BlockNet.ServerSound(pos, "anvil.break", 1f, 1f);
                    return;
                }
                BlockNet.ServerBroadcastOps(new List<Op>()
                    { Op.Set(anvil, new BlockData(worn.Id, inst.Data.Facing, inst.Data.State)) });
            }
            // Pitch varies between 0.9 and 1.1 so that repeated uses do not sound identical.
            BlockNet.ServerSound(pos, "anvil.use", 1f, UnityEngine.Random.Range(0.9f, 1.1f));
        }

        // an anvil has landed at `at` after falling `fell` blocks; it must still be an anvil
        public static void ServerLanded(BlockKey at, int fell)
        {
            var world = BlockWorld.Instance;
            var inst = world?.Get(at);
            if (inst == null || !Blocks.IsAnvil(inst.Data.Def))
                return;
            var pos = world.WorldCenter(at);
            BlockNet.ServerSound(pos, "anvil.land", 1f, UnityEngine.Random.Range(0.9f, 1.1f));
            // The first block of the fall is free. Two damage per further block, capped at 40,
            // which is reached at a 21-block fall. For example, fell = 5 gives steps 4, dmg 8, a
            // player hit of 40, enemy damage ceil(8/5) = 2, and a wear chance of 0.05 + 4 × 0.05 =
            // 25%.
            int steps = fell - 1;
            int dmg = Mathf.Min(steps * 2, 40);
            // A fall of one block or less plays only the landing sound: no damage and no wear.
            if (steps <= 0 || dmg <= 0)
                return;
            Landed++;
            // The figure sent for players is five times dmg.
            BlockNet.ServerAnvilHit(pos, dmg * 5);
            // every enemy inside the block it landed in
            var hit = new HashSet<EnemyAI>();
            // The half extents are half a block, so the box covers exactly the block the anvil
            // landed in; trigger colliders are included.
            foreach (var c in Physics.OverlapBox(pos, Vector3.one * (BlockWorld.S * 0.5f),
                Quaternion.identity, 1 << 19, QueryTriggerInteraction.Collide))
            {
                var e = c.GetComponent<EnemyAICollisionDetect>()?.mainScript;
                if (e == null || e.isEnemyDead || !hit.Add(e))
                    continue;
                // The context is set only around the hit and cleared in finally, so an exception
                // in HitEnemyOnLocalClient cannot leave it set.
                PetDeaths.Context = "anvil";
                try
                { e.HitEnemyOnLocalClient(Mathf.Max(1, Mathf.CeilToInt(dmg / 5f)), Vector3.down,
                    null, true); }
                finally { PetDeaths.Context = null; }
            }
            // The wear chance grows 5% per block fallen, starting from a base of 5%, and wears the
            // anvil the same way ServerUse does.
            if (UnityEngine.Random.value < 0.05f + steps * 0.05f)
            {
                var worn = inst.Data.Def == Blocks.Anvil ? Blocks.ChippedAnvil
                    : inst.Data.Def == Blocks.ChippedAnvil ? Blocks.DamagedAnvil : null;
                if (worn == null)
                {
                    BlockNet.ServerBroadcastOps(new List<Op> { Op.Remove(at, false) });
                    BlockNet.ServerSound(pos, "anvil.break", 1f, 1f);
                }
                else
                    BlockNet.ServerBroadcastOps(new List<Op>
                        { Op.Set(at, new BlockData(worn.Id, inst.Data.Facing, inst.Data.State)) });
            }
        }

        // a falling anvil the one client it hit can tell: damage on a local Y-range overlap
        public static void ClientHit(Vector3 c, int damage)
        {
            // Only the local player is tested, and dead players or zero damage are ignored.
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || p.isPlayerDead || damage <= 0)
                return;
            // The horizontal reach is half a block plus 0.3 on each axis, so a player brushing the
            // edge is still hit.
            float reach = BlockWorld.S * 0.5f + 0.3f;
            var o = p.transform.position;
            if (Mathf.Abs(o.x - c.x) > reach || Mathf.Abs(o.z - c.z) > reach)
                return;
            // The player is treated as spanning from its position up 2.2 units. It is hit only if
            // that span overlaps the block's vertical extent.
            if (o.y > c.y + BlockWorld.S * 0.5f || o.y + 2.2f < c.y - BlockWorld.S * 0.5f)
                return;
            p.DamagePlayer(damage, true, true, CauseOfDeath.Crushing, 0, false, Vector3.down * 3f);
        }
    }

    /// <summary>
    /// The anvil screen. Slot 0 holds what is being worked and slot 1 the material; typed stays
    /// null until the player edits the name.
    /// </summary>
    public class AnvilUI : SlotScreen
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to this screen.
        /// </summary>
        public static AnvilUI Instance;
        public static bool IsOpen { get { return Instance != null && Instance.open; } }

        /// <summary>
        /// Index 0 is the item, index 1 the material. A count of 0 goes with a null key wherever a
        /// slot is emptied.
        /// </summary>
        private readonly string[] key = new string[2];
        private readonly int[] count = new int[2];
        /// <summary>
        /// Area ids shared by ClickContent, HoverContent and DevArea.
        /// </summary>
        private const int AreaSlots = 10, AreaOut = 11;
        private readonly View[] views = new View[2];
        private View outView;
        private PixelText nameText, costText;
        private Image fieldBg;
        private string typed;
        /// <summary>
        /// Recomputed on every refresh and read by Take, so Take always uses what the screen last
        /// showed.
        /// </summary>
        private AnvilResult current;
        private BlockKey anvil;
        /// <summary>
        /// Makes sure OnText is hooked only once, from OnUpdate once a keyboard exists, and
        /// unhooked in OnDestroy.
        /// </summary>
        private bool textHooked;

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (Instance == this)
                Instance = null;
            if (textHooked && Keyboard.current != null)
                Keyboard.current.onTextInput -= OnText;
        }

        protected override Vector2 PanelSize { get { return new Vector2(176, 104); } }
        protected override string Title { get { return "Repair & Name"; } }
        protected override int HotbarTop { get { return 78; } }
        /// <summary>
        /// Keys are captured only while slot 0 holds an item, since the keys are only needed for
        /// typing a name.
        /// </summary>
        protected override bool CapturesKeys { get { return key[0] != null; } }
        protected override bool Usable(string k) { return k != null; }

        // slots 1-2, a plus and an arrow: the vanilla anvil's three positions
        protected override void LayoutContent()
        {
            // A grey 105×14 border with a black 103×12 box inside it, one pixel in, forms the name
            // field.
            var edge = Rect("nameedge", panel, new Vector2(59, -20), new Vector2(105, 14)).gameObject.AddComponent<Image>();
            edge.color = new Color(0.63f, 0.63f, 0.63f);
            edge.raycastTarget = false;
            fieldBg = Rect("namebox", edge.transform, new Vector2(1, -1), new Vector2(103, 12)).gameObject.AddComponent<Image>();
            fieldBg.color = Color.black;
            fieldBg.raycastTarget = false;
            nameText = Text(fieldBg.transform, new Vector2(2, -10), Color.white, true);

            views[0] = MakeSlot(panel, new Vector2(26, -40), AreaSlots, 0);
            views[1] = MakeSlot(panel, new Vector2(75, -40), AreaSlots, 1);
            // Two grey bars, one 13×3 and one 3×13, cross to draw the plus sign.
            foreach (var (pos, size) in new[] { (new Vector2(49, -48), new Vector2(13, 3)),
                (new Vector2(54, -43), new Vector2(3, 13)) })
            {
                var p = Rect("plus", panel, pos, size).gameObject.AddComponent<Image>();
                p.color = new Color32(139, 139, 139, 255);
                p.raycastTarget = false;
            }
            MakeArrow(new Vector2(101, -40));
            outView = MakeSlot(panel, new Vector2(133, -40), AreaOut, 0);
            costText = Text(panel, new Vector2(60, -66), new Color(0.50f, 1f, 0.40f), true);
        }

        // typed characters edit the new name of the item in the first slot
        private void OnText(char c)
        {
            if (!open || key[0] == null)
                return;
            // Editing starts from the item's current name, so the first key press extends or trims
            // that name rather than starting from empty.
            var now = typed ?? CurrentName();
            if (c == '\b')
            {
                if (now.Length > 0) typed = now.Substring(0, now.Length - 1);
                Refresh();
                return;
            }
            // Control characters are ignored, and names stop at 50 characters.
            if (char.IsControl(c) || now.Length >= 50)
                return;
            typed = now + c;
            Refresh();
        }

        private string CurrentName()
        {
            // A custom name wins; otherwise the name the item goes by before renaming.
            return key[0] == null ? "" : ItemNames.Of(key[0]) ?? Anvils.DefaultName(key[0]);
        }

        protected override void ClickContent(int area, int index, bool right, bool shift)
        {
            if (area == AreaOut)
            {
                Take();
                return;
            }
            if (area != AreaSlots || index < 0 || index > 1)
                return;
            // With an empty cursor, shift sends the whole stack back to the inventory, right-click
            // takes half rounded up (5 takes 3 and leaves 2), and left-click takes it all.
            // Emptying slot 0 drops any typed name.
            if (cursorKey == null)
            {
                if (count[index] <= 0)
                    return;
                if (shift)
                {
                    // the material towards repair is easy to miss: send it home instead of
                    // leaving it behind when the window closes
                    Inventory.Give(key[index], count[index]);
                    key[index] = null;
                    count[index] = 0;
                    if (index == 0)
                        typed = null;
                    return;
                }
                var take = right ? (count[index] + 1) / 2 : count[index];
                ToCursor(key[index], take);
                count[index] -= take;
                if (count[index] <= 0) { key[index] = null; count[index] = 0; if (index == 0) typed = null; }
                return;
            }
            // An empty slot or a matching stack is filled up to the item's stack limit, one item
            // at a time on right-click. A different item swaps with the cursor.
            if (count[index] <= 0 || key[index] == cursorKey)
            {
                var put = Mathf.Min(right ? 1 : cursorCount,
                    MaxStackOf(cursorKey) - count[index]);
                if (put <= 0)
                    return;
                if (index == 0 && key[0] != cursorKey)
                    typed = null;                            // a new thing starts its own name
                key[index] = cursorKey;
                count[index] += put;
                TakeCursor(put);
            }
            else
            {
                (key[index], cursorKey) = (cursorKey, key[index]);
                (count[index], cursorCount) = (cursorCount, count[index]);
                if (index == 0)
                    typed = null;
            }
        }

        private void Take()
        {
            // Nothing happens without a result or when it is too expensive. In survival the level
            // check comes before anything is spent.
            var r = current;
            if (r == null || r.Key == null || r.TooExpensive)
                return;
            bool creative = GameModes.LocalCreative;
            if (!creative && Survival.LevelFor(Survival.XpTotal) < r.Cost)
            {
                Sounds.Play2D("click", 0.3f, 0.6f);          // not enough: an anvil says no too
                return;
            }
            if (!creative)
                Survival.SpendLevels(r.Cost);
            // Slot 0 is used up whole, and slot 1 loses only what the result used. Both change
            // locally before the request is sent.
            key[0] = null;
            count[0] = 0;
            count[1] -= r.RightUsed;
            if (count[1] <= 0) { key[1] = null; count[1] = 0; }
            BlockNet.RequestAnvil(anvil, r.Key, r.Count, r.Rename ?? "");
            typed = null;
            Refresh();
        }

        protected override int QuickMoveIn(string k, int n)
        {
            // Prefers slot 0 when it is empty or holds the same item, then slot 1. When neither
            // fits, all n come back unplaced.
            int area = key[0] == null || key[0] == k ? 0 : key[1] == null || key[1] == k ? 1 : -1;
            if (area < 0)
                return n;
            // Returns what could not be placed; for example, 10 offered to a 16-stack holding 12
            // places 4 and returns 6.
            var put = Mathf.Min(n, MaxStackOf(k) - count[area]);
            if (put <= 0)
                return n;
            if (area == 0 && key[0] != k)
                typed = null;
            key[area] = k;
            count[area] += put;
            return n - put;
        }

        protected override void RefreshContent()
        {
            for (int i = 0; i < 2; i++)
                Show(views[i], count[i] > 0 ? IconOf(key[i]) : null, count[i], 1f,
                    count[i] > 0 ? key[i] : null);
            // Compute is given the existing custom name, the default name and the typed text, so
            // it can tell whether the item is being renamed.
            current = key[0] == null ? null : AnvilLogic.Compute(Anvils.Items, key[0], count[0],
                key[1], count[1], ItemNames.Of(key[0]), Anvils.DefaultName(key[0]), typed,
                GameModes.LocalCreative);
            bool ok = current != null && current.Key != null && !current.TooExpensive;
            Show(outView, ok ? IconOf(current.Key) : null, ok ? current.Count : 0, 1f,
                ok ? current.Key : null);

            // the field is only so long: show the tail, which is the part being typed
            var name = key[0] == null ? "" : typed ?? CurrentName();
            // The field allows about six pixels per character within 98: a 20-character name (120)
            // loses its first 4 characters and fits at 96.
            while (name.Length > 0 && name.Length * 6 > 98)
                name = name.Substring(1);
            // The caret shows for a third of a second and hides for a third. It uses unscaled
            // time, so it blinks even while the game is paused.
            nameText.Set(key[0] == null ? "" : name + ((int)(Time.unscaledTime * 3) % 2 == 0 ? "_" : ""),
                Color.white);

            if (current == null)
                costText.Set("", Color.clear);
            else if (current.TooExpensive)
                costText.Set("Too Expensive!", new Color(1f, 0.33f, 0.33f));
            else
            {
                // The cost turns red when a survival player lacks the levels, matching the check
                // Take makes.
                bool can = GameModes.LocalCreative || Survival.LevelFor(Survival.XpTotal) >= current.Cost;
                costText.Set("Enchantment Cost: " + current.Cost,
                    can ? new Color(0.50f, 1f, 0.40f) : new Color(1f, 0.33f, 0.33f));
            }
        }

        protected override string HoverContent(int area, int index)
        {
            if (area == AreaOut)
                return current?.Key == null ? null : (current.Rename ?? Crafting.NameOf(current.Key));
            if (area != AreaSlots || index < 0 || index > 1)
                return null;
            // An empty slot shows a hint in place of an item name.
            return count[index] > 0 ? Crafting.NameOf(key[index])
                : index == 0 ? "What to mend, join or name" : "Its material, or another of it";
        }

        protected override void OnUpdate()
        {
            if (!textHooked && Keyboard.current != null)
            {
                Keyboard.current.onTextInput += OnText;
                textHooked = true;
            }
            // Refreshes every frame while an item is present, because the caret depends on the
            // time.
            if (nameText != null && key[0] != null)
                RefreshContent();                            // keep the caret blinking
            // Closes as soon as the block is no longer one that IsAnvil accepts, for example after
            // the anvil breaks from wear.
            var inst = BlockWorld.Instance?.Get(anvil);
            if (inst == null || !Blocks.IsAnvil(inst.Data.Def))
                Close();
        }

        protected override void OnClosing()
        {
            // Whatever is left in either slot goes back to the inventory, so closing never loses
            // items.
            for (int i = 0; i < 2; i++)
                if (count[i] > 0 && key[i] != null)
                    Inventory.Give(key[i], count[i]);
            key[0] = key[1] = null;
            count[0] = count[1] = 0;
            typed = null;
        }

        public static void Open(BlockKey at)
        {
            var ui = Instance;
            // Does nothing if there is no screen, the local player cannot open it, or it is
            // already open, which keeps the target anvil from changing mid-use.
            if (ui == null || !CanOpen(Local) || ui.open)
                return;
            ui.anvil = at;
            ui.Show();
        }

        // ---------------- dev tools ----------------

        protected override string DevContent()
        {
            // One line of state: each slot as key x count or ".", the typed name, the result key,
            // its cost, a too-expensive flag and the use counter.
            return string.Format("slots=[{0}] name='{1}' out={2} cost={3}{4} used={5}",
                string.Join(",", Enumerable.Range(0, 2).Select(i =>
                    count[i] > 0 ? key[i] + "x" + count[i] : ".")),
                typed ?? "-", current?.Key ?? "-", current?.Cost ?? 0,
                current != null && current.TooExpensive ? " too-expensive" : "", Anvils.Used);
        }

        protected override int DevArea(string name)
        {
            return name == "slot" ? AreaSlots : name == "out" ? AreaOut : -1;
        }

        /// <summary>
        /// Setting typed directly skips OnText's 50-character cap and control-character filter.
        /// </summary>
        public string DevType(string s)                      // sets the name as if typed
        {
            typed = s;
            Refresh();
            return DevState();
        }
    }
}
