/*
 * Armor scrap that tells QKey.InHand whether it is held, so a left interaction can throw it when
 * QKey.CanThrow allows. Its wear tally and enchantment level travel through the save integer via
 * Enchants, and loading reapplies the Glint model.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Packs the uses tally and the enchantment level into the scrap's saved integer.
public class ArmorItem : GrabbableObject
{
    public string ItemKey;
    public int Ench;

    public override void EquipItem()
    {
        base.EquipItem();
        QKey.InHand(this, true);
    }

    public override void PocketItem()
    {
        base.PocketItem();
        QKey.InHand(this, false);
    }

    public override void DiscardItem()
    {
        QKey.InHand(this, false);
        base.DiscardItem();
    }

    public override void ItemInteractLeftRight(bool right)
    {
        base.ItemInteractLeftRight(right);
        if (!right && QKey.CanThrow(this))
            playerHeldBy.DiscardHeldObject();
    }
    public int Used;

    public override int GetItemDataToSave() => Enchants.Data(Used, Ench);

    public override void LoadItemSaveData(int saveData)
    {
        // Reads back with the same Enchants layout that Data packs, so both fields survive a save.
        Used = Enchants.UsesOf(saveData);
        Ench = Enchants.EnchOf(saveData);
        Glint.ApplyModel(this);
    }

    private void Awake() => SpawnFix.Clear(gameObject);
}
