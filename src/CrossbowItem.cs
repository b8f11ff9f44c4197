/*
 * A crossbow tool that packs its wear, load state and enchantment into one saved integer and
 * restores them on load. It then refreshes the model and frame, and shows control tips that switch
 * between loading and shooting.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    public class CrossbowItem : ToolItem
    {
        public CrossbowData.Load Loaded;

        public override int MaxUses
        {
            get
            {
                // Returns zero uses when tool durability is off.
                if (!Balance.ToolDurability) return 0;
                // Scales 465 by the multiplier and clamps it into 1..MaxWear, so a multiplier of 2
                // gives 930 unless MaxWear is lower.
                return Mathf.Clamp(Mathf.RoundToInt(465f * Balance.DurabilityMultiplier), 1, CrossbowData.MaxWear);
            }
        }

        public override int GetItemDataToSave() => CrossbowData.Data(Used, Loaded, Ench);

        public override void LoadItemSaveData(int saveData)
        {
            Used = CrossbowData.WearOf(saveData);
            Loaded = CrossbowData.LoadOf(saveData);
            Ench = CrossbowData.EnchOf(saveData);
            Glint.ApplyModel(this);
            Crossbow.ShowFrame(this, -1);
            // Tips are refreshed only for the local player holding it.
            if (isHeld && playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance?.localPlayerController)
            {
                SetControlTipsForItem();
            }
        }

        public override void ItemActivate(bool used, bool buttonDown = true) { }

        public override void SetControlTipsForItem()
        {
            string side = Plugin.PlaceWithLeftClick.Value ? "[LMB]" : "[Right-click]";
            string[] tips =
            {
                Loaded == CrossbowData.Load.None ? $"Load : hold {side}" : $"Shoot : {side}",
                Plugin.PlaceWithLeftClick.Value ? "" : "Break : hold [LMB]",
                itemProperties.itemName
            };
            HUDManager.Instance.ChangeControlTipMultiple(tips, true, itemProperties);
        }
    }
}
