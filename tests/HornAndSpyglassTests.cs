using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// A goat horn blown with the use button sounds at the blower's head, with a shared
// cooldown; the spyglass zooms and slows the look while use is held, for up to a minute.
public class HornAndSpyglassTests
{
    // A horn sound, where it played, or null. Sounds play only with a clip loaded, so each horn gets one.
    static AudioSource Horn(int i)
    {
        Sounds.Clips["horn." + i] = AudioClip.Create("horn", 10, 1, 44100, false);
        return Object.FindObjectsOfType<AudioSource>().LastOrDefault(s => s.name == "LMC_Sound_horn." + i);
    }

    [Fact]
    public void BlowingAHornSoundsItsInstrumentAtTheHead()
    {
        var p = ItemSteps.Start();
        try
        {
            int i = GoatHorn.InstrumentOf(GoatHorn.KeyPrefix + "call");
            Horn(i);
            Session.Steps(60 * (int)GoatHorn.Cooldown);
            ItemSteps.Give(p, GoatHorn.KeyPrefix + "call");
            ItemSteps.Use(2);
            var s = Horn(i);
            Assert.NotNull(s);
            Assert.Equal(p.gameplayCamera.transform.position, s.transform.position);
            Assert.Equal(1, ItemSteps.Count(p, GoatHorn.KeyPrefix + "call"));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void AnyHornWaitsOutTheSharedCooldown()
    {
        var p = ItemSteps.Start();
        try
        {
            Session.Steps(60 * (int)GoatHorn.Cooldown);
            ItemSteps.Give(p, GoatHorn.KeyPrefix + "seek");
            ItemSteps.Use(2);
            int blown = GoatHorn.Blown;
            ItemSteps.Give(p, GoatHorn.KeyPrefix + "dream");
            ItemSteps.Use(2);
            Assert.Equal(blown, GoatHorn.Blown);
            Session.Steps(60 * (int)GoatHorn.Cooldown);
            ItemSteps.Use(2);
            Assert.Equal(blown + 1, GoatHorn.Blown);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void TheSpyglassZoomsAndSlowsTheLookWhileHeld()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, Spyglass.Key);
            var look = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Look");
            var mouse = UnityEngine.InputSystem.Mouse.current.rightButton;
            mouse.Press();
            Session.Steps(60);
            Assert.True(Spyglass.Scoping);
            Assert.Equal(p.targetFOV * Spyglass.Zoom, p.gameplayCamera.fieldOfView, 1);
            float yaw = p.transform.eulerAngles.y;
            look.SetValue(new Vector2(8f, 0f));
            Session.Steps(1);
            look.SetValue(Vector2.zero);
            Assert.Equal(8f * Spyglass.LookFactor, Mathf.DeltaAngle(yaw, p.transform.eulerAngles.y), 2);
            mouse.Release();
            Session.Steps(60);
            Assert.False(Spyglass.Scoping);
            Assert.Equal(p.targetFOV, p.gameplayCamera.fieldOfView, 0);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void TheSpyglassLowersAfterAMinute()
    {
        var p = ItemSteps.Start();
        try
        {
            ItemSteps.Give(p, Spyglass.Key);
            var mouse = UnityEngine.InputSystem.Mouse.current.rightButton;
            mouse.Press();
            Session.Steps(60 * (int)Spyglass.UseSeconds - 30);
            Assert.True(Spyglass.Scoping);
            // It lowers at the minute (a still-held button raises it again a moment later).
            bool lowered = false;
            for (int i = 0; i < 60; i++) { Session.Steps(1); lowered |= !Spyglass.Scoping; }
            Assert.True(lowered);
        }
        finally { Session.Stop(); }
    }
}
