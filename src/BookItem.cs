/*
 * Keeps a book item's registry id in the item's integer save data, so a reloaded book still points
 * at its shared contents, and reports written status from the item definition name.
 */
using UnityEngine;

namespace LethalMinecraft;

/// <summary>Held book (writable or written). LoadItemSaveData is the save hook that loads
/// inventories, so BookId (the registry key) rides the item's save data.</summary>
public class BookItem : GrabbableObject
{
    public int BookId;
    public bool IsWritten => itemProperties != null && itemProperties.name == "LMC_written_book";
    public override int GetItemDataToSave() => BookId;
    public override void LoadItemSaveData(int saveData) => BookId = saveData;
    private void Awake() => SpawnFix.Clear(gameObject);
}
