/*
 * Holds one enemy type as an integer hash that is saved and loaded through the item save hooks;
 * the mesh, scan subtext and icon are all derived from that hash, and loading calls Refresh so
 * they match.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;

public class SpawnEggItem : GrabbableObject
{
    public int EnemyHash;

    public EnemyType Enemy => SpawnEggs.ByHash(EnemyHash);

    public override int GetItemDataToSave() => EnemyHash;

    public override void LoadItemSaveData(int saveData)
    {
        EnemyHash = saveData;

        // Runs after the assignment so the mesh and scan text follow the loaded hash.
        Refresh();
    }

    void Awake()
    {
        SpawnFix.Clear(gameObject);
    }

    public void Refresh()
    {
        var enemy = Enemy;

        var meshFilter = mainObjectRenderer != null ? mainObjectRenderer.GetComponent<MeshFilter>() : null;

        if (meshFilter != null)
        {
            meshFilter.sharedMesh = MeshBuilder.ExtrudedSprite(SpawnEggs.TileFor(enemy));
        }

        var scan = GetComponentInChildren<ScanNodeProperties>();

        if (scan != null)
        {
            // An enemy that resolves to null leaves the subtext empty.
            scan.subText = enemy != null ? SpawnEggs.NameOf(enemy) : "";
        }
    }

    public Sprite Icon => SpawnEggs.IconFor(Enemy);
}
