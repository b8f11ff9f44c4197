using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Armour: the pieces there are, what each player wears (four slots: head, chest, legs, feet,
    /// held as item keys by the server and mirrored to everyone), and what it takes off a hit.
    /// </summary>
    [HarmonyPatch]
    public static class Armor
    {
        /// <summary>What any worn thing is made of.</summary>
        public class Data
        {
            public string Material;
        }

        public class Def : Data
        {
            public string Key;
            public int Slot;
            public int Points;
            /// <summary>What it is crafted from; null when it isn't crafted.</summary>
            public string Ingredient;
        }

        public static readonly string[] PieceKeys = { "helmet", "chestplate", "leggings", "boots" };

        public static readonly Dictionary<string, Def> Defs = new Dictionary<string, Def>();

        private static readonly Dictionary<ulong, string[]> worn = new Dictionary<ulong, string[]>();

        static Armor()
        {
            // material, ingredient, points head/chest/legs/feet
            foreach (var (mat, ing, pts) in new[]
            {
                ("leather", "leather", new[] { 1, 3, 2, 1 }),
                ("copper", "copper_ingot", new[] { 2, 4, 3, 1 }),
                ("chainmail", null, new[] { 2, 5, 4, 1 }),
                ("iron", "iron_ingot", new[] { 2, 6, 5, 2 }),
                ("golden", "gold_ingot", new[] { 2, 5, 3, 1 }),
                ("diamond", "diamond", new[] { 3, 8, 6, 3 }),
                ("netherite", null, new[] { 3, 8, 6, 3 }),
            })
                for (int s = 0; s < 4; s++) Add(mat + "_" + PieceKeys[s], mat, s, pts[s], ing);
            Add("turtle_helmet", "turtle", 0, 2, "turtle_scute");
            Add("carved_pumpkin", "pumpkin", 0, 0, null);
            Add("elytra", "elytra", 1, 0, null);
            foreach (var head in new[] { "skeleton_skull", "wither_skeleton_skull", "zombie_head", "creeper_head", "piglin_head" })
                Add(head, "head", 0, 0, null);
        }

        private static void Add(string key, string material, int slot, int points, string ingredient)
            => Defs[key] = new Def { Key = key, Material = material, Slot = slot, Points = points, Ingredient = ingredient };

        /// <summary>The piece an item key is, whatever data it carries; null when it isn't armour.</summary>
        public static Def Get(string key) => key != null && Defs.TryGetValue(ItemData.Base(key), out var d) ? d : null;

        /// <summary>What a player wears, head to feet; empty slots are null.</summary>
        public static string[] Of(ulong clientId)
        {
            if (!worn.TryGetValue(clientId, out var a)) worn[clientId] = a = new string[4];
            return a;
        }

        public static string[] Local
        {
            get
            {
                var p = GameNetworkManager.Instance?.localPlayerController;
                return p != null ? Of(p.actualClientId) : new string[4];
            }
        }

        /// <summary>Who a player is from one session to the next.</summary>
        public static string IdentityOf(PlayerControllerB p)
            => p == null ? "" : p.playerSteamId != 0 ? p.playerSteamId.ToString() : p.playerUsername;

        public static int PointsOf(string[] pieces) => pieces.Sum(k => Get(k)?.Points ?? 0);

        /// <summary>Server: a player's armour changes, and everyone is told.</summary>
        public static void ServerSet(ulong clientId, string[] pieces, bool silent, Vector3 at)
        {
            Receive(clientId, pieces);
            BlockNet.ServerArmor(clientId, Of(clientId));
            if (!silent) BlockNet.ServerSound(at, "armor.equip", 1f, 1f);
        }

        /// <summary>Everyone: the server's word on what a player wears.</summary>
        public static void Receive(ulong clientId, string[] pieces)
        {
            var a = Of(clientId);
            for (int i = 0; i < 4; i++) a[i] = pieces != null && i < pieces.Length ? pieces[i] : null;
        }

        public static void ServerForget(ulong clientId) => worn.Remove(clientId);

        public static void Reset() => worn.Clear();

        // A hit on the local player: the armour points and protection enchantments take their share,
        // and every worn piece wears with it.
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPrefix, HarmonyPriority(400)]
        private static void Protect(PlayerControllerB __instance, ref int damageNumber, bool fallDamage, CauseOfDeath causeOfDeath)
        {
            if (damageNumber <= 0 || __instance != GameNetworkManager.Instance?.localPlayerController || GameModes.IsCreative(__instance)) return;
            var pieces = Of(__instance.actualClientId);
            if (pieces.All(k => k == null)) return;
            bool fall = fallDamage || causeOfDeath == CauseOfDeath.Gravity;
            int epf = 0, feather = 0;
            foreach (var k in pieces.Where(k => k != null))
            {
                int e = Enchants.EnchOf(ItemData.Of(k));
                epf += Enchants.Level(e, EnchKind.Protection)
                    + 2 * Enchants.Level(e, causeOfDeath == CauseOfDeath.Burning ? EnchKind.FireProtection
                        : causeOfDeath == CauseOfDeath.Blast ? EnchKind.BlastProtection
                        : causeOfDeath == CauseOfDeath.Stabbing ? EnchKind.ProjectileProtection : EnchKind.None);
                feather = Mathf.Max(feather, Enchants.Level(e, EnchKind.FeatherFalling));
            }
            float f = (fall ? Enchants.FeatherFallingFactor(feather) : Enchants.ProtectionFactor(PointsOf(pieces)))
                * Enchants.ProtectionFactor(epf);
            int before = damageNumber;
            damageNumber = Mathf.Max(0, Mathf.RoundToInt(damageNumber * f));
            if (fall) return;
            // Health here is five times the block game's, and a piece wears a point per four of its.
            int points = Mathf.Max(1, before / 20);
            var next = (string[])pieces.Clone();
            bool changed = false;
            for (int i = 0; i < 4; i++)
            {
                if (next[i] == null || Random.value >= Enchants.ArmorWearChance(Enchants.Level(Enchants.EnchOf(ItemData.Of(next[i])), EnchKind.Unbreaking))) continue;
                var w = ArmorWear.Wear(next[i], points, out bool broke);
                if (w == next[i]) continue;
                changed = true;
                next[i] = w;
                if (broke) { ArmorWear.Broken++; Sounds.Play("tool.break", __instance.transform.position, 0.9f, 1f, 16f); }
            }
            if (changed) SetOwn(__instance, next);
        }

        /// <summary>The local player puts on the piece in hand; the piece worn there before goes to the hand.</summary>
        public static void Wear(PlayerControllerB p, GrabbableObject held)
        {
            string key = Crafting.KeyOf(held);
            var next = (string[])Of(p.actualClientId).Clone();
            int slot = Get(key).Slot;
            string was = next[slot];
            if (Inventory.Take(p, p.currentItemSlot, 1) == null) return;
            next[slot] = key;
            SetOwn(p, next);
            Inventory.Give(was, 1);
        }

        /// <summary>The local player's own armour changed (wear, or a piece put on): the host sets it, a client asks.</summary>
        public static void SetOwn(PlayerControllerB p, string[] next)
        {
            if (BlockNet.IsServer) ServerSet(p.actualClientId, next, true, p.transform.position);
            else { Receive(p.actualClientId, next); BlockNet.RequestArmor(next); }
        }
    }
}
