using System.Linq;
using LethalMinecraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// [E] on a sign opens the editor; what is typed is written on the side faced; dye colours it, wax locks it.
public class JobsA_Signs
{
    [Fact]
    public void WhatIsTypedGoesOnTheSignAndWaxLocksIt()
    {
        var p = WorldA.Moon();
        try
        {
            var k = WorldA.Place(p, "oak_sign");
            Assert.True(Signs.IsSign(WorldA.Def(k)));
            WorldA.E(p, k);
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

            WorldA.Hold(p, "red_dye");
            WorldA.E(p, k);
            Assert.Equal(Dyes.IndexOf("red_dye"), Signs.Of(k).FrontColor);
            WorldA.Hold(p, "honeycomb");
            WorldA.E(p, k);
            Assert.True(Signs.Of(k).Waxed);
            p.DiscardHeldObject();
            Session.Steps(1);
            WorldA.E(p, k);
            Assert.False(SignUI.IsOpen);
        }
        finally { Session.Stop(); }
    }
}
