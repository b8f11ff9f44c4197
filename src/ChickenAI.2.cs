/*
 * Defines a passive chicken mob on top of MinecraftMobAI. The property overrides set its sound,
 * tempt item and movement speeds. ServerDrops spawns loot stacks at a given position, and Register
 * creates the adult and baby enemy types. BuildModel assembles the box-part model that both of
 * them use, creating the material on the first build and reusing it afterwards.
 */
using UnityEngine;
using LethalLib.Modules;

namespace LethalMinecraft
{
    // Chicken — passive, drops 0-2 feathers and a raw chicken on death. Uses the
    // passive MinecraftMobAI behaviour (roam / panic when struck).
    public class ChickenAI : MinecraftMobAI
    {
        public const string Name = "Chicken";
        /// <summary>
        /// Stays unset when Register returns early for a rarity of zero or below; otherwise it is
        /// handed to RegisterBaby.
        /// </summary>
        public static EnemyType Type;

        /// <summary>
        /// Created by the first BuildModel call and shared by every later chicken and chick.
        /// </summary>
        static UnityEngine.Material sharedMat;
        protected override string Sound { get { return "chicken"; } }
        protected override bool Passive { get { return true; } }
        protected override string Tempt { get { return "wheat_seeds"; } }
        protected override float RoamSpeed { get { return 1.2f; } }
        protected override float PanicSpeed { get { return 4.5f; } }

        protected override void ServerDrops(Vector3 at)
        {
            // The integer overload of Random.Range excludes the upper bound, so this gives 0, 1 or
            // 2 feathers.
            int feathers = Random.Range(0, 3);
            // A drop is skipped without error when its key is missing from ModItems.ByKey.
            if (feathers > 0 && ModItems.ByKey.TryGetValue("feather", out var f)) ModItems.ServerSpawnStack(f, feathers, at);
            if (ModItems.ByKey.TryGetValue("raw_chicken", out var rc)) ModItems.ServerSpawnStack(rc, 1, at);
        }

        public static void Register()
        {
            // 0 disables the chicken entirely (no spawns); > 0 registers it.
            if (Plugin.ChickenRarity.Value <= 0) return;
            Type = Register<ChickenAI>(Name, Name, "Bawk. Drops feathers", Plugin.ChickenRarity.Value,
                innerMin: 1, hp: 0.8f, power: 5, speed: 1.2f, build: BuildModel,
                temptible: true, shortMobScale: 0.7f);
            // The chick reuses the adult model and then halves the root scale, so the part layout
            // stays the same.
            RegisterBaby<ChickenAI>(Type, "BabyChicken", "Chick", 1, 0.4f, 1.2f,
                babyBuild: b => { BuildModel(b); b.localScale = Vector3.one * 0.5f; }, shortMob: true, shortMobScale: 0.5f);
        }

        public static void BuildModel(Transform parent)
        {
            // One model unit is a sixteenth of BlockWorld.S, so a part 16 units long spans S.
            float s = 0.0625f * BlockWorld.S;
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Chicken", PigAI.Tex("entity/chicken/temperate_chicken", "entity/chicken"), new Color(0.95f, 0.95f, 0.95f), false);
            // body
            var body = EntityModels.Part(parent, "Body", new Vector3(0, 8, 0), new Vector3(6, 8, 6), 0, 9, s, sharedMat);
            // Turning 90 degrees about X lays the 8-unit height of the box along the length.
            body.transform.localRotation = Quaternion.Euler(90f, 0, 0);
            // head
            EntityModels.Part(parent, "Head", new Vector3(0, 12, 4.5f), new Vector3(4, 6, 3), 0, 0, s, sharedMat);
            // beak + wattle
            EntityModels.Part(parent, "Beak", new Vector3(0, 12, 7), new Vector3(4, 2, 2), 14, 0, s, sharedMat);
            EntityModels.Part(parent, "Wattle", new Vector3(0, 10, 6), new Vector3(2, 2, 2), 14, 4, s, sharedMat);
            // wings
            EntityModels.Part(parent, "WingR", new Vector3(-3.5f, 9, 0), new Vector3(1, 4, 6), 24, 13, s, sharedMat);
            EntityModels.Part(parent, "WingL", new Vector3(3.5f, 9, 0), new Vector3(1, 4, 6), 24, 13, s, sharedMat);
            // legs — pivoted at the hip so the walk animation can swing them.
            foreach (var leg in new[] { ("LegL", 1.5f), ("LegR", -1.5f) })
            {
                // Each leg hangs 2.5 units below an empty hip transform, so rotating that
                // transform swings the leg from the hip.
                var pivot = new GameObject(leg.Item1).transform;
                pivot.SetParent(parent, false);
                // The position is multiplied by s here because this is a plain transform, while
                // Part receives s and applies it itself.
                pivot.localPosition = new Vector3(leg.Item2, 5, 0.5f) * s;
                EntityModels.Part(pivot, "Leg", new Vector3(0, -2.5f, 0), new Vector3(3, 5, 3), 26, 0, s, sharedMat);
            }
        }
    }
}
