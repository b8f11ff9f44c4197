/*
 * Fishing rod whose activation does nothing; its tips name the cast button per PlaceWithLeftClick
 * and blank the break tip when left click places.
 */
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// The fishing rod: casts and reels.
public class RodItem : ToolItem
{
    /// <summary>
    /// Scaled like the bow but from 64: multiplier 1.5 gives 96; 0 with durability off.
    /// </summary>
    public override int MaxUses =>
        Balance.ToolDurability ? Mathf.Max(1, Mathf.RoundToInt(64 * Balance.DurabilityMultiplier)) : 0;
    public override void ItemActivate(bool used, bool buttonDown = true) { }

    public override void SetControlTipsForItem()
    {
        string key = Plugin.PlaceWithLeftClick.Value ? "[LMB]" : "[Right-click]";
        HUDManager.Instance.ChangeControlTipMultiple(new[]
        {
            "Cast / reel : " + key,
            Plugin.PlaceWithLeftClick.Value ? "" : "Break : hold [LMB]",
            itemProperties.itemName,
        }, true, itemProperties);
    }
}
