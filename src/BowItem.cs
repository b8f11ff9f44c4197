/*
 * Two tool items whose activation does nothing; the bow wears out by a scaled durability, the book
 * never does. Their control tips name the mouse button chosen by PlaceWithLeftClick and blank the
 * break tip when left click places.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// The bow.
public class BowItem : ToolItem
{
    /// <summary>
    /// With durability on: 384 times the multiplier, rounded, at least 1 (0.5 gives 192, 0.001
    /// gives 1); otherwise 0.
    /// </summary>
    public override int MaxUses =>
        Balance.ToolDurability ? Mathf.Max(1, Mathf.RoundToInt(384 * Balance.DurabilityMultiplier)) : 0;

    public override void ItemActivate(bool used, bool buttonDown = true) { }

    public override void SetControlTipsForItem()
    {
        string key = Plugin.PlaceWithLeftClick.Value ? "[LMB]" : "[Right-click]";
        HUDManager.Instance.ChangeControlTipMultiple(new[]
        {
            "Shoot : hold " + key,
            Plugin.PlaceWithLeftClick.Value ? "" : "Break : hold [LMB]",
            itemProperties.itemName,
        }, true, itemProperties);
    }
}

// The enchanted book: does nothing on use and never wears out.
public class EnchantedBookItem : ToolItem
{
    public override int MaxUses => 0;

    public override void ItemActivate(bool used, bool buttonDown = true) { }

    public override void SetControlTipsForItem()
    {
        HUDManager.Instance.ChangeControlTipMultiple(new[]
        {
            Plugin.PlaceWithLeftClick.Value ? "" : "Break : hold [LMB]",
            itemProperties.itemName,
        }, true, itemProperties);
    }
}
