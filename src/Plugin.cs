/*
 * Starts the mod: Awake stores the plugin and its logger in static fields, binds every setting,
 * applies all Harmony patches in this assembly, registers items and mob AI, then leaves a hidden
 * object that lasts across scenes and carries RuntimeWatch and HitchLog. The settings are static
 * ConfigEntry fields, so patches and other classes read their Value from anywhere once BindConfig
 * has run. The order in Awake matters: Log must exist before patching, and the settings should
 * exist before any patched method can run.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The loader's start class: binds the config, applies the Harmony patches and keeps the
    /// runtime going.
    /// </summary>
    [BepInPlugin(Guid, "Blocks", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id below; BepInEx names the plugin's config file after
        /// it, so changing it orphans saved settings.
        /// </summary>
        public const string Guid = "mod.blocks";

        /// <summary>
        /// Null until Awake runs; only one instance is expected.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Assigned before PatchAll because transpilers such as HotbarScroll.Flip run during
        /// patching and write warnings through it.
        /// </summary>
        public static ManualLogSource Log;
        // World units per block.
        public const float S = 0.75f;

        /// <summary>
        /// All of these stay null until BindConfig runs; readers such as HotbarScroll.Read check
        /// for null before reading Value.
        /// </summary>
        public static ConfigEntry<bool> PlaceWithLeftClick, MinecraftScroll, PlayerBows, ArrowsRecoverable,
            EnemiesBreakBlocks, DigShipRoof, Golems, Endermites, Phantoms, Squid, NetherGhasts, NetherHoglins,
            NetherMagmaCubes, NetherPiglins, NetherZombifiedPiglins, ParrotMimicVoices, ParrotVoiceOptOut, DevMode;
        /// <summary>
        /// Spawn weights; their descriptions say a value of 0 or less turns the mob off.
        /// </summary>
        public static ConfigEntry<int> ZombieRarity, SkeletonRarity, SpiderRarity, EndermanRarity, WitchRarity,
            PillagerRarity, SlimeRarity, CowRarity, PigRarity, SheepRarity, ChickenRarity, RabbitRarity, HorseRarity,
            WolfRarity, CatRarity, ParrotRarity;
        /// <summary>
        /// OutpostChance, PhantomChance and WanderingTraderChance are described as chances from 0
        /// to 1; MobLightRadius is measured in blocks, not world units.
        /// </summary>
        public static ConfigEntry<float> MobLightRadius, OutpostChance, PhantomChance, SlimeMarchMultiplier,
            WanderingTraderChance;
        /// <summary>
        /// Each default is a comma-separated list of moon names.
        /// </summary>
        public static ConfigEntry<string> DesertMoons, SnowyMoons, SwampMoons;

        /// <summary>
        /// Log is set before BindConfig and PatchAll, and the settings are bound before the patches
        /// go in, so a patched method that runs straight away already finds them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();
            // Applies every [HarmonyPatch] class in this assembly, including Riding and
            // HotbarScroll; transpilers rewrite game methods at this point.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            ModItems.Register();
            MinecraftMobAI.Register();
            // A lasting object that creates the runtime whenever a session is up.
            var watch = new GameObject("LMC_RuntimeWatch");
            // Survives scene loads. HideAndDontSave keeps it out of the hierarchy and out of
            // saving, so both components below live for the whole game.
            DontDestroyOnLoad(watch);
            watch.hideFlags = HideFlags.HideAndDontSave;
            watch.AddComponent<RuntimeWatch>();
            watch.AddComponent<HitchLog>();
            Log.LogInfo("Blocks loaded");
        }

        /// <summary>
        /// Config.Bind creates each entry under its section and key, or loads the value already
        /// saved in the file, with the third argument as the default. Renaming a section or key
        /// makes the saved value be ignored and leaves it orphaned in the file.
        /// </summary>
        private void BindConfig()
        {
            // When true, the two mouse buttons swap roles for placing and breaking blocks.
            PlaceWithLeftClick = Config.Bind("Controls", "PlaceWithLeftClick", false, "Place blocks with the left mouse button and break them with the right.");
            // Read by HotbarScroll both to choose the slot direction and to flip the game's own
            // wheel sample.
            MinecraftScroll = Config.Bind("Controls", "MinecraftScroll", false, "Flip the mouse wheel's direction on the hotbar.");
            PlayerBows = Config.Bind("Items", "PlayerBows", true, "Players can craft and shoot bows.");
            ArrowsRecoverable = Config.Bind("Items", "ArrowsRecoverable", true, "Arrows that stick can be picked up again.");
            EnemiesBreakBlocks = Config.Bind("World", "EnemiesBreakBlocks", true, "Enemies pressing on a block wear it down.");
            // Off by default, so the ship's plating stays intact unless players enable it.
            DigShipRoof = Config.Bind("World", "DigShipRoof", false, "The ship's plating can be dug while landed.");
            OutpostChance = Config.Bind("World", "OutpostChance", 0.25f, "Chance of a pillager outpost on a moon (0-1).");
            MobLightRadius = Config.Bind("Mobs", "MobLightRadius", 8f, "Hostile mobs don't spawn within this many blocks of a light.");
            ZombieRarity = Config.Bind("Mobs", "ZombieRarity", 30, "Spawn weight; 0 or less turns the mob off.");
            SkeletonRarity = Config.Bind("Mobs", "SkeletonRarity", 30, "Spawn weight; 0 or less turns the mob off.");
            SpiderRarity = Config.Bind("Mobs", "SpiderRarity", 25, "Spawn weight; 0 or less turns the mob off.");
            EndermanRarity = Config.Bind("Mobs", "EndermanRarity", 15, "Spawn weight; 0 or less turns the mob off.");
            WitchRarity = Config.Bind("Mobs", "WitchRarity", 10, "Spawn weight; 0 or less turns the mob off.");
            PillagerRarity = Config.Bind("Mobs", "PillagerRarity", 10, "Spawn weight; 0 or less turns the mob off.");
            SlimeRarity = Config.Bind("Mobs", "SlimeRarity", 10, "Spawn weight; 0 or less turns the mob off.");
            CowRarity = Config.Bind("Mobs", "CowRarity", 20, "Spawn weight; 0 or less turns the mob off.");
            PigRarity = Config.Bind("Mobs", "PigRarity", 20, "Spawn weight; 0 or less turns the mob off.");
            SheepRarity = Config.Bind("Mobs", "SheepRarity", 20, "Spawn weight; 0 or less turns the mob off.");
            ChickenRarity = Config.Bind("Mobs", "ChickenRarity", 20, "Spawn weight; 0 or less turns the mob off.");
            RabbitRarity = Config.Bind("Mobs", "RabbitRarity", 15, "Spawn weight; 0 or less turns the mob off.");
            HorseRarity = Config.Bind("Mobs", "HorseRarity", 10, "Spawn weight; 0 or less turns the mob off.");
            WolfRarity = Config.Bind("Mobs", "WolfRarity", 10, "Spawn weight; 0 or less turns the mob off.");
            CatRarity = Config.Bind("Mobs", "CatRarity", 10, "Spawn weight; 0 or less turns the mob off.");
            ParrotRarity = Config.Bind("Mobs", "ParrotRarity", 10, "Spawn weight; 0 or less turns the mob off.");
            // The description says the host's setting holds, so on clients this value only matters
            // when they are host.
            ParrotMimicVoices = Config.Bind("Mobs", "ParrotMimicVoices", true, "Parrots may repeat the players' voices (the host's setting holds).");
            ParrotVoiceOptOut = Config.Bind("Mobs", "ParrotVoiceOptOut", false, "Parrots never repeat your own voice.");
            Golems = Config.Bind("Mobs", "Golems", true, "Iron and snow golems can be built.");
            Endermites = Config.Bind("Mobs", "Endermites", true, "Thrown ender pearls can leave an endermite.");
            Phantoms = Config.Bind("Mobs", "Phantoms", true, "Phantoms hunt players at night.");
            // Per its description this chance is taken four times in storms, so 0.1 becomes 0.4.
            PhantomChance = Config.Bind("Mobs", "PhantomChance", 0.1f, "Chance of phantoms each night (4x in storms).");
            Squid = Config.Bind("Mobs", "Squid", true, "Squid swim in the moons' water.");
            // Multiplies the slime weight from SlimeRarity, so the defaults give 10 × 3 = 30 on
            // swampy moons.
            SlimeMarchMultiplier = Config.Bind("Mobs", "SlimeMarchMultiplier", 3f, "Slime spawn weight multiplier on swampy moons.");
            WanderingTraderChance = Config.Bind("Mobs", "WanderingTraderChance", 0.2f, "Chance of a wandering trader on a moon (0-1).");
            NetherGhasts = Config.Bind("Nether", "Ghasts", true, "Ghasts spawn in the nether.");
            NetherHoglins = Config.Bind("Nether", "Hoglins", true, "Hoglins spawn in the nether.");
            NetherMagmaCubes = Config.Bind("Nether", "MagmaCubes", true, "Magma cubes spawn in the nether.");
            NetherPiglins = Config.Bind("Nether", "Piglins", true, "Piglins spawn in the nether.");
            NetherZombifiedPiglins = Config.Bind("Nether", "ZombifiedPiglins", true, "Zombified piglins spawn in the nether.");
            // Names are matched against moons for variant forms; a moon left out of all three
            // lists keeps its mobs' ordinary forms.
            DesertMoons = Config.Bind("Variants", "DesertMoons", "Assurance,Offense,Embrion", "Moons whose mobs take their desert forms.");
            SnowyMoons = Config.Bind("Variants", "SnowyMoons", "Rend,Dine,Titan", "Moons whose mobs take their snowy forms.");
            SwampMoons = Config.Bind("Variants", "SwampMoons", "Vow,March,Adamance", "Moons whose mobs take their swamp forms.");
            // Only adds extra log lines and does not change gameplay.
            DevMode = Config.Bind("Dev", "DevMode", false, "Log extra lines for debugging.");
        }
    }
}
