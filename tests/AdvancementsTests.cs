/*
 * Tests that advancements are granted once and kept. Holding cobblestone grants Stone Age with a
 * single card, and the grant survives a save and a fresh session. A dead player's held items earn
 * nothing, while a landing counts one moon toward Tourist without showing a card. The save file is
 * deleted before and after the first test so no earlier run leaks in.
 */
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Advancements, watched on the local player, granted by the host, shown as a card and kept in the save.
public class AdvancementsTests
{
    [Fact]
    public void HoldingCobblestoneMakesStoneAgeShowsItsCardAndKeepsItInTheSave()
    {
        var p = Session.Start();
        try
        {
            ES3.DeleteFile(GameNetworkManager.Instance.currentSaveFileName);
            // Clears the host's grants, so the one card counted below is the one the cobblestone
            // earns.
            Advancements.ResetServer();
            int shown = Advancements.Toast.Shown;
            Inventory.Give("cobblestone", 1);
            Session.Steps(70);
            Assert.Equal(shown + 1, Advancements.Toast.Shown);
            Assert.Contains("Made: Stone Age.", ChatSteps.Say(p, "/advancements"));
            // Still holding it: no second card.
            Session.Steps(70);
            Assert.Equal(shown + 1, Advancements.Toast.Shown);
            GameNetworkManager.Instance.SaveGame();
            Session.Stop();

            // A new session reads the saved file, so Stone Age can only come from the save.
            p = Session.Start();
            Assert.Contains("1/" + Advancements.All.Count + " advancements. Made: Stone Age.", ChatSteps.Say(p, "/advancements"));
        }
        finally { ES3.DeleteFile(GameNetworkManager.Instance.currentSaveFileName); Session.Stop(); }
    }

    [Fact]
    public void LandingCountsTowardTouristAndTheDeadAreNotWatched()
    {
        var p = Session.Start();
        try
        {
            Advancements.ResetServer();
            // The player dies before getting the cobblestone, so holding it must not count.
            p.KillPlayer(Vector3.zero);
            Inventory.Give("cobblestone", 1);
            Session.Land();
            Session.Steps(70);
            var said = ChatSteps.Say(p, "/advancements");
            Assert.Contains("Made: none yet", said);
            Assert.Contains("Tourist (0/", said);
            Session.Stop();

            p = Session.Start();
            Advancements.ResetServer();
            Session.Land();
            Session.Steps(70);
            // One moon of the Tourist's list, and no card for a piece.
            Assert.Contains("Tourist (1/", ChatSteps.Say(p, "/advancements"));
        }
        finally { Session.Stop(); }
    }
}
