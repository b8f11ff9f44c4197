using LethalMinecraft;
using UnityEngine;
using Xunit;

// Flint and steel lights a fire that burns flammable blocks away and hurts whoever stands in it.
public class JobsA_Fire
{
    [Fact]
    public void FlintAndSteelLightsAFireThatBurnsPlanksAndHurts()
    {
        var p = WorldA.Moon();
        try
        {
            var planks = WorldA.Place(p, "oak_planks");
            WorldA.Hold(p, "flint_and_steel");
            // Lit on the planks, the fire has fuel under it and so never dies out before they burn.
            WorldA.Use(p, WorldA.Top(planks));
            var fire = planks.Offset(1);
            Assert.True(Blocks.IsFireDef(WorldA.Def(fire)));

            // Stepping into it hurts.
            int hp = p.health;
            p.transform.position = WorldA.At(fire) - Vector3.up * (WorldA.S * 0.5f);
            Session.Steps(40);
            Assert.True(p.health < hp);
            p.transform.position = new Vector3(25f, -0.1f, 25f);

            for (int i = 0; i < 900 && WorldA.Def(planks) == Blocks.Planks; i++) StandIn.Step(1f);
            Assert.NotEqual(Blocks.Planks, WorldA.Def(planks));
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void StrikingAtTheSkyLightsNothing()
    {
        var p = WorldA.Moon();
        try
        {
            WorldA.Hold(p, "flint_and_steel");
            WorldA.Use(p, p.gameplayCamera.transform.position + new Vector3(0f, 5f, 1f));
            Assert.DoesNotContain(BlockWorld.Instance.Blocks.Values, b => Blocks.IsFireDef(b.Data.Def));
        }
        finally { Session.Stop(); }
    }
}
