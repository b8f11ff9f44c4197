/*
 * Defines the cow mob: passive, tempted by wheat, milked with an empty bucket into a milk bucket,
 * and dropping beef and leather when killed. Register creates the adult type and a calf type that
 * reuses the same box model at half scale. The model's single material is built once and shared by
 * every cow and calf.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    public class CowAI : MinecraftMobAI
    {
        public const string Name = "Cow";
        /// <summary>
        /// Set by Register; stays null when the configured rarity is zero or below.
        /// </summary>
        public static EnemyType Type;
        public static int Milked;
        private static Material sharedMat;

        protected override string Sound => "cow";
        protected override bool Passive => true;
        protected override string Tempt => "wheat";
        protected override float RoamSpeed => 1.2f;
        protected override float PanicSpeed => 4.2f;

        /// <summary>
        /// The tip checks only the key "bucket", so a full bucket still shows "Milk", while
        /// ServerUse then passes it to the base behaviour.
        /// </summary>
        public override string UseTip(string heldKey)
        {
            if (heldKey == "bucket")
            {
                return "Milk";
            }
            return base.UseTip(heldKey);
        }

        public override void ServerUse(PlayerControllerB p, GrabbableObject held)
        {
            if (held is BucketItem bucket && !bucket.Full)
            {
                // Creative players keep their empty bucket but still receive the milk bucket.
                if (!GameModes.IsCreative(p.actualClientId))
                {
                    bucket.ServerUseUp(p, 1);
                }
                Inventory.ServerSpawnFor(p.actualClientId, "milk_bucket", 1, true, -1);
                BlockNet.ServerSound(transform.position + Vector3.up, "cow.milk", 0.8f, 1f);
                // Server-side count of milkings, never reset here.
                Milked++;
                return;
            }
            base.ServerUse(p, held);
        }

        protected override void ServerDrops(Vector3 at)
        {
            if (ModItems.ByKey.TryGetValue("raw_beef", out Item beef))
            {
                // Integer Random.Range excludes the top, so beef is 1 to 3.
                ModItems.ServerSpawnStack(beef, Random.Range(1, 4), at);
            }
            // Leather is 0 to 2, and nothing is spawned on 0.
            int leatherCount = Random.Range(0, 3);
            if (leatherCount > 0 && ModItems.ByKey.TryGetValue("leather", out Item leather))
            {
                ModItems.ServerSpawnStack(leather, leatherCount, at);
            }
        }

        public static void Register()
        {
            // Skips both the adult and the calf when the configured rarity is zero or below.
            if (Plugin.CowRarity.Value <= 0)
            {
                return;
            }
            Type = MinecraftMobAI.Register<CowAI>(Name, Name, "Moo. Drops beef and leather", Plugin.CowRarity.Value, 2, 2f, 4, 1.2f, BuildModel, true, 1.6f, false);
            // The calf builds the adult model, then scales its root to half.
            MinecraftMobAI.RegisterBaby<CowAI>(Type, "BabyCow", "Calf", 1, 1f, 1.2f, root =>
            {
                BuildModel(root);
                root.localScale = Vector3.one * 0.5f;
            }, true, 0.5f);
        }

        private static void BuildModel(Transform parent)
        {
            // One sixteenth of a block, so part sizes read as texture pixels: the 12-unit-wide
            // body is 0.75 of a block.
            float k = 0.0625f * BlockWorld.S;
            // Uses the temperate texture when it loads and falls back to the plain one otherwise.
            string texture = PigAI.Tex("entity/cow/temperate_cow", "entity/cow/cow");
            if (sharedMat == null)
            {
                sharedMat = EntityModels.Material("LMC_Cow", texture, new Color(0.3f, 0.22f, 0.15f), false);
            }
            EntityModels.Part(parent, "Body", new Vector3(0f, 17f, -1f), new Vector3(12f, 18f, 10f), 18, 4, k, sharedMat, 19, 1f).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            EntityModels.Part(parent, "Udder", new Vector3(0f, 11.5f, -7f), new Vector3(4f, 6f, 1f), 52, 0, k, sharedMat, 19, 1f).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            EntityModels.Part(parent, "Head", new Vector3(0f, 20f, 11f), new Vector3(8f, 8f, 6f), 0, 0, k, sharedMat, 19, 1f);
            // The muzzle is added only with the temperate texture.
            if (texture.EndsWith("temperate_cow"))
            {
                EntityModels.Part(parent, "Muzzle", new Vector3(0f, 17.5f, 14.5f), new Vector3(6f, 3f, 1f), 1, 33, k, sharedMat, 19, 1f);
            }
            EntityModels.Part(parent, "HornR", new Vector3(-4.5f, 23.5f, 11.5f), new Vector3(1f, 3f, 1f), 22, 0, k, sharedMat, 19, 1f);
            EntityModels.Part(parent, "HornL", new Vector3(4.5f, 23.5f, 11.5f), new Vector3(1f, 3f, 1f), 22, 0, k, sharedMat, 19, 1f);
            // Hip 12 and leg height 12 make the legs reach from the body down to y 0.
            PigAI.Legs(parent, k, sharedMat, 12f, 4f, 6f, -7f, new Vector3(4f, 12f, 4f), 0, 16);
        }
    }
}
