/*
 * Checks how mobs get into the levels' spawn lists and how level spawns behave. A zombie spawned
 * from the current level must close in on the player and raise the XP total when killed. A torch
 * near the spawn point must raise the prevented-spawn counter. Each config switch, when off, must
 * leave the registries unchanged. SpawnFromLevel is the shared spawn path, and it finds the zombie
 * by its index in the level's Enemies list, so these tests depend on the zombie being registered
 * there. Tests that change a config value save it first and put it back in finally.
 */
using System.Linq;
using LethalMinecraft;
using UnityEngine;
using Xunit;

// Registration into the levels' lists, the level's own spawn, the light rule.
public class SpawningTests
{
    /// <summary>
    /// MobSteps.Ground runs before the placing, and the torch goes into the ground cell that holds
    /// the given world point.
    /// </summary>
    static void PlaceTorch(GameNetcodeStuff.PlayerControllerB p, Vector3 at)
    {
        MobSteps.Ground();
        MobSteps.Place(p, "torch", Ground.KeyOf(Ground.CellOf(at)));
    }

    /// <summary>
    /// Spawns through the level's own path by index into currentLevel.Enemies; FindIndex gives -1
    /// when the zombie isn't in that list.
    /// </summary>
    static ZombieAI SpawnFromLevel(GameNetcodeStuff.PlayerControllerB p, Vector3 at)
    {
        var lvl = RoundManager.Instance.currentLevel;
        int i = lvl.Enemies.FindIndex(e => e.enemyType == ZombieAI.Type);
        // TryGet sets no to null when the returned reference can't be resolved, and the null check
        // below covers that case.
        RoundManager.Instance.SpawnEnemyGameObject(at, 0f, i).TryGet(out Unity.Netcode.NetworkObject no);
        // Two steps let the enemy's start run before it is looked up.
        Session.Steps(2);
        // A level variant (a baby) may take the spawn's place at its start.
        var z = no != null ? no.GetComponent<ZombieAI>() : null;
        // Returns the spawned zombie if it lives, else the newest living zombie in SpawnedEnemies,
        // else null; the light test reads null as a prevented spawn.
        return z != null && !z.isEnemyDead ? z : RoundManager.Instance.SpawnedEnemies.OfType<ZombieAI>().LastOrDefault(e => !e.isEnemyDead);
    }

    [Fact]
    public void RegisteredZombieSpawnsFromTheLevelRunsAndDropsItsLootWhenKilled()
    {
        MobSteps.OnMoon(p =>
        {
            // Single fails on zero entries or on more than one, so the zombie must be registered
            // into this level exactly once.
            var entry = RoundManager.Instance.currentLevel.Enemies.Single(e => e.enemyType == ZombieAI.Type);
            Assert.Equal(Plugin.ZombieRarity.Value, entry.rarity);
            var start = p.transform.position + p.transform.forward * 8f;
            var z = SpawnFromLevel(p, start);
            Session.Steps(30);
            // After 30 steps the zombie must be nearer the player than its start, eight units
            // ahead, was.
            Assert.True(Vector3.Distance(z.transform.position, p.transform.position) < Vector3.Distance(start, p.transform.position));
            int xpBefore = Survival.XpTotal;
            while (!z.isEnemyDead) MobSteps.Hit(p, z);
            Session.Steps(2);
            // The drop is checked through the XP total rising two steps after the death.
            Assert.True(Survival.XpTotal > xpBefore);
        });
    }

    [Fact]
    public void ATorchInRangeStopsALevelSpawnUnlessTheRadiusIsOff()
    {
        var p = MobSteps.Start();
        // The radius is saved because the test sets it to 0, and finally restores it.
        float radius = Plugin.MobLightRadius.Value;
        try
        {
            Session.Land();
            var at = p.transform.position + p.transform.forward * 2f;
            PlaceTorch(p, at);
            // Confirms the torch counts as a light block before the test relies on it.
            Assert.Contains(BlockWorld.Instance.Blocks.Values, b => MobSpawns.IsLight(b));
            int before = MobSpawns.Prevented;
            var lit = SpawnFromLevel(p, at);
            // A spawn beside the torch must add exactly one to Prevented and leave no living
            // zombie.
            Assert.Equal(before + 1, MobSpawns.Prevented);
            Assert.True(lit == null || lit.isEnemyDead);
            // The dark point lies radius + 3 blocks farther ahead, with the radius scaled by
            // BlockWorld.S; with a radius of 8 it is 11 blocks past the torch, so the counter must
            // not move.
            var dark = SpawnFromLevel(p, at + p.transform.forward * (radius + 3f) * BlockWorld.S);
            Assert.Equal(before + 1, MobSpawns.Prevented);
            // With the radius set to 0, the same lit spot no longer prevents the spawn.
            Plugin.MobLightRadius.Value = 0f;
            SpawnFromLevel(p, at);
            Assert.Equal(before + 1, MobSpawns.Prevented);
        }
        finally { Plugin.MobLightRadius.Value = radius; MobSteps.Stop(); }
    }

    [Fact]
    public void ZombieRarityZeroInTheCfgFileBeforeTheStartKeepsZombiesOut()
    {
        ItemSteps.Loaded();
        // The player turns zombies off in the plug-in's .cfg file and starts the game again.
        System.IO.File.WriteAllText(Plugin.Instance.Config.ConfigFilePath, "[Mobs]\nZombieRarity = 0\n");
        var mod = Session.NewStart();
        // The fields are read by reflection from what NewStart returns, not through the ZombieAI
        // type the tests compile against. Only the zombie's Type stays null, so the zero rarity
        // shuts out just that mob.
        Assert.Null(mod.GetType("LethalMinecraft.ZombieAI").GetField("Type").GetValue(null));
        Assert.NotNull(mod.GetType("LethalMinecraft.SkeletonAI").GetField("Type").GetValue(null));
    }

    // Each mob's switch: on at the start (the defaults) it is registered; off, its registration adds nothing.
    static readonly System.Collections.Generic.Dictionary<string, (System.Action Register, System.Func<EnemyType> Type)> Switches = new()
    {
        ["ZombieRarity"] = (ZombieAI.Register, () => ZombieAI.Type), ["SkeletonRarity"] = (SkeletonAI.Register, () => SkeletonAI.Type),
        ["SpiderRarity"] = (SpiderAI.Register, () => SpiderAI.Type), ["EndermanRarity"] = (EndermanAI.Register, () => EndermanAI.Type),
        ["WitchRarity"] = (WitchAI.Register, () => WitchAI.Type), ["PillagerRarity"] = (PillagerAI.Register, () => PillagerAI.Type),
        ["SlimeRarity"] = (SlimeAI.Register, () => SlimeAI.Big), ["CowRarity"] = (CowAI.Register, () => CowAI.Type),
        ["PigRarity"] = (PigAI.Register, () => PigAI.Type), ["SheepRarity"] = (SheepAI.Register, () => SheepAI.Type),
        ["ChickenRarity"] = (ChickenAI.Register, () => ChickenAI.Type), ["RabbitRarity"] = (RabbitAI.Register, () => RabbitAI.Type),
        ["HorseRarity"] = (HorseAI.Register, () => HorseAI.Type), ["WolfRarity"] = (WolfAI.Register, () => WolfAI.Type),
        ["CatRarity"] = (CatAI.Register, () => CatAI.Type), ["ParrotRarity"] = (ParrotAI.Register, () => ParrotAI.Type),
        ["Golems"] = (IronGolemAI.Register, () => IronGolemAI.Type), ["Endermites"] = (EndermiteAI.Register, () => EndermiteAI.Type),
        ["Phantoms"] = (PhantomAI.Register, () => PhantomAI.Type), ["Squid"] = (SquidAI.Register, () => SquidAI.Type),
        ["NetherPiglins"] = (PiglinAI.Register, () => PiglinAI.Type), ["NetherZombifiedPiglins"] = (ZombifiedPiglinAI.Register, () => ZombifiedPiglinAI.Type),
        ["NetherHoglins"] = (HoglinAI.Register, () => HoglinAI.Type), ["NetherGhasts"] = (GhastAI.Register, () => GhastAI.Type),
        ["NetherMagmaCubes"] = (MagmaCubeAI.Register, () => MagmaCubeAI.Big),
    };

    /// <summary>
    /// Gives one theory case per key of Switches.
    /// </summary>
    public static TheoryData<string> SwitchNames() => new TheoryData<string>(Switches.Keys);

    [Theory, MemberData(nameof(SwitchNames))]
    public void AMobSwitchedOffInTheConfigIsNotRegistered(string name)
    {
        MobSteps.Start();
        // Each name must match a public static field on Plugin. Its Value property is reached by
        // reflection because the entries differ in value type.
        var entry = typeof(Plugin).GetField(name).GetValue(null);
        var value = entry.GetType().GetProperty("Value");
        object was = value.GetValue(entry);
        try
        {
            var (register, type) = Switches[name];
            var registered = type();
            Assert.NotNull(registered);
            int spawnable = LethalLib.Modules.Enemies.spawnableEnemies.Count, prefabs = LethalLib.Modules.NetworkPrefabs.Registered.Count;
            // Off means false for a bool switch and a boxed int 0 for any other switch, so a
            // non-bool entry must hold an int.
            value.SetValue(entry, was is bool ? (object)false : 0);
            register();
            // Calling Register again while the switch is off must add no spawnable enemy, add no
            // network prefab, and leave the same Type object.
            Assert.Equal(spawnable, LethalLib.Modules.Enemies.spawnableEnemies.Count);
            Assert.Equal(prefabs, LethalLib.Modules.NetworkPrefabs.Registered.Count);
            Assert.Same(registered, type());
        }
        finally { value.SetValue(entry, was); MobSteps.Stop(); }
    }
}
