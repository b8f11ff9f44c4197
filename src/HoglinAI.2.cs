/*
 * Sets up a hoglin mob that charges players and knocks the one it hits away from it. Speeds,
 * damage and sound come from the overridden properties. Its loot is porkchops and sometimes
 * leather. Register adds it only when the NetherHoglins setting is on. BuildModel assembles its
 * block model from boxes measured in texture pixels and scaled by P.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft {

    // Tosses the player it hits up and away from it.
    public class HoglinAI : MinecraftMobAI {
        public static new EnemyType Type;
        static Material sharedMat;

        protected override string Sound => "hoglin";
        protected override float ChaseSpeed => 4.8f;
        protected override float RoamSpeed => 1.4f;
        protected override int Damage => 30;
        protected override bool HatesLight => false;

        protected override void OnHitPlayer(PlayerControllerB p) {
            // The knockback runs only on the client whose own player was hit. On any other
            // machine, or when GameNetworkManager.Instance is null, the check fails and the method
            // returns.
            if (p != GameNetworkManager.Instance?.localPlayerController) return;
            Vector3 away = p.transform.position - transform.position;
            // Dropping the height difference keeps the push horizontal. If both stand on the same
            // spot, the zero vector normalizes to zero and no horizontal push is given.
            away.y = 0;
            Knockback.Toss(p, away.normalized * 6, 11);
        }

        protected override void ServerDrops(Vector3 at) {
            // The int overload of Random.Range excludes its upper bound, so the stack is 2 or 3
            // porkchops. Nothing drops if the key is not registered.
            if (ModItems.ByKey.TryGetValue("raw_porkchop", out Item porkchop)) ModItems.ServerSpawnStack(porkchop, Random.Range(2, 4), at);
            // The coin is flipped before the lookup, so half the time there is no leather even
            // when the item exists.
            if (Random.value < 0.5f && ModItems.ByKey.TryGetValue("leather", out Item leather)) ModItems.ServerSpawnStack(leather, 1, at);
        }

        public static void Register() {
            // With the setting off, Type is never assigned and the hoglin is not registered.
            if (!Plugin.NetherHoglins.Value) return;
            Type = Register<HoglinAI>("Hoglin", "Hoglin", "Charges; tosses you up", 0, 8, 2, 3, 1.4f, BuildModel, health: 2.4f);
        }

        static void BuildModel(Transform parent) {
            // P turns one texture pixel into world units: a sixteenth of BlockWorld.S, shrunk to
            // 90%.
            float P = 0.0625f * BlockWorld.S * 0.9f;
            // The material is built once and shared by every hoglin model made later.
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Hoglin", "entity/hoglin/hoglin", new Color(0.6f, 0.4f, 0.35f));

            EntityModels.Part(parent, "Body", new Vector3(0, 17, 0), new Vector3(16, 14, 26), 1, 1, P, sharedMat);
            EntityModels.Part(parent, "Mane", new Vector3(0, 26, 4.5f), new Vector3(0, 10, 19), 90, 33, P, sharedMat);

            var head = new GameObject("Head").transform;
            head.SetParent(parent, false);
            head.localPosition = new Vector3(0, 22, 12) * P;
            // Skull, ears and horns are children of this pivot, so all of them tilt with it.
            head.localRotation = Quaternion.Euler(50, 0, 0);   // snout hung toward the ground
            EntityModels.Part(head, "Skull", new Vector3(0, 0, 9.5f), new Vector3(14, 6, 19), 61, 1, P, sharedMat);
            (string n, float x, int u, int v, float a)[] ears = {
                ("EarR", -6, 1, 1, 40), ("EarL", 6, 1, 6, -40),
            };
            // Each ear is offset by the sign of x, pushing it outward on its own side. The ears
            // tilt ±40° in opposite directions.
            foreach (var (n, x, u, v, a) in ears) {
                var ear = new GameObject(n).transform;
                ear.SetParent(head, false);
                ear.localPosition = new Vector3(x, 2, 3) * P;
                ear.localRotation = Quaternion.Euler(0, 0, a);
                EntityModels.Part(ear, "Ear", new Vector3(Mathf.Sign(x) * 3, 0.5f, 0), new Vector3(6, 1, 4), u, v, P, sharedMat);
            }
            (string n, float x, int u)[] horns = { ("HornR", -7, 10), ("HornL", 7, 1) };
            foreach (var (n, x, u) in horns) EntityModels.Part(head, n, new Vector3(x, 3.5f, 12), new Vector3(2, 11, 2), u, 13, P, sharedMat);

            (string n, float x, float y, float z, int w, int h, int u, int v)[] legs = {
                ("LegR", -4, 14, 8.5f, 6, 14, 66, 42), ("LegL", 4, 14, 8.5f, 6, 14, 41, 42),
                ("LegBR", -5, 11, -10, 5, 11, 21, 45), ("LegBL", 5, 11, -10, 5, 11, 0, 45),
            };
            foreach (var (n, x, y, z, w, h, u, v) in legs) {
                var leg = new GameObject(n).transform;
                leg.SetParent(parent, false);
                leg.localPosition = new Vector3(x, y, z) * P;
                // The box sits h/2 below its leg transform, so it hangs down from that point; a
                // front leg 14 tall sits at -7.
                EntityModels.Part(leg, "Leg", new Vector3(0, -h / 2f, 0), new Vector3(w, h, w), u, v, P, sharedMat);
            }
        }
    }
}
