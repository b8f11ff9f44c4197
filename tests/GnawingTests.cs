using LethalMinecraft;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// A hostile with a player behind a block chews the block away; obsidian holds it much longer; the config turns it off.
public class GnawingTests
{
    static GameObject enemy;

    static void End() { Object.Destroy(enemy); Session.Stop(); }

    static BlockKey Wall(GameNetcodeStuff.PlayerControllerB p, string key)
    {
        var low = MoonSteps.Place(p, key, 0, -1);
        MoonSteps.Hold(p, key);
        MoonSteps.Use(p, MoonSteps.Top(low));
        Assert.Equal(key, MoonSteps.Def(low.Offset(1))?.Key);
        // A game enemy on the far side of the wall from the player.
        var go = enemy = new GameObject("Enemy");
        var e = go.AddComponent<EnemyAI>();
        e.agent = go.AddComponent<NavMeshAgent>();
        // Pressed against the wall, it gets no further (the stand-in's agents walk through blocks).
        e.agent.speed = 0f;
        go.transform.position = new Vector3(p.transform.position.x, p.transform.position.y, 32f);
        RoundManager.Instance.SpawnedEnemies.Add(e);
        return low.Offset(1);
    }

    static float Seconds(BlockDef d) => Mathf.Clamp(d.HandTime * 1.2f, 2f, 20f);

    [Fact]
    public void AnEnemyChewsThroughStone()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = Wall(p, "stone");
            Session.Steps((int)(Seconds(Blocks.Stone) * 60f * 0.8f));
            Assert.Equal(Blocks.Stone, MoonSteps.Def(k));
            Session.Steps((int)(Seconds(Blocks.Stone) * 60f * 0.3f));
            Assert.Null(MoonSteps.Def(k));
        }
        finally { End(); }
    }

    [Fact]
    public void ObsidianTakesLonger()
    {
        var p = MoonSteps.Moon();
        try
        {
            var k = Wall(p, "obsidian");
            Session.Steps((int)(Seconds(Blocks.Stone) * 60f * 1.5f));
            Assert.Equal(Blocks.Obsidian, MoonSteps.Def(k));
        }
        finally { End(); }
    }

    [Fact]
    public void EnemiesBreakBlocksOffKeepsTheWall()
    {
        var p = MoonSteps.Moon();
        Plugin.EnemiesBreakBlocks.Value = false;
        try
        {
            var k = Wall(p, "stone");
            Session.Steps((int)(Seconds(Blocks.Stone) * 60f * 1.5f));
            Assert.Equal(Blocks.Stone, MoonSteps.Def(k));
        }
        finally { Plugin.EnemiesBreakBlocks.Value = true; End(); }
    }
}
