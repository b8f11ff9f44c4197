/*
 * Runs a potion-throwing Witch mob, its thrown splash potions and their splash burst. On the
 * server, DoAIInterval acts only in chase state 1. It chooses a potion kind from distance, target
 * health and per-player cooldowns, computes a lob with WitchPotion.Aim and passes it to
 * BlockNet.ServerWitchPotion. Separately, Update rolls drinks on the server and sends them with
 * BlockNet.ServerMobState. ReceiveState then starts a DrinkTime timer, which BusyAI uses to halt
 * movement and Update resolves into healing or speed. A WitchPotion flies under its own gravity,
 * breaks on the local player or on geometry, and applies its effect only to the local player,
 * scaled by distance.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    // Witch: keeps her distance and throws potions while chasing (state 1),
    // drinks to heal or to speed up. Health: 5.
    public class WitchAI : MinecraftMobAI
    {
        protected override string Sound => "witch";
        /// <summary>
        /// While swiftUntil is still ahead, chase speed is 3.4 * 1.2 = 4.08 instead of 3.4.
        /// </summary>
        protected override float ChaseSpeed => Time.time < swiftUntil ? 3.4f * 1.2f : 3.4f;
        protected override float RoamSpeed => 1.6f;
        protected override int Damage => 0;

        public override void Start()
        {
            base.Start();
            // Starts at the keep distance of 7 so she halts short of the target; DoAIInterval
            // retunes this each interval.
            if (agent != null) agent.stoppingDistance = Keep;
            // The path must match the names BuildModel gives the arms pivot and the bottle. The
            // bottle starts hidden and Update shows it only while she is drinking.
            bottle = transform.Find("Model/Arms/Bottle");
            if (bottle != null) bottle.gameObject.SetActive(false);
        }

        /// <summary>
        /// Line of sight runs from the eye to the player's camera, blocked by level colliders or
        /// the block world's solid layer; trigger colliders are ignored.
        /// </summary>
        private bool Sees(PlayerControllerB p) => p != null &&
            !Physics.Linecast(eye.position, p.gameplayCamera.transform.position,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
                QueryTriggerInteraction.Ignore);

        private bool Drinking => Time.time < drinkUntil;

        /// <summary>
        /// Returning true while a drink timer runs clears the path and zeroes velocity, so she
        /// stands still for the whole DrinkTime.
        /// </summary>
        protected override bool BusyAI()
        {
            if (!Drinking) return false;
            if (agent != null && agent.isOnNavMesh)
            { agent.ResetPath(); agent.velocity = Vector3.zero; }
            return true;
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (!IsServer) return;
            // DevWhy holds a text snapshot of the latest decision; it is overwritten below once
            // the early checks pass.
            DevWhy = $"dead={isEnemyDead} drinking={Drinking} target={(targetPlayer != null ? targetPlayer.playerUsername : "-")} state={currentBehaviourStateIndex}";
            if (isEnemyDead || Drinking || targetPlayer == null || currentBehaviourStateIndex != 1) return;
            float d = Vector3.Distance(transform.position, targetPlayer.transform.position);
            // Throwing needs both range (13 units) and a clear line; outside range the linecast is
            // skipped entirely.
            bool see = d <= ThrowRange && Sees(targetPlayer);
            DevWhy = $"d={d:F1} sees={see} next={nextThrow - Time.time:F1} hp={targetPlayer.health}";
            if (agent != null)
            {
                // Keep distance while the target is in sight, close in otherwise.
                agent.stoppingDistance = see ? Keep : 1f;
                agent.speed = ChaseSpeed;
            }
            if (!see || Time.time < nextThrow) return;
            // The cooldown starts as soon as a throw is chosen, so throws come at most once every
            // 2 seconds. Because nextThrow starts at 2, no throw happens before game time 2.
            nextThrow = Time.time + ThrowEvery;

            // A player not yet in the map gets a zeroed tuple, so every cooldown counts as expired
            // on first contact.
            given.TryGetValue(targetPlayer, out var last);
            float now = Time.time;
            WitchPotion.Kind kind;
            // Priority runs slowness (target at least 8*S away, 90 s cooldown), then poison
            // (target health 40 or more, 45 s cooldown), then weakness (within 3*S, 90 s cooldown,
            // 25% roll), else harming. For example, a target at 9*S whose slowness is on cooldown
            // and who has 30 health gets harming.
            if (d >= 8f * BlockWorld.S && last.slow < now) { kind = WitchPotion.Kind.Slowness; last.slow = now + 90f; }
            else if (targetPlayer.health >= 40 && last.poison < now) { kind = WitchPotion.Kind.Poison; last.poison = now + 45f; }
            // Weakness only up close, and only sometimes.
            else if (d <= 3f * BlockWorld.S && last.weak < now && Random.value < 0.25f) { kind = WitchPotion.Kind.Weakness; last.weak = now + 90f; }
            else kind = WitchPotion.Kind.Harming;
            // The tuple is a value copy, so the updated cooldowns must be written back here or
            // they would be lost.
            given[targetPlayer] = last;

            // Spawn slightly ahead of and above the eye, aiming where the target is heading.
            Vector3 from = eye.position + transform.forward * 0.5f + Vector3.up * 0.2f;
            // Leads the target by half a second of its controller velocity, aimed 0.8 units above
            // its feet.
            Vector3 to = targetPlayer.transform.position + Vector3.up * 0.8f
                + targetPlayer.thisController.velocity * 0.5f;
            BlockNet.ServerWitchPotion(from, WitchPotion.Aim(from, to), (byte)kind);
            // Thrown, like Drinks, is a static count shared by all witches.
            Thrown++;
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            // Keep facing the target while throwing.
            if (currentBehaviourStateIndex == 1 && targetPlayer != null && !Drinking)
            {
                // Flattening y keeps her turning only around the vertical axis. The 0.01 guard
                // skips LookRotation when she stands on the target's spot.
                Vector3 look = targetPlayer.transform.position - transform.position;
                look.y = 0;
                if (look.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(look), 360f * Time.deltaTime);
            }
            // Bottle only while drinking.
            if (bottle != null && bottle.gameObject.activeSelf != Drinking)
                bottle.gameObject.SetActive(Drinking);
            // Resolve drink: 2 is swiftness, anything else heals one point.
            if (drinkUntil > 0 && !Drinking)
            {
                // Setting -1 first makes the drink resolve only once, since drinkUntil > 0 marks a
                // drink still waiting to resolve.
                drinkUntil = -1;
                if (drinking == 2) swiftUntil = Time.time + 180f;             // Swiftness II, 3 minutes
                else enemyHP = Mathf.Min(enemyHP + 1, MaxHp);   // healing
                drinking = 0;
                Drinks++;
            }
            // Decide a drink (server). 5% per step when hurt, else 50% swiftness when the target is far.
            // Capped at 4 steps per Update so a long frame doesn't roll many times at once.
            if (IsServer && !isEnemyDead && !Drinking)
            {
                // drinkTick builds up frame time and is spent in 0.05 s steps, about 20 rolls per
                // second. A 0.3 s frame runs 4 steps and carries the 0.1 s left over to the next
                // frame.
                drinkTick += Time.deltaTime;
                for (int step = 0; drinkTick >= TickSeconds && step++ < 4; drinkTick -= TickSeconds)
                {
                    byte what = 0;
                    // Healing takes priority. Swiftness needs the old boost to have run out and
                    // the target to be more than 11*S away.
                    if (enemyHP < MaxHp && Random.value < 0.05f) what = 1;
                    else if (targetPlayer != null && Time.time >= swiftUntil
                        && Vector3.Distance(targetPlayer.transform.position, transform.position) > 11f * BlockWorld.S
                        && Random.value < 0.5f) what = 2;
                    if (what != 0)
                    {
                        BlockNet.ServerMobState(NetworkObjectId, WitchDrinkState, what);
                        // Resetting the accumulator after a drink starts means no leftover steps
                        // roll again once the drink ends.
                        drinkTick = 0;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Step length for the drink rolls in Update; the 5% and 50% chances are per step of this
        /// length.
        /// </summary>
        const float TickSeconds = 0.05f;

        // ---- drinking ----

        float drinkTick;
        byte drinking;                 // 0 none, 1 healing, 2 swiftness
        Transform bottle;
        /// <summary>
        /// The id this class claims in ReceiveState; every other id goes to the base class.
        /// </summary>
        const byte WitchDrinkState = 240;

        public override void ReceiveState(byte id, byte value)
        {
            // A dead witch passes even her drink id to the base class, so she never starts
            // drinking after death.
            if (id != WitchDrinkState || isEnemyDead) { base.ReceiveState(id, value); return; }
            drinking = value;
            // Runs on whichever instance receives the state, so the drink timer, bottle and sound
            // follow it there.
            drinkUntil = Time.time + DrinkTime;
            Sounds.Play("witch.drink", transform.position + Vector3.up * 1.6f, 0.8f, Random.Range(0.9f, 1.1f), 16f);
        }

        /// <summary>
        /// The potion drop needs a player kill while a drink is still running; healing is assumed
        /// unless swiftness (2) was being drunk.
        /// </summary>
        protected override void ServerDrops(Vector3 at)
        {
            // Rare drop: the potion she was drinking, 8.5%.
            if (KilledByPlayer && Drinking && Random.value < 0.085f
                && ModItems.ByKey.TryGetValue(drinking == 2 ? "potion_swiftness" : "potion_healing", out var brewed))
            {
                // Items with a StackItem component are spawned as a stack of one, others as a
                // plain item.
                if (brewed.spawnPrefab.GetComponent<StackItem>() != null)
                    ModItems.ServerSpawnStack(brewed, 1, at);
                else
                    ModItems.ServerSpawnPlain(brewed, at);
            }
            // "stick" appears twice, so each pick lands on it with odds 2 in 8.
            string[] pool = { "glass_bottle", "glowstone_dust", "gunpowder", "redstone_dust",
                "spider_eye", "sugar", "stick", "stick" };
            // The integer Random.Range excludes its upper bound, so there are 1 to 3 picks.
            int n = Random.Range(1, 4);
            for (int i = 0; i < n; i++)
            {
                // A want of 0 skips that pick, so a kill can drop nothing from the pool.
                int want = Random.Range(0, 3);   // 0..2
                if (want > 0 && ModItems.ByKey.TryGetValue(pool[Random.Range(0, pool.Length)], out var it))
                    ModItems.ServerSpawnStack(it, want, at);
            }
        }

        // ---- registration ----

        public const float ThrowRange = 13f;
        /// <summary>
        /// Stopping distance kept while the target is in sight.
        /// </summary>
        public const float Keep = 7f;
        public const float DrinkTime = 1.6f;
        public const int MaxHp = 5;
        /// <summary>
        /// Full harming damage on a direct hit; WitchPotion.Break scales it by distance for
        /// splashes.
        /// </summary>
        public const float Harming = 30f;
        public const float ThrowEvery = 2f;
        public static EnemyType Type;
        public static int Thrown, Drinks;
        private float nextThrow = 2f;
        private float drinkUntil = -1;
        private float swiftUntil = -1;
        /// <summary>
        /// Per-player expiry times for slowness, poison and weakness; entries are only added or
        /// overwritten, never removed.
        /// </summary>
        readonly Dictionary<PlayerControllerB, (float slow, float poison, float weak)> given = new Dictionary<PlayerControllerB, (float, float, float)>();

        public static void Register()
        {
            // A rarity of 0 or less leaves the Witch unregistered and Type unset.
            if (Plugin.WitchRarity.Value <= 0) return;
            Type = MinecraftMobAI.Register<WitchAI>(
                "Witch", "Witch", "Throws potions",
                Plugin.WitchRarity.Value, MaxHp, 2.6f, 2, 1.6f, BuildModel, outside: false,
                size: 0.8f, anywhere: true);
        }

        public static string DevWhy = "-";

        static Material sharedMat;
        // Head with a stacked hat, body, robe, folded arms holding the bottle, two legs.
        // The arms are one object on a tilted pivot.
        static void BuildModel(Transform parent)
        {
            // Model sizes are given in 1/16 block units; k turns them into world units, shrunk by
            // 0.9.
            float k = 1f / 16f * BlockWorld.S * 0.9f;
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_Witch", "entity/witch", new Color(0.30f, 0.20f, 0.35f));

            var head = new GameObject("Head").transform;
            head.SetParent(parent, false);
            var H = head; var mat = sharedMat;
            EntityModels.Part(H, "Skull", new Vector3(0, 29, 0), new Vector3(8, 10, 8), 0, 0, k, mat);
            EntityModels.Part(H, "Nose", new Vector3(0, 25, 5), new Vector3(2, 4, 2), 24, 0, k, mat);

            var hat = new GameObject("Hat").transform;
            hat.SetParent(head, false);
            EntityModels.Part(hat, "Brim", new Vector3(0, 33, 0), new Vector3(10, 2, 10), 0, 64, k, mat);
            // Each hat tier hangs from the one below with its own X tilt of -3, -6 and -12, so the
            // tilts add up and the tip bends back 21 degrees in total.
            var p2 = Pivot(hat, new Vector3(0, 34, 0), k, -3); H = p2;
            EntityModels.Part(H, "Hat2", new Vector3(0.25f, 2, -0.5f), new Vector3(7, 4, 7), 0, 76, k, mat);
            var p3 = Pivot(p2, new Vector3(0, 4, -0.5f), k, -6); H = p3;
            EntityModels.Part(H, "Hat3", new Vector3(0.5f, 2, -0.5f), new Vector3(4, 4, 4), 0, 87, k, mat);
            H = Pivot(p3, new Vector3(0, 4, -0.5f), k, -12);
            EntityModels.Part(H, "Hat4", new Vector3(0.75f, 1, -0.5f), new Vector3(1, 2, 1), 0, 95, k, mat);

            // Body and robe hang from the root, not the head.
            H = parent;
            EntityModels.Part(H, "Body", new Vector3(0, 18, 0), new Vector3(8, 12, 6), 16, 20, k, mat);
            var robe = EntityModels.Part(H, "Robe", new Vector3(0, 14, 0), new Vector3(8, 20, 6), 0, 38, k, mat);
            // The robe sits a little wider and deeper than the body.
            robe.transform.localScale = new Vector3(1.125f, 1.05f, 7f / 6f);

            // Naming this pivot "Arms" lets Start find the bottle under it.
            H = Pivot(parent, new Vector3(0, 21, 1), k, -43f);
            H.name = "Arms";
            var arms = H;
            EntityModels.Part(arms, "ArmR", new Vector3(-6, -2, 0), new Vector3(4, 8, 4), 44, 22, k, mat);
            EntityModels.Part(arms, "ArmL", new Vector3(6, -2, 0), new Vector3(4, 8, 4), 44, 22, k, mat);
            EntityModels.Part(arms, "Folded", new Vector3(0, -4, 0), new Vector3(8, 4, 4), 40, 38, k, mat);
            // Bottle in the folded hands: extruded flask, shown only while drinking.
            var bot = new GameObject("Bottle");
            bot.transform.SetParent(arms, false);
            bot.layer = 19;   // EnemiesNotRendered, like the model
            // The bottle sits 4 units in front of the folded hands and is tilted +43 degrees to
            // cancel the -43 arm pivot.
            bot.transform.localPosition = new Vector3(0, -4, 4) * k;
            bot.transform.localRotation = Quaternion.Euler(43f, 0, 0);
            bot.transform.localScale = Vector3.one * 0.5f;
            bot.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(
                Atlas.Tiles.ContainsKey("item_potion_strength") ? "item_potion_strength" : "item_glass_bottle");
            var bmr = bot.AddComponent<MeshRenderer>();
            bmr.sharedMaterial = Atlas.Cutout;
            Atlas.NoDecals(bmr);

            // Legs on their own transforms.
            foreach ((string name, float x) in new[] { ("LegL", 2f), ("LegR", -2f) })
            {
                var leg = new GameObject(name).transform;
                leg.SetParent(parent, false);
                // Each leg gets a transform at hip height so the Leg part hangs 6 units below it.
                leg.localPosition = new Vector3(x, 12, 0) * k;
                EntityModels.Part(leg, "Leg", new Vector3(0, -6, 0), new Vector3(4, 12, 4), 0, 22, k, mat);
            }
        }

        /// <summary>
        /// Makes an empty child at a position in model units (scaled by k), tilted about X, so
        /// parts built under it rotate around that point.
        /// </summary>
        static Transform Pivot(Transform parent, Vector3 at, float k, float tilt)
        {
            var t = new GameObject("Pivot").transform; t.SetParent(parent, false);
            t.localPosition = at * k; t.localRotation = Quaternion.Euler(tilt, 0, 0);
            return t;
        }
    }

    // A thrown splash potion: arcs from the Witch, breaks on the local player or on
    // geometry, applies its effect to the local player if close enough.
    public class WitchPotion : MonoBehaviour
    {
        public enum Kind : byte { Harming, Slowness, Poison, Weakness }
        /// <summary>
        /// Speed sets flight time in Aim; Gravity must match what Update applies or the lob misses
        /// its target; Life is the flight limit in seconds.
        /// </summary>
        public const float Speed = 11f, Gravity = 9f, Life = 5f;
        public static int Splashes, Hits;
        Vector3 vel;
        float age;
        Kind kind;

        // Splash colour per kind.
        public static Color ColorOf(Kind k)
        {
            // Weakness falls to the default case.
            switch (k)
            {
                case Kind.Harming: return new Color32(169, 101, 106, 255);
                case Kind.Poison: return new Color32(135, 163, 99, 255);
                case Kind.Slowness: return new Color32(139, 175, 224, 255);
                default: return new Color32(72, 77, 72, 255);
            }
        }

        // Lob-arc velocity from here to there, flatter when close.
        public static Vector3 Aim(Vector3 from, Vector3 to)
        {
            // Flight time is distance over Speed, but never under 0.3 s. At 11 units t = 1, so v
            // is the straight offset with 0.5 * 9 * 1 = 4.5 added upward. At 2 units t = 0.3, so
            // only 1.35 is added and the arc is flatter.
            float t = Mathf.Max(0.3f, Vector3.Distance(from, to) / Speed);
            Vector3 v = (to - from) / t;
            v.y += 0.5f * Gravity * t;   // extra rise that gravity takes back over flight time t
            return v;
        }

        public static void Launch(Vector3 from, Vector3 vel, Kind kind)
        {
            var go = new GameObject("LMC_WitchPotion");
            go.transform.position = from;
            // The potion keeps its own velocity and has no Rigidbody, so Update does all the
            // motion.
            var p = go.AddComponent<WitchPotion>(); p.vel = vel; p.kind = kind;
            // In flight: the potion sprite, extruded like a dropped item.
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.transform.localScale = Vector3.one * 0.45f;
            string tile = Atlas.Tiles.ContainsKey("item_potion_awkward")
                ? "item_potion_awkward" : "item_glass_bottle";
            model.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.ExtrudedSprite(tile);
            var rend = model.AddComponent<MeshRenderer>();
            rend.sharedMaterial = Atlas.Cutout;
            Atlas.NoDecals(rend);
            Sounds.Play("witch.throw", from, 0.8f, Random.Range(0.9f, 1.1f), 20f);
        }

        void Update()
        {
            age += Time.deltaTime;
            // Potions that hit nothing within 5 seconds are removed without a splash.
            if (age > Life) { Destroy(gameObject); return; }
            vel += Vector3.down * Gravity * Time.deltaTime;
            Vector3 a = transform.position, step = vel * Time.deltaTime;
            transform.Rotate(Vector3.right, 720f * Time.deltaTime, Space.World);
            // Direct hit on the local player: closest point on a segment along the body.
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me != null && !me.isPlayerDead)
            {
                // The body is a segment from 0.3 to 2 units above the player's feet; the hit test
                // projects the potion onto it and clamps to the ends.
                Vector3 c = me.transform.position + Vector3.up * 0.3f;
                Vector3 seg = me.transform.position + Vector3.up * 2f - c;
                float tt = Mathf.Clamp01(Vector3.Dot(a - c, seg) / seg.sqrMagnitude);
                // Within 0.6 units of that segment counts as a direct hit, which Break treats as
                // full strength.
                if (Vector3.Distance(a, c + seg * tt) < 0.6f) { Break(a, true); return; }
            }
            // Casts 0.1 beyond this frame's step so fast potions don't pass through thin
            // colliders. Hits on anything with an EnemyAI parent are ignored, so the potion passes
            // through the Witch and other enemies.
            if (Physics.Raycast(a, step.normalized, out var hit, step.magnitude + 0.1f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
                    QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<EnemyAI>() == null)
            { Break(hit.point + hit.normal * 0.1f, false); return; }
            transform.position = a + step;
        }

        void Break(Vector3 at, bool direct)
        {
            Splashes++;
            Sounds.Play("break.glass", at, 0.9f, Random.Range(0.9f, 1.1f), 20f);
            SplashBits.Play(at, ColorOf(kind));
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me != null && !me.isPlayerDead)
            {
                float d = Vector3.Distance(at, me.transform.position + Vector3.up * 0.9f);
                // A splash falls off linearly to 0 at 4*S from the player's chest. At 2*S, mult is
                // 0.5, so harming deals round(30 * 0.5) = 15 and slowness lasts 45 s.
                float mult = direct ? 1f : Mathf.Clamp01(1f - d / (4f * BlockWorld.S));
                if (mult > 0)
                {
                    Hits++;
                    switch (kind)
                    {
                        case Kind.Harming:
                            // At least 1 damage whenever mult is above 0, even if the scaled value
                            // rounds to 0.
                            me.DamagePlayer(Mathf.Max(1, Mathf.RoundToInt(WitchAI.Harming * mult)),
                                true, true, CauseOfDeath.Unknown, 0, false, vel.normalized);
                            break;
                        case Kind.Slowness: Potions.GiveEffect(Potions.Effect.Slowness, 1, 90f * mult); break;
                        case Kind.Poison: Potions.GiveEffect(Potions.Effect.Poison, 1, 45f * mult); break;
                        case Kind.Weakness: Potions.GiveEffect(Potions.Effect.Weakness, 1, 90f * mult); break;
                    }
                }
            }
            // Each potion is removed here after its splash is played, whether or not it hit the
            // local player.
            Destroy(gameObject);
        }
    }

    // The splash burst: a puff of the potion's own dye colour, short-lived.
    public class SplashBits : MonoBehaviour
    {
        const float Life = 0.9f;
        readonly List<(Transform t, Vector3 v)> bits = new List<(Transform, Vector3)>();
        Material mat;
        float age;

        public static void Play(Vector3 at, Color c)
        {
            var go = new GameObject("LMC_Splash");
            go.transform.position = at;
            var s = go.AddComponent<SplashBits>();
            // Each splash makes its own material because the colour is set on it; Update destroys
            // it with the burst.
            s.mat = Atlas.MakeLit("LMC_SplashBit", false, false, true);
            s.mat.SetColor("_BaseColor", c);
            if (s.mat.HasProperty("_EmissiveColor")) s.mat.SetColor("_EmissiveColor", c * 2f);
            for (int i = 0; i < 18; i++)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Collider removed so the bits don't interact with physics.
                Destroy(q.GetComponent<Collider>());
                q.transform.SetParent(go.transform, false);
                q.transform.localScale = Vector3.one * Random.Range(0.06f, 0.12f);
                q.GetComponent<MeshRenderer>().sharedMaterial = s.mat;
                // Forcing y to at least 0.3 before normalizing makes every bit fly upward and
                // outward.
                Vector3 dir = Random.insideUnitSphere; dir.y = Mathf.Abs(dir.y) + 0.3f;
                s.bits.Add((q.transform, dir.normalized * Random.Range(1.5f, 3.5f)));
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            // The material is destroyed explicitly along with the object.
            if (age > Life) { Destroy(mat); Destroy(gameObject); return; }
            for (int i = 0; i < bits.Count; i++)
            {
                var (t, v) = bits[i];
                // Each bit keeps its own velocity in the list, so the updated tuple is written
                // back below.
                v += Vector3.down * 6f * Time.deltaTime;   // gravity
                t.localPosition += v * Time.deltaTime;
                // Each frame scales by 1 - 0.8*dt, shrinking the bits steadily over the 0.9 s
                // life.
                t.localScale *= 1f - Time.deltaTime * 0.8f;
                bits[i] = (t, v);
            }
        }
    }
}
