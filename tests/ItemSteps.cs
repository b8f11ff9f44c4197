using System.Linq;
using GameNetcodeStuff;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;

// Shared steps: items into the player's hands the way the host gives them, the use button,
// and a block set in the ship for things to hit.
public static class ItemSteps
{
    static string save;

    /// <summary>Session.Start on a fresh save: the ship's blocks and items are saved as they change.</summary>
    public static PlayerControllerB Start()
    {
        if (save != null) ES3.DeleteFile(save);
        var p = Session.Start();
        save = GameNetworkManager.Instance.currentSaveFileName;
        return p;
    }

    /// <summary>The plug-in loaded (its config bound) before a session starts, for settings read at start.</summary>
    public static void Loaded()
    {
        if (Plugin.Instance != null) return;
        Session.Start();
        Session.Stop();
    }

    /// <summary>Gives count of key through the host's inventory and holds the slot it went to.</summary>
    public static GrabbableObject Give(PlayerControllerB p, string key, int count = 1)
    {
        Inventory.Give(key, count);
        Session.Steps(1);
        var g = p.ItemSlots.LastOrDefault(x => x != null && ItemData.Is(Crafting.KeyOf(x), ItemData.Base(key)));
        p.SwitchToItemSlot(System.Array.IndexOf(p.ItemSlots, g));
        Session.Steps(1);
        return g;
    }

    public static int Count(PlayerControllerB p, string key) =>
        p.ItemSlots.Where(x => x != null && ItemData.Is(Crafting.KeyOf(x), key)).Sum(Crafting.CountOf);

    /// <summary>Items of a type lying loose in the world (in no one's hands).</summary>
    public static GrabbableObject[] Loose(string key) =>
        Object.FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld && !g.isPocketed && g.gameObject.activeInHierarchy
            && ItemData.Is(Crafting.KeyOf(g), key)).ToArray();

    /// <summary>Objects of a kind made since the snapshot.</summary>
    public static T[] Since<T>(T[] before) where T : Object => Object.FindObjectsOfType<T>().Except(before).ToArray();

    /// <summary>Holds the use button (RMB by default) for n frames, then lets go.</summary>
    public static void Use(int frames)
    {
        var b = Mouse.current.rightButton;
        b.Press();
        Session.Steps(frames);
        b.Release();
        Session.Steps(2);
    }

    /// <summary>Sets a block in the ship n blocks ahead of the player's eyes and turns the camera to it.</summary>
    public static BlockKey WallAhead(PlayerControllerB p, string block, int n)
    {
        var w = BlockWorld.Instance;
        var eye = w.ToFrameLocal(1, p.gameplayCamera.transform.position) / BlockWorld.S;
        var k = new BlockKey(1, 0, Vector3Int.FloorToInt(eye) + new Vector3Int(0, 0, n));
        w.Apply(Op.Set(k, new BlockData(Blocks.Get(block).Id, 0, 0)));
        Session.LookAt(p, w.WorldCenter(k));
        return k;
    }

    /// <summary>A mob of a type, spawned as the mod's own placed spawns are, n blocks ahead of the player.</summary>
    public static EnemyAI Mob(PlayerControllerB p, EnemyType type, float n)
    {
        var at = p.transform.position + p.transform.forward * n * BlockWorld.S;
        MobSpawns.DevSpawnUntil = Time.time + 1f;   // this very mob: no light rule, no variant
        var no = RoundManager.Instance.SpawnEnemyGameObject(at, 180f, -1, type);
        Session.Steps(2);
        return no.TryGet(out var o) ? o.GetComponent<EnemyAI>() : null;
    }

    /// <summary>Holds the forward key; how far the player walks in a second once under way.</summary>
    public static float Walk(PlayerControllerB p)
    {
        var move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
        move.SetValue(Vector2.up);
        Session.Steps(2);
        var from = p.transform.position;
        Session.Steps(60);
        move.SetValue(Vector2.zero);
        return Vector3.Distance(from, p.transform.position);
    }

    /// <summary>The player's game mode, switched with the host's chat command.</summary>
    public static void GameMode(PlayerControllerB p, string mode)
    {
        HUDManager.Instance.AddTextToChatServerRpc("/gamemode " + mode, (int)p.playerClientId);
        Session.Steps(1);
    }
}
