using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;

namespace LethalMinecraft
{
    /// <summary>
    /// Mob heads in the head slot: skeleton, zombie, creeper, piglin. Lightning
    /// charges nearby creepers and turns pigs into zombified piglins.
    /// </summary>
    [HarmonyPatch]
    public static class MobHeads
    {
        public class Head { public string Key, Name, Texture; public int U, V, W; }
        /// <summary>Heads by key, and what they look like: the texture, and which
        /// part of it is the head.</summary>
        public static readonly Dictionary<string, Head> All = new Dictionary<string, Head>
        {
            ["skeleton_skull"] = new Head { Key = "skeleton_skull", Name = "Skeleton Skull",
                Texture = "entity/skeleton/skeleton", U = 0, V = 0, W = 8 },
            ["zombie_head"] = new Head { Key = "zombie_head", Name = "Zombie Head",
                Texture = "entity/zombie/zombie", U = 0, V = 0, W = 8 },
            ["creeper_head"] = new Head { Key = "creeper_head", Name = "Creeper Head",
                Texture = "entity/creeper/creeper", U = 0, V = 0, W = 8 },
            ["piglin_head"] = new Head { Key = "piglin_head", Name = "Piglin Head",
                Texture = "entity/piglin/piglin", U = 0, V = 0, W = 10 },
        };
        /// <summary>
        /// A null key counts as not a head, which also keeps the dictionary lookup from throwing.
        /// </summary>
        public static bool IsHead(string key) => key != null && All.ContainsKey(key);
        /// <summary>
        /// Only the first armor slot is checked, and only by its base item key.
        /// </summary>
        public static bool Wears(PlayerControllerB p, string head)
            => p != null && head != null && Armor.Of(p.actualClientId) is string[] a && a.Length > 0 && ItemData.Base(a[0]) == head;

        /// <summary>Boxes for a head's model: u,v / corner / size / skew / transform.</summary>
        public static List<(int, int, Vector3, Vector3, float, Matrix4x4)> ModelBoxes(string key)
        {
            Matrix4x4 I = Matrix4x4.identity;
            var box = new List<(int, int, Vector3, Vector3, float, Matrix4x4)>();
            if (key == "piglin_head")
            {
                // The piglin head is 10 wide where the others are 8, so its corner sits at -5 to
                // stay centred.
                box.Add((0, 0, new Vector3(-5, -8, -4), new Vector3(10, 8, 8), 0f, I));
                box.Add((31, 1, new Vector3(-2, -4, -5), new Vector3(4, 4, 1), 0f, I));
                box.Add((2, 4, new Vector3(2, -2, -5), new Vector3(1, 2, 1), 0f, I));
                box.Add((2, 0, new Vector3(-3, -2, -5), new Vector3(1, 2, 1), 0f, I));
                // Ears are boxes rotated 30 degrees outward, each placed 4.5 off centre on its own
                // side.
                box.Add((51, 6, new Vector3(0, 0, -2), new Vector3(1, 5, 4), 0f, Matrix4x4.TRS(new Vector3(4.5f, -6, 0), Quaternion.Euler(0, 0, -30), Vector3.one)));
                box.Add((39, 6, new Vector3(-1, 0, -2), new Vector3(1, 5, 4), 0f, Matrix4x4.TRS(new Vector3(-4.5f, -6, 0), Quaternion.Euler(0, 0, 30), Vector3.one)));
                return box;
            }
            box.Add((0, 0, new Vector3(-4, -8, -4), new Vector3(8, 8, 8), 0f, I));
            // The zombie gets a second box over the first, inflated by 0.25, as an overlay layer.
            if (key == "zombie_head") box.Add((32, 0, new Vector3(-4, -8, -4), new Vector3(8, 8, 8), 0.25f, I));
            return box;
        }
        /// <summary>A 3D head model on the bone, built from the mob's own texture.</summary>
        public static GameObject Build(string key, Transform bone, Vector3 center, float size)
        {
            // Unknown keys give null, so callers must check the result.
            if (!All.TryGetValue(key, out Head h)) return null;
            // One material per head key is made on first use and shared by every later head of
            // that key.
            if (!mats.TryGetValue(key, out Material m)) mats[key] = m = EntityModels.Material("LMC_Head_" + key, h.Texture, Color.gray, false);
            GameObject go = new GameObject("LMC_MobHead");
            go.transform.SetParent(bone, false);
            go.transform.localPosition = center;
            // S turns model units into world units: a size of 0.4 gives 0.05 per unit, so an
            // 8-unit head is 0.4 wide.
            float S = size / 8f;
            EntityModels.Part(go.transform, "Head", Vector3.zero, new Vector3(h.W, 8, 8), h.U, h.V, S, m, 19, 1f);
            if (key == "piglin_head")
            {
                // The piglin head's own snout, ears and tusks
                EntityModels.Part(go.transform, "Snout", new Vector3(0, -2, 4.5f), new Vector3(4, 4, 1), 31, 1, S, m, 19, 1f);
                EntityModels.Part(go.transform, "TuskR", new Vector3(-2.5f, -3, 4.5f), new Vector3(1, 2, 1), 2, 0, S, m, 19, 1f);
                EntityModels.Part(go.transform, "TuskL", new Vector3(2.5f, -3, 4.5f), new Vector3(1, 2, 1), 2, 4, S, m, 19, 1f);
                foreach ((string nm, float sx, int u, float zrot) in new[] { ("EarL", 4.5f, 51, 30f), ("EarR", -4.5f, 39, -30f) })
                {
                    // Each ear gets its own pivot so its rotation turns about the top of the ear,
                    // not the head's centre.
                    Transform ear = new GameObject(nm).transform;
                    ear.SetParent(go.transform, false);
                    ear.localPosition = new Vector3(sx, 2, 0) * S;
                    ear.localRotation = Quaternion.Euler(0, 0, zrot);
                    EntityModels.Part(ear, "Ear", new Vector3(Mathf.Sign(sx) * 0.5f, -2.5f, 0), new Vector3(1, 5, 4), u, 6, S, m, 19, 1f);
                }
            }
            return go;
        }

        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        static Vector3 blastAt;
        static float blastRadius, blastUntil = -1f;

        /// Remembers a charged blast, its place and reach, for a short while.
        public static void ServerChargedBlast(Vector3 at, float radius)
        {
            // The reach counts 30 percent wider than the blast and lasts 1.5 s: a radius of 5
            // counts as 6.5 until then.
            blastAt = at; blastRadius = radius * 1.3f; blastUntil = Time.time + 1.5f;
        }
        /// Whether a spot was inside the last charged blast while it still counts.
        public static bool KilledByChargedBlast(Vector3 at)
            => Time.time < blastUntil && Vector3.Distance(at, blastAt) < blastRadius;

        public static int Charged, PigsZombified;

        /// Spawns a real head item when one of these drops, so it can be picked up.
        public static void ServerDropHead(string key, Vector3 at)
        {
            if (key != null && ModItems.ByKey.TryGetValue(key, out Item it)) ModItems.ServerSpawnPlain(it, at);
        }

        /// <summary>
        /// Runs before the game's own strike, so each strike reaches Strike with the struck spot.
        /// </summary>
        [HarmonyPatch(typeof(StormyWeather), "LightningStrike"), HarmonyPrefix]
        static void Struck(Vector3 strikePosition) => Strike(strikePosition);

        /// A lightning strike at a spot. Creepers go charged, pigs go zombified.
        public static void Strike(Vector3 at)
        {
            if (RoundManager.Instance == null) return;
            float r = 4f * BlockWorld.S;
            // Iterates a copy, since replacing a pig may change the spawned enemy list.
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies.ToArray())
            {
                if (e == null || e.isEnemyDead || Vector3.Distance(e.transform.position, at) > r) continue;
                // Already charged creepers are skipped, so Charged counts each creeper at most
                // once per strike.
                if (e is CreeperAI ce && !ce.Charged) { ce.Charge(); Charged++; }
                else if (e is PigAI && ZombifiedPiglinAI.Type != null && e.IsServer)
                {
                    // Only the server replaces pigs, and only once the zombified piglin type is
                    // known.
                    Variants.Replace(e, ZombifiedPiglinAI.Type);
                    PigsZombified++;
                }
            }
        }
    }
}
