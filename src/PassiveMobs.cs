/*
 * Defines two passive farm mobs, pig and cow, on top of MinecraftMobAI. Each class sets its sound,
 * tempting item and speeds, spawns its drops on the server, and registers an adult and a half-size
 * baby type unless its configured rarity is zero or less. The models are built from box parts
 * sized in sixteenths of a block, with a per-class material made once and reused. The cow reuses
 * the pig's leg builder and texture fallback.
 */
using System;
using LethalLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LethalMinecraft
{
    public class PigAI : MinecraftMobAI
    {
        public const string Name = "Pig";
        public static EnemyType Type;
        /// <summary>
        /// Shared by every pig and piglet model; built the first time BuildModel runs.
        /// </summary>
        static Material sharedMat;

        protected override string Sound => "pig";
        protected override bool Passive => true;
        protected override string Tempt => "carrot";
        protected override float RoamSpeed => 1.3f;
        protected override float PanicSpeed => 4.5f;

        protected override void ServerDrops(Vector3 at)
        {
            // Random.Range(1, 4) excludes 4, so 1 to 3 porkchops; nothing drops if the item key
            // isn't registered.
            if (ModItems.ByKey.TryGetValue("raw_porkchop", out Item meat))
                ModItems.ServerSpawnStack(meat, Random.Range(1, 4), at);
        }

        public static void Register()
        {
            // A rarity of zero or less registers neither the adult nor the baby, and Type stays
            // null.
            if (Plugin.PigRarity.Value <= 0) return;
            Type = Register<PigAI>(Name, Name, "Oink. Drops porkchops", Plugin.PigRarity.Value, 2, 1.3f, 4, 1.3f, BuildModel, true, 1.4f, false);
            // The baby reuses the adult builder and then halves its root scale.
            RegisterBaby<PigAI>(Type, "BabyPig", "Piglet", 1, 0.7f, 1.3f, b =>
            {
                BuildModel(b);
                b.localScale = Vector3.one * 0.5f;       // half size
            }, true, 0.5f);
        }

        static void BuildModel(Transform parent)
        {
            // One model unit is 1/16 of a block, so the numbers below are in those sixteenths.
            float k = 0.0625f * BlockWorld.S;
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_Pig", Tex("entity/pig/temperate_pig", "entity/pig/pig"), new Color(0.95f, 0.6f, 0.6f), false);
            // The body box is modelled upright, then turned 90 degrees about X to lie along the
            // pig's length.
            EntityModels.Part(parent, "Body", new Vector3(0, 10, 0), new Vector3(10, 16, 8), 28, 8, k, sharedMat, 19, 1f)
                .transform.localRotation = Quaternion.Euler(90, 0, 0);
            EntityModels.Part(parent, "Head", new Vector3(0, 12, 10), new Vector3(8, 8, 8), 0, 0, k, sharedMat, 19, 1f);
            EntityModels.Part(parent, "Snout", new Vector3(0, 10.5f, 14.5f), new Vector3(4, 3, 1), 16, 16, k, sharedMat, 19, 1f);
            // Hip at 6 with legs 6 tall puts the feet at 0, on the ground.
            Legs(parent, k, sharedMat, 6, 3, 5, -7, new Vector3(4, 6, 4), 0, 16);
        }

        // Four legs, each on its own hip pivot.
        public static void Legs(Transform parent, float k, Material mat, float hip, float x, float front, float back, Vector3 size, int u, int v)
        {
            // Left and right mirror on x; the first pair sits at front z, the second at back z.
            foreach (var (name, lx, lz) in new[]
            {
                ("LegL", x, front), ("LegR", -x, front), ("LegBL", x, back), ("LegBR", -x, back)
            })
            {
                Transform leg = new GameObject(name).transform;
                leg.SetParent(parent, false);
                // The empty pivot is placed at the hip so turning it swings the whole leg.
                leg.localPosition = new Vector3(lx, hip, lz) * k;
                // Centring the box at -size.y/2 hangs it below the pivot: its top sits at the hip,
                // so the leg rotates about its top end.
                EntityModels.Part(leg, "Leg", new Vector3(0, -size.y / 2, 0), size, u, v, k, mat, 19, 1f);
            }
        }

        public static string Tex(params string[] names)
        {
            // Returns the first name whose texture loads, and falls back to the first name if none
            // do.
            foreach (string n in names)
                if (McAssets.LoadTexture(n) != null) return n;
            return names[0];
        }
    }

    public class CowAI : MinecraftMobAI
    {
        public const string Name = "Cow";
        public static EnemyType Type;
        static Material sharedMat;

        protected override string Sound => "cow";
        protected override bool Passive => true;
        protected override string Tempt => "wheat";
        protected override float RoamSpeed => 1.2f;
        protected override float PanicSpeed => 4.2f;

        protected override void ServerDrops(Vector3 at)
        {
            if (ModItems.ByKey.TryGetValue("raw_beef", out Item beef))
                ModItems.ServerSpawnStack(beef, Random.Range(1, 4), at);
            // 0 to 2 leather; at 0 no stack is spawned.
            int hide = Random.Range(0, 3);
            if (hide > 0 && ModItems.ByKey.TryGetValue("leather", out Item leather))
                ModItems.ServerSpawnStack(leather, hide, at);
        }

        public static void Register()
        {
            if (Plugin.CowRarity.Value <= 0) return;
            Type = Register<CowAI>(Name, Name, "Moo. Drops beef and leather", Plugin.CowRarity.Value, 2, 2f, 4, 1.2f, BuildModel, true, 1.6f, false);
            // The calf reuses the adult builder at half the root scale.
            RegisterBaby<CowAI>(Type, "BabyCow", "Calf", 1, 1f, 1.2f, b =>
            {
                BuildModel(b);
                b.localScale = Vector3.one * 0.5f;       // half size
            }, true, 0.5f);
        }

        static void BuildModel(Transform parent)
        {
            float k = 0.0625f * BlockWorld.S;
            // Resolved on every build, unlike the material, because the muzzle below depends on
            // which texture was found.
            string tex = PigAI.Tex("entity/cow/temperate_cow", "entity/cow/cow");
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_Cow", tex, new Color(0.3f, 0.22f, 0.15f), false);
            EntityModels.Part(parent, "Body", new Vector3(0, 17, -1), new Vector3(12, 18, 10), 18, 4, k, sharedMat, 19, 1f)
                .transform.localRotation = Quaternion.Euler(90, 0, 0);
            EntityModels.Part(parent, "Udder", new Vector3(0, 11.5f, -7), new Vector3(4, 6, 1), 52, 0, k, sharedMat, 19, 1f)
                .transform.localRotation = Quaternion.Euler(90, 0, 0);
            EntityModels.Part(parent, "Head", new Vector3(0, 20, 11), new Vector3(8, 8, 6), 0, 0, k, sharedMat, 19, 1f);
            // The muzzle is added only when the temperate cow texture is the one that loaded.
            if (tex.EndsWith("temperate_cow"))
                EntityModels.Part(parent, "Muzzle", new Vector3(0, 17.5f, 14.5f), new Vector3(6, 3, 1), 1, 33, k, sharedMat, 19, 1f);
            EntityModels.Part(parent, "HornR", new Vector3(-4.5f, 23.5f, 11.5f), new Vector3(1, 3, 1), 22, 0, k, sharedMat, 19, 1f);
            EntityModels.Part(parent, "HornL", new Vector3(4.5f, 23.5f, 11.5f), new Vector3(1, 3, 1), 22, 0, k, sharedMat, 19, 1f);
            // Hip at 12 with legs 12 tall puts the hooves at 0; the legs are 4 apart left to right
            // and set at z 6 and -7.
            PigAI.Legs(parent, k, sharedMat, 12, 4, 6, -7, new Vector3(4, 12, 4), 0, 16);
        }
    }
}
