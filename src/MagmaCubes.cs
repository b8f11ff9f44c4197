/*
 * Magma cubes in three sizes share one class, and the two subclasses only change CubeSize (4, 2 or
 * 1), from which damage, XP, drops, the next size down and model scale all follow. Each frame
 * Update advances a hop cycle, lets the agent move only during the airborne part of it and lifts
 * and stretches the sliced model to match. When one dies on the server, a size above 1 spawns two
 * to four of the next size near the body. Register creates the three enemy types that Smaller
 * hands out.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    // Magma cubes, which hop toward whoever they hunt. Killed, a big or medium one splits into two
    // to four of the next size down and sometimes leaves magma cream.
    public class MagmaCubeAI : MinecraftMobAI
    {
        public static EnemyType Big, Medium, Small;

        float hopPhase;
        /// <summary>
        /// Filled in Start from the model's Slice0 to Slice7 children; any that are not found stay
        /// null and Update skips them.
        /// </summary>
        readonly Transform[] slices = new Transform[8];
        public static int Splits;

        protected override string Sound => "magma";
        protected override float ChaseSpeed => 4f;
        protected override float RoamSpeed => 1.4f;
        protected virtual int CubeSize => 4;
        protected override int Damage => CubeSize == 4 ? 30 : CubeSize == 2 ? 20 : 10;
        /// <summary>
        /// For size 4 this is Medium and otherwise Small; it is only read when CubeSize is above 1.
        /// </summary>
        protected virtual EnemyType Smaller => CubeSize == 4 ? Medium : Small;
        protected override int Xp => CubeSize; // 4 / 2 / 1
        // What a dying one leaves beside the splitting.
        protected virtual string SmallDrop => "magma_cream";
        protected virtual int SmallDropCount => 0; // the small ones on their own leave nothing
        protected virtual int BigDropCount => Random.value < 0.25f ? 1 : 0; // the big one, occasionally

        public override void Start()
        {
            base.Start();
            var model = transform.Find("Model");
            if (model != null) for (int i = 0; i < 8; i++) slices[i] = model.Find("Slice" + i);
            // A random starting phase keeps cubes spawned together from hopping in step.
            hopPhase = Random.value;
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            // Hops faster while chasing, and only moves while in the air.
            bool chasing = currentBehaviourStateIndex == 1;
            // One hop lasts 0.75 s while chasing and 1.4 s otherwise, and the cube is aloft for
            // the first 45% of it, so about 0.34 s or 0.63 s.
            hopPhase += Time.deltaTime / (chasing ? 0.75f : 1.4f);
            float p = hopPhase % 1f;
            bool aloft = p < 0.45f;
            // Only the owner sets the speed. While chasing in the air it is 4 × 2 = 8; on the
            // ground it is 0.05, which all but stops it.
            if (IsOwner && agent != null)
                agent.speed = aloft ? (chasing ? ChaseSpeed : RoamSpeed) * 2 : 0.05f;

            // Rises from 0 to 1 and back over the airborne part, peaking at p = 0.225.
            float arc = aloft ? Mathf.Sin(p / 0.45f * Mathf.PI) : 0f;
            float sliceH = 0.0625f * BlockWorld.S * CubeSize / 2;
            var model = transform.Find("Model");
            // At the peak a big cube lifts by 1 × 0.5 × 4 × 0.35 = 0.7.
            if (model != null) model.localPosition = Vector3.up * arc * 0.5f * CubeSize * 0.35f;
            for (int i = 0; i < 8; i++)
                if (slices[i] != null) slices[i].localPosition = new Vector3(0, (7.5f - i) * sliceH * (1 + arc * 0.6f), 0);
        }

        protected override void ServerDrops(Vector3 at)
        {
            // Big and medium cubes both roll BigDropCount before splitting.
            if (CubeSize > 1)
            {
                int nuggets = BigDropCount;
                if (nuggets > 0 && ModItems.ByKey.TryGetValue(SmallDrop, out var it)) ModItems.ServerSpawnStack(it, nuggets, at);
                var smaller = Smaller;
                // The upper bound is exclusive, so the count is 2, 3 or 4.
                int n = Random.Range(2, 5);
                MobSpawns.DevSpawnUntil = Time.time + 1; // lets the split through for a second
                for (int i = 0; i < n && smaller != null; i++)
                {
                    var p = at + new Vector3(Random.Range(-0.6f, 0.6f), 0, Random.Range(-0.6f, 0.6f));
                    // With no nav mesh within 2 units, the jittered point is used as it is.
                    if (UnityEngine.AI.NavMesh.SamplePosition(p, out var hit, 2f, -1)) p = hit.position;
                    RoundManager.Instance.SpawnEnemyGameObject(p, Random.Range(0f, 360f), -1, smaller);
                }
                Splits += n;
            }
            else if (SmallDropCount > 0 && ModItems.ByKey.TryGetValue(SmallDrop, out var it2))
                ModItems.ServerSpawnStack(it2, SmallDropCount, at);
        }

        public static void Register()
        {
            if (!Plugin.NetherMagmaCubes.Value) return;
            // When the config is off these stay null, and the split loop then spawns nothing
            // because it stops on a null Smaller.
            Big = Register<MagmaCubeAI>("MagmaCube", "Magma Cube", "Splits when killed",
                MinLevel: 0, MaxSpanwCount: 4, StartingSpeed: 2.8f, PowerLevel: 4,
                RoamSpeed: 1.4f, BuildModel: b => BuildModel(b, 4), IsOutside: false, size: 2.8f);
            Medium = Register<MagmaCubeMediumAI>("MagmaCubeMedium", "Magma Cube", "Splits when killed",
                MinLevel: 0, MaxSpanwCount: 2, StartingSpeed: 1.4f, PowerLevel: 8,
                RoamSpeed: 1.4f, BuildModel: b => BuildModel(b, 2), IsOutside: false, size: 1.4f);
            Small = Register<MagmaCubeSmallAI>("MagmaCubeSmall", "Magma Cube", "Small",
                MinLevel: 0, MaxSpanwCount: 1, StartingSpeed: 0.7f, PowerLevel: 16,
                RoamSpeed: 1.4f, BuildModel: b => BuildModel(b, 1), IsOutside: false, size: 0.7f);
        }

        // Eight stacked slices and a core, from the magma cube texture, scaled by the cube's size.
        static Material sharedMat;
        static void BuildModel(Transform parent, int size)
        {
            // Grows linearly with size, so the big model is four times the small one.
            float sliceH = 0.0625f * BlockWorld.S * size / 2;
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_MagmaCube", "entity/slime/magmacube", new Color(0.35f, 0.08f, 0.02f));
            for (int i = 0; i < 8; i++)
            {
                // The first four slices read from column 0 and the rest from column 32, each 9
                // pixels further down; i = 5 gives (32, 9).
                int dx = i < 4 ? 0 : 32, dy = (i < 4 ? i : i - 4) * 9;
                EntityModels.Part(parent, "Slice" + i, new Vector3(0, 7.5f - i, 0), new Vector3(8, 1, 8), dx, dy, sliceH, sharedMat, inflate:19, perPixel:1);
            }
            EntityModels.Part(parent, "Core", new Vector3(0, 4, 0), new Vector3(4, 4, 4), 24, 40, sliceH, sharedMat, inflate:19, perPixel:1);
        }
    }

    /// <summary>
    /// The sizes differ only in CubeSize; everything else comes from the base class.
    /// </summary>
    public class MagmaCubeMediumAI : MagmaCubeAI { protected override int CubeSize => 2; }
    public class MagmaCubeSmallAI : MagmaCubeAI { protected override int CubeSize => 1; }
}
