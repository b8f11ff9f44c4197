using LethalMinecraft;
using UnityEngine;
using Xunit;

// Flint and steel lights a fire that burns flammable blocks away and hurts whoever stands in it.
public class FireTests
{
    [Fact]
    public void FlintAndSteelLightsAFireThatBurnsPlanksAndHurts()
    {
        var p = MoonSteps.Moon();
        try
        {
            var planks = MoonSteps.Place(p, "oak_planks");
            MoonSteps.Hold(p, "flint_and_steel");
            // Lit on the planks, the fire has fuel under it and so never dies out before they burn.
            MoonSteps.Use(p, MoonSteps.Top(planks));
            var fire = planks.Offset(1);
            Assert.True(Blocks.IsFireDef(MoonSteps.Def(fire)));

            // Stepping into it hurts.
            int hp = p.health;
            p.transform.position = MoonSteps.At(fire) - Vector3.up * (MoonSteps.S * 0.5f);
            Session.Steps(40);
            Assert.True(p.health < hp);
            p.transform.position = new Vector3(25f, -0.1f, 25f);

            for (int i = 0; i < 900 && MoonSteps.Def(planks) == Blocks.Planks; i++) StandIn.Step(1f);
            Assert.NotEqual(Blocks.Planks, MoonSteps.Def(planks));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void StrikingAtTheSkyLightsNothing()
    {
        var p = MoonSteps.Moon();
        try
        {
            MoonSteps.Hold(p, "flint_and_steel");
            MoonSteps.Use(p, p.gameplayCamera.transform.position + new Vector3(0f, 5f, 1f));
            Assert.DoesNotContain(BlockWorld.Instance.Blocks.Values, b => Blocks.IsFireDef(b.Data.Def));
        }
        finally { Session.Stop(); }
    }
}
