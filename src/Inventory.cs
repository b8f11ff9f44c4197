using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Items going into and out of a player's slots. The server makes the items (topping up
    /// matching stacks first, then filling free slots; what finds no room lands at the player's
    /// feet); a client asks it to. The component ticks the hotbar sync and, on the server, the
    /// merging of loose stacks.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        private static float pendingUntil;

        /// <summary>True for a moment after asking the server for items, while the slots may still change.</summary>
        public static bool Pending => Time.time < pendingUntil;

        private static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;

        private void Update()
        {
            if (BlockNet.IsServer) StackMerging.Tick();
            SlotSync.Tick();
        }

        /// <summary>Puts items into the local player's inventory.</summary>
        public static void Give(string key, int count)
        {
            var p = Local;
            if (key == null || count <= 0 || p == null) return;
            pendingUntil = Time.time + 1f;
            if (BlockNet.IsServer) ServerSpawnFor(p.actualClientId, key, count, true);
            else BlockNet.RequestGive(key, count);
        }

        /// <summary>How many are in one of a player's slots.</summary>
        public static int CountIn(PlayerControllerB p, int slot)
        {
            var g = p != null && slot >= 0 && slot < p.ItemSlots.Length ? p.ItemSlots[slot] : null;
            return g == null ? 0 : Crafting.CountOf(g);
        }

        /// <summary>Takes n out of one of the local player's slots: the whole slot goes, or part of a
        /// stack is spent through the server. Null when the slot doesn't hold that many.</summary>
        public static GrabbableObject Take(PlayerControllerB p, int slot, int n = 1)
        {
            var g = p != null && slot >= 0 && slot < p.ItemSlots.Length ? p.ItemSlots[slot] : null;
            int have = CountIn(p, slot);
            if (g == null || n <= 0 || have < n) return null;
            pendingUntil = Time.time + 1f;
            if (n >= have) p.DestroyItemInSlotAndSync(slot);
            else BlockNet.RequestConsume((StackItem)g, n);
            return g;
        }

        public static int MaxStackOf(string key)
        {
            if (key == null || !ModItems.ByKey.TryGetValue(key, out var it) || it.spawnPrefab == null) return 1;
            var s = it.spawnPrefab.GetComponent<StackItem>();
            return s != null ? s.MaxStack : 1;
        }

        /// <summary>Server: takes n of an item type out of a player's slots; false, taking nothing,
        /// when they don't have that many.</summary>
        public static bool ServerTakeFromHotbar(PlayerControllerB p, string key, int n)
        {
            if (p == null || n <= 0 || Crafting.Have(p, key) < n) return false;
            for (int i = 0; i < p.ItemSlots.Length && n > 0; i++)
            {
                var g = p.ItemSlots[i];
                if (g == null || !ItemData.Is(Crafting.KeyOf(g), key)) continue;
                int eat = Mathf.Min(Crafting.CountOf(g), n);
                n -= eat;
                if (g is StackItem s) s.ServerUseUp(p, eat);
                else BlockNet.ServerTakeHeld(g);
            }
            return true;
        }

        /// <summary>Server: count of an item for a player. Matching stacks are topped up first (the
        /// given slot's before the rest), then new ones are made and grabbed into free slots (the given one
        /// first when it is free).</summary>
        public static void ServerSpawnFor(ulong clientId, string key, int count, bool silent = false, int slot = -1)
        {
            var p = ServerLogic.PlayerFor(clientId);
            if (p == null || key == null || count <= 0) return;
            if (!ModItems.ByKey.TryGetValue(key, out var item))
            {
                Plugin.Log.LogWarning($"[inventory] no item {key} to give {p.playerUsername}");
                return;
            }
            Vector3 at = p.transform.position + Vector3.up * 0.5f;
            string want = ItemData.WithName(ItemData.With(key, ItemData.Of(key)), ItemData.NameId(key));
            int left = count;
            var proto = item.spawnPrefab.GetComponent<StackItem>();
            if (proto != null)
            {
                var order = Enumerable.Range(0, p.ItemSlots.Length).OrderBy(i => i == slot ? 0 : 1);
                foreach (int i in order)
                {
                    if (left <= 0) break;
                    if (p.ItemSlots[i] is not StackItem s || s.Despawning || Crafting.KeyOf(s) != want || s.Count >= s.MaxStack) continue;
                    int add = Mathf.Min(left, s.MaxStack - s.Count);
                    s.ServerSetCount(s.Count + add);
                    left -= add;
                }
                int max = Mathf.Max(1, proto.MaxStack);
                while (left > 0)
                {
                    var g = ModItems.ServerSpawnStack(item, Mathf.Min(left, max), at);
                    if (g == null) break;
                    left -= ((StackItem)g).Count;
                    ItemNames.ServerApply(g, key);
                    Grab(p, g, slot);
                }
            }
            else
                for (; left > 0; left--) Grab(p, ModItems.ServerSpawnPlainKeyed(key, at));
            if (!silent) BlockNet.ServerSound(at, "pop", Random.Range(1.4f, 2f), 0.35f);
        }

        // Into a free slot through the game's own grab, so every machine sees it; with none free it
        // stays on the ground under them. The grab fills the current slot first, so a free slot
        // asked for is made the current one.
        private static void Grab(PlayerControllerB p, GrabbableObject g, int slot = -1)
        {
            if (g == null || !p.ItemSlots.Any(x => x == null)) return;
            if (slot >= 0 && slot < p.ItemSlots.Length && p.ItemSlots[slot] == null) p.SwitchToItemSlot(slot);
            p.GrabObjectClientRpc(true, g.NetworkObject);
        }
    }
}
