using System;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using LethalLib.Modules;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LethalMinecraft
{
    /// Endermite: a small, fast mob of four box segments that may spawn where an ender
    /// pearl lands. Earns only a little xp and drops nothing.
    public class EndermiteAI : MinecraftMobAI
    {
        public static EnemyType Type;
        /// 0..1 forces the spawn chance after an ender-pearl landing, negative uses the
        /// real 5 % chance.
        public static float DevChance = -1f;
        public static int Spawned;

        protected override string Sound => "endermite";
        protected override float ChaseSpeed => 4.8f;
        protected override float RoamSpeed => 2f;
        protected override int Damage => 10;
        protected override bool HatesLight => false;
        protected override int Xp => 3;
        protected override void ServerDrops(Vector3 at) { } // no loot

        public override void Start()
        {
            // A position below -100 counts as inside.
            SetEnemyOutside(transform.position.y > -100f);
            base.Start();
        }

        /// Roll after an ender-pearl landing.
        public static void ServerMaybeSpawn(Vector3 at)
        {
            if (Type == null || !BlockNet.IsServer) return;
            float chance = DevChance >= 0 ? DevChance : 0.05f;
            // Random.value lies in 0..1, so a chance of 0 never spawns and 1 always does.
            if (Random.value >= chance) return;
            // Set just before spawning so MobSpawns treats this spawn as allowed for one second.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, Type);
            Spawned++;
        }

        public static void Register()
        {
            if (!Plugin.Endermites.Value) return;
            Type = Register<EndermiteAI>("Endermite", "Endermite", "From ender pearls",
                0, 2, 0.4f, 4, 2f, BuildModel, false, 0.6f);
        }

        /// Four box segments laid out along the body axis, each with its own slice of the
        /// texture.
        private static Material sharedMat;
        private static void BuildModel(Transform parent)
        {
            // One texture pixel in world units, passed to each part.
            float u = 0.0625f * BlockWorld.S;
            // The material is built once and shared by every endermite.
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_Endermite", "entity/endermite",
                    new Color(.20f, .12f, .25f), false);
            float z = 3.5f;
            foreach (var (w, h, depth, tex) in new[] {
                (4, 3, 2, 0), (6, 4, 5, 4), (3, 3, 1, 9), (1, 2, 1, 16) })
            {
                // Each segment is centred half its depth behind the previous one's back face, so
                // segments touch without overlap: 3.5 gives centres 2.5, -1, -4 and -5.
                z -= depth / 2f;
                EntityModels.Part(parent, "Seg" + tex, new Vector3(0, h / 2f, z),
                    new Vector3(w, h, depth), 0, tex, u, sharedMat);
                z -= depth / 2f;
            }
        }
    }

    /// Horizontal push on a player that fades out over 0.45 s, fed into the player's
    /// externalForces each frame.
    [HarmonyLib.HarmonyPatch]
    public class Knockback : MonoBehaviour
    {
        private Vector3 push;
        private float left;
        public static int Tosses;

        public static void Toss(PlayerControllerB p, Vector3 horizontal, float up)
        {
            if (p == null) return;
            // Mark the player as falling so the landing is counted.
            p.fallValue = up;
            p.fallValueUncapped = up;
            p.isFallingFromJump = true;
            // One Knockback per player; a new toss replaces the push and restarts the timer rather
            // than adding to it.
            var k = p.GetComponent<Knockback>() ?? p.gameObject.AddComponent<Knockback>();
            k.push = horizontal;
            k.left = 0.45f;
            Tosses++;
            if (Plugin.DevMode.Value) Plugin.Log.LogInfo($"[dev] toss {horizontal} grounded={p.thisController.isGrounded}");
        }

        [HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyLib.HarmonyPrefix]
        static void Apply(PlayerControllerB __instance)
        {
            var k = __instance.GetComponent<Knockback>();
            if (k == null || k.left <= 0f) return;
            // Runs as a prefix to the player's Update, so the force is added before that frame's
            // movement uses externalForces.
            k.left -= Time.deltaTime;
            // The push scales with the time left: at 0.3 s left it is 0.3 / 0.45 of full strength,
            // reaching zero as the timer runs out.
            __instance.externalForces += k.push * Mathf.Clamp01(k.left / 0.45f);
        }
    }
}
