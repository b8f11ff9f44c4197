/*
 * Sends chat lines through ChatSteps.Say, which returns the reply shown, and checks both the reply
 * text and the game state after it. Respawn is tried with a landed ship and a dead player.
 * Spectator and game mode are switched on and off. Dead chat is checked by making a dead player
 * appear to type.
 */
using System.Linq;
using GameNetcodeStuff;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Chat commands reach their handlers; respawn, spectator, game mode, dead chat.
public class CommandsTests
{
    [Fact]
    public void RespawnCommandRevivesTheDeadPlayerAtTheShip()
    {
        var p = Session.Start();
        try
        {
            Session.Land();
            // The player is moved away from the ship before dying, so being at spawn position 0
            // afterwards shows that the respawn moved them.
            p.transform.position = new Vector3(40f, 0f, 40f);
            p.KillPlayer(Vector3.zero);
            int living = StartOfRound.Instance.livingPlayers;
            // With no name given, /respawn applies to the sender.
            var reply = ChatSteps.Say(p, "/respawn");
            Assert.False(p.isPlayerDead);
            Assert.True(p.isPlayerControlled);
            Assert.Equal(100, p.health);
            // The living count rises by one, and the player stands within 0.01 of spawn position
            // 0.
            Assert.Equal(living + 1, StartOfRound.Instance.livingPlayers);
            Assert.True(Vector3.Distance(p.transform.position, StartOfRound.Instance.GetPlayerSpawnPosition(0)) < 0.01f);
            Assert.Contains(p.playerUsername + " is back", reply);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void RespawnRefusesTheLivingTheUnknownAndOrbit()
    {
        var p = Session.Start();
        try
        {
            Assert.EndsWith("is alive.", ChatSteps.Say(p, "/respawn"));
            Assert.EndsWith("No such player.", ChatSteps.Say(p, "/respawn Nobody"));
            p.KillPlayer(Vector3.zero);
            // In orbit (not landed) the game brings everyone back itself.
            Assert.EndsWith("anyway.", ChatSteps.Say(p, "/respawn " + p.playerUsername.Substring(0, 2).ToLower()));
            Assert.True(p.isPlayerDead);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void SpectateCommandMakesTheSenderAnUnhurtSpectatorUntilOff()
    {
        var p = Session.Start();
        try
        {
            Session.Land();
            ChatSteps.Say(p, "/spectate");
            Assert.True(Spectator.Is(p));
            // 500 damage is far above 100 health, so only spectator mode keeps the player alive.
            p.DamagePlayer(500);
            Assert.False(p.isPlayerDead);
            ChatSteps.Say(p, "/spectate off");
            Assert.False(Spectator.Is(p));
            p.DamagePlayer(500);
            Assert.True(p.isPlayerDead);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void GamemodeAdvancementsUnknownAndPlainChat()
    {
        var p = Session.Start();
        try
        {
            ChatSteps.Say(p, "/gamemode creative");
            Assert.True(GameModes.IsCreative(p));
            ChatSteps.Say(p, "/gamemode survival");
            Assert.False(GameModes.IsCreative(p));
            // A fresh session has done none of Advancements.All, shown as 0/N.
            Assert.Contains("0/" + Advancements.All.Count + " advancements", ChatSteps.Say(p, "/advancements"));
            Assert.EndsWith("Unknown command: /fly", ChatSteps.Say(p, "/fly"));
            // A line without the slash is ordinary chat, shown with the sender's name.
            Assert.Equal(p.playerUsername + ": hello", ChatSteps.Say(p, "hello"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void DeadPlayersSeeTheChatWhileTyping()
    {
        var p = Session.Start();
        try
        {
            ChatSteps.Say(p, "hello");
            Session.Steps(1);
            Assert.False(DeadChat.Showing);
            p.KillPlayer(Vector3.zero);
            // Typing is imitated by setting the flag and the field's text, and two steps let the
            // dead chat panel update.
            p.isTypingChat = true;
            HUDManager.Instance.chatTextField.text = "gg";
            Session.Steps(2);
            Assert.True(DeadChat.Showing);
            // The panel text is the one whose parent is named LMC_DeadChat. It holds the earlier
            // message and the line being typed, with its cursor.
            var shown = Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().First(t => t.transform.parent?.name == "LMC_DeadChat");
            Assert.Contains(p.playerUsername + ": hello", shown.text);
            Assert.Contains("> gg_", shown.text);
        }
        finally { Session.Stop(); }
    }
}
