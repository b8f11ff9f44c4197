using System.Linq;
using GameNetcodeStuff;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Shared steps: the local player's chat line and held item, as the game and the input system give them.
static class ChatSteps
{
    /// <summary>Types a chat line as the local player; the newest chat line after it.</summary>
    public static string Say(PlayerControllerB p, string line)
    {
        HUDManager.Instance.AddTextToChatServerRpc(line, (int)p.playerClientId);
        Session.Steps(1);
        return HUDManager.Instance.ChatMessageHistory.LastOrDefault();
    }

    /// <summary>Gives the local player an item and holds it.</summary>
    public static GrabbableObject Hold(PlayerControllerB p, string key)
    {
        Inventory.Give(key, 1);
        Session.Steps(2);
        int slot = System.Array.FindIndex(p.ItemSlots, g => g != null && ItemData.TypeOf(Crafting.KeyOf(g)) == key);
        Assert.True(slot >= 0, "no " + key + " was given");
        if (p.currentItemSlot != slot) p.SwitchToItemSlot(slot);
        Session.Steps(1);
        return p.ItemSlots[slot];
    }

    /// <summary>Presses the use button once while looking at a point.</summary>
    public static void Use(PlayerControllerB p, Vector3 at)
    {
        Session.LookAt(p, at);
        var b = Plugin.PlaceWithLeftClick.Value ? Mouse.current.leftButton : Mouse.current.rightButton;
        b.Press(); Session.Steps(2); b.Release(); Session.Steps(1);
    }
}
