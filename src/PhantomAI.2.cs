/*
 * Spawns and flies a night-time mob that circles above an outdoor player and then dives at them.
 * ServerTick rolls every 20 seconds after 18:00 on the in-game clock and calls ServerSpawnOver to
 * place one above a random outdoor player. On the server, SwimAI runs a phase machine (Circle,
 * Screech, Dive, then Climb or Blind, then back to Circle) driven by phaseUntil deadlines, and Lit
 * can cut a dive short. Update flaps the wings on every instance but moves the body only on the
 * owner, steering toward a goal that depends on the phase. BuildModel assembles the cube model
 * whose WingL and WingR children Start looks up for the flapping.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalMinecraft
{
    /// Minecraft phantom: wakes at night, circles far above the nearest player
    /// out in the open, then dives from overhead
    [HarmonyPatch]
    public class PhantomAI : MinecraftMobAI
    {
        public static EnemyType Type;
        /// <summary>
        /// Counters raised in ServerSpawnOver and at the SwimAI transitions into Dive, Blind and
        /// Screech.
        /// </summary>
        public static int Spawned, Dives, Blinded, Screeches;
        /// <summary>
        /// Height and radius of the ring around the look point; Update divides CircleSpeed by
        /// CircleRadius to get the angular speed.
        /// </summary>
        public const float CircleHeight = 22;
        public const float CircleRadius = 11;
        public const float CircleSpeed = 7;
        public const float DiveSpeed = 15;
        /// <summary>
        /// Seconds between the swoop sound and the moment the dive point is fixed.
        /// </summary>
        public const float ScreechAhead = 2.2f;

        protected override string Sound => "phantom";
        protected override bool Swims => true;
        protected override int Damage => 20;
        protected override bool HatesLight => false;
        public string State => phase.ToString();
        enum Phase { Circle, Screech, Dive, Climb, Blind }
        Phase phase = Phase.Circle;
        protected override int Xp => 5;
        /// <summary>
        /// A negative value leaves these off; at zero or above they replace the spawn chance and
        /// the circling wait.
        /// </summary>
        public static float DevChance = -1;
        public static float DevCircle = -1;
        /// <summary>
        /// phaseUntil is a Time.time deadline for the current phase; angle is in degrees around the
        /// ring.
        /// </summary>
        float phaseUntil, angle;
        PlayerControllerB prey;
        Vector3 diveAt;
        Transform wingL, wingR;

        public override void Start()
        {
            base.Start();
            var model = transform.Find("Model");
            // The wings are optional, because Update null-checks both before rotating them.
            if (model != null) { wingL = model.Find("WingL"); wingR = model.Find("WingR"); }
            angle = UnityEngine.Random.value * 360;
            // The first dive waits 10 to 20 seconds unless DevCircle overrides it.
            phaseUntil = Time.time + (DevCircle >= 0 ? DevCircle : UnityEngine.Random.Range(10f, 20f));
        }

        // swimming logic: circle far overhead, pick someone as prey, then
        // switch to the dive behaviour (see Update for the movement itself)
        protected override void SwimAI()
        {
            if (!IsServer) return;
            // Prey is re-picked as the nearest outdoor player outside the ship; if nobody
            // qualifies it stays null and Circle and Screech just wait.
            if (prey == null || prey.isPlayerDead || prey.isInsideFactory || !prey.isPlayerControlled)
                prey = Outdoors().OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
            switch (phase)
            {
                case Phase.Circle:
                    // dive at anyone standing out in the open, never the ones in
                    // their ship
                    if (prey != null && Time.time > phaseUntil)
                    {
                        phase = Phase.Screech; phaseUntil = Time.time + ScreechAhead;
                        Screeches++;
                        BlockNet.ServerSound(transform.position, "phantom.swoop", 1f, UnityEngine.Random.Range(0.9f, 1.1f));
                    }
                    break;
                case Phase.Screech:
                    // the dive point is locked only after the screech, so the
                    // player can hear it coming and move out of the way
                    if (Time.time > phaseUntil && prey != null)
                    {
                        phase = Phase.Dive; phaseUntil = Time.time + 3f;
                        diveAt = prey.transform.position + Vector3.up * 1.2f;
                        Dives++;
                        SwitchToBehaviourState(1);
                    }
                    break;
                case Phase.Dive:
                    // Light is checked before arrival, so being lit ends a dive as Blind even at
                    // the target.
                    if (Lit())
                    {
                        phase = Phase.Blind; phaseUntil = Time.time + 10f;
                        Blinded++;
                        SwitchToBehaviourState(0);
                        BlockNet.ServerSound(transform.position, "phantom.hurt", 1f, 1.3f);
                    }
                    else if (Time.time > phaseUntil || Vector3.Distance(transform.position, diveAt) < 1.2f)
                    {
                        phase = Phase.Climb; phaseUntil = Time.time + 3f;
                        SwitchToBehaviourState(0);
                    }
                    break;
                case Phase.Climb:
                case Phase.Blind:
                    // Climb lasts 3 seconds and Blind lasts 10; both return to Circle with a fresh
                    // 8 to 16 second wait.
                    if (Time.time > phaseUntil) { phase = Phase.Circle; phaseUntil = Time.time + (DevCircle >= 0 ? DevCircle : UnityEngine.Random.Range(8f, 16f)); }
                    break;
            }
        }

        // a switched-on pro or laser flashlight, aimed at her from close enough
        // with nothing in between, blinds her
        bool Lit()
        {
            // The item name is matched by substring without regard to case. Example: a lit pro
            // light 30 units away and 10 degrees off the camera's forward passes both limits (35
            // and 14), so only line of sight decides.
            foreach (var c in StartOfRound.Instance.allPlayerScripts)
            {
                if (c == null || !c.isPlayerControlled || c.isPlayerDead || c.isInsideFactory) continue;
                if (!(c.currentlyHeldObjectServer is FlashlightItem f) || !f.isBeingUsed ||
                    f.itemProperties == null) continue;
                var iname = f.itemProperties.itemName.ToLower();
                bool laser = iname.Contains("laser");
                bool pro = iname.Contains("pro");
                if (!laser && !pro) continue;
                Transform cam = c.gameplayCamera.transform;
                Vector3 to = transform.position - cam.position;
                if (to.magnitude > (laser ? 60f : 35f)) continue;
                if (Vector3.Angle(cam.forward, to) > (laser ? 6f : 14f)) continue;
                // Any hit on the room, default or block-solid layers counts as blocked; trigger
                // colliders are ignored.
                if (Physics.Linecast(cam.position, transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore)) continue;
                return true;
            }
            return false;
        }

        // what each player is shining on her, for `/mc phantom light`
        public string LightDebug(PlayerControllerB p)
        {
            // This applies none of the Lit filters: a non-flashlight shows "-", and angle and
            // distance are reported raw, without thresholds.
            var f = p.currentlyHeldObjectServer as FlashlightItem;
            Transform cam = p.gameplayCamera.transform;
            Vector3 to = transform.position - cam.position;
            bool blocked = Physics.Linecast(cam.position, transform.position, out var hit, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore);
            return $"light={(f == null ? "-" : f.itemProperties.itemName + (f.isBeingUsed ? " on" : " off"))} angle={Vector3.Angle(cam.forward, to):F0} dist={to.magnitude:F0} blocked={(blocked ? hit.collider.name : "-")}";
        }

        static IEnumerable<PlayerControllerB> Outdoors() => StartOfRound.Instance.allPlayerScripts.Where(p =>
            p != null && p.isPlayerControlled && !p.isPlayerDead && !p.isInsideFactory && !BlockWorld.InShip(p.transform.position));

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            // the wings flap: slower and tighter while diving
            float flap = Mathf.Sin(Time.time * (phase == Phase.Dive ? 4f : 7f)) * (phase == Phase.Dive ? 8f : 25f);
            if (wingL != null) wingL.localRotation = Quaternion.Euler(0, 0, flap);
            if (wingR != null) wingR.localRotation = Quaternion.Euler(0, 0, -flap);
            // Flapping runs everywhere, but only the owner moves the body and pushes it to
            // clients.
            if (!IsOwner) return;
            Vector3 goal; float speed;
            // With no prey, the ring centres on the ship's elevator.
            var look = prey != null ? prey.transform.position : StartOfRound.Instance.elevatorTransform.position;
            switch (phase)
            {
                case Phase.Dive: goal = diveAt; speed = DiveSpeed; break;
                case Phase.Climb: case Phase.Blind:
                    // The goal is recomputed each frame from the current position, so the phantom
                    // keeps rising and drifting forward.
                    goal = transform.position + Vector3.up * 10f + transform.forward * 4f;
                    speed = phase == Phase.Blind ? 9f : 7f;
                    // Once it is more than CircleHeight above the look point, the goal keeps its
                    // current height.
                    if (transform.position.y > look.y + CircleHeight) goal.y = transform.position.y; // level off
                    break;
                default:
                    // Example: 7 / 11 rad/s is about 36.5 degrees per second, so one lap takes
                    // about 9.9 seconds.
                    angle += CircleSpeed / CircleRadius * Mathf.Rad2Deg * Time.deltaTime;
                    goal = look + Quaternion.Euler(0, angle, 0) * Vector3.forward * CircleRadius + Vector3.up * CircleHeight;
                    speed = CircleSpeed;
                    break;
            }
            var to = goal - transform.position;
            // This skips near-zero moves, where LookRotation would get a zero vector.
            if (to.sqrMagnitude > 1e-4f)
            {
                // Clamping to speed times deltaTime stops the phantom from overshooting the goal
                // in one frame.
                transform.position += Vector3.ClampMagnitude(to, speed * Time.deltaTime);
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to.normalized), 4f * Time.deltaTime); // bank into the turn
            }
            SyncPositionToClients();
        }

        /// <summary>
        /// Static, so all phantoms share one spawn timer.
        /// </summary>
        static float nextRoll;
        protected override void ServerDrops(Vector3 at)
        {
            // There is a 50% chance of one membrane, and only if that item is registered.
            if (UnityEngine.Random.value < 0.5f && ModItems.ByKey.TryGetValue("phantom_membrane", out var membrane))
                ModItems.ServerSpawnStack(membrane, 1, at);
        }

        public static void ServerTick()
        {
            if (Type == null || !BlockNet.IsServer || Time.time < nextRoll) return;
            // The next roll is scheduled before the other checks, so a failed condition still
            // waits 20 seconds.
            nextRoll = Time.time + 20f;
            var som = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            if (som == null || tod == null || som.inShipPhase || !som.shipHasLanded) return;
            if (TerrainCarver.AtCompany || MobSpawns.DevNoNatural) return;
            // they sleep until 18:00
            if (tod.normalizedTimeOfDay * 60f * tod.numberOfHours + 360 < 18 * 60) return;
            var targets = Outdoors().ToList();
            if (targets.Count == 0) return;
            // a storm or an eclipse brings more of them, and more often
            bool stormy = tod.currentLevelWeather == LevelWeatherType.Eclipsed
                       || tod.currentLevelWeather == LevelWeatherType.Stormy;
            // At most 3 live phantoms, or 6 in a storm or eclipse.
            if (RoundManager.Instance.SpawnedEnemies.Count(e => e is PhantomAI && !e.isEnemyDead) >= (stormy ? 6 : 3)) return;
            // Example: a configured chance of 0.1 becomes 0.4 in a storm; at 0.25 or more it
            // reaches 1 and every roll succeeds.
            float chance = DevChance >= 0 ? DevChance : Plugin.PhantomChance.Value * (stormy ? 4f : 1f);
            if (UnityEngine.Random.value >= chance) return;
            // The target is random among outdoor players, not the nearest.
            var target = targets[UnityEngine.Random.Range(0, targets.Count)];
            ServerSpawnOver(target);
            Plugin.Log.LogInfo($"[phantom] one over {target.playerUsername} at {Clock()}{(stormy ? " (eclipsed/stormy)" : "")}");
        }

        // in-game clock as HH:MM, for the round log
        public static string Clock()
        {
            var tod = TimeOfDay.Instance;
            if (tod == null) return "-";
            // Example: 0.5 of a 16-hour day gives 480 + 360 = 840 minutes, shown as 14:00.
            int mins = (int)(tod.normalizedTimeOfDay * 60f * tod.numberOfHours) + 6 * 60;
            return $"{mins / 60:00}:{mins % 60:00}";
        }

        public static void ServerSpawnOver(PlayerControllerB p)
        {
            // The spawn point is on the same ring Update circles, at a random bearing.
            var pos = p.transform.position + Vector3.up * CircleHeight +
                      Quaternion.Euler(0, UnityEngine.Random.Range(0, 360f), 0) * Vector3.forward * CircleRadius;
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(pos, UnityEngine.Random.Range(0, 360f), -1, Type);
            Spawned++;
        }

        public static void Register()
        {
            // When the config is off, Type stays null and ServerTick returns at once.
            if (!Plugin.Phantoms.Value) return;
            Type = Register<PhantomAI>("Phantom", "Phantom", "Circles over you at night, then dives. Hates bright light",
                maxCount: 4, power: 0.8f, rarity: 6, sinkSpeed: 7f, build: BuildModel, log: false, minGroup: 1.5f, keepsDistance: true);
        }

        static Material sharedMat, eyesMat;

        /// Built from Minecraft's phantom.png, with phantom_eyes.png as a
        /// glowing overlay on the head
        static void BuildModel(Transform parent)
        {
            // S is one texture pixel (1/16) scaled by BlockWorld.S.
            float S = 0.0625f * BlockWorld.S;
            // The materials are static, created once and shared by all phantoms.
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Phantom", "entity/phantom", new Color(0.30f, 0.35f, 0.50f), false);
            EntityModels.Part(parent, "Body", new Vector3(0, 0, 0), new Vector3(5, 3, 9), 0, 8, S, sharedMat);
            EntityModels.Part(parent, "Head", new Vector3(0, 0.5f, 6.5f), new Vector3(7, 3, 5), 0, 0, S, sharedMat);
            // The eye overlay exists only if its texture loads; its box is slightly larger and
            // further forward so it sits just outside the head.
            if (eyesMat == null && McAssets.LoadTexture("entity/phantom_eyes") != null)
            {
                eyesMat = EntityModels.Material("LMC_PhantomEyes", "entity/phantom_eyes", new Color(0, 0, 0, 0), false);
                HDMaterial.SetEmissiveIntensity(eyesMat, ArmorModels.AmbientEV + 7f, UnityEditor.Rendering.HighDefinition.EmissiveIntensityUnit.EV100);
            }
            if (eyesMat != null) EntityModels.Part(parent, "Eyes", new Vector3(0, 0.5f, 6.52f), new Vector3(7.04f, 3.04f, 5.04f), 0, 0, S, eyesMat);
            var tip = EntityModels.Part(parent, "Tail", new Vector3(0, 0, -7.5f), new Vector3(3, 2, 6), 3, 20, S, sharedMat); // texOfs 3,20
            EntityModels.Part(tip.transform, "TailTip", new Vector3(0, 0, -6), new Vector3(1, 1, 6), 4, 29, S, sharedMat);
            // side mirrors the x offsets, and the names match the lookups in Start.
            foreach (var (name, side) in new[] { ("WingL", 1f), ("WingR", -1f) })
            {
                var wing = new GameObject(name).transform;
                wing.SetParent(parent, false);
                // The pivot sits at the body's edge and the parts are offset outward, so Update's
                // z rotation hinges each wing there.
                wing.localPosition = new Vector3(2.5f * side, 1, 0) * S;
                EntityModels.Part(wing, "Base", new Vector3(3 * side, 0, 0), new Vector3(6, 2, 9), 23, 12, S, sharedMat); // texOfs 23,12
                EntityModels.Part(wing, "Tip", new Vector3(12.5f * side, 0, 0), new Vector3(13, 1, 9), 16, 24, S, sharedMat);
            }
        }
    }
}
