/*
 * Checks the pause menu's added sounds button and the [Sound] config volumes. The volume entries
 * are bound through Plugin.Instance.Config with a default of 100 and set back to 100 in finally.
 * Ignite finds the mod's sound by its AudioSource name after a flint and steel use, so each volume
 * is read off the source that actually played.
 */
using System.Linq;
using LethalMinecraft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The pause menu's sounds button, and the [Sound] volumes that scale only this mod's sounds.
public class SoundOptionsTests
{
    [Fact]
    public void PauseMenuGetsOneSoundsButtonUnderItsLowestButton()
    {
        var p = Session.Start();
        try
        {
            var qm = p.quickMenuManager;
            // The lowest button is found before the menu opens, so the added button must sit below
            // all the original ones.
            var lowest = qm.mainButtonsPanel.GetComponentsInChildren<Button>(true).Min(b => ((RectTransform)b.transform).anchoredPosition.y);
            qm.OpenQuickMenu();
            // Opening twice, with isMenuOpen cleared in between, checks that a second open adds no
            // second button.
            qm.isMenuOpen = false;
            qm.OpenQuickMenu();
            var added = qm.mainButtonsPanel.GetComponentsInChildren<Button>(true).Where(b => b.name == "LMC_SoundOptions").ToList();
            Assert.Single(added);
            Assert.True(((RectTransform)added[0].transform).anchoredPosition.y < lowest);
            Assert.Equal("> Minecraft sounds", added[0].GetComponentInChildren<TextMeshProUGUI>().text);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void ASoundVolumeIsThereAfterANewStart()
    {
        Session.Start();
        var master = Plugin.Instance.Config.Bind("Sound", "MasterVolume", 100);
        // 40 out of 100 should read back as 0.4.
        master.Value = 40;
        Session.Stop();
        try
        {
            // The type is loaded fresh by NewStart and called by reflection, so the value must
            // come from stored config, not from live state.
            var sound = Session.NewStart().GetType("LethalMinecraft.SoundOptions");
            // The Master value of the nested Cat enum, passed to Get.
            var cat = System.Enum.Parse(sound.GetNestedType("Cat"), "Master");
            Assert.Equal(0.4f, (float)sound.GetMethod("Get").Invoke(null, new[] { cat }), 3);
        }
        finally { master.Value = 100; }
    }

    /// <summary>Strikes flint and steel at nothing (it still sounds); the volume the mod's sound played at, or null.</summary>
    static float? Ignite(GameNetcodeStuff.PlayerControllerB p)
    {
        // Earlier sources with this name are removed, so the lookup below can only find this
        // strike's sound.
        foreach (var old in Object.FindObjectsOfType<AudioSource>().Where(s => s.name == "LMC_Sound_ignite")) Object.DestroyImmediate(old.gameObject);
        ChatSteps.Use(p, p.gameplayCamera.transform.position + Vector3.up * 50f);
        // Null when no source with the ignite name played a clip.
        return Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.name == "LMC_Sound_ignite" && s.PlayedClips.Count > 0)?.volume;
    }

    [Fact]
    public void BlockVolumeAndMasterScaleTheModsBlockSounds()
    {
        var p = Session.Start();
        var cfg = Plugin.Instance.Config;
        var master = cfg.Bind("Sound", "MasterVolume", 100);
        var blocks = cfg.Bind("Sound", "BlocksVolume", 100);
        var hostile = cfg.Bind("Sound", "HostileVolume", 100);
        // No block-game jar in the stand-in: the clip stands where the jar's would be.
        Sounds.Clips["ignite"] = AudioClip.Create("ignite", 4800, 1, 48000, false);
        try
        {
            ChatSteps.Hold(p, "flint_and_steel");
            float full = Ignite(p).Value;
            blocks.Value = 50;
            // Hostile at 0 must not change a block sound.
            hostile.Value = 0;
            Assert.Equal(full * 0.5f, Ignite(p).Value, 3);
            master.Value = 50;
            // Blocks at 50 halves the volume, and master at 50 as well makes it a quarter; for
            // example, 0.8 becomes 0.4 and then 0.2.
            Assert.Equal(full * 0.25f, Ignite(p).Value, 3);
            blocks.Value = 0;
            // At a block volume of zero nothing plays, so Ignite returns null.
            Assert.Null(Ignite(p));
        }
        finally
        {
            master.Value = blocks.Value = hostile.Value = 100;
            Sounds.Clips.Remove("ignite");
            Session.Stop();
        }
    }
}
