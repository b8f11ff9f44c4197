/*
 * Defines the pig mob, passive and tempted by carrots, eating carrots, potatoes and beetroot, and
 * dropping porkchops. Register adds the adult and a half-scale piglet from the same box model.
 * Also holds two helpers that CowAI calls: Legs builds four hanging legs, and Tex picks the first
 * texture name that loads.
 */
using UnityEngine;

namespace LethalMinecraft
{
    public class PigAI : MinecraftMobAI
    {
        public const string Name = "Pig";
        public static EnemyType Type;
        private static Material sharedMat;

        protected override string Sound => "pig";
        protected override bool Passive => true;
        protected override string Tempt => "carrot";
        /// <summary>
        /// Breeding foods are wider than the single tempt item.
        /// </summary>
        protected override string[] Foods => new[] { "carrot", "potato", "beetroot" };
        protected override float RoamSpeed => 1.3f;
        protected override float PanicSpeed => 4.5f;

        protected override void ServerDrops(Vector3 at)
        {
            if (ModItems.ByKey.TryGetValue("raw_porkchop", out Item porkchop))
            {
                // One to three porkchops, since integer Random.Range excludes the top.
                ModItems.ServerSpawnStack(porkchop, Random.Range(1, 4), at);
            }
        }

        public static void Register()
        {
            if (Plugin.PigRarity.Value <= 0)
            {
                return;
            }
            Type = MinecraftMobAI.Register<PigAI>(Name, Name, "Oink. Drops porkchops", Plugin.PigRarity.Value, 2, 1.3f, 4, 1.3f, BuildModel, true, 1.4f, false);
            // The piglet reuses the adult model at half scale.
            MinecraftMobAI.RegisterBaby<PigAI>(Type, "BabyPig", "Piglet", 1, 0.7f, 1.3f, root =>
            {
                BuildModel(root);
                root.localScale = Vector3.one * 0.5f;
            }, true, 0.5f);
        }

        private static void BuildModel(Transform parent)
        {
            float k = 0.0625f * BlockWorld.S;
            if (sharedMat == null)
            {
                // Built on the first model build and then reused by every pig and piglet.
                sharedMat = EntityModels.Material("LMC_Pig", Tex("entity/pig/temperate_pig", "entity/pig/pig"), new Color(0.95f, 0.6f, 0.6f), false);
            }
            EntityModels.Part(parent, "Body", new Vector3(0f, 10f, 0f), new Vector3(10f, 16f, 8f), 28, 8, k, sharedMat, 19, 1f).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            EntityModels.Part(parent, "Head", new Vector3(0f, 12f, 10f), new Vector3(8f, 8f, 8f), 0, 0, k, sharedMat, 19, 1f);
            EntityModels.Part(parent, "Snout", new Vector3(0f, 10.5f, 14.5f), new Vector3(4f, 3f, 1f), 16, 16, k, sharedMat, 19, 1f);
            // Hip 6 and leg height 6 make the legs end at y 0.
            Legs(parent, k, sharedMat, 6f, 3f, 5f, -7f, new Vector3(4f, 6f, 4f), 0, 16);
        }

        /// <summary>
        /// Places four pivots at (±x, hip, front or back), all multiplied by k; positive x gets the
        /// L names. Each leg box is centred half its height below its pivot, so it hangs from the
        /// hip. For the cow, hip 12 and height 12 put the box from y 12 down to 0, so turning a
        /// pivot swings the leg from its top.
        /// </summary>
        public static void Legs(Transform parent, float k, Material mat, float hip, float x, float front, float back, Vector3 size, int u, int v)
        {
            var legs = new[]
            {
                ("LegL", x, front),
                ("LegR", -x, front),
                ("LegBL", x, back),
                ("LegBR", -x, back)
            };
            foreach (var (name, legX, legZ) in legs)
            {
                Transform pivot = new GameObject(name).transform;
                pivot.SetParent(parent, false);
                pivot.localPosition = new Vector3(legX, hip, legZ) * k;
                EntityModels.Part(pivot, "Leg", new Vector3(0f, -size.y / 2f, 0f), size, u, v, k, mat, 19, 1f);
            }
        }

        /// <summary>
        /// Returns the first name whose texture loads. If none load, it still returns names[0], so
        /// it needs at least one name.
        /// </summary>
        public static string Tex(params string[] names)
        {
            foreach (string name in names)
            {
                if (McAssets.LoadTexture(name) != null)
                {
                    return name;
                }
            }
            return names[0];
        }
    }
}
