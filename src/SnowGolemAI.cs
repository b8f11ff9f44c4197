using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalMinecraft
{
    // The Snow Golem: built from snow and a pumpkin, it never melees and
    // throws snowballs at monsters instead.
    public class SnowGolemAI : GolemAI
    {
        public static EnemyType Type;
        private static Material sharedMat, headMat;
        protected override string Sound => "snowgolem";
        protected override float ChaseSpeed => 3f;
        protected override float RoamSpeed => 1.4f;
        protected override int Damage => 0;    // just throws, never melees
        protected override int Xp => 0;
        protected override float Reach => 10f;
        protected override float AttackEvery => 1f;

        protected override void ServerAttack(EnemyAI foe)
        {
            // Arms-full lobbed at the foe's chest, with a little loft.
            Vector3 o = transform.position + Vector3.up * 2.2f + transform.forward * 0.4f;
            // Aims one unit above the foe's origin, roughly at the chest, rather than at its feet.
            Vector3 tgt = foe.transform.position + Vector3.up;
            BlockNet.ServerSnowball(o, Snowball.Aim(o, tgt), NoLeash);
        }

        protected override void ServerDrops(Vector3 at)
        {
            // Random.Range on ints excludes the upper bound, so this yields 0 to 15 snowballs, and
            // a roll of 0 drops nothing.
            int n = Random.Range(0, 16);
            if (n > 0 && ModItems.ByKey.TryGetValue("snowball", out Item it))
                ModItems.ServerSpawnStack(it, n, at);
        }

        public static void Register()
        {
            // With golems disabled in the config, Type stays null and the golem is never
            // registered.
            if (!Plugin.Golems.Value) return;
            Type = MinecraftMobAI.Register<SnowGolemAI>("SnowGolem", "Snow Golem",
                "Built from snow and a pumpkin: it throws snowballs at monsters",
                hp: 0, nightlySpawns: 2, despawnSeconds: 2.4f, weight: 6,
                speed: 1.4f, buildModel: BuildModel, enemy: false,
                height: 0.9f, canDie: true);
        }

        // A 2-block golem -- pumpkin head, snow body, stick arms.
        static void BuildModel(Transform parent)
        {
            // One model pixel in world units, a sixteenth of a block, so every part below is sized
            // in pixels.
            float f = 0.0625f * BlockWorld.S;
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_SnowGolem", "entity/snow_golem", new Color(0.95f, 0.95f, 0.97f));

            // Snow block(s), 0-1.
            EntityModels.Part(parent, "Bottom", new Vector3(0f, 6f, 0f), new Vector3(12f, 12f, 12f),
                0, 36, f, sharedMat, 19);
            // Light snow body above it, 1-2.
            EntityModels.Part(parent, "Body", new Vector3(0f, 16f, 0f), new Vector3(10f, 10f, 10f),
                0, 16, f, sharedMat, 19);

            // Carved pumpkin head on top of the body.
            GameObject head = new GameObject("Head");
            head.transform.SetParent(parent, false);
            // The head sits 25 pixels up, over the 12-pixel bottom and the 10-pixel body.
            head.transform.localPosition = new Vector3(0f, 25f, 0f) * f;
            // An 8-pixel cube enlarged by 15%, so the pumpkin is a little wider than the body it
            // sits on.
            head.transform.localScale = Vector3.one * (8f * f * 1.15f);
            head.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.For(Blocks.CarvedPumpkin, 0, 0);
            // The head material is built once and shared by every golem, just like sharedMat.
            if (headMat == null)
            {
                // Lit, with the albedo driving a soft emissive glow.
                headMat = new Material(Atlas.Opaque);
                headMat.SetFloat("_AlbedoAffectEmissive", 1f);
                HDMaterial.SetUseEmissiveIntensity(headMat, true);
                HDMaterial.SetEmissiveColor(headMat, Color.white);
                HDMaterial.SetEmissiveIntensity(headMat, ArmorModels.AmbientEV, UnityEditor.Rendering.HighDefinition.EmissiveIntensityUnit.EV100);
                HDMaterial.ValidateMaterial(headMat);
            }
            MeshRenderer mr = head.AddComponent<MeshRenderer>();
            // The second slot adds the emissive atlas layer over the lit pumpkin.
            mr.sharedMaterials = new[] { headMat, Atlas.Emissive };
            Atlas.NoDecals(mr);
            head.layer = 19;

            // Stick arms out to each side layered on the body's top corners,
            // angled down so they read as held, not flat-spread.
            foreach (var (tag, x, roll) in new[] { ("StickR", -5f, 50f), ("StickL", 5f, -50f) })
            {
                Transform arm = new GameObject(tag).transform;
                arm.SetParent(parent, false);
                // The arms are pinned at body height, 5 pixels either side of centre.
                arm.localPosition = new Vector3(x, 18f, 0f) * f;
                arm.localRotation = Quaternion.Euler(0f, 0f, roll);
                // The part is pushed out by the side's sign so each stick grows away from the body
                // instead of through it.
                EntityModels.Part(arm, "Arm", new Vector3(Mathf.Sign(x) * 5f, 0f, 0f), new Vector3(12f, 2f, 2f),
                    32, 0, f, sharedMat, 19);
            }
        }
    }
}
