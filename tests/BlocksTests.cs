using System.Linq;
using GameNetcodeStuff;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

// Shared set-up: moon ground as the game has it (a mesh collider on the Room layer), and the player's hands.
static class MoonSteps
{
    public const float S = BlockWorld.S;
    static GameObject ground;

    /// <summary>Lands, lays a slab of moon ground whose top is y = -0.1 over x, z in 10..50, and stands the player on it.</summary>
    public static PlayerControllerB Moon(string name = "Ground")
    {
        // Items and mobs left by an earlier session go with it.
        foreach (var o in Object.FindObjectsOfType<GrabbableObject>()) Object.DestroyImmediate(o.gameObject);
        foreach (var o in Object.FindObjectsOfType<EnemyAI>()) Object.DestroyImmediate(o.gameObject);
        var p = Session.Start();
        // Landings are a minute apart at least, as the features' once-per-landing latches expect.
        for (int i = 0; i < 61; i++) StandIn.Step(1f);
        Session.Land();
        if (ground != null) Object.DestroyImmediate(ground);
        ground = new GameObject(name) { layer = 8 };
        ground.AddComponent<MeshCollider>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
        ground.transform.position = new Vector3(30f, -10.1f, 30f);
        ground.transform.localScale = new Vector3(40f, 20f, 40f);
        p.transform.position = new Vector3(30.1f, -0.1f, 30.1f);
        p.isInHangarShipRoom = p.isInElevator = false;
        return p;
    }

    /// <summary>Gives the local player items and holds the slot they went into.</summary>
    public static StackItem Hold(PlayerControllerB p, string key, int n = 1)
    {
        Inventory.Give(key, n);
        Session.Steps(2);
        int slot = System.Array.FindIndex(p.ItemSlots, g => Type(g) == key);
        Assert.True(slot >= 0, "no " + key + " was given");
        if (p.currentItemSlot != slot) p.SwitchToItemSlot(slot);
        Session.Steps(1);
        return p.ItemSlots[slot] as StackItem;
    }

    public static string Type(GrabbableObject g) => g != null ? ItemData.TypeOf(Crafting.KeyOf(g)) : null;
    public static Vector3Int Cell(Vector3 at) => Ground.CellOf(at);
    /// <summary>A ground cell of the surface in front of the player, and the point on its top face.</summary>
    public static BlockKey Spot(int dx, int dz) => Ground.KeyOf(Cell(new Vector3(30.4f, -0.2f, 31.6f)) + new Vector3Int(dx, 0, dz));
    public static Vector3 Top(BlockKey k) => BlockWorld.Instance.WorldCenter(k) + Vector3.up * (S * 0.45f);
    public static Vector3 At(BlockKey k) => BlockWorld.Instance.WorldCenter(k);
    public static BlockDef Def(BlockKey k) => BlockWorld.Instance.DefAt(k);

    static ButtonControl UseButton => Plugin.PlaceWithLeftClick.Value ? Mouse.current.leftButton : Mouse.current.rightButton;
    static ButtonControl BreakButton => Plugin.PlaceWithLeftClick.Value ? Mouse.current.rightButton : Mouse.current.leftButton;

    /// <summary>Holds a mouse button for some frames while looking at a point.</summary>
    public static void Press(PlayerControllerB p, ButtonControl b, Vector3 at, int frames)
    {
        Session.LookAt(p, at);
        b.Press();
        Session.Steps(frames);
        b.Release();
        Session.Steps(1);
    }

    /// <summary>Holds break at a point for as long as a block taking that many seconds needs.</summary>
    public static void Break(PlayerControllerB p, Vector3 at, float seconds) => Press(p, BreakButton, at, (int)(seconds * 60f) + 10);
    /// <summary>Presses the use button once at a point.</summary>
    public static void Use(PlayerControllerB p, Vector3 at) => Press(p, UseButton, at, 2);

    /// <summary>Holds one of a block and puts it on the ground cell dx, dz; the cell it went to.</summary>
    public static BlockKey Place(PlayerControllerB p, string key, int dx = 0, int dz = 0)
    {
        Hold(p, key);
        Use(p, Top(Spot(dx, dz)));
        return Spot(dx, dz).Offset(1);
    }

    /// <summary>[E] at a block.</summary>
    public static void E(PlayerControllerB p, BlockKey k)
    {
        Session.LookAt(p, At(k));
        Session.Action("Interact");
        Session.Steps(2);
    }

    /// <summary>Loose items of a type lying in the world.</summary>
    public static int Loose(string type) => Object.FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld && Type(g) == type).Sum(Crafting.CountOf);
}

// Break and place blocks and dig the moon's ground through the player's buttons.
public class BlocksTests
{
    [Fact]
    public void BreakDigsGroundAndUsePlacesTheHeldBlock()
    {
        var p = MoonSteps.Moon();
        try
        {
            var cell = MoonSteps.Spot(0, 0);
            Assert.True(Ground.IsUndugGround(cell));
            var def = Ground.MaterialOf(cell.Pos);
            MoonSteps.Break(p, MoonSteps.Top(cell), def.HandTime);
            Assert.True(Ground.IsDug(cell.Pos));
            Assert.Equal(1, MoonSteps.Loose((def.DropAs ?? def).Key));

            var stack = MoonSteps.Hold(p, "stone", 2);
            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(-1, 0)));
            Assert.Equal(Blocks.Stone, MoonSteps.Def(MoonSteps.Spot(-1, 0).Offset(1)));
            Assert.Equal(1, stack.Count);
        }
        finally { Session.Stop(); }
    }

    // PlaceWithLeftClick swaps the buttons: the left one places, the right one breaks.
    [Fact]
    public void PlaceWithLeftClickSwapsTheButtons()
    {
        var p = MoonSteps.Moon();
        Plugin.PlaceWithLeftClick.Value = true;
        try
        {
            var k = MoonSteps.Spot(0, 0).Offset(1);
            MoonSteps.Hold(p, "stone", 2);
            MoonSteps.Press(p, Mouse.current.rightButton, MoonSteps.Top(MoonSteps.Spot(0, 0)), 3);
            Assert.Null(MoonSteps.Def(k));
            MoonSteps.Press(p, Mouse.current.leftButton, MoonSteps.Top(MoonSteps.Spot(0, 0)), 2);
            Assert.Equal(Blocks.Stone, MoonSteps.Def(k));
            MoonSteps.Break(p, MoonSteps.At(k), Blocks.Stone.HandTime);
            Assert.Null(MoonSteps.Def(k));
        }
        finally { Plugin.PlaceWithLeftClick.Value = false; Session.Stop(); }
    }

    // Ground out of reach is not dug; a held item that is no block places nothing.
    [Fact]
    public void OutOfReachAndNonBlockItemsDoNothing()
    {
        var p = MoonSteps.Moon();
        try
        {
            var far = MoonSteps.Spot((int)Builder.Reach + 1, -2);
            MoonSteps.Break(p, MoonSteps.Top(far), 4f);
            Assert.True(Ground.IsUndugGround(far));

            MoonSteps.Hold(p, "stick");
            MoonSteps.Use(p, MoonSteps.Top(MoonSteps.Spot(0, 0)));
            Assert.Empty(BlockWorld.Instance.Blocks);
        }
        finally { Session.Stop(); }
    }
}
