/*
 * Builds golem patterns block by block on a moon with MobSteps.Place, then checks what
 * RoundManager.Instance.SpawnedEnemies and BlockWorld hold afterwards. Column picks a ground cell
 * 2.5 units ahead of the player, and Put places a block at a cell, so each structure is stacked
 * upward from that first cell. The pumpkin always goes on last, because the tests expect it to
 * trigger the build, and the blocks a golem uses are then checked as gone.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Golems built by a pumpkin put on their blocks; the iron golem repaired with an ingot, the snow golem sheared.
public class GolemsTests
{
    static Vector3Int Column(GameNetcodeStuff.PlayerControllerB p)
    {
        MobSteps.Ground();
        return Ground.CellOf(p.transform.position + p.transform.forward * 2.5f);
    }

    static void Put(GameNetcodeStuff.PlayerControllerB p, string key, Vector3Int c) => MobSteps.Place(p, key, Ground.KeyOf(c));

    [Fact]
    public void APumpkinOnTwoSnowBlocksMakesASnowGolemThatShearsOffItsHead()
    {
        MobSteps.OnMoon(p =>
        {
            var c = Column(p);
            Put(p, "snow_block", c);
            Put(p, "snow_block", c + Vector3Int.up);
            Put(p, "carved_pumpkin", c + Vector3Int.up * 2);
            // Single fails if the pattern spawned no snow golem or more than one.
            var g = RoundManager.Instance.SpawnedEnemies.OfType<SnowGolemAI>().Single();
            Assert.False(BlockWorld.Instance.Has(Ground.KeyOf(c)));
            Assert.False(BlockWorld.Instance.Has(Ground.KeyOf(c + Vector3Int.up * 2)));
            Assert.True(g.Pumpkin);
            MobSteps.Hold(p, "shears");
            MobSteps.Use(p, g);
            Assert.False(g.Pumpkin);
            // Shearing drops the pumpkin as one loose item.
            Assert.Equal(1, MobSteps.Loose("carved_pumpkin"));
        });
    }

    [Fact]
    public void APumpkinOnOneSnowBlockOrAnIronColumnWithoutArmsMakesNothing()
    {
        MobSteps.OnMoon(p =>
        {
            var c = Column(p);
            // The first column has dirt under a single snow block, which is one snow block short
            // of a snow golem.
            Put(p, "dirt", c);
            Put(p, "snow_block", c + Vector3Int.up);
            Put(p, "carved_pumpkin", c + Vector3Int.up * 2);
            // The second column stands three cells to the right so the two attempts don't touch;
            // it is two iron blocks with no arms.
            var d = c + Vector3Int.right * 3;
            Put(p, "iron_block", d);
            Put(p, "iron_block", d + Vector3Int.up);
            Put(p, "carved_pumpkin", d + Vector3Int.up * 2);
            // The query is by GolemAI, so neither column may produce anything of that type.
            Assert.Empty(RoundManager.Instance.SpawnedEnemies.OfType<GolemAI>());
            // The unused pumpkin stays in place as a block.
            Assert.True(BlockWorld.Instance.Has(Ground.KeyOf(c + Vector3Int.up * 2)));
        });
    }

    [Fact]
    public void APumpkinOnAnIronTMakesAnIronGolemThatAnIngotRepairs()
    {
        MobSteps.OnMoon(p =>
        {
            var c = Column(p);
            Put(p, "iron_block", c);
            Put(p, "iron_block", c + Vector3Int.up);
            // Arms stand on something while the T is built.
            Put(p, "dirt", c + Vector3Int.left);
            Put(p, "dirt", c + Vector3Int.right);
            Put(p, "iron_block", c + Vector3Int.up + Vector3Int.left);
            Put(p, "iron_block", c + Vector3Int.up + Vector3Int.right);
            Put(p, "carved_pumpkin", c + Vector3Int.up * 2);
            var g = RoundManager.Instance.SpawnedEnemies.OfType<IronGolemAI>().Single();
            // All four iron blocks of the T are used up, and none is left anywhere in the world.
            Assert.Equal(0, BlockWorld.Instance.Blocks.Values.Count(b => b.Data.Def == Blocks.IronBlock));
            Assert.False(BlockWorld.Instance.Has(Ground.KeyOf(c + Vector3Int.up * 2)));
            // The golem is damaged first so the repair has HP to restore.
            MobSteps.Hit(p, g, 6);
            int hp = g.enemyHP;
            var ingots = (StackItem)MobSteps.Hold(p, "iron_ingot", 2);
            MobSteps.Use(p, g);
            // One ingot heals 5, capped at MaxHp. For example, 90 HP with a MaxHp of 100 becomes
            // 95, and 98 would stop at 100.
            Assert.Equal(Mathf.Min(IronGolemAI.MaxHp, hp + 5), g.enemyHP);
            // Each use spends only one of the two held ingots.
            Assert.Equal(1, ingots.Count);
        });
    }
}
