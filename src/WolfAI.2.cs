using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    // Pet tamed with a bone. Wild, it only goes after the player who hit it; tamed, it fights
    // the mob its owner last hit, else the nearest hostile mob targeting the owner.
    public class WolfAI : PetAI
    {
        /// <summary>
        /// Name doubles as the registered enemy name and its display name.
        /// </summary>
        public const string Name = "Wolf";
        public static EnemyType Type;

        // Server-side record of the last mob each player hit and when, fed by the Harmony postfix below.
        public static readonly Dictionary<ulong, (EnemyAI mob, float at)> LastHitBy = new();

        private EnemyAI fight;
        private float biteAt;
        /// <summary>
        /// ulong.MaxValue stands for no one: no player's id matches it until the wild wolf is hit.
        /// </summary>
        private ulong angryAt = ulong.MaxValue;

        // Wild and tame coats, shared by every wolf.
        private static Material wildMat, tameMat;

        protected override string Sound => "wolf";
        protected override string[] Food => new[] { "bone" };
        protected override float ChaseSpeed => 5.5f;
        protected override float RoamSpeed => 1.6f;
        protected override int Damage => 15;

        // While wild it only wants the player who last hit it.
        protected override void ServerDrops(Vector3 at) { }
        protected override bool Wants(PlayerControllerB p)
        {
            return !Tamed && p != null && p.actualClientId == angryAt;
        }
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // A wild wolf turns on whoever hit it.
            if (!Tamed && playerWhoHit != null) angryAt = playerWhoHit.actualClientId;
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }
        protected override bool TamedAI(PlayerControllerB owner)
        {
            // Pick again when the target is gone, dead or more than 18 units from the owner, so
            // the wolf never chases a fight far from its owner.
            if (fight == null || fight.isEnemyDead ||
                Vector3.Distance(fight.transform.position, owner.transform.position) > 18f)
                fight = Pick(owner);
            // With no target it returns false. True means this method steered the wolf this frame.
            if (fight == null) return false;
            agent.speed = ChaseSpeed;
            SetDestinationToPosition(fight.transform.position, false);
            // Bites land within 1.9 units, at most once per second through biteAt.
            if (Vector3.Distance(transform.position, fight.transform.position) < 1.9f && Time.time >= biteAt)
            {
                biteAt = Time.time + 1f;
                Sounds.Play("wolf.hit", transform.position + Vector3.up * 0.6f, 0.8f,
                    Random.Range(0.9f, 1.1f), 16f);
                // The bite is credited to the owner.
                fight.HitEnemyOnLocalClient(1, transform.forward, owner, true, -1);
            }
            return true;
        }

        // The mob the owner hit within the last 10 seconds (unless it is the owner's own tamed
        // pet), else the closest killable, non-passive mob targeting the owner within 14 units.
        private EnemyAI Pick(PlayerControllerB owner)
        {
            EnemyAI best = null;
            // Only mobs closer than 14 units to the owner can replace this starting distance.
            float bd = 14f;
            // A hit counts for 10 seconds: hit at 100 s, the wolf joins until 110 s. A hit on
            // itself or on one of the owner's own tamed pets is ignored, so a stray swing never
            // sets the wolf on them.
            if (LastHitBy.TryGetValue(owner.actualClientId, out var note) && note.mob != null &&
                !note.mob.isEnemyDead && Time.time - note.at < 10f && note.mob != this &&
                !(note.mob is PetAI opet && opet.Tamed && opet.Owner == owner.actualClientId))
                return note.mob;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                // Pets of any owner, dead mobs and mobs that cannot die are never picked.
                if (e == null || e == this || e.isEnemyDead || !e.enemyType.canDie || e is PetAI) continue;
                if (e is MinecraftMobAI m && m.IsPassive) continue;
                // Only mobs already targeting the owner count.
                if (e.targetPlayer != owner) continue;
                float d = Vector3.Distance(e.transform.position, owner.transform.position);
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }

        // Postfix on every mob's HitEnemy. On the server, records which mob each player hit
        // last, so Pick can join in; pets are not recorded.
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemy))]
        [HarmonyPostfix]
        private static void Noted(EnemyAI __instance, PlayerControllerB playerWhoHit)
        {
            // One entry per player, overwritten on each hit and never removed. Pick filters stale
            // entries by time and death.
            if (playerWhoHit != null && BlockNet.IsServer && __instance is not PetAI)
                LastHitBy[playerWhoHit.actualClientId] = (__instance, Time.time);
        }

        // Swaps the coat between wild and tame.
        public override void Receive(bool tamed, ulong owner, bool sitting)
        {
            base.Receive(tamed, owner, sitting);
            // A null material leaves the current coat, since SetSkin returns early.
            SetSkin(tamed ? tameMat : wildMat);
        }
        private void SetSkin(Material m)
        {
            var model = transform.Find("Model");
            if (model == null || m == null) return;
            // Includes inactive renderers. sharedMaterial points every part at the one material
            // shared by all wolves.
            foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = m;
        }

        public static void Register()
        {
            // A rarity of zero or less skips registration and leaves Type null.
            if (Plugin.WolfRarity.Value <= 0) return;
            Type = MinecraftMobAI.Register<WolfAI>(Name, Name, "Tame it with a bone",
                Plugin.WolfRarity.Value, 4, 1.3f, 3, 1.6f, BuildModel, true, 1.3f, false);
        }

        private static void BuildModel(Transform parent)
        {
            // One model unit is 1/16 of BlockWorld.S.
            float k = 0.0625f * BlockWorld.S;
            if (wildMat == null)
                wildMat = EntityModels.Material("LMC_Wolf", "entity/wolf/wolf", new Color(0.75f, 0.72f, 0.70f));
            if (tameMat == null)
                tameMat = EntityModels.Material("LMC_WolfTame", "entity/wolf/wolf_tame", new Color(0.8f, 0.78f, 0.75f));
            // Every wolf is built wild. Receive swaps in the tame coat.
            Material mat = wildMat;
            EntityModels.Part(parent, "Head", new Vector3(0, 10.5f, 7), new Vector3(6, 6, 4), 0, 0, k, mat);
            EntityModels.Part(parent, "EarL", new Vector3(2, 14.5f, 6.5f), new Vector3(2, 2, 1), 16, 14, k, mat);
            EntityModels.Part(parent, "EarR", new Vector3(-2, 14.5f, 6.5f), new Vector3(2, 2, 1), 16, 14, k, mat);
            EntityModels.Part(parent, "Nose", new Vector3(0, 9, 10), new Vector3(3, 3, 4), 0, 10, k, mat);
            EntityModels.Part(parent, "Body", new Vector3(0, 10, -4.5f), new Vector3(6, 9, 6), 18, 14, k, mat)
                .transform.localRotation = Quaternion.Euler(90, 0, 0);
            EntityModels.Part(parent, "Mane", new Vector3(0, 10.5f, 3), new Vector3(8, 6, 7), 21, 0, k, mat)
                .transform.localRotation = Quaternion.Euler(90, 0, 0);
            // The tail hangs from its own pivot, tilted up.
            var tail = new GameObject("Tail").transform;
            tail.SetParent(parent, false);
            tail.localPosition = new Vector3(0, 12, -8) * k;
            tail.localRotation = Quaternion.Euler(36, 0, 0);
            EntityModels.Part(tail, "Tail", new Vector3(0, -4, 0), new Vector3(2, 8, 2), 9, 18, k, mat);
            // Front legs sit at z 4 and hind legs at z -7. Each pivot is at hip height 8, and the
            // 8-long part is centred 4 below it.
            foreach (var (name, x, z) in new[] { ("LegL", 1.5f, 4f), ("LegR", -1.5f, 4f), ("LegBL", 1.5f, -7f), ("LegBR", -1.5f, -7f) })
            {
                var leg = new GameObject(name).transform;
                leg.SetParent(parent, false);
                leg.localPosition = new Vector3(x, 8, z) * k;
                EntityModels.Part(leg, "Leg", new Vector3(0, -4, 0), new Vector3(2, 8, 2), 0, 18, k, mat);
            }
        }
    }
}
