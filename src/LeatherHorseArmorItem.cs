/*
 * Held horse-armour item: no uses and an empty activate, with control tips about putting it on a
 * tamed horse.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    // Leather horse armor as a held item; it has no use action of its own.
    public class LeatherHorseArmorItem : ToolItem
    {
        public override int MaxUses { get { return 0; } }
        public override void ItemActivate(bool used, bool buttonDown = true) { }

        public override void SetControlTipsForItem()
        {
            // The break tip is blanked when left-click placement is on.
            HUDManager.Instance.ChangeControlTipMultiple(new string[] {
                    "Put on a tamed horse : [E] on it",
                    Plugin.PlaceWithLeftClick.Value ? "" : "Break : hold [LMB]",
                    itemProperties.itemName
                }, true, itemProperties);
        }
    }
}
