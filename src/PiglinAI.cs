using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    // PIGLINS: they guard gold and chests, leave gold-clad players alone and barter for ingots.
    public class PiglinAI : MinecraftMobAI
    {
        public const string Name = "Piglin";
        public const int Admire = 2;
        public const float AdmireSeconds = 6f;
        public const float GoldSight = 10f;
        public const float Reach = 1.7f;
        public static EnemyType Type;
        private readonly HashSet<ulong> angry = new HashSet<ulong>();
        /// <summary>
        /// Maps an item's network id to the time until which it is ignored, 30 s after giving up.
        /// </summary>
        private readonly Dictionary<ulong, float> gaveUp = new Dictionary<ulong, float>();
        public readonly List<string> Pocket = new List<string>();
        private float admireUntil, goingSince;
        private GrabbableObject goingFor;
        private Transform ingot;
        private string admired;

        // gold they admire, this game's id spellings
        public static readonly string[] LovedList = new[] { "gold_ore", "deepslate_gold_ore", "nether_gold_ore", "gold_block", "gilded_blackstone",
            "light_weighted_pressure_plate", "gold_ingot", "bell", "clock", "golden_carrot", "glistering_melon_slice", "golden_apple", "enchanted_golden_apple",
            "golden_helmet", "golden_chestplate", "golden_leggings", "golden_boots", "golden_horse_armor", "golden_sword", "golden_spear", "golden_pickaxe",
            "golden_shovel", "golden_axe", "golden_hoe", "raw_gold", "raw_gold_block", "golden_dandelion", "scrap_gold_ore", "scrap_deepslate_gold_ore" };
        private static readonly HashSet<string> GuardedKeys = new HashSet<string> { "gold_block", "barrel", "chest", "ender_chest", "gilded_blackstone", "trapped_chest", "raw_gold_block", "gold_ore", "deepslate_gold_ore", "nether_gold_ore" };


        public static bool Loved(string key) => key != null && Array.IndexOf(LovedList, ItemData.TypeOf(key)) >= 0;
        public static bool Food(string key) { var t = key != null ? ItemData.TypeOf(key) : null; return t == "raw_porkchop" || t == "porkchop"; }
        // gold blocks, chests, barrels and shulker boxes
        public static bool Guarded(BlockDef d) => d != null && (GuardedKeys.Contains(d.Key) || d.Key.EndsWith("shulker_box") || d.Key.Contains("copper_chest"));
        // soul fire blocks scare them off
        private static bool Repels(BlockDef d) => d != null && (d.Key == "soul_torch" || d.Key == "soul_wall_torch" || d.Key == "soul_lantern"
            || d.Key == "soul_fire" || d.Key == "soul_campfire");

        // what a bartered ingot can give: key, min count, max count, weight
        private static readonly (string t, int lo, int hi, int w)[] Table = new[] {
            ("potion_fire_resistance", 1, 1, 8), ("potion_water", 1, 1, 10), ("iron_nugget", 10, 36, 10),
            ("ender_pearl", 2, 4, 10), ("string", 3, 9, 20), ("quartz", 5, 12, 20), ("obsidian", 1, 1, 40),
            ("leather", 2, 4, 40), ("soul_sand", 2, 8, 40), ("nether_brick", 2, 8, 40), ("gravel", 8, 16, 40), ("blackstone", 8, 16, 40) };

        public static int Barters, Ate;

        public override int ArmorRule => IsBabyPiglin ? 0 : 2;
        protected override string HeadKey => "piglin_head";
        public static int Admired;
        public static int Kept;

        public bool IsBabyPiglin => this is BabyPiglinAI;
        protected override string Sound => "piglin";
        protected override float ChaseSpeed => 4.7f;
        protected override float RoamSpeed => 1.8f;    // wander goes through this
        protected override int Damage => 25;
        protected override bool ArmsForward => currentBehaviourStateIndex == 1;

        protected override int Equipment => IsBabyPiglin ? 0 : 1;
        /// <summary>
        /// 20% baby; otherwise half of the remaining 80% turn crossbow, so 40% crossbow and 40%
        /// unchanged.
        /// </summary>
        protected override EnemyType ReplaceWith() => UnityEngine.Random.value < 0.2f ? BabyPiglinAI.BabyType : UnityEngine.Random.value < 0.5f ? CrossbowPiglinAI.CrossbowType : null;
        protected override bool VariesInNether => true;

        /// <summary>
        /// One golden piece of armour is enough.
        /// </summary>
        public static bool WearsGold(PlayerControllerB p) => p != null && Armor.Of(p.actualClientId).Any(k => k != null && ItemData.TypeOf(k).StartsWith("golden_"));
        // players in gold armour are left alone unless they angered it
        protected override bool Wants(PlayerControllerB p) => angry.Contains(p.actualClientId) || !WearsGold(p);

        public override void Start()
        {
            base.Start();
            var model = transform.Find("Model");
            // the ingot held out while admiring
            ingot = model != null ? model.Find("ArmL/Ingot") : null;
        }

        protected override bool BusyAI()
        {
            // ADMIRING: hold the ingot up, watch it, then do what it would normally do with it.
            if (currentBehaviourStateIndex == Admire)
            {
                agent.speed = 0f;
                // Speed is forced to 0 each tick so nothing else moves it while admiring.
                if (Time.time < admireUntil) return true;
                if (IsServer) ServerDoneAdmiring();
                // Clients leave admiring on their own timer; only the server resolves the item.
                agent.speed = RoamSpeed; SwitchToBehaviourState(0); Stroll();
                return true;
            }

            // Fleeing comes before hunting, gold and food.
            if (IsServer && FleeAI()) return true;

            // huntCheck counts down by AIIntervalTime, so a hunt check runs at most about once a
            // second.
            if (IsServer && !IsBabyPiglin) { if ((huntCheck -= AIIntervalTime) <= 0f) { huntCheck = 1f; ServerMaybeHunt(); } }
            // an angry chase ignores gold and food
            if (currentBehaviourStateIndex == 1 && targetPlayer != null && angry.Contains(targetPlayer.actualClientId)) return false;

            // nearest loose gold or pork in sight range
            var wanted = NearestWanted();
            // Clearing goingFor here means a later return to the same item starts a fresh 8 s.
            if (wanted == null) { goingFor = null; return false; }
            // gave up on one - the same stack had them walking at it forever (shelf too high or just out of arm's reach),
            // way better for them to wander off than to stand pinned to a spot they keep failing to grab at
            if (wanted == goingFor && Time.time - goingSince > 8f) { gaveUp[wanted.NetworkObjectId] = Time.time + 30f; goingFor = null; agent.speed = RoamSpeed; Stroll(); return false; }
            if (Vector3.Distance(transform.position, wanted.transform.position) <= Reach)
            {
                // The key is read before the item is reduced or despawned.
                var key = Crafting.KeyOf(wanted);
                switch (wanted)
                {
                    // A stack gives up one item: 5 becomes 4, and the last one goes through
                    // ServerSetCount(0, true).
                    case StackItem st: if (st.Count > 1) st.ServerSetCount(st.Count - 1, false); else st.ServerSetCount(0, true); break;
                    case var g when g.NetworkObject != null && g.NetworkObject.IsSpawned: g.NetworkObject.Despawn(); break;
                }
                goingFor = null;
                // Pork does not switch state. ateUntil makes NearestWanted skip pork for 10 s
                // while gold is still picked up.
                if (Food(key)) { ateUntil = Time.time + 10f; Ate++; BlockNet.ServerSound(transform.position + Vector3.up * 1.6f, "eat", 0.8f, 0.9f); }
                else
                {
                    // showing it only - gold that isn't barter material is kept in the pocket for their drop table
                    admired = key;
                    Admired++;
                    // The byte is the item's position in LovedList, so reordering or inserting
                    // entries changes what clients show, and the list must stay under 256 entries.
                    // A key missing from the list sends 0, the first entry.
                    BlockNet.ServerMobState(NetworkObjectId, 3, (byte)Mathf.Max(0, Array.IndexOf(LovedList, ItemData.TypeOf(key))));
                    if (currentSearch.inProgress) StopSearch(currentSearch);
                    targetPlayer = null; movingTowardsTargetPlayer = false;
                    admireUntil = Time.time + AdmireSeconds; agent.speed = 0f;
                    SwitchToBehaviourState(Admire);
                }
                return true;
            }
            // goingSince is reset only when the target changes, so the 8 s give-up clock measures
            // time spent on one item.
            if (goingFor != wanted)
            {
                goingFor = wanted; goingSince = Time.time;
                if (currentSearch.inProgress) StopSearch(currentSearch);
                targetPlayer = null; movingTowardsTargetPlayer = false;
                // Only snap out of a player chase - tacking this on every search reset flickered the walk animation straight back to stand
                if (currentBehaviourStateIndex != 0) SwitchToBehaviourState(0);   // noticed something - broke off a chase to go for it
            }
            // 1.4 × 1.8 = 2.52, faster than roaming and slower than a chase.
            agent.speed = RoamSpeed * 1.4f; SetDestinationToPosition(wanted.transform.position);
            return true;
        }

        private static readonly List<GrabbableObject> loose = new List<GrabbableObject>();
        private static float looseAt = -10f;
        // EVERY ITEM ON THE FLOOR, ONE FindObjectsOfType PER WINDOW - shared by all piglins
        private static List<GrabbableObject> Loose()
        {
            // The list is rebuilt at most every 0.5 s and shared by every piglin. looseAt starting
            // at -10 forces a rebuild on the first call.
            if (Time.time - looseAt < 0.5f) return loose;
            looseAt = Time.time; loose.Clear();
            foreach (var g in FindObjectsOfType<GrabbableObject>())
                if (g != null && !g.isHeld && !g.isHeldByEnemy && !g.isPocketed && g.IsSpawned && g.itemProperties != null) loose.Add(g);
            return loose;
        }

        private GrabbableObject NearestWanted()
        {
            // Clients never pick a target, so on them BusyAI falls through to the base behaviour.
            if (!IsServer) return null;
            GrabbableObject best = null; float bd = GoldSight;
            foreach (var g in Loose())
            {
                // The shared list can be up to 0.5 s old, so held, pocketed or despawned items are
                // checked again here.
                if (g == null || g.isHeld || g.isPocketed || !g.IsSpawned) continue;
                // a stack that is despawning, empty or only just dropped is skipped
                if (g is StackItem ss && (ss.Despawning || ss.Count <= 0 || Time.time - ss.SpawnTime < 0.5f)) continue;
                var key = Crafting.KeyOf(g); if (!Loved(key) && !(Food(key) && Time.time > ateUntil)) continue;
                // Gold spawned as loot is never picked up.
                if (NetherLife.LootGold.Contains(g.NetworkObjectId)) continue;   // loot-table gold is not barter
                if (gaveUp.TryGetValue(g.NetworkObjectId, out var until) && Time.time < until) continue;
                var d = Vector3.Distance(transform.position, g.transform.position);
                // Items more than 3 units above or below are ignored, so gold on a high shelf or a
                // floor below is never chosen.
                if (d < bd && Mathf.Abs(g.transform.position.y - transform.position.y) < 3f) { bd = d; best = g; }
            }
            return best;
        }

        private void ServerDoneAdmiring()
        {
            var key = admired; admired = null;
            if (key == null) return;
            // Babies never barter; an ingot they admire ends up in Pocket with everything else.
            if (!IsBabyPiglin && ItemData.TypeOf(key) == "gold_ingot") { ServerBarter(); return; }
            Pocket.Add(key); Kept++;   // anything else is kept
        }

        private float fleeCheck;           // repellent scan - ticked at AIIntervalTime
        private float huntCheck;
        private static float huntedUntil;  // shared by all piglins
        private Vector3 fleeFrom;
        private float ateUntil;
        private float fleeUntil;
        public static int FledRepellent, FledZombified;
        public static int Hunts;

        // Soul fire and soul torches scare them off, and so does a zombified piglin in range.
        private bool FleeAI()
        {
            if ((fleeCheck -= AIIntervalTime) <= 0f)
            {
                fleeCheck = 0.5f;
                // The counters rise only when a flee starts, not when a running one is renewed. A
                // repellent flee lasts 1 s and is renewed on every scan while one is in range.
                if (NearestRepellent(out var far)) { if (Time.time > fleeUntil) FledRepellent++; fleeFrom = far; fleeUntil = Time.time + 1f; }
                else if (currentBehaviourStateIndex != 1) foreach (var e in RoundManager.Instance.SpawnedEnemies)
                    if (e is ZombifiedPiglinAI z && !z.isEnemyDead && Vector3.Distance(z.transform.position, transform.position) < 6 * BlockWorld.S)
                    { if (Time.time > fleeUntil) FledZombified++; fleeFrom = z.transform.position; fleeUntil = Time.time + UnityEngine.Random.Range(5f, 7f); break; }
            }
            // repellents and zombified piglins arrive between scans, so a flee still running carries on between them
            if (Time.time > fleeUntil) return false;
            if (currentSearch.inProgress) StopSearch(currentSearch);
            if (currentBehaviourStateIndex == 1) { targetPlayer = null; movingTowardsTargetPlayer = false; SwitchToBehaviourState(0); }
            var away = transform.position - fleeFrom; away.y = 0;
            // Standing on the source gives a zero vector, so it runs forward instead.
            if (away.sqrMagnitude < 0.01f) away = transform.forward;
            // one straight line away until it is clear (or a nominal distance on) - a fixed four steps still had them walking toward
            // a repellent beyond that, straight through it
            if (away.magnitude > 12f * BlockWorld.S) { fleeUntil = 0; return false; }
            agent.speed = ChaseSpeed;
            SetDestinationToPosition(transform.position + away.normalized * 4 * BlockWorld.S);
            return true;
        }

        // nearest soul fire block within 8 blocks around and 4 up or down
        private bool NearestRepellent(out Vector3 at)
        {
            at = default;
            var w = BlockWorld.Instance; if (w == null) return false;
            // Half a block up so the cell is the one the body stands in.
            var me = Ground.CellOf(transform.position + Vector3.up * 0.5f * BlockWorld.S);   // the feet are on the block beneath them
            float bd = float.MaxValue; bool any = false;
            // 17 × 9 × 17 = 2601 cells read every 0.5 s. Nearness is squared cell distance.
            for (int ax = -8; ax <= 8; ax++) for (int ay = -4; ay <= 4; ay++) for (int az = -8; az <= 8; az++)
            {
                var b = w.Get(Ground.KeyOf(me + new Vector3Int(ax, ay, az)));
                if (b == null || !Repels(b.Data.Def)) continue;
                var d = ax * ax + ay * ay + az * az;
                if (d < bd) { bd = d; at = w.WorldCenter(b.Key); any = true; }
            }
            return any;
        }

        // HOGLINS in sight that don't outnumber the adult piglins nearby get hunted by all of them.
        // Server-side, at most once a second; SeesPoint is a linecast per piglin.
        private void ServerMaybeHunt()
        {
            // one hunt at a time across all piglins, 30-120s apart
            if (Time.time < huntedUntil || HoglinAI.Type == null || angry.Count > 0 || MobFoe != null) return;
            HoglinAI seen = null; int hogs = 0, pigs = 0; float near = 16 * BlockWorld.S;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead || Vector3.Distance(e.transform.position, transform.position) > near) continue;
                // Only adult hoglins count, and only the first one in sight becomes the target.
                if (e is HoglinAI h && !(h is BabyHoglinAI)) { hogs++; if (seen == null && SeesPoint(h.transform.position + Vector3.up)) seen = h; }
                else if (e is PiglinAI p && !p.IsBabyPiglin) pigs++;
            }
            // This piglin counts itself among pigs, so a tie such as 2 hoglins against 2 piglins
            // still starts a hunt.
            if (seen == null || hogs > pigs) return;
            // huntedUntil is static, so one hunt starts a 30 to 120 s cooldown for every piglin.
            huntedUntil = Time.time + UnityEngine.Random.Range(30f, 120f); Hunts++;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
                if (e is PiglinAI p && !p.IsBabyPiglin && !p.isEnemyDead && Vector3.Distance(p.transform.position, transform.position) < near) p.ServerAngerAt(seen);
        }

        /// <summary>
        /// Without an eye nothing counts as seen, so no hunt starts and onlyIfSeen angers nobody.
        /// </summary>
        private bool SeesPoint(Vector3 p)
            => eye != null && !Physics.Linecast(eye.position, p, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore);

        // a player at a guarded block angers the adult piglins within 16 blocks of them that aren't busy,
        // and only those that can see the player when onlyIfSeen is set
        public static int GuardAngered;
        public static void ServerGuarded(ulong client, BlockDef def, Vector3 at, bool onlyIfSeen)
        {
            if (Type == null || !Guarded(def) || RoundManager.Instance == null) return;
            var p = ServerLogic.PlayerFor(client); if (p == null) return;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                // Piglins already chasing or with a mob foe are left as they are. Distance is
                // measured to the player, not the block.
                if (!(e is PiglinAI pg) || pg.isEnemyDead || pg.IsBabyPiglin || pg.currentBehaviourStateIndex == 1 || pg.MobFoe != null || Vector3.Distance(pg.transform.position, p.transform.position) > 16f * BlockWorld.S) continue;
                // Sight is tested to the player's camera.
                if (onlyIfSeen && !pg.SeesPoint(p.gameplayCamera.transform.position)) continue;
                pg.ServerAngerAtPlayer(p); GuardAngered++;
            }
        }

        public void ServerAngerAtPlayer(PlayerControllerB p)
        {
            // angry is private and nothing here removes from it, so a grudge lasts as long as the
            // piglin.
            angry.Add(p.actualClientId);
            // Admiring is cancelled first so the held item is dropped instead of lost.
            if (currentBehaviourStateIndex == Admire) ServerCancelAdmiring();
            if (currentSearch.inProgress) StopSearch(currentSearch);
            targetPlayer = p; agent.speed = ChaseSpeed;
            SwitchToBehaviourState(1);
        }

        private void ServerCancelAdmiring()
        {
            if (admired != null) ModItems.ServerSpawnPlainKeyedOrStack(admired, transform.position + Vector3.up * 1.2f * BlockWorld.S);
            admired = null;
        }

        // a weighted roll on the table, dropped toward the nearest living player
        private void ServerBarter()
        {
            int total = Table.Sum(t => t.w);
            // The int overload excludes the upper bound. Weights total 318, so roll is 0 to 317.
            int roll = UnityEngine.Random.Range(0, total);
            var pick = Table[0];
            // Walks the weights down until roll goes negative. Roll 20 gives 20-8=12, 12-10=2,
            // 2-10=-8, which picks iron_nugget. Since roll is below the total, the loop always
            // picks.
            foreach (var t in Table) { roll -= t.w; if (roll < 0) { pick = t; break; } }
            var nearest = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead)
                .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
            var dir = nearest != null ? nearest.transform.position - transform.position : transform.forward;
            dir.y = 0;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            var at = transform.position + dir * 1f + Vector3.up * 1f;
            if (ModItems.ByKey.TryGetValue(pick.t, out var item))
            {
                // hi + 1 because the int Range excludes its upper bound, so iron_nugget gives 10
                // to 36 inclusive.
                if (item.spawnPrefab.GetComponent<StackItem>() != null) ModItems.ServerSpawnStack(item, UnityEngine.Random.Range(pick.lo, pick.hi + 1), at);
                else ModItems.ServerSpawnPlain(item, at);
            }
            Barters++;
            if (nearest != null) Advancements.ServerGrant(nearest.actualClientId, "oh_shiny");
            BlockNet.ServerSound(transform.position + Vector3.up * 1.6f, "piglin.celebrate", 0.9f, 0.7f);
            Plugin.Log.LogInfo("[piglin] bartered: " + pick.t);
        }

        protected override void ServerDrops(Vector3 at)
        {
            // Only adults with swords drop one; crossbow piglins drop the crossbow instead.
            if (!IsBabyPiglin && !(this is CrossbowPiglinAI)) ServerDropEquipment("golden_sword", 32, at);
            if (this is CrossbowPiglinAI) ServerDropEquipment("crossbow", 465, at);
            foreach (var k in Pocket) ModItems.ServerSpawnPlainKeyedOrStack(k, at);
            if (admired != null) ModItems.ServerSpawnPlainKeyedOrStack(admired, at);
            // Cleared after spawning so a second call drops nothing.
            Pocket.Clear(); admired = null;
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Runs on every peer and before the base call, so even the killing hit records a
            // grudge.
            if (playerWhoHit != null) angry.Add(playerWhoHit.actualClientId);   // ANY hit counts, even the killing one
            // hurt babies run from whoever hit them - FleeAI carries the run
            if (IsServer && !isEnemyDead && playerWhoHit != null && IsBabyPiglin)
            {
                // A baby hit while admiring drops the item before running.
                if (currentBehaviourStateIndex == Admire) { ServerCancelAdmiring(); SwitchToBehaviourState(0); }
                fleeFrom = playerWhoHit.transform.position; fleeUntil = Time.time + 5f;
            }
            else if (IsOwner && !isEnemyDead && currentBehaviourStateIndex == Admire && playerWhoHit != null)
            { if (IsServer) ServerCancelAdmiring(); agent.speed = ChaseSpeed; targetPlayer = playerWhoHit; SwitchToBehaviourState(1); }
            // The base hit runs last, after state and grudge are updated.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            var hold = currentBehaviourStateIndex == Admire;
            // SetActive only runs when the state actually changes.
            if (ingot != null && ingot.gameObject.activeSelf != hold) ingot.gameObject.SetActive(hold);
            // ARM-STUCK WHILE ADMIRING - restored every frame
            if (hold && armL != null) armL.localRotation = Quaternion.Euler(-70, 25, 0);
        }

        public override void ReceiveState(byte s, byte v)   // the admired item is shown on the ingot
        {
            // State code 3 is the one sent when admiring starts; an index past the end of
            // LovedList shows the gold ingot.
            if (s == 3) { admireUntil = Time.time + AdmireSeconds; ShowAdmired(v < LovedList.Length ? LovedList[v] : "gold_ingot"); }
        }

        public static void Register()
        {
            if (!Plugin.NetherPiglins.Value) return;
            Type = Register<PiglinAI>(Name, Name, "Wear gold, or bring some", 0, 4, 2.5f, 8, 1.8f, BuildModel, false, 0.8f, false);
            var p = Type.enemyPrefab.GetComponent<PiglinAI>();
            // Admire is appended so that it lands at index 2, the state the rest of this class
            // treats as admiring; this holds only while the base list has exactly two states.
            p.enemyBehaviourStates = p.enemyBehaviourStates.Concat(new[] { new EnemyBehaviourState { name = "Admire", parameterString = "admire" } }).ToArray();

            // the baby: no weapon, half size
            BabyPiglinAI.BabyType = Register<BabyPiglinAI>("BabyPiglin", "Baby Piglin", "Takes your gold and keeps it", 0, 4, 1.3f, 8, 2.2f, b => { BuildModel(b, null); b.localScale = Vector3.one * 0.5f; }, false, 0.8f, false);

            // the crossbow piglin, its own variant holding a crossbow
            CrossbowPiglinAI.CrossbowType = Register<CrossbowPiglinAI>("CrossbowPiglin", Name, "Wear gold, or bring some", 0, 4, 2.5f, 8, 1.8f, b => BuildModel(b, "item_crossbow_standby"), false, 0.8f, false);
            // The baby and crossbow prefabs are registered separately, so each needs Admire
            // appended too, or state 2 would not exist on them.
            foreach (var et in new[] { BabyPiglinAI.BabyType, CrossbowPiglinAI.CrossbowType })
            { var bp = et.enemyPrefab.GetComponent<PiglinAI>(); bp.enemyBehaviourStates = bp.enemyBehaviourStates.Concat(new[] { new EnemyBehaviourState { name = "Admire", parameterString = "admire" } }).ToArray(); }
        }

        // -- model + the admiring ingot held toward you ---------------------------
        private static void BuildModel(Transform parent) => BuildModel(parent, "item_golden_sword");

        private static Material sharedMat;
        private static void BuildModel(Transform parent, string held)
        {
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Piglin", "entity/piglin/piglin", new Color(0.85f, 0.6f, 0.55f), false);
            BuildPiglin(parent, sharedMat, held, true);
        }

        public static void BuildPiglin(Transform parent, Material sm, string heldTile, bool barters)
        {
            // k is 0.9 of one sixteenth of a block, the size of one model pixel.
            const int L = 19; float k = 0.0625f * BlockWorld.S * 0.9f;
            MinecraftMobAI.Biped(parent, k, sm, 4, (0, 0), (16, 16), (40, 16), (32, 48), (0, 16), (16, 48), arm =>
            {
                if (heldTile != null) Held(arm, k, heldTile, "Weapon", 1f);
            });
            // the wide piglin head replaces the biped's own
            var h = parent.Find("Head"); if (h != null) UnityEngine.Object.DestroyImmediate(h.gameObject);
            EntityModels.Part(parent, "Head", new Vector3(0, 28, 0), new Vector3(10, 8, 8), 0, 0, k, sm, L, 1f);
            EntityModels.Part(parent, "Snout", new Vector3(0, 26, 4.5f), new Vector3(4, 4, 1), 31, 1, k, sm, L, 1f);
            EntityModels.Part(parent, "TuskR", new Vector3(-2.5f, 25, 4.5f), new Vector3(1, 2, 1), 2, 0, k, sm, L, 1f);
            EntityModels.Part(parent, "TuskL", new Vector3(2.5f, 25, 4.5f), new Vector3(1, 2, 1), 2, 4, k, sm, L, 1f);
            foreach (var (nm, sign, et, ang) in new[] { ("EarL", 1, 51, 30f), ("EarR", -1, 39, -30f) })
            {
                var ear = new GameObject(nm).transform; ear.SetParent(parent, false); ear.localPosition = new Vector3(sign * 4.5f, 30, 0) * k;
                ear.localRotation = Quaternion.Euler(0, 0, ang);
                EntityModels.Part(ear, "Ear", new Vector3(sign * 0.5f, -2.5f, 0), new Vector3(1, 5, 4), et, 6, k, sm, L, 1f);
            }
            // the ingot it holds out while admiring, hidden until then
            var armL = parent.Find("ArmL");
            // Only bartering models get the ingot. Its name "Ingot" under "ArmL" is what Start
            // looks for.
            if (armL != null && barters) Held(armL, k, "item_gold_ingot", "Ingot", 0.7f).SetActive(false);
        }

        private static GameObject Held(Transform arm, float k, string tile, string name, float size)
        {   // swords and axes use the weapon placement; everything else is a sprite held forward in the fist
            // "pickaxe" also contains "axe", so pickaxes take the weapon placement too.
            bool weapon = tile.Contains("sword") || tile.Contains("axe");
            if (weapon) return EntityModels.HeldWeapon(arm, k, tile, name);
            var g = new GameObject(name); g.transform.SetParent(arm, false);
            g.transform.localPosition = new Vector3(0, -11, 3) * k;
            g.transform.localRotation = Quaternion.Euler(0, 90, -45);
            g.transform.localScale = Vector3.one * (size * 0.9f * k / 0.0805f);
            g.layer = 19;
            var s = new GameObject("Sprite"); s.transform.SetParent(g.transform, false); s.layer = 19;
            // Unknown tiles fall back to the pickaxe sprite.
            s.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(Atlas.Tiles.ContainsKey(tile) ? tile : "item_pickaxe");
            var sr = s.AddComponent<MeshRenderer>(); sr.sharedMaterial = Atlas.Cutout; Atlas.NoDecals(sr);
            return g;
        }

        // Debug summary: live piglins, how many are admiring, barters so far, then each one's position, state, target and grudges.
        public static string Describe()
        {
            var all = RoundManager.Instance != null
                ? RoundManager.Instance.SpawnedEnemies.OfType<PiglinAI>().Where(e => !e.isEnemyDead).ToList()
                : new List<PiglinAI>();
            return string.Format("piglins={0} admiring={1} barters={2} ", all.Count, all.Count(e => e.currentBehaviourStateIndex == Admire), Barters)
                + string.Join(" ; ", all.Select(e => string.Format("{0:F1},{1:F1},{2:F1} state={3} target={4} angry={5}",
                    e.transform.position.x, e.transform.position.y, e.transform.position.z, e.currentBehaviourStateIndex,
                    e.targetPlayer != null ? e.targetPlayer.playerUsername : "-", e.angry.Count)));
        }

        // blocks show as a small cube, everything else as a flat pixel sprite at the held-item scale
        private void ShowAdmired(string key)
        {
            if (ingot == null) return;
            var mf = ingot.GetComponentInChildren<MeshFilter>(true);
            var mr = ingot.GetComponentInChildren<MeshRenderer>(true);
            if (mf == null || mr == null) return;
            var bd = Blocks.Get(key);
            var flat = bd != null ? Atlas.FlatItemTile(bd) : null;   // crop/seed - a tiny isometric cube would ignore the scale below
            // Blocks without a flat item tile show as a cube at 0.6 scale.
            if (bd != null && flat == null)
            {
                mf.sharedMesh = MeshBuilder.For(bd, 0, 0);
                mr.sharedMaterial = Atlas.Opaque;
                mf.transform.localScale = Vector3.one * 0.6f;
                return;
            }
            // items/food/seeds use pixel sprites, which must stay at this held-item scale
            mf.transform.localScale = Vector3.one;
            // Tries item_, then food_, then the bare key, and falls back to the gold ingot.
            var tile = flat ?? (Atlas.Tiles.ContainsKey("item_" + key) ? "item_" + key
                : Atlas.Tiles.ContainsKey("food_" + key) ? "food_" + key
                : Atlas.Tiles.ContainsKey(key) ? key : "item_gold_ingot");
            mf.sharedMesh = MeshBuilder.ExtrudedSprite(tile);
            mr.sharedMaterial = Atlas.Cutout;
        }

    }
}
