/*
 * A rail cart mob in five kinds (plain, chest, hopper, TNT, furnace) that share one class and are
 * told apart only by which registered EnemyType the instance carries. The server parks a cart on a
 * rail cell with ServerPlace and tracks it as a cell, a 0..1 position t along that rail's path, a
 * speed and a direction sign. Rider input, players walking into the cart and kind-specific work on
 * the current rail change that speed and sign. Seating and chest opening go to clients as
 * mob-state byte pairs (210 for seating, 212 for opening) that ReceiveState applies on each peer.
 * Detector rails are switched on by the cart and switched off by a check that repeats on the
 * Redstone schedule.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    public class MinecartAI : MinecraftMobAI
    {
        /// <summary>
        /// Filled by Register; Key, Storage and ServerSpawnOn compare enemyType against these
        /// references, so a kind whose type is still null falls through to the plain cart.
        /// </summary>
        public static EnemyType Type, ChestType, HopperType, TntType, FurnaceType;

        // Item keys of the cart kinds, in spawn-kind order.
        public static readonly string[] Keys = { "minecart", "chest_minecart", "hopper_minecart", "tnt_minecart", "furnace_minecart" };
        /// <summary>
        /// Item key for this cart's kind, with the plain "minecart" as the fallback when no other
        /// type matches.
        /// </summary>
        public string Key
        {
            get
            {
                return enemyType == ChestType ? "chest_minecart" :
                       enemyType == HopperType ? "hopper_minecart" :
                       enemyType == TntType ? "tnt_minecart" :
                       enemyType == FurnaceType ? "furnace_minecart" : "minecart";
            }
        }
        bool Storage { get { return enemyType == ChestType || enemyType == HopperType; } }
        /// <summary>
        /// Storage slot key built from the low 24 bits of NetworkObjectId, with 5 in the second
        /// component for a hopper and 27 otherwise; ids that differ only above bit 23, such as
        /// 0x1000005 and 0x5, map to the same key.
        /// </summary>
        public BlockKey StorageKey { get { return new BlockKey(250, 0, new Vector3Int((int)(NetworkObjectId & 0xFFFFFF), enemyType == HopperType ? 5 : 27, 0)); } }
        protected override string Sound { get { return "minecart"; } }
        protected override bool Passive { get { return true; } }
        protected override bool Swims { get { return true; } }
        protected override int Xp { get { return 0; } }

        public float Speed { get { return speed; } }
        /// <summary>
        /// fuel counts down in seconds of burn; nextPull is the Time.time before which a hopper
        /// won't pull again.
        /// </summary>
        float fuel, nextPull; // furnace carts burn fuel; hoppers pull from the rail's block above
        public const float MaxSpeed = 8f, Friction = 0.25f, SlopeAccel = 3.2f, PoweredAccel = 24f, Brake = 20f;
        BlockKey cell;
        bool onTrack;
        /// <summary>
        /// t is the position along the current rail's path as PathPoint reads it, 0 at its first
        /// end and 1 at its second; primedAt stays -1 until a TNT cart's fuse is lit.
        /// </summary>
        float t, speed, primedAt = -1f;
        int sign = 1; // which way along its path, +1/-1
        /// <summary>
        /// Sentinel for an empty seat, compared against players' actualClientId.
        /// </summary>
        public const ulong NoRider = ulong.MaxValue;
        public ulong Rider = NoRider;
        int hits;
        /// <summary>
        /// Static counters shared by all carts: ServerSpawnOn adds to Placed and ServerDetector
        /// adds to DetectorTrips.
        /// </summary>
        public static int Placed, DetectorTrips;

        public override void Start()
        {
            // The cart counts as outside when it is above y = -100; this is set before base.Start
            // runs.
            SetEnemyOutside(transform.position.y > -100);
            base.Start();
        }

        /// <summary>
        /// Overridden with an empty body, so the swimming AI of the base class does nothing for
        /// carts.
        /// </summary>
        protected override void SwimAI() { }

        public string DevDescribe()
        {
            return $"{enemyType.enemyName}@{transform.position.x:F2},{transform.position.y:F2},{transform.position.z:F2} onTrack={onTrack} cell={cell.Pos} t={t:F2} speed={speed:F2} sign={sign}";
        }

        // Parked on the rail the player clicked.
        public void ServerPlace(BlockKey k)
        {
            cell = k;
            onTrack = true;
            // Middle of the rail path, at rest, facing the first-to-second end direction.
            t = 0.5f;
            speed = 0f;
            sign = 1;
        }

        // Per-kind work on the current rail: furnace fuel, the TNT fuse, hopper pulling.
        void ServerKind(BlockWorld w, BlockInstance rail, float dt)
        {
            // A powered activator rail: the shape sits in the low four bits of the state and bit
            // 16 marks power.
            bool activated = rail.Data.Def == Blocks.ActivatorRail && (rail.Data.State & 16) != 0;
            if (enemyType == FurnaceType && fuel > 0f)
            {
                fuel -= dt;
                // While fuel lasts the cart's speed is held at 4 or more; fuel can end slightly
                // below zero and then simply stops applying.
                speed = Mathf.Max(speed, 4f);
            }
            if (enemyType == TntType)
            {
                // The fuse is lit only once; after that the cart explodes 4 seconds later wherever
                // it has moved to.
                if (activated && primedAt < 0f)
                {
                    primedAt = Time.time;
                    BlockNet.ServerSound(transform.position, "fuse", 1f, 1f);
                }
                if (primedAt >= 0f && Time.time > primedAt + 4f) ServerExplode();
            }
            // Hoppers pause on a powered activator rail; otherwise they pull at most every 0.4 s
            // from the block directly above the rail cell, and chest contents are sent only when
            // the pull reports a change.
            if (enemyType == HopperType && !activated && Time.time > nextPull)
            {
                nextPull = Time.time + 0.4f;
                Chests.Contents box = Chests.Ensure(StorageKey);
                if (ItemTransport.ServerPullInto(w, new BlockKey(cell.Frame, cell.YOff, cell.Pos + Vector3Int.up), transform.position + Vector3.up * 0.4f, box))
                    BlockNet.ServerChest(StorageKey, box);
            }
        }

        public void ServerExplode()
        {
            // Guards against a second explosion once the cart is dead, for example a fuse and a
            // hit in the same moment.
            if (isEnemyDead) return;
            Vector3 at = transform.position + Vector3.up * 0.4f;
            float radius = 4f * BlockWorld.S;
            ServerLogic.ExplodeBlocks(at, radius, -1, true);
            BlockNet.ServerExplosion(at, radius);
            // Sending seat 255 tells every client that the seat is empty, so a local rider is
            // taken out of the cart.
            if (Rider != NoRider) BlockNet.ServerMobState(NetworkObjectId, 210, 255);
            KillEnemyOnOwnerClient(true);
        }

        // Picks which way to set off: away from a wall, else toward the only end that continues.
        float KickOff(BlockWorld w, int shape)
        {
            var ex = Rails.Exits(shape);
            // If a solid block lies past end 1 the cart heads toward end 0 (sign -1), and the
            // other way round.
            if (w.IsSolidAt(new BlockKey(cell.Frame, cell.YOff, cell.Pos + ex[1].dir))) sign = -1;
            else if (w.IsSolidAt(new BlockKey(cell.Frame, cell.YOff, cell.Pos + ex[0].dir))) sign = 1;
            else
            {
                // With no wall, the cart heads toward the only end that leads on to another rail;
                // when both ends or neither lead on, sign keeps its value. The method always
                // returns 2.
                bool thisEnd = FindNext(w, cell, ex[1].dir, ex[1].up, out _, out _).HasValue;
                bool otherEnd = FindNext(w, cell, ex[0].dir, ex[0].up, out _, out _).HasValue;
                if (otherEnd && !thisEnd) sign = -1;
                else if (thisEnd && !otherEnd) sign = 1;
            }
            return 2f;
        }

        // The one rail a link leads to, plus its shape and which end of it points back at us.
        static BlockKey? FindNext(BlockWorld w, BlockKey from, Vector3Int dir, int up, out int shape, out bool fromStart)
        {
            shape = 0; fromStart = true;
            // A rising end looks one level up and then level; any other end looks level and then
            // one down, and the first rail that has an exit pointing back along -dir is taken.
            foreach (int dy in up > 0 ? new[] { 1, 0 } : new[] { 0, -1 })
            {
                BlockKey to = new BlockKey(from.Frame, from.YOff, from.Pos + dir + new Vector3Int(0, dy, 0));
                BlockInstance n = w.Get(to);
                if (n == null || !Rails.IsRail(n.Data.Def)) continue;
                shape = n.Data.State & 15;
                var ex = Rails.Exits(shape);
                for (int i = 0; i < 2; i++)
                    if (ex[i].dir == -dir) { fromStart = i == 0; return to; }
            }
            return null;
        }

        void ServerDetector(BlockWorld w)
        {
            BlockInstance inst = w.Get(cell);
            // Only an unpowered detector rail trips; one that is already on returns early, so no
            // second check is scheduled for it.
            if (inst == null || inst.Data.Def != Blocks.DetectorRail || (inst.Data.State & 16) != 0) return;
            SetDetector(w, cell, true);
            DetectorTrips++;
            // The cell is copied so the scheduled check keeps testing this rail even after the
            // cart has moved on.
            BlockKey k = cell;
            Redstone.Schedule(20, () => CheckDetector(k));
        }

        static void CheckDetector(BlockKey k)
        {
            BlockWorld w = BlockWorld.Instance;
            if (w == null || RoundManager.Instance == null) return;
            // The rail stays on for as long as any live cart is still on it, checked again every
            // 20 Redstone schedule units, and turns off at the first check that finds none.
            bool stillHere = RoundManager.Instance.SpawnedEnemies.Any(e => e is MinecartAI m && !m.isEnemyDead && m.onTrack && m.cell.Equals(k));
            if (stillHere) Redstone.Schedule(20, () => CheckDetector(k));
            else SetDetector(w, k, false);
        }

        static void SetDetector(BlockWorld w, BlockKey k, bool on)
        {
            BlockInstance inst = w.Get(k);
            if (inst == null || inst.Data.Def != Blocks.DetectorRail) return;
            BlockData d = inst.Data;
            // Sets or clears only bit 16 and keeps the shape bits; for example state 3 becomes 19
            // when on and 3 again when off.
            d.State = (byte)(on ? (d.State | 16) : (d.State & ~16));
            BlockNet.ServerBroadcastOp(Op.State(k, d));
            Redstone.MarkDirty();
        }

        // The rider's movement pushes the cart along its rail, or slows it when pushing against it.
        public void ServerRiderPush(PlayerControllerB p, Vector3 dir)
        {
            // Only the seated rider steers; this also needs the cart to be on a rail cell that
            // still holds a rail.
            if (isEnemyDead || !onTrack || p == null || p.actualClientId != Rider) return;
            BlockWorld w = BlockWorld.Instance;
            BlockInstance inst = w?.Get(cell);
            if (inst == null || !Rails.IsRail(inst.Data.Def)) return;
            int shape = inst.Data.State & 15;
            // Unit direction of the path from its first end to its second, in frame-local space,
            // matching the sign convention.
            Vector3 d = (Rails.PathPoint(w, cell, shape, 1f) - Rails.PathPoint(w, cell, shape, 0f)).normalized;
            dir.y = 0;
            float along = Vector3.Dot(w.ToFrameLocalDir(cell.Frame, dir.normalized), d);
            // along is the cosine between the input and the rail, so input within about 75 degrees
            // of square to the rail (|along| < 0.25) is ignored.
            if (Mathf.Abs(along) < Friction) return;
            int push = along > 0 ? 1 : -1;
            float MinPush = 2f * BlockWorld.S;
            float PushAccel = Friction * BlockWorld.S;
            if (speed < 0.05f) sign = push;
            // Pushing the way the cart is going adds PushAccel but never raises speed past
            // MinPush; with S = 1 a speed of 1.9 becomes 2, and a cart already faster than 2 gains
            // nothing.
            if (push == sign) { if (speed < MinPush) speed = Mathf.Min(MinPush, speed + PushAccel); }
            else speed = Mathf.Max(0f, speed - PushAccel); // rowing against it just slows you down
        }

        void ServerPushes(BlockWorld w, int shape)
        {
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                // The rider is skipped, and so are uncontrolled or dead player slots.
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.actualClientId == Rider) continue;
                Vector3 off = transform.position - p.transform.position;
                off.y = 0;
                if (off.magnitude > 0.9f) continue;
                Vector3 fwd = (Rails.PathPoint(w, cell, shape, 1f) - Rails.PathPoint(w, cell, shape, 0f)).normalized;
                // The offset from the player to the cart, taken along the rail, picks the
                // direction that moves the cart away from the player.
                int dir = Vector3.Dot(w.ToFrameLocalDir(cell.Frame, off), fwd) >= 0 ? 1 : -1;
                // A cart that is almost stopped, or already moving away from this player, is set
                // to at least 2.5; a player in front of a moving cart doesn't turn it round.
                if (speed < 0.1f || dir == sign) { sign = dir; speed = Mathf.Max(speed, 2.5f); }
            }
        }

        // Right-clicking a cart opens its storage, fuels a furnace cart, sits a rider in a plain one.
        public override string UseTip(string heldKey)
        {
            // A null tip means no prompt is shown; a full cart or a TNT cart gives none.
            if (Storage) return "Open";
            if (enemyType == FurnaceType) return heldKey != null && Crafting.FuelSeconds.ContainsKey(heldKey) ? "Fuel it" : null;
            if (enemyType == TntType) return null;
            return Rider == NoRider ? "Get in" : null;
        }

        public override void ServerUse(PlayerControllerB p, GrabbableObject held)
        {
            // Sent to everyone with the user's client id; ReceiveState opens the chest only on
            // that player's client.
            if (Storage) { BlockNet.ServerMobState(NetworkObjectId, 212, (byte)p.playerClientId); return; }
            if (enemyType == FurnaceType)
            {
                // Each fuel item uses up one from the stack and adds a flat 180 s, whatever
                // FuelSeconds holds for it.
                if (held is StackItem s && s.Count > 0 && Crafting.FuelSeconds.ContainsKey(s.ItemKey))
                {
                    s.ServerSetCount(s.Count - 1);
                    fuel += 180f;
                    BlockWorld w = BlockWorld.Instance;
                    BlockInstance inst = w?.Get(cell);
                    if (inst != null)
                    {
                        Vector3 fwd = Rails.PathPoint(w, cell, inst.Data.State & 15, 1f) - Rails.PathPoint(w, cell, inst.Data.State & 15, 0f);
                        // The cart sets off away from the player who fed it.
                        sign = Vector3.Dot(w.ToFrameLocalDir(cell.Frame, transform.position - p.transform.position), fwd) >= 0 ? 1 : -1;
                    }
                }
                return;
            }
            if (enemyType == TntType) return;
            // Using the cart again as its rider gets out; another player can't take an occupied
            // seat.
            if (Rider == p.actualClientId) { Rider = NoRider; BlockNet.ServerMobState(NetworkObjectId, 210, 255); }
            else if (Rider != NoRider) return;
            else { Rider = p.actualClientId; BlockNet.ServerMobState(NetworkObjectId, 210, (byte)p.playerClientId); }
        }

        public override void ReceiveState(byte a, byte b)
        {
            if (a == 212) { PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController; if (local != null && b == (byte)local.playerClientId) ChestUI.Open(StorageKey); return; }
            if (a != 210) return;
            // 255 or any index beyond the player list means no one is seated.
            PlayerControllerB seat = b < 255 && b < StartOfRound.Instance.allPlayerScripts.Length ? StartOfRound.Instance.allPlayerScripts[b] : null;
            Rider = seat != null ? seat.actualClientId : NoRider;
            PlayerControllerB local2 = GameNetworkManager.Instance?.localPlayerController;
            // Only the local player's client attaches or detaches its own riding state.
            if (seat != null && seat == local2) CartRiding.Cart = this;
            else if (CartRiding.Cart == this && seat != local2) CartRiding.GetOut();
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // A rider's own hits are ignored.
            if (isEnemyDead || (playerWhoHit != null && playerWhoHit.actualClientId == Rider)) return;
            // The hit sound plays on each peer that runs this; the damage count is kept only on
            // the server.
            Sounds.Play("minecart.hit", transform.position, 0.7f, Random.Range(0.9f, 1.1f), 16f);
            if (!IsServer) return;
            hits += Mathf.Max(1, force);
            // Two hit points break the cart, so one hit with force 2 or more breaks it straight
            // away.
            if (hits < 2) return;
            // A TNT cart hit while moving faster than 3 explodes instead of dropping as an item.
            if (enemyType == TntType && force >= 1 && speed > 3f) { ServerExplode(); return; }
            if (ModItems.ByKey.TryGetValue(Key, out Item it)) ModItems.ServerSpawnStack(it, 1, transform.position + Vector3.up * 0.5f);
            if (Storage)
            {
                Chests.Contents cb = Chests.Of(StorageKey);
                // The cart's stored items are spilled and its storage entry is removed, so a new
                // cart with the same key starts out empty.
                if (cb != null) { Chests.SpawnContents(cb, transform.position + Vector3.up * 0.5f); Chests.All.Remove(StorageKey); }
            }
            if (Rider != NoRider) BlockNet.ServerMobState(NetworkObjectId, 210, 255);
            KillEnemyOnOwnerClient(true);
        }

        /// <summary>
        /// Left empty because HitEnemy already spawns the cart item and any contents.
        /// </summary>
        protected override void ServerDrops(Vector3 at) { }

        // Dev item spawn kind: 0 plain, 1 chest, 2 hopper, 3 TNT, 4 furnace
        public static void ServerSpawnOn(ulong sender, BlockKey k, byte kind = 0)
        {
            BlockWorld world = BlockWorld.Instance;
            EnemyType[] types = { Type, ChestType, HopperType, TntType, FurnaceType };
            // kind is clamped to 0..4, so 7 gives a furnace cart.
            EnemyType et = types[Mathf.Clamp(kind, 0, 4)];
            if (et == null || world == null || !Rails.IsRail(world.DefAt(k)))
            {
                // If the type isn't registered, there is no world, or the block isn't a rail, the
                // player is given the cart as an item instead.
                Inventory.ServerSpawnFor(sender, Keys[Mathf.Clamp(kind, 0, 4)]);
                return;
            }
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            Unity.Netcode.NetworkObjectReference nor = RoundManager.Instance.SpawnEnemyGameObject(world.WorldCenter(k), 0f, -1, et);
            MinecartAI m = nor.TryGet(out NetworkObject o) ? o.GetComponent<MinecartAI>() : null;
            if (m != null) m.ServerPlace(k);
            // Counted even if the spawned object had no MinecartAI to place.
            Placed++;
        }

        public static void Register()
        {
            // All five kinds share the same stats; each storage, TNT or furnace kind adds a small
            // block model on top of the base wagon.
            Type = Register<MinecartAI>("Minecart", "Minecart", "A cart for the rails",
                0, 2, 0.8f, 20, 0f, BuildModel, true, 0.9f);
            ChestType = Register<MinecartAI>("ChestMinecart", "Minecart with Chest", "A cart that carries a chest",
                0, 2, 0.8f, 20, 0f, t => { BuildModel(t); Load(t, Blocks.Chest); }, true, 0.9f);
            HopperType = Register<MinecartAI>("HopperMinecart", "Minecart with Hopper", "Picks up items along the rails",
                0, 2, 0.8f, 20, 0f, t => { BuildModel(t); Load(t, Blocks.Hopper); }, true, 0.9f);
            TntType = Register<MinecartAI>("TntMinecart", "Minecart with TNT", "Goes off on a powered activator rail",
                0, 2, 0.8f, 20, 0f, t => { BuildModel(t); Load(t, Blocks.TNT); }, true, 0.9f);
            FurnaceType = Register<MinecartAI>("FurnaceMinecart", "Minecart with Furnace", "Fed coal, it pushes itself",
                0, 2, 0.8f, 20, 0f, t => { BuildModel(t); Load(t, Blocks.Furnace); }, true, 0.9f);
        }

        // Little block on the wagon floor.
        static void Load(Transform parent, BlockDef b)
        {
            if (b == null) return;
            GameObject o = new GameObject("Load");
            o.transform.SetParent(parent, false);
            // Sit just above the wagon floor so it reads as carried inside the wagon, not perched on top of it.
            o.transform.localPosition = new Vector3(0, 0.5625f * BlockWorld.S, 0);
            o.transform.localScale = Vector3.one * 0.625f;
            o.layer = 19;
            o.AddComponent<MeshFilter>().sharedMesh = MeshBuilder.For(b, 0, 0);
            MeshRenderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterials = new[] { Atlas.Opaque, Atlas.Emissive };
            Atlas.NoDecals(r);
        }
        /// <summary>
        /// Created on first use and then shared by every cart's wagon parts.
        /// </summary>
        static Material sharedMat;
        static void BuildModel(Transform parent)
        {
            // One sixteenth of a block, so the part positions and sizes below are given in
            // sixteenths.
            float p = BlockWorld.S / 16f;
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Minecart", "entity/minecart", new Color(0.45f, 0.45f, 0.5f), false);
            EntityModels.Part(parent, "Floor", new Vector3(0, 2, 0), new Vector3(16, 2, Brake), 0, 10, p, sharedMat);
            EntityModels.Part(parent, "SideL", new Vector3(7, 6, 0), new Vector3(2, 8, Brake), 0, 0, p, sharedMat);
            EntityModels.Part(parent, "SideR", new Vector3(-7, 6, 0), new Vector3(2, 8, Brake), 0, 0, p, sharedMat);
            EntityModels.Part(parent, "Front", new Vector3(0, 6, 9), new Vector3(12, 8, 2), 0, 0, p, sharedMat);
            EntityModels.Part(parent, "Back", new Vector3(0, 6, -9), new Vector3(12, 8, 2), 0, 0, p, sharedMat);
        }
    }
}
