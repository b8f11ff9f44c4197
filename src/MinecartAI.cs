/*
 * A rail cart mob is simulated on the host. Each Update calls ServerStep, which reads the rail
 * block under the cart and applies its flavor's effects, player shoves, slope and powered-rail
 * forces. It then advances a 0 to 1 path value t and hands the cart to the joining rail when t
 * leaves that range. Position and heading are rebuilt from Rails.PathPoint every step and sent to
 * clients, and use, hits and riding reach clients as small state messages handled in ReceiveState.
 * On the riding client, CartRiding pins the local player to the cart and sends move-key pushes
 * through BlockNet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace LethalMinecraft
{
    // A mob that rolls along rails. Five flavors share the entity: empty, chest, hopper,
    // TNT (primes on a powered activator rail) and furnace (fuel keeps it going). The empty cart
    // carries a mob it rolls into, and a cart on a detector rail switches it on while it stays there.
    public class MinecartAI : MinecraftMobAI
    {
        /// <summary>
        /// One EnemyType per flavor, filled by Register; a cart's flavor is decided everywhere by
        /// comparing enemyType against these.
        /// </summary>
        public static EnemyType Type, ChestType, HopperType, TntType, FurnaceType;
        /// <summary>
        /// Each fuel item adds 180, and ServerKind subtracts the frame time while it is above zero.
        /// </summary>
        private float fuel;                  // furnace carts: burn time left
        /// <summary>
        /// Hopper carts try to pull items no sooner than this time; ServerKind sets it 0.4 s ahead
        /// after each try.
        /// </summary>
        private float nextPull;
        /// <summary>
        /// Item keys in the same order as the types array in ServerSpawnOn, so a kind index from 0
        /// to 4 picks matching entries from both.
        /// </summary>
        public static readonly string[] Keys = { "minecart", "chest_minecart", "hopper_minecart",
            "tnt_minecart", "furnace_minecart" };

        // mob state kinds sent over the network
        const byte CartState = 210, ChestState = 212;

        /// <summary>
        /// Item key for this cart's flavor, used in HitEnemy to find the item to drop; any type not
        /// matched falls back to the empty cart's key.
        /// </summary>
        public string Key => enemyType == ChestType ? "chest_minecart" :
            enemyType == HopperType ? "hopper_minecart" :
            enemyType == TntType ? "tnt_minecart" :
            enemyType == FurnaceType ? "furnace_minecart" : "minecart";
        bool HasStorage => enemyType == ChestType || enemyType == HopperType;
        /// <summary>
        /// Container key built from the cart itself: the low 24 bits of its network id go in x, and
        /// y is 5 for a hopper cart and 27 otherwise, so every peer rebuilds the same key without
        /// it being sent.
        /// </summary>
        public BlockKey StorageKey => new BlockKey(250,
            0, new Vector3Int((int)(NetworkObjectId & 0xFFFFFF), enemyType == HopperType ? 5 : 27, 0));
        /// <summary>
        /// Null for the empty, TNT and furnace carts, which hold no items.
        /// </summary>
        public override BlockKey? Storage => (enemyType == ChestType || enemyType == HopperType)
            ? StorageKey : null;

        public const float MaxSpeed = 8f;
        static BlockDef PoweredRail => Blocks.Get("powered_rail");
        /// <summary>
        /// Per-second rates applied to speed in ServerStep and ServerKind; MaxSpeed caps speed
        /// after friction on each step.
        /// </summary>
        public const float Friction = 0.25f, SlopeAccel = 3.2f, PoweredAccel = 24f, Brake = 20f;
        // the rail cell this cart runs on, and how far along it: 0 from its start end to 1 at the other
        internal BlockKey cell;
        /// <summary>
        /// False until ServerPlace runs; while false, Update skips all rail motion and
        /// CheckDetector ignores the cart.
        /// </summary>
        internal bool onTrack;
        /// <summary>
        /// speed is never negative and direction lives in sign, so t moves by sign * speed /
        /// length; with sign -1 at speed 2 on a path of length 1, t drops by 2 per second.
        /// </summary>
        float t, speed;                   // t: 0 at the shape's start end .. 1 at its other end (sign picks)
        /// <summary>
        /// Rider holds the riding player's actualClientId, or ulong.MaxValue when empty; the code
        /// compares against ulong.MaxValue directly.
        /// </summary>
        public const ulong NoRider = ulong.MaxValue;
        public ulong Rider = ulong.MaxValue;
        /// <summary>
        /// hits counts blows on the server, and the cart breaks once it reaches 2.
        /// </summary>
        int hits, sign = 1;
        /// <summary>
        /// Time the TNT was lit, or negative while unlit.
        /// </summary>
        private float primedAt = -1f;
        /// <summary>
        /// Counters that are only ever incremented in this file.
        /// </summary>
        public static int Placed, DetectorTrips, Ejected;

        static bool IsCartFuel(string key)              // the furnace minecart takes coal and charcoal
        {
            // Goes by the item's type from ItemData, so any key mapping to coal or charcoal
            // counts.
            string t = ItemData.TypeOf(key); return t == "coal" || t == "charcoal";
        }

        protected override string Sound => "minecart";
        protected override bool Passive => true;
        protected override bool Swims => true;
        protected override int Xp => 0;

        /// <summary>
        /// Incremented each time ServerCarryMob seats a mob.
        /// </summary>
        public static int MobsTaken;
        public MinecraftMobAI MobRider;     // a mob being carried
        /// <summary>
        /// ServerDropMob sets this 2 s ahead so the cart does not scoop the same mob up again at
        /// once.
        /// </summary>
        float mobOutUntil;

        // picks up a mob it rolls into that may ride, and carries it along
        void ServerCarryMob(float dt)
        {
            if (enemyType != Type) return;       // only the empty cart gives and takes a ride
            if (MobRider != null)
            {
                // Releases the link if the mob died or another cart took it, without touching the
                // mob itself.
                if (MobRider.isEnemyDead || MobRider.RidingCart != this) { MobRider = null; return; }
                // Holds the mob 0.25 * BlockWorld.S above the cart on every step and sends that
                // position to clients.
                MobRider.transform.position = transform.position + Vector3.up * 0.25f * BlockWorld.S;
                MobRider.transform.rotation = transform.rotation;
                MobRider.SyncPositionToClients();
                return;
            }
            // A new mob is only taken when no player rides, the cart moves at least 0.2 *
            // BlockWorld.S and the 2 s cooldown has passed.
            if (Rider != ulong.MaxValue || speed < 0.2f * BlockWorld.S || Time.time < mobOutUntil
                || RoundManager.Instance == null) return;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                if (!(e is MinecraftMobAI mob) || mob.isEnemyDead || !mob.MayRideCart
                    || mob.RidingCart != null) continue;
                var gap = mob.transform.position - transform.position;
                // Within 0.7 * BlockWorld.S on the ground plane and 1 * BlockWorld.S up or down;
                // the first qualifying mob in spawn order is taken.
                if (new Vector2(gap.x, gap.z).magnitude > 0.7f * BlockWorld.S
                    || Mathf.Abs(gap.y) > 1f * BlockWorld.S) continue;
                MobRider = mob; mob.RidingCart = this;
                if (mob.agent != null) mob.agent.enabled = false;   // the cart's, until it lets go
                MobsTaken++; return;
            }
        }
        public void ServerDropMob()
        {
            // The link is cleared and the cooldown started before the null check, so a call with
            // no mob still delays the next pickup by 2 s.
            var m = MobRider; MobRider = null; mobOutUntil = Time.time + 2f;
            if (m == null) return;
            m.RidingCart = null;
            // Looks for navmesh within 3 units of a spot 0.8 * BlockWorld.S to the cart's right;
            // if none is found the mob's agent stays disabled.
            if (m.agent != null && UnityEngine.AI.NavMesh.SamplePosition(
                transform.position + transform.right * 0.8f * BlockWorld.S,
                out var hit, 3f, m.agent.areaMask))
            { m.agent.enabled = true; m.agent.Warp(hit.position); }
        }
        public override void OnDestroy()
        {
            // Frees a carried mob on the host so its RidingCart does not keep pointing at a
            // destroyed cart while its agent is off.
            if (IsServer && MobRider != null) ServerDropMob();
            base.OnDestroy();
        }

        public float Speed => speed;      // how fast it's going

        public override void Start()
        {
            // A position above -100 on y counts as outside.
            SetEnemyOutside(transform.position.y > -100f);
            base.Start();
        }

        protected override void SwimAI() { }   // rides the rails; doesn't act on its own in water

        /// <summary>
        /// One-line state dump with two decimals per number.
        /// </summary>
        public string DevDescribe() =>
            $"{enemyType.enemyName}@{transform.position.x:F2},{transform.position.y:F2},{transform.position.z:F2} " +
            $"onTrack={onTrack} cell={cell.Pos} t={t:F2} speed={speed:F2} sign={sign}";

        public void ServerPlace(BlockKey k)
        {
            // Starts at the middle of the rail, at rest and pointing toward exit 1; onTrack lets
            // Update begin stepping.
            cell = k; onTrack = true; t = 0.5f; speed = 0f; sign = 1;
        }

        public override void Update()
        {
            base.Update();
            // Motion runs only on the server; clients get the result through
            // SyncPositionToClients.
            if (IsServer && !isEnemyDead && onTrack) ServerStep(Time.deltaTime);
        }

        // the host's roll each frame: the rail's doings and the pushes, then on along the path by t
        void ServerStep(float dt)
        {
            var w = BlockWorld.Instance;
            var rail = w?.Get(cell);
            // If the cell no longer holds a rail, the cart stays where it is until a rail is there
            // again.
            if (rail == null || !Rails.IsRail(rail.Data.Def)) return;
            // The low four bits of the rail state hold its shape; higher bits carry flags such as
            // Rails.Powered.
            int shape = rail.Data.State & 15;
            ServerKind(w, rail, dt);
            if (isEnemyDead) return;              // a TNT cart went off
            // Shoves come before the slope and powered-rail effects, so those act on any direction
            // a shove just set.
            ServerPushes(w, shape);
            // a slope pulls the cart down toward its low end (exit 1); a powered rail kicks a resting
            // cart off and speeds it on, an unpowered one brakes it
            if (shape >= Rails.AscE && shape <= Rails.AscS)
            { float v = sign * speed + SlopeAccel * dt; sign = v < 0f ? -1 : 1; speed = Mathf.Abs(v); }
            if (rail.Data.Def == PoweredRail)
            {
                // An unpowered powered rail takes 20 per second off speed; a powered one kicks a
                // near-resting cart with KickOff's 2 and then adds 24 per second, e.g. 2 + 24 *
                // 0.02 = 2.48 on a 0.02 s frame.
                if ((rail.Data.State & Rails.Powered) == 0) speed = Mathf.Max(0f, speed - Brake * dt);
                else speed = (speed < 0.05f ? KickOff(w, shape) : speed) + PoweredAccel * dt;
            }
            // Length is taken as two straight pieces through the midpoint, so on a curve it runs
            // slightly under the true arc; dividing by it turns distance into a change of t.
            var mid = Rails.PathPoint(w, cell, shape, 0.5f);
            float len = Vector3.Distance(Rails.PathPoint(w, cell, shape, 0f), mid)
                + Vector3.Distance(mid, Rails.PathPoint(w, cell, shape, 1f));
            // For example, speed 4 with dt 0.02 on a path of length 1 moves t by 0.08.
            t += sign * speed * dt / len;
            if (t < 0f || t > 1f)
            {
                // Going past 1 uses exit 1 and going below 0 uses exit 0; over is how far beyond
                // that end t went.
                var e = Rails.Exits(shape)[t > 1f ? 1 : 0];
                float over = t > 1f ? t - 1f : -t;
                var next = FindNext(w, cell, e.dir, e.up, out int nextShape, out bool fromStart);
                if (next.HasValue)
                {
                    // on into the next rail, from whichever of its ends joins this one
                    cell = next.Value; shape = nextShape;
                    // The overshoot carries into the new rail: with over 0.05 the cart starts at t
                    // 0.05 moving up when joined at the start, or at 0.95 moving down when joined
                    // at the end.
                    sign = fromStart ? 1 : -1; t = fromStart ? over : 1f - over;
                }
                else { t = Mathf.Clamp01(t); KickOff(w, shape); speed = 0f; }   // end of the line
            }
            // Friction takes 0.25 per second after all pushes, then speed is clamped to
            // 0..MaxSpeed.
            speed = Mathf.Clamp(speed - Friction * dt, 0f, MaxSpeed);
            // Path points are in the rail frame's local space, so the offset from the cell centre
            // is turned into world space through the cell's frame.
            var at = Rails.PathPoint(w, cell, shape, t) - w.LocalCenter(cell);
            transform.position = w.WorldCenter(cell) + w.FrameDirToWorld(cell.Frame, at);
            // Heading comes from path points 0.01 either side of t, so it follows curves and
            // slopes; it faces the path's start-to-end direction whichever way the cart moves.
            var along = Rails.PathPoint(w, cell, shape, t + 0.01f) - Rails.PathPoint(w, cell, shape, t - 0.01f);
            transform.rotation = Quaternion.LookRotation(w.FrameDirToWorld(cell.Frame, along));
            SyncPositionToClients();
            // Mob carrying and the detector check run after the move, on the cell the cart ended
            // in.
            ServerCarryMob(dt);
            ServerDetector(w);
        }

        void ServerKind(BlockWorld w, BlockInstance rail, float dt)
        {
            // powered here means a powered activator rail; only that case ejects riders, lights
            // TNT and stops the hopper from pulling.
            bool powered = rail.Data.Def == Blocks.ActivatorRail && (rail.Data.State & Rails.Powered) != 0;
            // Ejection sends 255, the no-rider value that ReceiveState understands.
            if (powered && Rider != ulong.MaxValue) { Rider = ulong.MaxValue;
                BlockNet.ServerMobState(NetworkObjectId, CartState, 255); Ejected++; }   // off it goes
            if (powered && MobRider != null) ServerDropMob();   // and any mob it carries steps off
            if (enemyType == FurnaceType && fuel > 0f)
            { fuel -= dt; speed = Mathf.Max(speed, 4f); }
            if (enemyType == TntType)
            {
                // Lit once, by the first powered activator rail; after that it goes off once 4 s
                // have passed, checked on each step the cart spends on a rail.
                if (powered && primedAt < 0f) { primedAt = Time.time;
                    BlockNet.ServerSound(transform.position, "fuse", 1f, 1f); }
                if (primedAt >= 0f && Time.time > primedAt + 4f) ServerExplode();
            }
            if (enemyType == HopperType && !powered && Time.time > nextPull)
            {
                // At most one pull attempt every 0.4 s.
                nextPull = Time.time + 0.4f;
                var cont = Chests.Ensure(StorageKey);
                // Pulls from the block above the rail cell into the cart's container, and
                // broadcasts the container only when the pull reports a change.
                if (ItemTransport.ServerPullInto(w, new BlockKey(cell.Frame, cell.YOff, cell.Pos + Vector3Int.up), transform.position + Vector3.up * 0.4f, cont))
                    BlockNet.ServerChest(StorageKey, cont);
            }
        }

        public void ServerExplode()
        {
            // The dead check keeps a second hit or fuse from exploding the same cart twice.
            if (isEnemyDead) return;
            Vector3 c = transform.position + Vector3.up * 0.4f;
            // Blast radius is 4 * BlockWorld.S, centred 0.4 above the cart: blocks are destroyed
            // on the server, then the effect is broadcast.
            float r = 4f * BlockWorld.S;
            ServerLogic.ExplodeBlocks(c, r, -1, true);
            BlockNet.ServerExplosion(c, r);
            // Clients hear the rider is gone before the cart dies, so the local rider is let out.
            if (Rider != ulong.MaxValue) BlockNet.ServerMobState(NetworkObjectId, CartState, 255);
            KillEnemyOnOwnerClient(true);
        }

        // turns back at a dead end: away from a solid block, or toward the only side with a rail to go on
        float KickOff(BlockWorld w, int shape)
        {
            // Used by the powered rail and by ServerStep at a line's end; it only chooses sign and
            // always returns 2.
            var e = Rails.Exits(shape);
            var fk = cell.Frame;
            var baseCell = cell.Pos;
            // A solid block just past one end sends the cart the other way; with no wall it heads
            // toward the only end that has a joining rail, and sign stays as it was when both or
            // neither do.
            bool beyondStart = w.IsSolidAt(new BlockKey(fk, cell.YOff, baseCell + e[1].dir));
            bool beyondEnd = w.IsSolidAt(new BlockKey(fk, cell.YOff, baseCell + e[0].dir));
            if (beyondStart) sign = -1;
            else if (beyondEnd) sign = 1;
            else
            {
                bool toStart = FindNext(w, cell, e[1].dir, e[1].up, out _, out _).HasValue;
                bool toEnd = FindNext(w, cell, e[0].dir, e[0].up, out _, out _).HasValue;
                if (toEnd && !toStart) sign = -1;
                else if (toStart && !toEnd) sign = 1;
            }
            return 2.0f;
        }

        // the rail that joins on through dir - one up first when climbing, one down after when not
        static BlockKey? FindNext(BlockWorld w, BlockKey from, Vector3Int dir, int up, out int shape, out bool fromStart)
        {
            // The outs hold 0 and true when nothing joins.
            shape = 0;
            fromStart = true;
            // When the exit climbs, the cell one up is tried before the same level; otherwise the
            // same level comes first, then one below.
            foreach (int dy in up > 0 ? new[] { 1, 0 } : new[] { 0, -1 })
            {
                var k = new BlockKey(from.Frame, from.YOff, from.Pos + dir + new Vector3Int(0, dy, 0));
                var r = w.Get(k);
                if (r == null || !Rails.IsRail(r.Data.Def)) continue;
                shape = r.Data.State & 15;
                var exits = Rails.Exits(shape);
                for (int i = 0; i < 2; i++)
                    if (exits[i].dir == -dir) { fromStart = i == 0; return k; }
            }
            return null;
        }

        void ServerDetector(BlockWorld w)
        {
            var r = w.Get(cell);
            // An already powered detector is left alone, so a cart resting on it trips it once and
            // DetectorTrips rises once per switch-on.
            if (r == null || r.Data.Def != Blocks.DetectorRail || (r.Data.State & Rails.Powered) != 0) return;
            SetDetector(w, cell, true);
            DetectorTrips++;
            var k = cell;
            // The cell is copied for the callback, and the check repeats after each 20 until no
            // live, placed cart is on it.
            Redstone.Schedule(20, () => CheckDetector(k));
        }

        static void CheckDetector(BlockKey k)
        {
            var w = BlockWorld.Instance;
            if (w == null || RoundManager.Instance == null) return;
            // still a cart on it? stay switched, look again shortly
            bool any = RoundManager.Instance.SpawnedEnemies.Any(e =>
                e is MinecartAI mc && !mc.isEnemyDead && mc.onTrack && mc.cell.Equals(k));
            if (any) { Redstone.Schedule(20, () => CheckDetector(k)); return; }
            SetDetector(w, k, false);
        }

        static void SetDetector(BlockWorld w, BlockKey k, bool on)
        {
            var r = w.Get(k);
            if (r == null || r.Data.Def != Blocks.DetectorRail) return;   // whatever rail was placed since
            // Sets or clears only the Rails.Powered bit and keeps the shape bits, sends the change
            // to every peer, then marks redstone for an update.
            var d = r.Data; d.State = (byte)(on ? d.State | Rails.Powered : d.State & ~Rails.Powered);
            BlockNet.ServerBroadcastOp(Op.State(k, d));
            Redstone.MarkDirty();
        }

        // the rider leaning along the track: pushes it up to a walking pace that way, or brakes against it
        public void ServerRiderPush(PlayerControllerB p, Vector3 dir)
        {
            // Only the player recorded as Rider can steer, and only while the cart is alive and on
            // a rail.
            if (isEnemyDead || !onTrack || p == null || p.actualClientId != Rider) return;
            var w = BlockWorld.Instance;
            var rail = w?.Get(cell);
            if (rail == null || !Rails.IsRail(rail.Data.Def)) return;
            int shape = rail.Data.State & 15;
            // Rail direction from its start end to its other end in frame space, against which the
            // flattened lean is measured.
            var along = (Rails.PathPoint(w, cell, shape, 1f) - Rails.PathPoint(w, cell, shape, 0f)).normalized;
            dir.y = 0f;
            float lean = Vector3.Dot(w.ToFrameLocalDir(cell.Frame, dir.normalized), along);
            // A lean whose dot product with the rail is under 0.25, nearly sideways, is ignored.
            if (Mathf.Abs(lean) < 0.25f) return;
            int way = lean > 0f ? 1 : -1;
            // Each request moves speed by 0.25 * BlockWorld.S toward a top of 2 * BlockWorld.S, so
            // 8 requests from rest reach the top; leaning against the travel direction brakes by
            // the same step and never reverses a moving cart.
            float top = 2f * BlockWorld.S, step = 0.25f * BlockWorld.S;
            // A near-resting cart first turns to face the lean.
            if (speed < 0.05f) sign = way;
            if (way == sign)
            {
                if (speed < top) speed = Mathf.Min(top, speed + step);
            }
            else speed = Mathf.Max(0f, speed - step);
        }

        // players walking into the cart shove it along the rail, away from them
        void ServerPushes(BlockWorld w, int shape)
        {
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                // The rider is skipped, so only other players shove.
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.actualClientId == Rider) continue;
                var gap = transform.position - p.transform.position;
                gap.y = 0f;
                // Only players within 0.9 units on the ground plane push.
                if (gap.magnitude > 0.9f) continue;
                var along = (Rails.PathPoint(w, cell, shape, 1f) - Rails.PathPoint(w, cell, shape, 0f)).normalized;
                int way = Vector3.Dot(w.ToFrameLocalDir(cell.Frame, gap), along) >= 0f ? 1 : -1;
                // A slow cart is turned to roll away from the player; a moving cart is raised to
                // at least 2.5 only if it already rolls away from them, and left alone otherwise.
                if (speed < 0.1f || way == sign)
                {
                    sign = way;
                    speed = Mathf.Max(speed, 2.5f);
                }
            }
        }

        // what using the cart does, for the on-screen hint
        public override string UseTip(string heldKey) =>
            HasStorage ? "Open"
            : enemyType == FurnaceType ? (IsCartFuel(heldKey) ? "Fuel it" : (string)null)
            : enemyType == TntType ? null
            : Rider != ulong.MaxValue ? null : "Get in";

        public override void ServerUse(PlayerControllerB p, GrabbableObject held)
        {
            if (HasStorage)
            {
                // The opener's playerClientId goes to every client, and ReceiveState opens the
                // chest screen only on that player's client.
                BlockNet.ServerMobState(NetworkObjectId, ChestState, (byte)p.playerClientId);
                return;
            }
            if (enemyType == FurnaceType)
            {
                // Each coal or charcoal adds 180, refused once the total would pass 1600, so from
                // empty at most 8 fit (8 x 180 = 1440; a ninth would make 1620).
                if (held is StackItem s && s.Count > 0 && IsCartFuel(s.ItemKey) && fuel + 180f <= 1600f)
                {
                    s.ServerSetCount(s.Count - 1, true);
                    fuel += 180f;
                    // pointed away from the feeder
                    var w = BlockWorld.Instance;
                    var rail = w?.Get(cell);
                    if (rail != null)
                    {
                        var along = Rails.PathPoint(w, cell, rail.Data.State & 15, 1f)
                            - Rails.PathPoint(w, cell, rail.Data.State & 15, 0f);
                        // Sets the direction away from the feeding player along the rail; the
                        // speed then comes from ServerKind's fuel floor.
                        sign = Vector3.Dot(w.ToFrameLocalDir(cell.Frame, transform.position - p.transform.position),
                                along) >= 0f ? 1 : -1;
                    }
                }
                return;
            }
            if (enemyType == TntType) return;     // nothing to get in; it goes off on the rail
            // Using the cart you ride gets you out, using an empty one gets you in, and an
            // occupied one ignores everyone else.
            if (Rider == p.actualClientId)
            {
                Rider = ulong.MaxValue;
                BlockNet.ServerMobState(NetworkObjectId, CartState, 255);
                return;
            }
            if (Rider != ulong.MaxValue) return;
            Rider = p.actualClientId;
            BlockNet.ServerMobState(NetworkObjectId, CartState, (byte)p.playerClientId);
        }

        public override void ReceiveState(byte kind, byte v)
        {
            if (kind == ChestState)
            {
                var local = GameNetworkManager.Instance?.localPlayerController;
                if (local != null && v == (byte)local.playerClientId) ChestUI.Open(StorageKey);
                return;
            }
            if (kind != CartState) return;
            // v indexes allPlayerScripts; 255 or any index past the end means no rider.
            var rider = v < 255 && v < StartOfRound.Instance.allPlayerScripts.Length
                ? StartOfRound.Instance.allPlayerScripts[v] : null;
            Rider = rider != null ? rider.actualClientId : ulong.MaxValue;
            var me = GameNetworkManager.Instance?.localPlayerController;
            // Only the riding client's CartRiding points at this cart, and a client that stops
            // being the rider is let out.
            if (rider != null && rider == me) CartRiding.Cart = this;
            else if (CartRiding.Cart == this && rider != me) CartRiding.GetOut();
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (Plugin.DevMode.Value) Plugin.Log.LogInfo(
                $"[dev] minecart hit: force {force} by {playerWhoHit?.playerUsername ?? "-"} " +
                $"dead={isEnemyDead} rider={Rider} hits={hits} server={IsServer}");
            if (isEnemyDead) return;
            // The rider's own hits make no sound and do not count.
            if (playerWhoHit != null && playerWhoHit.actualClientId == Rider) return;   // you were riding it
            // The sound plays on every peer that runs the hit, but damage is counted only on the
            // server.
            Sounds.Play("minecart.hit", transform.position, 0.7f, Random.Range(0.9f, 1.1f), 16f);
            if (!IsServer) return;
            // Each hit adds at least 1, so two light hits or one hit of force 2 break the cart.
            hits += Mathf.Max(1, force);
            if (hits < 2) return;
            // A TNT cart hit while moving faster than 3 explodes instead of dropping its item.
            if (enemyType == TntType && force >= 1 && speed > 3f) { ServerExplode(); return; }
            // Drops the cart's own item by Key, then spills any container contents and removes the
            // container.
            if (ModItems.ByKey.TryGetValue(Key, out var it))
                ModItems.ServerSpawnStack(it, 1, transform.position + Vector3.up * 0.5f);
            if (HasStorage)
            {
                var cont = Chests.Of(StorageKey);
                if (cont != null) { Chests.SpawnContents(cont, transform.position + Vector3.up * 0.5f); Chests.All.Remove(StorageKey); }
            }
            if (Rider != ulong.MaxValue) BlockNet.ServerMobState(NetworkObjectId, CartState, 255);  // a rider gets off first
            KillEnemyOnOwnerClient(true);
        }

        protected override void ServerDrops(Vector3 at) { }   // smashed into the block drop, not loot

        // dev spawn: a minecart of the given flavour on the rail at k, or the item when there is no rail
        public static void ServerSpawnOn(ulong sender, BlockKey k, byte kind = 0)
        {
            var w = BlockWorld.Instance;
            var types = new[] { Type, ChestType, HopperType, TntType, FurnaceType };
            // kind is clamped to 0..4, so larger values give the furnace cart.
            var et = types[Mathf.Clamp((int)kind, 0, 4)];
            // Without a rail at k, a registered type or a world, the sender gets the cart item
            // instead.
            if (et == null || w == null || !Rails.IsRail(w.DefAt(k)))
                { Inventory.ServerSpawnFor(sender, Keys[Mathf.Clamp((int)kind, 0, 4)], 1, true); return; }
            // Marks the next second for MobSpawns before calling the game's spawner.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            var net = RoundManager.Instance.SpawnEnemyGameObject(w.WorldCenter(k), 0f, -1, et);
            // The spawned cart is placed at k so it starts on the rail; Placed counts every spawn
            // that reaches this point.
            var mc = net.TryGet(out var no) ? no.GetComponent<MinecartAI>() : null;
            if (mc != null) mc.ServerPlace(k);
            Placed++;
        }

        static Material sharedMat;
        public static void Register()
        {
            // All five flavors share health 2, size and the tray model; the loaded ones add their
            // block as cargo.
            Type = Register<MinecartAI>("Minecart", "Minecart", "A cart for the rails", 0, hp: 2,
                height: 0.8f, size: 0.9f, build: BuildModel);   // the empty cart IS rideable
            ChestType = Register<MinecartAI>("ChestMinecart", "Minecart with Chest", "A cart that carries a chest",
                0, hp: 2, height: 0.8f, size: 0.9f, build: t => { BuildModel(t); Load(t, Blocks.Chest); });
            HopperType = Register<MinecartAI>("HopperMinecart", "Minecart with Hopper", "Picks up items along the rails",
                0, hp: 2, height: 0.8f, size: 0.9f, build: t => { BuildModel(t); Load(t, Blocks.Hopper); });
            TntType = Register<MinecartAI>("TntMinecart", "Minecart with TNT", "Goes off on a powered activator rail",
                0, hp: 2, height: 0.8f, size: 0.9f, build: t => { BuildModel(t); Load(t, Blocks.TNT); });
            FurnaceType = Register<MinecartAI>("FurnaceMinecart", "Minecart with Furnace", "Fed coal, it pushes itself",
                0, hp: 2, height: 0.8f, size: 0.9f, build: t => { BuildModel(t); Load(t, Blocks.Furnace); });
        }

        // the cargo, made out of cube entries like the held blocks are - at chest size, off the floor
        static void Load(Transform parent, BlockDef b)
        {
            if (b == null) return;
            var g = new GameObject("Load");
            g.transform.SetParent(parent, false);
            // Cargo sits 0.5625 * BlockWorld.S up and is scaled to 0.625.
            g.transform.localPosition = new Vector3(0f, 0.5625f * BlockWorld.S, 0f);
            g.transform.localScale = Vector3.one * 0.625f;
            // Layer 19 matches the tray parts in BuildModel.
            g.layer = 19;
            g.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.For(b, 0, 0);
            var r = g.AddComponent<MeshRenderer>();
            // Uses the shared atlas materials rather than a new material per cart.
            r.sharedMaterials = new[] { Atlas.Opaque, Atlas.Emissive };
            Atlas.NoDecals(r);
        }

        static void BuildModel(Transform parent)
        {
            // Parts are sized in sixteenths of a block.
            float p = BlockWorld.S / 16f;
            // The tray material is made once and reused by every cart model.
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_Minecart", "entity/minecart",
                    new Color(0.45f, 0.45f, 0.5f));
            // the open-top tray: a floor, two long sides and the two ends
            EntityModels.Part(parent, "Floor",
                new Vector3(0f, 2, 0f), new Vector3(16, 2, 20), 0, 10, p, sharedMat, layer: 19);
            // Sides sit 7 sixteenths from centre and are 2 thick, so they cover the floor's 16
            // width; the ends fit between them, 9 sixteenths fore and aft, at the floor's 20
            // length.
            EntityModels.Part(parent, "SideL",
                new Vector3(7, 6, 0), new Vector3(2, 8, 20), 0, 0, p, sharedMat, layer: 19);
            EntityModels.Part(parent, "SideR",
                new Vector3(-7, 6, 0), new Vector3(2, 8, 20), 0, 0, p, sharedMat, layer: 19);
            EntityModels.Part(parent, "Front",
                new Vector3(0, 6, 9), new Vector3(12, 8, 2), 0, 0, p, sharedMat, layer: 19);
            EntityModels.Part(parent, "Back",
                new Vector3(0, 6, -9), new Vector3(12, 8, 2), 0, 0, p, sharedMat, layer: 19);
        }
    }

    // sitting in the cart you're riding - stays put on it while the cart rolls
    [HarmonyPatch]
    public static class CartRiding
    {
        /// <summary>
        /// The cart the local player rides, or null; set by MinecartAI.ReceiveState and cleared by
        /// GetOut.
        /// </summary>
        public static MinecartAI Cart;
        static InputAction move;
        /// <summary>
        /// Earliest time the next push request may be sent.
        /// </summary>
        static float nextPush;

        public static void GetOut()
        {
            var pc = GameNetworkManager.Instance?.localPlayerController;
            var c = Cart;
            // Cart is cleared first so the LateUpdate postfix stops pinning the player before the
            // teleport 1.2 to the cart's right and 0.3 up.
            Cart = null;
            if (pc == null) return;
            pc.disableMoveInput = false;
            if (c != null) pc.TeleportPlayer(c.transform.position + c.transform.right * 1.2f + Vector3.up * 0.3f);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
        [HarmonyPrefix]
        static bool CrouchOut(PlayerControllerB __instance)
        {
            // Crouches by other players, or while not riding, run normally.
            if (Cart == null || __instance != GameNetworkManager.Instance?.localPlayerController) return true;
            BlockNet.RequestAnimal(Cart.NetworkObjectId);     // off it
            // Returning false skips the game's own crouch handling.
            return false;
        }
        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        [HarmonyPrefix]
        static bool NoJump(PlayerControllerB __instance)
        {
            // Jumping is blocked only for the local rider.
            return Cart == null || __instance != GameNetworkManager.Instance?.localPlayerController;
        }

        // last, so it wins over anything else posing the body
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        static void Sit(PlayerControllerB __instance)
        {
            var pc = __instance;
            var c = Cart;
            if (c == null || pc != GameNetworkManager.Instance?.localPlayerController) return;
            // A dead cart or a dead player ends the ride locally.
            if (c.isEnemyDead || pc.isPlayerDead) { GetOut(); return; }
            pc.disableMoveInput = true;
            // Position is overwritten every frame after the game's own update, and the fall values
            // are zeroed so no fall builds up while pinned.
            pc.transform.position = c.transform.position + Vector3.up * 0.25f;
            pc.fallValue = pc.fallValueUncapped = 0f;
            // the move keys push the cart, through the server
            // key here on the configurable action, so it works with any bind
            if (move == null) try
            {
                // Looked up once; if the lookup throws, it is tried again on the next frame.
                move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
            }
            catch
            {
            }
            Vector2 mv = move != null ? move.ReadValue<Vector2>() : Vector2.zero;
            // Requests go out at most every 0.1 s and not while a menu or chat is open; the input
            // becomes a flat world direction from the camera, which the server measures along the
            // rail.
            if (mv.sqrMagnitude > 0.1f && Time.time >= nextPush && !pc.inSpecialMenu && !pc.isTypingChat)
            {
                nextPush = Time.time + 0.1f;
                var cam = pc.gameplayCamera.transform;
                var fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
                var right = Vector3.ProjectOnPlane(cam.right, Vector3.up).normalized;
                BlockNet.RequestCartPush(c.NetworkObjectId, fwd * mv.y + right * mv.x);
            }
        }
    }
}
