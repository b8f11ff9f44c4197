using System;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// A hopping cube that splits on death. This base type is the big size 4; subclasses override
    /// CubeSize for 2 and 1.
    /// </summary>
    public class MagmaCubeAI : MinecraftMobAI
    {
        public static EnemyType Big, Medium, Small;
        protected virtual int CubeSize => 4;
        /// <summary>
        /// Size 4 splits into Medium and size 2 into Small; size 1 never splits, so its value is
        /// unused.
        /// </summary>
        protected virtual EnemyType Smaller => CubeSize == 4 ? Medium : Small;
        float hopPhase;
        readonly Transform[] slices = new Transform[8];
        protected virtual string SmallDrop => "magma_cream";             // what a tiny one leaves instead of splitting
        protected virtual int SmallDropCount => 0;                       // a small one leaves none
        protected virtual int BigDropCount =>
            UnityEngine.Random.value < 0.25f ? 1 : 0;                    // 0-1 magma cream, a 25% chance

        protected override int Xp => CubeSize;
        protected override string Sound => "magma";
        protected override float ChaseSpeed => 4f;
        protected override float RoamSpeed => 1.4f;
        protected override int Damage => CubeSize == 4 ? 30 : CubeSize == 2 ? 20 : 15;   // hot blocks hurt, especially a big one

        // how high it hops: a jump of 0.42 + size*0.1, relative to one of 0.42
        protected virtual float HopHeight
        {
            // 0.17639999 is 0.42 squared. Size 4 gives 0.82² / 0.1764 ≈ 3.81; size 1 gives about
            // 1.53.
            get { float v = (0.42f + 0.1f * CubeSize); return v * v / 0.17639999f; }
        }

        public override void Start()
        {
            base.Start();
            Transform model = transform.Find("Model");
            if (model != null) for (int i = 0; i < 8; i++) slices[i] = model.Find("Slice" + i);
            hopPhase = UnityEngine.Random.value;     // cubes do not all hop together
        }

        // a hop per phase: the mob only moves while it is off the ground and stands still while it is
        // down, which is what reads as hopping rather than sliding
        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            bool chasing = currentBehaviourStateIndex == 1;
            float period = chasing ? 0.75f : 1.4f;
            hopPhase += Time.deltaTime / period;
            // Airborne for the first 45% of each period, for example about 0.34 s of each 0.75 s
            // hop while chasing.
            float phase = hopPhase % 1f;
            bool airborne = phase < 0.45f;
            if (IsOwner && agent != null)
                agent.speed = airborne ? (chasing ? ChaseSpeed : RoamSpeed) * 2f : 0.05f;
            // Rises from 0 to 1 and back to 0 over the airborne part, and stays 0 on the ground.
            float arch = airborne ? Mathf.Sin(phase / 0.45f * Mathf.PI) : 0f;
            // the whole cube rises and falls while the slices spread apart with it
            float cubePx = 0.0625f * BlockWorld.S * CubeSize * 0.5f;        // one model pixel, as in BuildModel
            Transform model = transform.Find("Model");
            if (model != null) model.localPosition = Vector3.up * arch * 0.5f * CubeSize * 0.35f * HopHeight;
            for (int i = 0; i < 8; i++)
                if (slices[i] != null) slices[i].localPosition = new Vector3(0f, (7.5f - i) * cubePx * (1f + arch * 0.6f), 0f);
        }

        // a big or medium one may drop cream and splits into 2-4 of the next size down; the smallest
        // one only drops
        protected override void ServerDrops(Vector3 at)
        {
            if (CubeSize > 1)
            {
                int cream = BigDropCount;
                if (cream > 0 && ModItems.ByKey.TryGetValue(SmallDrop, out Item item)) ModItems.ServerSpawnStack(item, cream, at);
                EnemyType smaller = Smaller;
                // The integer range excludes its upper bound, so this gives 2 to 4.
                int count = UnityEngine.Random.Range(2, 5);          // 2-4 of them
                MobSpawns.DevSpawnUntil = Time.time + 1f;
                for (int i = 0; i < count; i++)
                {
                    // A size that was not registered leaves this null, and then nothing is
                    // spawned.
                    if (smaller == null) break;
                    Vector3 spawn = at + new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0f, UnityEngine.Random.Range(-0.6f, 0.6f));
                    // Snaps to navmesh of any area within 2 units; otherwise it spawns at the raw
                    // offset.
                    if (NavMesh.SamplePosition(spawn, out NavMeshHit hit, 2f, -1)) spawn = hit.position;
                    RoundManager.Instance.SpawnEnemyGameObject(spawn, UnityEngine.Random.Range(0f, 360f), -1, smaller);
                }
                Splits += count;
            }
            else
            {
                int cream = SmallDropCount;
                if (cream > 0 && ModItems.ByKey.TryGetValue(SmallDrop, out Item item)) ModItems.ServerSpawnStack(item, cream, at);
            }
        }
        public static int Splits;

        static Material sharedMat;
        public static void Register()
        {
            if (!Plugin.NetherMagmaCubes.Value) return;
            Big = Register<MagmaCubeAI>("MagmaCube", "Magma Cube", "Splits when killed", 0, 4, 2.8f, 4, 1.4f,
                b => BuildModel(b, 4), false, 2.8f);
            Medium = Register<MagmaCubeMediumAI>("MagmaCubeMedium", "Magma Cube", "Splits when killed", 0, 2, 1.4f, 8, 1.4f,
                b => BuildModel(b, 2), false, 1.4f);
            Small = Register<MagmaCubeSmallAI>("MagmaCubeSmall", "Magma Cube", "Small",
                0, 1, 0.7f, 16, 1.4f, b => BuildModel(b, 1), false, 0.7f);
        }

        // an 8x8x8 cube built from eight 8x1x8 slices, each at its own height, with a core inside
        static void BuildModel(Transform parent, int size)
        {
            // For size 4 this is twice the base pixel, so the 8-pixel cube spans 4 blocks' worth
            // of model pixels.
            float pix = 0.0625f * BlockWorld.S * size * 0.5f;        // 8/16 of a block, scaled like everything else
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_MagmaCube", "entity/slime/magmacube",
                    new Color(0.35f, 0.08f, 0.02f));
            for (int i = 0; i < 8; i++)
            {
                // Texture layout: slices 0-3 come from column 0 and slices 4-7 from column 32,
                // with each row 9 pixels below the last.
                int u = i < 4 ? 0 : 32;
                int v = (i < 4 ? i : i - 4) * 9;
                EntityModels.Part(parent, "Slice" + i, new Vector3(0f, 7.5f - i, 0f), new Vector3(8f, 1f, 8f), u, v, pix, sharedMat);
            }
            EntityModels.Part(parent, "Core", new Vector3(0f, 4f, 0f), new Vector3(4f, 4f, 4f), 24, 40, pix, sharedMat);
        }
    }

    // the two smaller sizes
    public class MagmaCubeMediumAI : MagmaCubeAI
    {
        protected override int CubeSize => 2;
    }
    public class MagmaCubeSmallAI : MagmaCubeAI
    {
        protected override int CubeSize => 1;
    }
}
