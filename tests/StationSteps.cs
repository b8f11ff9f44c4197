using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>Shared moves: a block set on the ship in front of the player, items
/// handed in by the host, a station opened with [E], its slots clicked the way the UI's
/// event system does, and the screen shut with E.</summary>
static class StationSteps
{
    /// <summary>A block on the ship's floor level in front of the player's eyes (dz: further along +z).</summary>
    public static BlockKey Put(string block, int dx = 0, int dy = 0, int dz = 0, byte facing = 0, byte state = 0)
    {
        var k = new BlockKey(1, 0, new Vector3Int(dx, 2 + dy, -6 + dz));
        BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(Blocks.Get(block).Id, facing, state)));
        return k;
    }

    public static void Give(string key, int n = 1)
    {
        Inventory.ServerSpawnFor(0, key, n, true);
        Session.Steps(1);
    }

    /// <summary>[E] on the block the player turns to (a moment after any screen last shut).</summary>
    public static void Use(PlayerControllerB p, BlockKey k)
    {
        Session.LookAt(p, BlockWorld.Instance.WorldCenter(k));
        Session.Steps(15);
        Session.Action("Interact");
        Session.Steps(1);
    }

    // The open screen's pointer target for one slot (or offer) of an area.
    static SlotScreen.Handler Slot(int area, int index) =>
        Object.FindObjectsOfType<SlotScreen.Handler>().First(x => x.GetComponentInParent<Canvas>().gameObject.activeSelf
            && Traverse.Create(x).Field("area").GetValue<int>() == area && Traverse.Create(x).Field("index").GetValue<int>() == index);

    /// <summary>A click on slot index of an area of the open screen (0 hotbar, 1 storage, 10+ the screen's).</summary>
    public static void Click(int area, int index, bool right = false, bool shift = false)
    {
        var h = Slot(area, index);
        if (shift) Keyboard.current.shiftKey.Press();
        h.OnPointerClick(new PointerEventData(null) { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left });
        if (shift) Keyboard.current.shiftKey.Release();
        Session.Steps(1);
    }

    /// <summary>The tip the open screen shows with the pointer over a slot.</summary>
    public static string Hover(int area, int index)
    {
        Slot(area, index).OnPointerEnter(new PointerEventData(null));
        var screen = Object.FindObjectsOfType<SlotScreen>().First(x => Traverse.Create(x).Field("open").GetValue<bool>());
        return Traverse.Create(screen).Field("hoverText").GetValue<PixelText>().Value;
    }

    /// <summary>E shuts the open screen (a press just after it opened does not count), and a
    /// moment passes so the next [E] may open one again.</summary>
    public static void Close(bool escape = false)
    {
        var key = escape ? Keyboard.current.escapeKey : Keyboard.current.eKey;
        Session.Steps(10);
        key.Press();
        Session.Steps(1);
        key.Release();
        Session.Steps(15);
    }

    /// <summary>How many of an item type the player carries.</summary>
    public static int Has(PlayerControllerB p, string type) =>
        p.ItemSlots.Where(g => g != null && ItemData.Is(Crafting.KeyOf(g), type)).Sum(Crafting.CountOf);

    public static string Key(PlayerControllerB p, string type) =>
        p.ItemSlots.Where(g => g != null && ItemData.Is(Crafting.KeyOf(g), type)).Select(Crafting.KeyOf).FirstOrDefault();

    /// <summary>Starts a session after a config change made with the plug-in loaded, as a host
    /// would set it before starting the game.</summary>
    public static PlayerControllerB StartWith(System.Action set)
    {
        if (Plugin.Instance == null) { Session.Start(); Session.Stop(); }
        set();
        return Session.Start();
    }
}
