/*
 * Checks the dev diagnostics by counting lines in the captured BepInEx log before and after an
 * action, because the log keeps lines from earlier tests. Each test sets Plugin.DevMode and
 * related static switches, and resets them in finally before Session.Stop, so a failed assert
 * cannot leave god mode, a forced interior or the sound log on for the next test.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// The DevMode diagnostics, switched by the [Dev] DevMode config entry.
public class DevTests
{
    /// <summary>
    /// Counts every captured log line that contains the text; only the difference between two
    /// counts means anything.
    /// </summary>
    static int Lines(string part) => BepInEx.Logging.Logger.Lines.Count(l => l.Contains(part));

    [Fact]
    public void DevModeLogsDeathsAndDamageAndGodSkipsThemOnlyInDevMode()
    {
        var p = Session.Start();
        try
        {
            Plugin.DevMode.Value = true;
            DevDeathLog.God = true;
            int kills = Lines("[dev] KillPlayer"), hurts = Lines("[dev] DamagePlayer 30");
            p.DamagePlayer(30);
            p.KillPlayer(Vector3.zero);
            Assert.Equal(hurts + 1, Lines("[dev] DamagePlayer 30"));
            Assert.Equal(kills + 1, Lines("[dev] KillPlayer"));
            Assert.Equal(100, p.health);
            Assert.False(p.isPlayerDead);

            // With DevMode off but God still set, damage and death go through (100 - 30 = 70), and
            // no new KillPlayer line is written.
            Plugin.DevMode.Value = false;
            p.DamagePlayer(30);
            Assert.Equal(70, p.health);
            p.KillPlayer(Vector3.zero);
            Assert.True(p.isPlayerDead);
            Assert.Equal(kills + 1, Lines("[dev] KillPlayer"));
        }
        finally { Plugin.DevMode.Value = false; DevDeathLog.God = false; Session.Stop(); }
    }

    [Fact]
    public void DevInteriorForcesTheFloorOnlyInDevModeAndPutsTheLevelBack()
    {
        Session.Start();
        try
        {
            var level = StartOfRound.Instance.currentLevel;
            // A moon with only the factory.
            var own = level.dungeonFlowTypes = new[] { new IntWithRarity(0, 1) };
            // Force = 1 alone changes nothing while DevMode is off: the landing still uses dungeon
            // 0.
            DevInterior.Force = 1;
            Session.Land();
            Assert.Equal(0, RoundManager.Instance.currentDungeonType);
            StartOfRound.Instance.ShipLeave();
            Plugin.DevMode.Value = true;
            Session.Land();
            Assert.Equal(1, RoundManager.Instance.currentDungeonType);
            // Forcing the interior must not leave a replaced array on the level; the same array
            // instance is still there.
            Assert.Same(own, level.dungeonFlowTypes);
        }
        finally { Plugin.DevMode.Value = false; DevInterior.Force = -1; Session.Stop(); }
    }

    [Fact]
    public void ItemsDespawnedSoonAfterTheLevelLoadsAreLogged()
    {
        var p = Session.Start();
        try
        {
            Plugin.DevMode.Value = true;
            int before = Lines("[dev] despawn");
            // Longer than 15 s since any level loaded: not logged.
            Session.Steps(16 * 60);
            ChatSteps.Hold(p, "cobblestone");
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            Assert.Equal(before, Lines("[dev] despawn"));
            // Landing opens a new window, so the next despawn is logged exactly once.
            Session.Land();
            ChatSteps.Hold(p, "cobblestone");
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            Assert.Equal(before + 1, Lines("[dev] despawn"));
            // With DevMode off, the same despawn right after landing adds no line.
            Plugin.DevMode.Value = false;
            ChatSteps.Hold(p, "cobblestone");
            p.DestroyItemInSlotAndSync(p.currentItemSlot);
            Assert.Equal(before + 1, Lines("[dev] despawn"));
        }
        finally { Plugin.DevMode.Value = false; Session.Stop(); }
    }

    [Fact]
    public void AFrameOverAQuarterSecondIsLoggedOnceInFiveSeconds()
    {
        Session.Start();
        try
        {
            int before = Lines("[hitch]");
            // A 0.2 s frame is under the 250 ms limit and logs nothing.
            StandIn.Step(0.2f);
            Assert.Equal(before, Lines("[hitch]"));
            // The 0.3 s frame is logged. The 0.4 s frame right after it falls within the same five
            // seconds and is only counted.
            StandIn.Step(0.3f);
            StandIn.Step(0.4f);
            Assert.Equal(before + 1, Lines("[hitch]"));
            // After six seconds the next slow frame is logged again, and its line reports the one
            // held back, with 400 ms as the worst time.
            Session.Steps(6 * 60);
            StandIn.Step(0.3f);
            Assert.Equal(before + 2, Lines("[hitch]"));
            Assert.Contains("1 more over 250 ms (worst 400 ms)", BepInEx.Logging.Logger.Lines.Last(l => l.Contains("[hitch]")));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void DevCommandsSwitchGodTheSoundLogTheInteriorAndReportOnlyInDevMode()
    {
        var p = Session.Start();
        // Registers a 0.1 s mono ignite clip (4800 samples at 48 kHz); the finally block removes
        // it again.
        Sounds.Clips["ignite"] = AudioClip.Create("ignite", 4800, 1, 48000, false);
        try
        {
            // Without DevMode, each of the four commands is rejected as unknown, even when given
            // an argument.
            foreach (var c in new[] { "god", "soundlog", "interior", "obtainable" })
                Assert.EndsWith("Unknown command: /" + c, ChatSteps.Say(p, "/" + c + " 1"));
            Plugin.DevMode.Value = true;
            ChatSteps.Say(p, "/god");
            p.DamagePlayer(30);
            p.KillPlayer(Vector3.zero);
            Assert.Equal(100, p.health);
            Assert.False(p.isPlayerDead);

            int sounds = Lines("[dev] sound ignite");
            ChatSteps.Say(p, "/soundlog");
            ChatSteps.Hold(p, "flint_and_steel");
            ChatSteps.Use(p, p.gameplayCamera.transform.position + Vector3.up * 50f);
            Assert.True(Lines("[dev] sound ignite") > sounds);

            // The moon offers only dungeon 0, so landing in interior 1 can only come from
            // /interior.
            StartOfRound.Instance.currentLevel.dungeonFlowTypes = new[] { new IntWithRarity(0, 1) };
            ChatSteps.Say(p, "/interior 1");
            Session.Land();
            Assert.Equal(1, RoundManager.Instance.currentDungeonType);

            int reports = Lines("[dev] obtainable: items");
            var reply = ChatSteps.Say(p, "/obtainable");
            // The reply starts with the item count from ModItems.ByKey and leaves out the mobs
            // section; the report is also written to the log once.
            Assert.StartsWith("items " + ModItems.ByKey.Count + ": no source for ", reply);
            Assert.DoesNotContain(" | mobs: ", reply);
            Assert.Equal(reports + 1, Lines("[dev] obtainable: items"));
        }
        finally
        {
            // A chained assignment turns all three switches off in one statement.
            Plugin.DevMode.Value = DevDeathLog.God = DevSoundLog.On = false;
            DevInterior.Force = -1;
            Sounds.Clips.Remove("ignite");
            Session.Stop();
        }
    }
}
