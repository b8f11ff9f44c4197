/*
 * Places mob heads with MoonSteps and reads their block definition and Facing back through
 * HeadBlocks.OfBlock. It then spawns two creepers and calls StormyWeather.LightningStrike directly
 * to check which one becomes charged.
 */
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Mob heads lie on floors (turned to the player) and hang on walls; lightning charges the creepers it lands by.
public class HeadsTests
{
    [Fact]
    public void HeadsLieOnFloorsAndHangOnWalls()
    {
        var p = MoonSteps.Moon();
        try
        {
            var lying = BlockWorld.Instance.Get(MoonSteps.Place(p, "zombie_head"));
            Assert.Equal("zombie_head", HeadBlocks.OfBlock(lying?.Data.Def)?.Item);
            Assert.Equal(1, lying.Data.Facing);
            // Placing the head uses up the held item, so no slot holds it afterwards.
            Assert.DoesNotContain(p.ItemSlots, g => MoonSteps.Type(g) == "zombie_head");

            var stone = MoonSteps.Place(p, "stone", -1);
            MoonSteps.Hold(p, "creeper_head");
            // On the stone's side toward the player.
            MoonSteps.Use(p, MoonSteps.At(stone) + new Vector3(0f, 0f, -MoonSteps.S * 0.5f));
            // The hung head takes the cell beside the stone on the player's side, at
            // stone.Offset(3).
            var hung = BlockWorld.Instance.Get(stone.Offset(3));
            Assert.Equal("creeper_head", HeadBlocks.OfBlock(hung?.Data.Def)?.Item);
            Assert.Equal(3, hung.Data.Facing);
        }
        finally { Session.Stop(); }
    }

    [Fact]
    public void LightningChargesOnlyTheCreepersItLandsBy()
    {
        var p = MoonSteps.Moon();
        try
        {
            // The player is moved about 30 units from both creepers.
            p.transform.position = new Vector3(45f, -0.1f, 45f);
            CreeperAI Spawn(Vector3 at) =>
                RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, CreeperAI.Type).TryGet(out var no) ? no.GetComponent<CreeperAI>() : null;
            var near = Spawn(new Vector3(20f, -0.1f, 20f));
            // The two creepers are 10 units apart, and the strike lands 1 unit from the near one
            // and 9 from the far one.
            var far = Spawn(new Vector3(30f, -0.1f, 20f));
            // Two frames pass before the strike so both creepers are running when it lands.
            Session.Steps(2);
            Object.FindObjectOfType<StormyWeather>().LightningStrike(new Vector3(21f, -0.1f, 20f), true);
            Assert.True(near.Charged);
            Assert.False(far.Charged);
        }
        finally { Session.Stop(); }
    }
}
