/*
 * Defines a charging mob that throws the local player it hits, drops porkchops and sometimes
 * leather, and registers a half-scale baby variant. In 20% of cases it asks to be replaced by that
 * baby. Knockback carries the throw: Toss writes upward fall values and stores a horizontal push.
 * A Harmony prefix on PlayerControllerB.Update then feeds that push into externalForces each frame
 * as it fades, and clears the jump-fall flag once the player lands.
 */
using HarmonyLib;
using System;
using UnityEngine;
namespace LethalMinecraft
{
    public class HoglinAI : MinecraftMobAI
    {
        protected override string Sound => "hoglin";
        protected override float ChaseSpeed => 4.8f;
        protected override float RoamSpeed => 1.4f;
        protected override int Damage => 30;
        protected override bool HatesLight => false;
        public static EnemyType Type;
        private static Material sharedMat;

        protected override void OnHitPlayer(GameNetcodeStuff.PlayerControllerB p)
        {
            // Runs only on the client whose own player was hit, since Toss changes that player's
            // controller state directly.
            if (p != GameNetworkManager.Instance?.localPlayerController) return;
            // Zeroing y keeps the push horizontal. If both positions match, normalized gives a
            // zero vector, so only the upward part applies.
            Vector3 away = p.transform.position - transform.position; away.y = 0;
            Knockback.Toss(p, away.normalized * 6f, 11f);
        }

        protected override void ServerDrops(UnityEngine.Vector3 at)
        {
            if (ModItems.ByKey.TryGetValue("raw_porkchop", out var meat))
                ModItems.ServerSpawnStack(meat, UnityEngine.Random.Range(2, 5), at);
            if (UnityEngine.Random.value < 0.5f && ModItems.ByKey.TryGetValue("leather", out var l)) ModItems.ServerSpawnStack(l, 1, at);
        }
        public static void Register()
        {
            if (!Plugin.NetherHoglins.Value) return;
            Type = Register<HoglinAI>("Hoglin", "Hoglin", "Charges; tosses you up", 0, 8,2f, 3, 1.4f, BuildModel, false, 2.4f, false);
            // The baby reuses the adult model builder and then halves the root scale.
            BabyHoglinAI.BabyType = RegisterBaby<BabyHoglinAI>(Type, "BabyHoglin", "Baby Hoglin", 8, 1f, 1.8f, b => { BuildModel(b); b.localScale = Vector3.one * 0.5f; }, false, 1.2f);
        }
        /// <summary>
        /// Returning null means the hoglin is not replaced.
        /// </summary>
        protected override EnemyType ReplaceWith() => UnityEngine.Random.value < 0.2f ? BabyHoglinAI.BabyType : null;
        protected override bool VariesInNether => true;
        private static void BuildModel(Transform parent)
        {
            // Uses 90% of the usual per-pixel size, so every part below is slightly smaller.
            float u = 0.0625f * BlockWorld.S*0.9f;
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Hoglin", "entity/hoglin/hoglin", new Color(0.6f, 0.4f, 0.35f));
            EntityModels.Part(parent, "Body", new Vector3(0f, 17f, 0f), new Vector3(16f, 14f, 26f), 1, 1, u, sharedMat);
            EntityModels.Part(parent, "Mane", new Vector3(0f, 26f, 4.5f), new Vector3(0f, 10f, 19f), 90, 33, u, sharedMat);
            Transform head = new GameObject("Head").transform; head.SetParent(parent, false);
            head.localPosition = new Vector3(0f, 22f, 12f) * u; head.localRotation = Quaternion.Euler(50f, 0f, 0f);
            EntityModels.Part(head, "Skull", new Vector3(0f, 0f, 9.5f), new Vector3(14f, 6f, 19f), 61, 1, u, sharedMat);
            // Each ear pivots at the side of the head. Mathf.Sign(x) pushes the ear box outward
            // from its pivot, and the opposite tilts mirror the pair.
            foreach (var (name, x, tu, tv, tilt) in new[] { ("EarR", -6f, 1, 1, 40f), ("EarL", 6f, 1, 6, -40f) })
            {
                Transform ear = new GameObject(name).transform; ear.SetParent(head, false);
                ear.localPosition = new Vector3(x, 2f, 3f) * u; ear.localRotation = Quaternion.Euler(0f, 0f, tilt);
                EntityModels.Part(ear, "Ear", new Vector3(Mathf.Sign(x) * 3f, 0.5f, 0f), new Vector3(6f, 1f, 4f), tu, tv, u, sharedMat);
            }
            foreach (var (name, x, tu) in new[] { ("HornR", -7f, 10), ("HornL", 7f, 1) })
                EntityModels.Part(head, name, new Vector3(x, 3.5f, 12f), new Vector3(2f, 11f, 2f), tu, 13, u, sharedMat);
            foreach (var (name, x, y, z, s, h, tu, tv) in new[]
            {
                ("LegR", -4f, 14f, 8.5f, 6, 14, 66, 42), ("LegL", 4f, 14f, 8.5f, 6, 14, 41, 42),
                ("LegBR", -5f, 11f, -10f, 5, 11, 21, 45), ("LegBL", 5f, 11f, -10f, 5, 11, 0, 45),
            })
            {
                // Each leg pivot sits at hip height, and the box hangs h/2 below it so its top
                // meets the pivot.
                Transform leg = new GameObject(name).transform; leg.SetParent(parent, false);
                leg.localPosition = new Vector3(x, y, z) * u;
                EntityModels.Part(leg, "Leg", new Vector3(0f, -h / 2f, 0f), new Vector3(s, h, s), tu, tv, u, sharedMat);
            }
        }
    }
    [HarmonyPatch]
    public class Knockback : MonoBehaviour
    {
        /// <summary>
        /// Horizontal force added to the player's externalForces while the push is active.
        /// </summary>
        Vector3 push;
        /// <summary>
        /// Seconds of push remaining. It counts down from 0.45.
        /// </summary>
        float left;
        public static int Tosses;
        public static void Toss(GameNetcodeStuff.PlayerControllerB p, Vector3 horizontal, float up)
        {
            if (p == null) return;
            p.fallValue = up; p.fallValueUncapped = up; p.isFallingFromJump = true;
            // Reusing an existing component lets a second toss restart the push instead of adding
            // a second one.
            var k = p.GetComponent<Knockback>() ?? p.gameObject.AddComponent<Knockback>();
            k.push = horizontal; k.left = 0.45f; k.tossed = true; k.tossedAt = Time.time;
            Tosses++;
            if (Plugin.DevMode.Value) Plugin.Log.LogInfo($"[dev] toss {k.push} grounded={p.thisController.isGrounded}");
        }
        bool tossed; float tossedAt;
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")][HarmonyPrefix]
        static void Apply(GameNetcodeStuff.PlayerControllerB __instance)
        {
            var k = __instance.GetComponent<Knockback>(); if (k == null) return;
            // The 0.2-second guard keeps the player's grounded state at the moment of the toss
            // from clearing the jump-fall flag straight away.
            if (k.tossed && __instance.thisController.isGrounded && Time.time - k.tossedAt > 0.2f)
            { k.tossed = false; __instance.isFallingFromJump = false; }
            if (k.left <= 0) return;
            k.left -= Time.deltaTime;
            // The push fades linearly: full strength at 0.45 s left, and half at 0.225 s.
            __instance.externalForces += k.push * Mathf.Clamp01(k.left / 0.45f);
        }   
    }
}
