using System.Linq;
using LethalMinecraft;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The block-game chat feed, as pet news reaches it. Its lines are drawn in the block game's font,
// which comes from the block game's jar; the stand-in has none, so what can be seen is the line handed to it.
public class ChatFeedTests
{
    static WolfAI TamedWolf(GameNetcodeStuff.PlayerControllerB p)
    {
        RoundManager.Instance.SpawnEnemyGameObject(p.transform.position + p.transform.forward * 2f, 0f, -1, WolfAI.Type).TryGet(out NetworkObject no);
        Session.Steps(1);
        var wolf = no.GetComponent<WolfAI>();
        // One bone in three tames.
        for (int i = 0; i < 40 && !wolf.Tamed; i++)
        {
            ChatSteps.Hold(p, "bone");
            Session.LookAt(p, wolf.transform.position + Vector3.up * 0.5f);
            Session.Action("Interact");
            Session.Steps(1);
        }
        Assert.True(wolf.Tamed);
        return wolf;
    }

    [Fact]
    public void APetKilledByACreepersBlastIsToldToItsOwner()
    {
        var p = Session.Start();
        try
        {
            Session.Land();
            var wolf = TamedWolf(p);
            // Told to sit, it stays by the creeper.
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            Session.Steps(1);
            Session.Action("Interact");
            Session.Steps(1);
            Assert.True(wolf.Sitting);
            RoundManager.Instance.SpawnEnemyGameObject(p.transform.position + p.transform.forward * 4f + p.transform.right * 8f, 0f, -1, CreeperAI.Type).TryGet(out NetworkObject no);
            Session.Steps(1);
            wolf.transform.position = no.transform.position + Vector3.right * 1.5f;
            int told = PetDeaths.Told, exploded = CreeperAI.Exploded;
            // The owner, unhurt in creative, lights the creeper with flint and steel.
            ChatSteps.Say(p, "/gamemode creative");
            ChatSteps.Hold(p, "flint_and_steel");
            p.TeleportPlayer(no.transform.position - Vector3.forward * 2f);
            Session.LookAt(p, no.transform.position + Vector3.up * 0.5f);
            Session.Action("Interact");
            for (int i = 0; i < 600 && CreeperAI.Exploded == exploded; i++) Session.Steps(1);
            Assert.True(wolf.isEnemyDead);
            Assert.Equal(told + 1, PetDeaths.Told);
            Assert.Equal((ShipMobs.NameOf(wolf) ?? wolf.enemyType.enemyName) + " was blown up by " + CreeperAI.Type.enemyName, PetDeaths.LastText);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void APetLeftBehindIsToldToItsOwner()
    {
        var p = Session.Start();
        try
        {
            Session.Land();
            var wolf = TamedWolf(p);
            wolf.transform.position = p.transform.position + Vector3.forward * 40f;
            int told = PetDeaths.Told;
            StartOfRound.Instance.ShipLeave();
            Assert.Equal(told + 1, PetDeaths.Told);
            Assert.Equal((ShipMobs.NameOf(wolf) ?? wolf.enemyType.enemyName) + " was left behind on Experimentation", PetDeaths.LastText);
        }
        finally
        {
            foreach (var e in Object.FindObjectsOfType<EnemyAI>()) Object.Destroy(e.gameObject);
            Session.Stop();
        }
    }

    [Fact]
    public void APetAboardIsNotLeftBehind()
    {
        var p = Session.Start();
        try
        {
            Session.Land();
            var wolf = TamedWolf(p);
            wolf.transform.position = StartOfRound.Instance.shipInnerRoomBounds.bounds.center;
            int told = PetDeaths.Told;
            StartOfRound.Instance.ShipLeave();
            Assert.Equal(told, PetDeaths.Told);
        }
        finally
        {
            foreach (var e in Object.FindObjectsOfType<EnemyAI>()) Object.Destroy(e.gameObject);
            // The wolf aboard went into the save as the ship left; later sessions shouldn't get it.
            ES3.DeleteFile(GameNetworkManager.Instance.currentSaveFileName);
            Session.Stop();
        }
    }
}
