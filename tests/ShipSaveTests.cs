/*
 * Saves ship state with the game's save and loads it back, using ES3 under the current save file
 * name. Each test deletes that file first and again in finally. Partway through, it stops and
 * restarts the session to check what a fresh start loads. Changes made after SaveGame check that
 * loading brings back the saved state and not the live one.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The ship's state is saved with the game's save and loaded back when the next session starts.
public class ShipSaveTests
{
    /// <summary>
    /// The save file that ES3 reads and writes for this game.
    /// </summary>
    static string File => GameNetworkManager.Instance.currentSaveFileName;

    /// <summary>
    /// Ship-side keys use 1 as the first value; the moon block below uses 0 at the same kind of
    /// coordinates.
    /// </summary>
    static BlockKey Ship(int x, int y, int z) => new BlockKey(1, 0, new Vector3Int(x, y, z));

    [Fact]
    public void ShipBlocksAndChestComeBackAfterARestart()
    {
        Session.Start();
        try
        {
            ES3.DeleteFile(File);
            var w = BlockWorld.Instance;
            var stone = Ship(1, 0, 1);
            var chest = Ship(2, 0, 1);
            BlockNet.ServerBroadcastOp(Op.Set(stone, new BlockData(Blocks.Stone.Id, 0, 0)));
            // The chest's data value 3 is read back later as Facing.
            BlockNet.ServerBroadcastOp(Op.Set(chest, new BlockData(Blocks.Chest.Id, 3, 0)));
            // Five cobblestone into slot 0.
            Chests.PutInto(Chests.Ensure(chest), 0, "cobblestone", 5);
            // A block on the moon is not the ship's.
            var moon = new BlockKey(0, 0, new Vector3Int(3, 40, 3));
            Session.Land();
            BlockNet.ServerBroadcastOp(Op.Set(moon, new BlockData(Blocks.Stone.Id, 0, 0)));
            // The moon block exists before saving, so its absence aboard after the restart means
            // it was not saved with the ship.
            Assert.True(w.Has(moon));
            GameNetworkManager.Instance.SaveGame();
            // Taken out after the save: the load must bring the saved contents back.
            Chests.TakeFrom(Chests.Of(chest), 0, 5);
            // Stopping and starting again forces the state to come from the save.
            Session.Stop();

            Session.Start();
            w = BlockWorld.Instance;
            Assert.Equal(Blocks.Stone, w.DefAt(stone));
            Assert.Equal(Blocks.Chest, w.DefAt(chest));
            Assert.Equal(3, w.Get(chest).Data.Facing);
            Assert.Equal(("cobblestone", 5), (Chests.Of(chest).Key[0], Chests.Of(chest).Count[0]));
            // Had it been saved, it would have come back aboard.
            Assert.False(w.Has(Ship(3, 40, 3)));
        }
        finally { ES3.DeleteFile(File); Session.Stop(); }
    }

    [Fact]
    public void FiredTheShipStartsOverAndSoDoesItsSave()
    {
        Session.Start();
        try
        {
            ES3.DeleteFile(File);
            var stone = Ship(1, 0, 1);
            BlockNet.ServerBroadcastOp(Op.Set(stone, new BlockData(Blocks.Stone.Id, 0, 0)));
            GameNetworkManager.Instance.SaveGame();
            // Saved first, then the ship is reset: the restart must load nothing, so the reset has
            // to clear the save as well.
            StartOfRound.Instance.ResetShip();
            Session.Steps(1);
            Assert.False(BlockWorld.Instance.Has(stone));
            Session.Stop();

            Session.Start();
            Assert.False(BlockWorld.Instance.Has(stone));
        }
        finally { ES3.DeleteFile(File); Session.Stop(); }
    }

    /// <summary>
    /// Counts only live cows and ignores dead ones still in the scene.
    /// </summary>
    static int Cows() => Object.FindObjectsOfType<CowAI>().Count(c => !c.isEnemyDead);

    [Fact]
    public void AnimalsAboardRideAlongAndComeBackFromTheSaveOnceAfterARestart()
    {
        Session.Start();
        try
        {
            ES3.DeleteFile(File);
            Session.Land();
            var sor = StartOfRound.Instance;
            var aboard = sor.shipInnerRoomBounds.bounds.center;
            RoundManager.Instance.SpawnEnemyGameObject(aboard, 0f, -1, CowAI.Type);
            // One left on the moon doesn't come.
            RoundManager.Instance.SpawnEnemyGameObject(aboard + Vector3.forward * 60f, 0f, -1, CowAI.Type);
            // One step lets the spawned cows register before the ship leaves.
            Session.Steps(1);
            sor.ShipLeave();
            Session.Steps(1);
            Session.Land();
            // Only the cow that was aboard remains after the flight.
            Assert.Equal(1, Cows());
            GameNetworkManager.Instance.SaveGame();
            Session.Stop();
            // Every enemy is destroyed after stopping, so any cow after the restart comes from the
            // save.
            foreach (var e in Object.FindObjectsOfType<EnemyAI>()) Object.DestroyImmediate(e.gameObject);

            Session.Start();
            Session.Land();
            // One cow and no more shows the saved animals are loaded once.
            Assert.Equal(1, Cows());
            // It comes back to within 0.5 of the ship room's centre, where it was spawned.
            Assert.True(Vector3.Distance(Object.FindObjectOfType<CowAI>().transform.position, StartOfRound.Instance.shipInnerRoomBounds.bounds.center) < 0.5f);
        }
        finally
        {
            // Clears enemies whether or not the test failed, so none carry into other tests.
            foreach (var e in Object.FindObjectsOfType<EnemyAI>()) Object.Destroy(e.gameObject);
            ES3.DeleteFile(File);
            Session.Stop();
        }
    }

    [Fact]
    public void ShipItemsSavedUnderAnotherListOrderComeBackByName()
    {
        var p = Session.Start();
        try
        {
            ES3.DeleteFile(File);
            ChatSteps.Hold(p, "diamond");
            // Dropping the held diamond leaves it in the ship as the only item saved.
            p.DiscardHeldObject();
            GameNetworkManager.Instance.SaveGame();
            // As if saved by a version whose item list had one more entry in front.
            var ids = ES3.Load<int[]>("shipGrabbableItemIDs", File);
            // Makes sure there is exactly one id before the shift below.
            Assert.Single(ids);
            // Every saved id is moved up by one, so a load by index would pick the wrong item.
            ES3.Save("shipGrabbableItemIDs", ids.Select(i => i + 1).ToArray(), File);
            // Items are removed so that any item after the restart came from the save.
            foreach (var g in Object.FindObjectsOfType<GrabbableObject>()) Object.Destroy(g.gameObject);
            Session.Stop();

            Session.Start();
            var back = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom).ToList();
            Assert.Single(back);
            Assert.Equal("diamond", ItemData.TypeOf(Crafting.KeyOf(back[0])));
            // LastLoad tells which way the items were matched.
            Assert.Equal("by name", ShipItemIds.LastLoad);
        }
        finally { ES3.DeleteFile(File); Session.Stop(); }
    }
}
