/*
 * Builds a hive object as a spawned NetworkObject with a GrabbableObject whose item name is
 * Honeycomb.HiveName, then uses shears on it through MoonSteps. Hive must be called after
 * MoonSteps.Moon, because it reads the player's camera and spawns on the network. The second test
 * places a honey block and moves the player onto it and off it, watching movementSpeed and
 * jumpForce.
 */
using Unity.Netcode;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Shears take three honeycomb from the game's hive, once; a honey block underfoot slows walking and jumping.
public class HoneyTests
{
    // A round's hive: the game's own Hive item in front of the player.
    static GameObject Hive(GameNetcodeStuff.PlayerControllerB p)
    {
        var go = new GameObject("RedLocustHive") { layer = 6 };
        go.AddComponent<NetworkObject>();
        go.AddComponent<BoxCollider>();
        var hive = go.AddComponent<GrabbableObject>();
        hive.itemProperties = ScriptableObject.CreateInstance<Item>();
        hive.itemProperties.itemName = Honeycomb.HiveName;
        // The hive sits 2 units ahead of the camera and 1.2 below it, where the player can use it.
        go.transform.position = p.gameplayCamera.transform.position + new Vector3(0f, -1.2f, 2f);
        go.GetComponent<NetworkObject>().Spawn();
        return go;
    }

    [Fact]
    public void ShearsCombAHiveOnce()
    {
        var p = MoonSteps.Moon();
        var go = Hive(p);
        ulong id = go.GetComponent<NetworkObject>().NetworkObjectId;
        try
        {
            MoonSteps.Hold(p, "shears");
            MoonSteps.Use(p, go.transform.position);
            // One use drops three honeycomb.
            Assert.Equal(3, MoonSteps.Loose("honeycomb"));
            MoonSteps.Use(p, go.transform.position);
            // A second use on the same hive adds nothing, so the count stays at 3.
            Assert.Equal(3, MoonSteps.Loose("honeycomb"));
        }
        finally { Object.Destroy(go); Session.Stop(); }

        // A new session's hive (its network id used again) is full.
        p = MoonSteps.Moon();
        go = Hive(p);
        try
        {
            // The reused network id is asserted so the test shows that the combed state does not
            // carry over to a new session under the same id.
            Assert.Equal(id, go.GetComponent<NetworkObject>().NetworkObjectId);
            MoonSteps.Hold(p, "shears");
            MoonSteps.Use(p, go.transform.position);
            Assert.Equal(3, MoonSteps.Loose("honeycomb"));
        }
        finally { Object.Destroy(go); Session.Stop(); }
    }

    [Fact]
    public void HoneyUnderfootSlowsAndLetsGo()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = MoonSteps.Place(p, "honey_block");
            Assert.Equal(Blocks.Honey, MoonSteps.Def(k));
            float speed = p.movementSpeed, jump = p.jumpForce;
            var off = p.transform.position;
            // This puts the player on the block's top face, half a block (S) above its center.
            p.transform.position = MoonSteps.At(k) + Vector3.up * (MoonSteps.S * 0.5f);
            // Ten frames let the per-frame check apply the slowing factors.
            Session.Steps(10);
            // The values are scaled floats, so they are compared to three decimal places.
            Assert.Equal(speed * HoneyFeet.SpeedFactor, p.movementSpeed, 3);
            Assert.Equal(jump * HoneyFeet.JumpFactor, p.jumpForce, 3);
            p.transform.position = off;
            Session.Steps(10);
            // Leaving the block restores the values saved before stepping on.
            Assert.Equal(speed, p.movementSpeed, 3);
            Assert.Equal(jump, p.jumpForce, 3);
        }
        finally { Session.Stop(); }
    }
}
