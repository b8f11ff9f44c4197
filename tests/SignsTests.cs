using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// [E] on a sign opens the editor; what is typed is written on the side faced; dye colours it, wax locks it.
public class SignsTests
{
    [Fact]
    public void WhatIsTypedGoesOnTheSignAndWaxLocksIt()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = MoonSteps.Place(p, "oak_sign");
            Assert.True(Signs.IsSign(MoonSteps.Def(k)));
            MoonSteps.E(p, k);
            Assert.True(SignUI.IsOpen);
            // Typed into the first line; Esc closes and keeps it.
            Object.FindObjectsOfType<TMPro.TMP_InputField>().First(f => f.name == "Line0" && f.transform.root.name.Contains("SignUI")).text = "Hello";
            Keyboard.current.escapeKey.Press();
            Session.Steps(1);
            Keyboard.current.escapeKey.Release();
            Session.Steps(2);
            Assert.False(SignUI.IsOpen);
            // A standing sign, its front turned to the player: the front was written.
            Assert.Equal(1, BlockWorld.Instance.Get(k).Data.Facing);
            Assert.Equal("Hello", Signs.Of(k).Front[0]);

            MoonSteps.Hold(p, "red_dye");
            MoonSteps.E(p, k);
            Assert.Equal(Dyes.IndexOf("red_dye"), Signs.Of(k).FrontColor);
            MoonSteps.Hold(p, "honeycomb");
            MoonSteps.E(p, k);
            Assert.True(Signs.Of(k).Waxed);
            p.DiscardHeldObject();
            Session.Steps(1);
            MoonSteps.E(p, k);
            Assert.False(SignUI.IsOpen);
        }
        finally { Session.Stop(); }
    }
}
