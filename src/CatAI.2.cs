using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    // Passive pet tamed with fish. Near lets other mobs check whether a cat is close by.
    // It has its own sitting pose instead of the base's tilt.
    public class CatAI : PetAI
    {
        public const string Name = "Cat";
        public static EnemyType Type;

        // Coat textures; each cat picks one from its network id.
        private static readonly string[] Coats = { "tabby", "black", "red", "siamese", "british_shorthair",
            "calico", "persian", "ragdoll", "white", "jellie", "all_black" };
        /// <summary>
        /// Cache per coat name, shared by all cats, so each texture becomes a material only once.
        /// </summary>
        private static readonly Dictionary<string, Material> coats = new();

        // The standing pose of each model part, captured in Start and restored on every
        // change between standing and sitting.
        private readonly Dictionary<Transform, (Vector3 pos, Quaternion rot)> stand = new();
        /// <summary>
        /// Starts false, matching the standing pose the model is built in.
        /// </summary>
        private bool posedSitting;

        protected override string Sound => "cat";
        protected override bool Passive => true;
        protected override string[] Food => new[] { "raw_cod", "raw_salmon", "tropical_fish" };
        protected override float RoamSpeed => 1.4f;
        protected override float PanicSpeed => 5.5f;
        protected override void ServerDrops(Vector3 at)
        {
            // Integer Range excludes the top, so 0 to 2 string drop, and none on 0.
            int n = Random.Range(0, 3);
            if (n > 0 && ModItems.ByKey.TryGetValue("string", out var str))
                ModItems.ServerSpawnStack(str, n, at);
        }
        // Its own seated pose rather than the base's tilt.
        protected override bool TiltToSit => false;

        public override void Update()
        {
            base.Update();
            if (stand.Count == 0) return; // Standing pose not captured yet.
            if (posedSitting != Sitting)
            {
                posedSitting = Sitting;
                // Reset to standing first, because Sit shifts the head parts relative to where
                // they are. Without the reset, each change would push them further.
                foreach (var kv in stand) { kv.Key.localPosition = kv.Value.pos; kv.Key.localRotation = kv.Value.rot; }
                if (Sitting) { Sit(); return; } // Later frames re-pose only the legs.
            }
            // Only the absolute leg placements are repeated. Repeating the relative head shift
            // would make it creep every frame.
            if (Sitting) Sit(legsOnly: true);
        }
        // Sitting pose: legs folded, body tipped over, tail laid down, head raised.
        private void Sit(bool legsOnly = false)
        {
            var model = transform.Find("Model");
            if (model == null) return;
            float k = 0.0625f * BlockWorld.S;
            // Same 0.8 scale the model is built at.
            k *= 0.8f;
            // Positions are in model units and are scaled by k in Part.
            Part(model, "LegL", new Vector3(1.2f, 7.9f, 7), -9f, k);
            Part(model, "LegR", new Vector3(-1.2f, 7.9f, 7), -9f, k);
            Part(model, "LegBL", new Vector3(1.1f, 3f, -1f), -90f, k);
            Part(model, "LegBR", new Vector3(-1.1f, 3f, -1f), -90f, k);
            if (legsOnly) return;
            Part(model, "Body", new Vector3(0, 4.686f, 0.757f), 45f, k);
            Part(model, "Tail", new Vector3(0, 1, -6), 99f, k);
            var tail2 = model.Find("Tail/Tail2");
            if (tail2 != null) tail2.localRotation = Quaternion.Euler(54f, 0, 0);
            foreach (var n in new[] { "Head", "Nose", "EarL", "EarR" })
            {
                var p = model.Find(n);
                // Relative shift: 3.3 units up and 1 back from the standing pose.
                if (p != null) p.localPosition += new Vector3(0, 3.3f, -1f) * k;
            }
        }

        // Places a model part at pos (in model units) with the given pitch.
        private static void Part(Transform model, string n, Vector3 pos, float xRot, float k)
        {
            var t = model.Find(n);
            if (t != null)
            {
                t.localPosition = pos * k;
                t.localRotation = Quaternion.Euler(xRot, 0, 0);
            }
        }

        // Applies this cat's coat and captures the standing pose.
        public override void Start()
        {
            base.Start();
            // The same network id on every client gives the same coat. For example, id 25 % 11 = 3
            // picks "siamese".
            string c = Coats[(int)(NetworkObjectId % (ulong)Coats.Length)];
            if (!coats.TryGetValue(c, out var mat))
                coats[c] = mat = EntityModels.Material("LMC_Cat_" + c, "entity/cat/" + c,
                    new Color(0.6f, 0.45f, 0.3f));
            var model = transform.Find("Model");
            if (model != null)
                foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true)) mr.sharedMaterial = mat;
            if (model != null)
                foreach (var p in new[] { "Head", "Nose", "EarL", "EarR", "Body", "Tail", "Tail/Tail2", "LegL", "LegR", "LegBL", "LegBR" })
                {
                    var t = model.Find(p);
                    if (t != null) stand[t] = (t.localPosition, t.localRotation);
                }
        }
        public static CatAI Near(Vector3 pos, float r)
        {
            if (RoundManager.Instance == null) return null;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
                if (e is CatAI c && !c.isEnemyDead && Vector3.Distance(c.transform.position, pos) < r) return c;
            return null;
        }

        public static void Register()
        {
            // A rarity of zero or less skips registration and leaves Type null.
            if (Plugin.CatRarity.Value <= 0) return;
            Type = MinecraftMobAI.Register<CatAI>(Name, Name, "Tame it with raw meat. Creepers fear it",
                Plugin.CatRarity.Value, 2, 0.8f, 3, 1.4f, BuildModel, true, 1f, false);
        }

        private static void BuildModel(Transform parent)
        {
            // The whole model at scale 0.8.
            float k = 0.0625f * BlockWorld.S * 0.8f;
            // Built with the tabby coat. Start replaces it with the cat's own.
            var skin = EntityModels.Material("LMC_Cat_tabby", "entity/cat/tabby", new Color(0.6f, 0.45f, 0.3f));
            EntityModels.Part(parent, "Head", new Vector3(0, 9, 9.5f), new Vector3(5, 4, 5), 0, 0, k, skin);
            EntityModels.Part(parent, "Nose", new Vector3(0, 8, 12), new Vector3(3, 2, 2), 0, 24, k, skin);
            EntityModels.Part(parent, "EarL", new Vector3(1.5f, 11.5f, 8), new Vector3(1f, 1f, 2), 6, 10, k, skin);
            EntityModels.Part(parent, "EarR", new Vector3(-1.5f, 11.5f, 8), new Vector3(1f, 1f, 2), 0, 10, k, skin);
            EntityModels.Part(parent, "Body", new Vector3(0, 7, -1), new Vector3(4, 16, 6), 20, 0, k, skin)
                .transform.localRotation = Quaternion.Euler(90, 0, 0);
            // Two-segment tail: Tail2 hangs from the end of Tail1 with its own bend.
            var tail = new GameObject("Tail").transform;
            tail.SetParent(parent, false);
            tail.localPosition = new Vector3(0, 9, -8) * k;
            tail.localRotation = Quaternion.Euler(52, 0, 0);
            EntityModels.Part(tail, "Tail1", new Vector3(0, -4, 0), new Vector3(1, 8, 1), 0, 15, k, skin);
            // The Tail2 pivot sits 8 units down Tail, at the end of the first segment.
            var t2 = new GameObject("Tail2").transform;
            t2.SetParent(tail, false);
            t2.localPosition = new Vector3(0, -8, 0) * k;
            t2.localRotation = Quaternion.Euler(45, 0, 0);
            EntityModels.Part(t2, "Tail2", new Vector3(0, -4, 0), new Vector3(1, 8, 1), 4, 15, k, skin);
            // Front legs are longer than the hind legs.
            foreach (var (n, x, y, z, len, u, v) in new[] {
                ("LegL", 1.2f, 9.9f, 5f, 10f, 40, 0), ("LegR", -1.2f, 9.9f, 5f, 10f, 40, 0),
                ("LegBL", 1.1f, 6f, -5f, 6f, 8, 13), ("LegBR", -1.1f, 6f, -5f, 6f, 8, 13) })
            {
                var leg = new GameObject(n).transform;
                leg.SetParent(parent, false);
                leg.localPosition = new Vector3(x, y, z) * k;
                // The pivot is at the hip, so the part hangs len/2 below it (a 10-long front leg
                // is centred at -5). Hind legs are set 2 units back and front legs 1.
                EntityModels.Part(leg, "Leg", new Vector3(0, -len / 2, n.StartsWith("LegB") ? -2f : -1f),
                    new Vector3(2, len, 2), u, v, k, skin);
            }
        }
    }
}
