/*
 * Configures a small, fast Minecraft mob with no drops on top of MinecraftMobAI. The server spawns
 * it by chance through ServerMaybeSpawn and removes it 120 seconds after its first Update unless
 * ShipMobs.NameOf returns a name for it. Register creates the EnemyType only when the Endermites
 * setting is on. BuildModel assembles the body from four boxes laid end to end.
 */
using System;
using UnityEngine;
namespace LethalMinecraft
{
    public class EndermiteAI : MinecraftMobAI
    {
        protected override string Sound => "endermite";
        protected override float ChaseSpeed => 4.8f;
        protected override float RoamSpeed => 2f;
        protected override int Damage => 10;
        protected override bool HatesLight => false;
        public static EnemyType Type;

        protected override int Xp => 3;
        protected override void ServerDrops(Vector3 at) { }
        float bornAt = -1f;
        public static int Spawned, Despawned;
        public static float DevChance = -1f;
        public override void Update()
        {
            base.Update();
            // The -1 sentinel makes the lifetime clock start on the first Update rather than when
            // the object is constructed.
            if (bornAt < 0) bornAt = Time.time;
            if (IsServer && !isEnemyDead && Time.time - bornAt > 120f && ShipMobs.NameOf(this) == null)
            { Despawned++; KillEnemyOnOwnerClient(true); }
        }
        public override void Start()
        {
            // The outside flag comes from spawn height, with anything above y = -100 counted as
            // outside, and it is set before base.Start runs.
            SetEnemyOutside(transform.position.y > -100f);
            base.Start();
        }

        public static void ServerMaybeSpawn(Vector3 at)
        {
            // Does nothing if Register never set Type or if this is not the server. A negative
            // DevChance falls back to a 5% roll, while DevChance 0.5 gives a 50% roll.
            if (Type == null || !BlockNet.IsServer || UnityEngine.Random.value >= (DevChance >= 0 ? DevChance : 0.05f)) return;
            // Opens a one-second window in MobSpawns.DevSpawnUntil just before the spawn call.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(at, UnityEngine.Random.Range(0f, 360f), -1, Type);
            Spawned++;
        }

        public static void Register()
        {
            if (!Plugin.Endermites.Value) return;
            Type = Register<EndermiteAI>("Endermite", "Endermite", "From ender pearls", 0, 2, 0.4f, 4, 2f, BuildModel, false, 0.6f, false);
        }
        static Material sharedMat;
        private static void BuildModel(Transform parent)
        {
            float u = 0.0625f * BlockWorld.S;
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Endermite", "entity/endermite", new Color(0.2f, 0.12f, 0.25f));
            float z = 3.5f;
            // Each segment is centred half its depth behind the previous one's back face. Starting
            // at z = 3.5, the centres fall at 2.5, -1, -4 and -5.5 is never reached, with -5 as
            // the last centre, so the boxes touch without overlapping.
            foreach (var (w, h, d, seg) in new[] { (4, 3, 2, 0), (6, 4, 5, 4), (3, 3, 1, 9), (1, 2, 1, 16) })
            { z -= d / 2f; EntityModels.Part(parent, "Seg" + seg, new Vector3(0f, h / 2f, z), new Vector3(w, h, d), 0, seg, u, sharedMat); z -= d / 2f; }
        }
    }
}
