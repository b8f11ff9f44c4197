/*
 * Runs two mob behaviours on top of MinecraftMobAI: a piglin that seeks, takes and barters gold
 * ingots, and a brute that shares its body model but never barters. Each tick the piglin's BusyAI
 * either keeps control of movement (walking to the nearest eligible gold stack, taking one ingot,
 * then standing in the Admire state for six seconds before the server rolls a weighted loot table)
 * or returns false so the base chase and roam logic runs. Players count as targets when they wear
 * no golden armour or after they have hit this piglin. Register appends the Admire state to the
 * prefab, and Update shows a hidden ingot in the left hand while that state is active.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace LethalMinecraft
{
    /// <summary>Piglin: walks to nearby gold ingots, takes one, admires it and then barters loot.
    /// Players not wearing gold, or who hit it, are targets.</summary>
    public class PiglinAI : MinecraftMobAI
    {
        public const string Name = "Piglin";
        public static EnemyType Type;
        protected override string HeadKey => "piglin_head";
        protected override string Sound => "piglin";

        protected override float ChaseSpeed => 4.7f;
        protected override float RoamSpeed => 1.8f;
        protected override int Damage => 25;
        protected override bool ArmsForward => currentBehaviourStateIndex == 1;

        /// <summary>
        /// A null player is never a gold wearer; null armour entries are skipped, and one piece
        /// whose base key starts with "golden_" is enough.
        /// </summary>
        public static bool WearsGold(PlayerControllerB p) => p != null && Armor.Of(p.actualClientId).Any(k => k != null && ItemData.Base(k).StartsWith("golden_"));
        /// <summary>
        /// Anger outranks gold, so a player who hit the piglin stays a target even when wearing
        /// golden armour.
        /// </summary>
        protected override bool Wants(PlayerControllerB p) => angry.Contains(p.actualClientId) || !WearsGold(p);

        /// <summary>
        /// Used as the behaviour-state index of the "Admire" state that Register appends to the
        /// prefab.
        /// </summary>
        public const int Admire = 2;
        public const float AdmireSeconds = 6f;
        /// <summary>
        /// Search radius for ingots; NearestGold also uses it as the starting best distance, so
        /// only closer stacks can win.
        /// </summary>
        public const float GoldSight = 10f;
        public const float Reach = 1.7f;
        /// <summary>
        /// Both hold Time.time values: admireUntil is the end of the admiring pause, and goingSince
        /// is when the current goingFor stack was first chosen.
        /// </summary>
        private float admireUntil, goingSince;
        private StackItem goingFor;
        /// <summary>
        /// Only HitEnemy adds client ids and nothing in this class removes them, so a player who
        /// hits it stays wanted for the piglin's lifetime.
        /// </summary>
        private readonly HashSet<ulong> angry = new();
        /// <summary>
        /// Maps a stack's NetworkObjectId to the time until which it is ignored; expired entries
        /// are left in place and simply fail the time check.
        /// </summary>
        private readonly Dictionary<ulong, float> gaveUp = new();
        private Transform ingot;

        public override void Start()
        {
            base.Start();
            var model = transform.Find("Model");
            // The "ArmL/Ingot" child exists only when BuildPiglin ran with barters true; otherwise
            // ingot stays null and Update skips it.
            ingot = model != null ? model.Find("ArmL/Ingot") : null;
        }

        /// <summary>
        /// Returns true when gold handling has taken this tick and false to let the base behaviour
        /// run; the checks run in order: admiring, angry chase, no gold, give-up timeout, in reach,
        /// then walking.
        /// </summary>
        protected override bool BusyAI()
        {
            if (currentBehaviourStateIndex == Admire)
            {
                // stand and show off the ingot; at the end, the trade actually happens
                agent.speed = 0f;
                // Until the deadline it keeps claiming the tick with speed zero, so the base logic
                // cannot move it.
                if (Time.time < admireUntil) return true;
                // Only the server spawns loot; all machines running this still switch back to
                // state 0.
                if (IsServer) ServerBarter();
                agent.speed = RoamSpeed;
                SwitchToBehaviourState(0);
                Stroll();
                return true;
            }

            // a piglin angry at its current target leaves the chase to the base behaviour
            if (currentBehaviourStateIndex == 1 && targetPlayer != null && angry.Contains(targetPlayer.actualClientId))
            {
                // Returning false here keeps gold from pulling an angry piglin off the player who
                // hit it.
                return false;
            }

            // NearestGold returns null off the server, so clients never walk to gold here.
            var gold = NearestGold();
            if (gold == null)
            {
                goingFor = null;
                return false;
            }

            // give up on an ingot it could not reach in time, for a while
            if (gold == goingFor && Time.time - goingSince > 8f)
            {
                gaveUp[gold.NetworkObjectId] = Time.time + 30f;
                goingFor = null;
                agent.speed = RoamSpeed;
                Stroll();
                return false;
            }

            if (Vector3.Distance(transform.position, gold.transform.position) <= Reach)
            {
                // take one ingot from the stack
                if (gold.Count > 1) gold.ServerSetCount(gold.Count - 1);
                else gold.ServerSetCount(0, true);
                // Clearing goingFor means the next stack approached starts a fresh 8-second timer.
                goingFor = null;
                // Ends the search and player lock so nothing steers it away during the pause.
                if (currentSearch.inProgress) StopSearch(currentSearch, true);
                targetPlayer = null; movingTowardsTargetPlayer = false;
                admireUntil = Time.time + AdmireSeconds;
                agent.speed = 0f;
                SwitchToBehaviourState(Admire);
                return true;
            }
            // Only a change of target resets goingSince; repeated ticks toward the same stack keep
            // the timer running.
            if (goingFor != gold)
            {
                goingFor = gold;
                goingSince = Time.time;
                // a new target: end the running search and any player lock so the walk can start
                if (currentSearch.inProgress) StopSearch(currentSearch, true);
                targetPlayer = null; movingTowardsTargetPlayer = false;
                if (currentBehaviourStateIndex != 0) SwitchToBehaviourState(0);
            }
            // 1.4 times roam speed, 2.52 with RoamSpeed 1.8.
            agent.speed = RoamSpeed * 1.4f;
            SetDestinationToPosition(gold.transform.position);
            return true;
        }

        /// <summary>
        /// Server-only scan of StackItem.Live for the closest gold_ingot stack within GoldSight
        /// that is free, spawned, non-empty, not listed in NetherLife.LootGold, and not in a
        /// give-up period.
        /// </summary>
        private StackItem NearestGold()
        {
            if (!IsServer) return null;
            StackItem best = null;
            float bestD = GoldSight;
            foreach (var s in StackItem.Live)
            {
                if (s == null || s.ItemKey != "gold_ingot" || s.isHeld || s.isHeldByEnemy || s.isPocketed || s.Despawning) continue;
                if (!s.IsSpawned || s.Count <= 0) continue;
                if (NetherLife.LootGold.Contains(s.NetworkObjectId)) continue;
                if (gaveUp.TryGetValue(s.NetworkObjectId, out float un) && Time.time < un) continue;
                // skip ingots that were only just dropped
                if (Time.time - s.SpawnTime < 0.5f) continue;
                // Distance is full 3D; a stack is kept only if strictly closer and within 3 units
                // of height, so on ties the earlier stack wins.
                var d = Vector3.Distance(transform.position, s.transform.position);
                // only ingots on roughly the same floor
                if (d < bestD && Mathf.Abs(s.transform.position.y - transform.position.y) < 3f) { bestD = d; best = s; }
            }
            return best;
        }

        // barter loot: item key, min count, max count, weight
        private static readonly (string Key, int Min, int Max, int W)[] Table =
        {
            ("potion_fire_resistance", 1, 1, 8),
            ("potion_water", 1, 1, 10),
            ("iron_ingot", 1, 4, 10),
            ("ender_pearl", 2, 4, 10),
            ("quartz", 5, 12, 20),
            ("obsidian", 1, 1, 40),
            ("soul_sand", 2, 8, 40),
            ("nether_bricks", 2, 8, 40),
            ("gravel", 8, 16, 40),
        };

        /// <summary>
        /// Weights sum to 218, and Random.Range(0, 218) gives 0..217. Example: roll 35 becomes 27,
        /// 17, 7 and then -3 on ender_pearl, which is picked.
        /// </summary>
        private void ServerBarter()
        {
            var total = Table.Sum(t => t.W);
            var roll = Random.Range(0, total);
            // Only a fallback: since roll is below the total, the loop always breaks on some
            // entry.
            var pick = Table[0];
            foreach (var t in Table) { roll -= t.W; if (roll < 0) { pick = t; break; } }
            var player = StartOfRound.Instance.allPlayerScripts
                .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead)
                .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
            // toss it toward the nearest player, level with the ground
            var toward = player != null ? player.transform.position - transform.position : transform.forward;
            toward.y = 0f;
            // If the nearest player is almost straight above or below, the flattened vector is
            // near zero, so it uses the piglin's facing instead.
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : transform.forward;
            // One unit ahead of the piglin and one unit up.
            var pos = transform.position + toward * 1.0f + Vector3.up * 1f;
            if (ModItems.ByKey.TryGetValue(pick.Key, out var def))
            {
                // Stackable prefabs get a count drawn from Min to Max inclusive, because integer
                // Random.Range excludes its upper bound; other items spawn as a single plain item.
                if (def.spawnPrefab.GetComponent<StackItem>() != null)
                    ModItems.ServerSpawnStack(def, Random.Range(pick.Min, pick.Max + 1), pos);
                else
                    ModItems.ServerSpawnPlain(def, pos);
            }
            Barters++;
            // The advancement goes to the nearest living, controlled player regardless of
            // distance.
            if (player != null) Advancements.ServerGrant(player.actualClientId, "oh_shiny");
            BlockNet.ServerSound(transform.position + Vector3.up * 1.6f, "piglin.celebrate", 0.9f, 0.7f);
            Plugin.Log.LogInfo($"[piglin] bartered: {pick.Key}");
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Anger is recorded wherever HitEnemy runs; only the owner interrupts admiring to
            // chase.
            if (playerWhoHit != null) angry.Add(playerWhoHit.actualClientId);
            // Leaving the Admire state early means BusyAI never reaches ServerBarter, so that
            // taken ingot yields no loot.
            if (IsOwner && !isEnemyDead && currentBehaviourStateIndex == Admire && playerWhoHit != null)
            {
                agent.speed = ChaseSpeed;
                targetPlayer = playerWhoHit;
                SwitchToBehaviourState(1);
            }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        /// <summary>
        /// Counts trades across all piglins; Describe reports it.
        /// </summary>
        public static int Barters;

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            // show the ingot and raise the arm while admiring
            bool admiring = currentBehaviourStateIndex == Admire;
            // SetActive is called only when visibility differs from the admiring flag.
            if (ingot != null && ingot.gameObject.activeSelf != admiring) ingot.gameObject.SetActive(admiring);
            // Set after base.Update in this method, so this pose is what this method leaves for
            // the frame.
            if (admiring && armL != null) armL.localRotation = Quaternion.Euler(-70f, 25f, 0f);
        }

        protected override void ServerDrops(Vector3 at)
        {
            // 8.5% chance to drop its golden sword
            if (Random.value < 0.085f && ModItems.ByKey.TryGetValue("golden_sword", out var sword)) ModItems.ServerSpawnPlain(sword, at);
        }

        // ============================================================ registration & model

        public static void Register()
        {
            // With the config off, nothing registers and Type stays null.
            if (!Plugin.NetherPiglins.Value) return;
            Type = Register<PiglinAI>(Name, Name, "Wear gold, or bring some", 0, 4, 2.5f, 8, 1.8f, BuildModel, false, 0.8f, false);
            // add the admire state
            var piglin = (Type.enemyPrefab).GetComponent<PiglinAI>();
            // Appends to the existing state array; BusyAI and Update treat the new entry as state
            // index Admire.
            piglin.enemyBehaviourStates = piglin.enemyBehaviourStates.Concat(new EnemyBehaviourState[] { new() { name = "Admire", parameterString = "admire" } }).ToArray();
        }

        private static Material sharedMat;

        private static void BuildModel(Transform parent)
        {
            // Built once on first model build, then shared by every piglin model.
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Piglin", "entity/piglin/piglin", new Color(0.85f, 0.6f, 0.55f));
            BuildPiglin(parent, sharedMat, "item_golden_sword", true);
        }

        /// <summary>Shared piglin body, used by both piglin kinds.</summary>
        public static void BuildPiglin(Transform parent, Material sharedMat, string heldTile, bool barters)
        {
            const int L = 19;
            // One texture pixel is 1/16 of a block of size BlockWorld.S, shrunk to 90%.
            float k = 0.0625f * BlockWorld.S * 0.9f;
            Biped(parent, k, sharedMat, 4, (0, 0), (16, 16), (40, 16), (32, 48), (0, 16), (16, 48),
                arm => Held(arm, k, heldTile, "Weapon", 1.0f));

            // wider head with snout and tusks
            var head = parent.Find("Head");
            // DestroyImmediate removes the default head at once, so the new "Head" part does not
            // sit beside it.
            if (head != null) UnityEngine.Object.DestroyImmediate(head.gameObject);
            EntityModels.Part(parent, "Head", new Vector3(0, 28, 0), new Vector3(10, 8, 8), 0, 0, k, sharedMat, L);
            EntityModels.Part(parent, "Snout", new Vector3(0, 26f, 4.5f), new Vector3(4, 4, 1), 31, 1, k, sharedMat, L);
            EntityModels.Part(parent, "TuskR", new Vector3(-2.5f, 25f, 4.5f), new Vector3(1, 2, 1), 2, 0, k, sharedMat, L);
            EntityModels.Part(parent, "TuskL", new Vector3(2.5f, 25f, 4.5f), new Vector3(1, 2, 1), 2, 4, k, sharedMat, L);
            // ears on their own pivots, tilted outward
            foreach (var (nm, sx, ur, ud) in new[] { ("EarL", +4.5f, 51, +30f), ("EarR", -4.5f, 39, -30f) })
            {
                // Each ear hangs from a pivot at head-top height, rotated 30 degrees outward about
                // z, so the ear tilts around its root.
                var pivot = new GameObject(nm).transform;
                pivot.SetParent(parent, false);
                pivot.localPosition = new Vector3(sx, 30, 0) * k;
                pivot.localRotation = Quaternion.Euler(0f, 0f, ud);
                EntityModels.Part(pivot, "Ear", new Vector3(Mathf.Sign(sx) * 0.5f, -2.5f, 0), new Vector3(1, 5, 4), ur, 6, k, sharedMat, L);
            }
            // barterers hold a hidden gold ingot in the left hand
            var armL = parent.Find("ArmL");
            // Brutes pass barters false and get no ingot, so their Update-less body never needs
            // one.
            if (armL != null && barters)
            {
                var ingot = Held(armL, k, "item_gold_ingot", "Ingot", 0.7f);
                ingot.SetActive(false); // shown only while admiring
            }
        }

        /// <summary>
        /// Attaches a held item under an arm. Names with "sword" or "axe" go to
        /// EntityModels.HeldWeapon; anything else becomes an extruded sprite.
        /// </summary>
        private static GameObject Held(Transform arm, float k, string tile, string name, float size)
        {
            // weapons use the shared held-weapon model; other items are an extruded sprite at (0,-11,3), yaw 90, pitch -45
            bool isSword = tile.Contains("sword") || tile.Contains("axe");
            if (isSword) return EntityModels.HeldWeapon(arm, k, tile, name);
            var t = new GameObject(name).transform;
            t.SetParent(arm, false);
            t.localPosition = new Vector3(0f, -11f, 3f) * k;
            t.localRotation = Quaternion.Euler(0f, 90f, -45f);
            // Example: the ingot at size 0.7 gives a scale of 0.63 * k / 0.0805.
            t.localScale = Vector3.one * (size * 0.9f * k / 0.0805f);
            t.gameObject.layer = 19;
            var icon = new GameObject("Sprite");
            icon.transform.SetParent(t, false);
            icon.layer = 19;
            if (isSword) icon.transform.localPosition = new Vector3(4.5f, 4.5f, 0) / 16f; // the sword's lower grip
            // Tile names missing from the atlas fall back to "item_pickaxe".
            icon.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey(tile) ? tile : "item_pickaxe");
            var ir = icon.AddComponent<MeshRenderer>();
            ir.sharedMaterial = Atlas.Cutout;
            Atlas.NoDecals(ir);
            return t.gameObject;
        }

        /// <summary>
        /// Debug summary of live piglins: count, how many are admiring, total barters, then each
        /// one's position, state, target and angry-set size.
        /// </summary>
        public static string Describe()
        {
            var all = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies.OfType<PiglinAI>().Where(e => !e.isEnemyDead).ToList() : new List<PiglinAI>();
            return $"piglins={all.Count} admiring={all.Count(e => e.currentBehaviourStateIndex == Admire)} barters={Barters} " +
                   string.Join(" ; ", all.Select(e => $"{e.transform.position.x:F1},{e.transform.position.y:F1},{e.transform.position.z:F1} state={e.currentBehaviourStateIndex} target={(e.targetPlayer != null ? e.targetPlayer.playerUsername : "-")} angry={e.angry.Count}"));
        }
    }

    /// <summary>Piglin Brute: the bastion's guard, carries a golden axe and never barters.</summary>
    public class PiglinBruteAI : MinecraftMobAI
    {
        /// <summary>
        /// Brute: faster and harder-hitting than the piglin, with Xp 20, and no gold or bartering
        /// logic of its own.
        /// </summary>
        public const string Name = "Piglin Brute";
        public static EnemyType Type;
        protected override string Sound => "brute";
        protected override float ChaseSpeed => 5.0f;
        protected override float RoamSpeed => 1.8f;
        protected override int Damage => 35;
        protected override bool ArmsForward => currentBehaviourStateIndex == 1;
        protected override int Xp => 20;
        protected override void ServerDrops(Vector3 at)
        {
            // 8.5% chance to drop its golden axe
            if (Random.value < 0.085f && ModItems.ByKey.TryGetValue("golden_axe", out var axe)) ModItems.ServerSpawnPlain(axe, at);
        }
        public static void Register()
        {
            if (!Plugin.NetherPiglins.Value) return;
            // Reuses PiglinAI.BuildPiglin with a golden axe and barters false, so no ingot is
            // attached.
            Type = Register<PiglinBruteAI>("PiglinBrute", Name, "The bastion's guard: always angry", 0, 8, 2.5f, 4, 1.8f, parent => {
                if (sharedMat == null) sharedMat = EntityModels.Material("LMC_PiglinBrute", "entity/piglin/piglin_brute", new Color(0.75f, 0.5f, 0.45f));
                PiglinAI.BuildPiglin(parent, sharedMat, "item_golden_axe", false);
            }, false, 0.8f, false);
        }
        /// <summary>
        /// Kept apart from PiglinAI's sharedMat, so the brute texture is made once and never mixed
        /// with the piglin's.
        /// </summary>
        private static Material sharedMat;
    }
}
