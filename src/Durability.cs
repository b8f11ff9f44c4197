using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// The bar, and what crossing its end does. Wear is the item's saved data.
public static class Durability
{
    // (left, total) for the HUD bar; (0, 0) on items without durability.
    public static (int, int) Of(string key)
    {
        // A null key returns before any lookup.
        if (key == null) return (0, 0);
        int d = ItemData.Of(key);
        // The elytra reads its wear from the enchant-packed data against its own maximum.
        if (ItemData.Is(key, "elytra")) return (Enchants.UsesOf(d), Elytra.MaxUses);
        if (Armor.Get(key) != null) return (ArmorWear.Damage(key), ArmorWear.Max(key));
        // The crossbow reads its wear from its own layout of the data.
        if (ModItems.ByKey.TryGetValue(key, out Item proto) && proto.spawnPrefab != null)
        {
            // Only MaxUses is read from the prefab's component. A prefab without a ToolItem falls
            // through to (0, 0).
            ToolItem tool = proto.spawnPrefab.GetComponent<ToolItem>();
            if (tool is not null)
                return (tool is CrossbowItem ? CrossbowData.WearOf(d) : Enchants.UsesOf(d), tool.MaxUses);
        }
        return (0, 0);
    }

    // Every client plays the break sound; only the client holding the tool
    // destroys it in its slot and shows the toast.
    public static void Broke(ToolItem t)
    {
        if (t == null) return;
        PlayerControllerB holder = t.playerHeldBy;
        Sounds.Play("tool.break", t.transform.position, 0.9f, Random.Range(0.9f, 1.1f), 24f);
        // With no network manager instance, the comparison fails and nothing is destroyed.
        if (holder == null || holder != GameNetworkManager.Instance?.localPlayerController) return;
        // If the tool sits in no slot, only the sound plays and no toast shows.
        for (int i = 0; i < holder.ItemSlots.Length; i++)
            if (holder.ItemSlots[i] == t)
            {
                holder.DestroyItemInSlotAndSync(i);
                McHud.Toast(t.itemProperties.itemName + " broke");
                return;
            }
    }
}
