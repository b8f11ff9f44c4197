using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;

/// The custom banner item: saves its design id and wears that design's model.
public class BannerItem : GrabbableObject
{
    public int DesignId;

    /// <summary>
    /// The design id is the item's whole save data.
    /// </summary>
    public override int GetItemDataToSave() { return DesignId; }
    /// <summary>
    /// The model is rebuilt so the loaded item shows its design.
    /// </summary>
    public override void LoadItemSaveData(int saveData) { DesignId = saveData; BannerDesigns.ApplyModel(this); }

    public override void ItemActivate(bool used, bool buttonDown = true) { }

    private void Awake() { SpawnFix.Clear(gameObject); }
    /// <summary>
    /// With no design registered, the prefab's own icon is used.
    /// </summary>
    public Sprite Icon => BannerDesigns.IconFor(ItemData.With(BannerDesigns.ItemKey, DesignId)) ?? itemProperties.itemIcon;
}
