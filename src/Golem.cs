/*
 * Lets players build iron and snow golems from placed blocks, then runs them as mobs that hunt
 * monsters. ServerTryBuild checks the blocks under a freshly placed pumpkin head (and, for iron,
 * the arms), removes them through BlockNet and spawns the EnemyType that IronGolemAI.Register or
 * SnowGolemAI.Register stored; Type stays null when the Golems option is off. Each tick
 * GolemAI.BusyAI picks the nearest monster that Golems.IsFoe accepts, walks into reach and calls
 * the subclass's ServerAttack. IronGolemAI adds ingot repair and crack textures, while SnowGolemAI
 * adds shearing, melting and a snow trail. Their state reaches clients through
 * ServerMobState/ReceiveState and persists through SaveState/LoadState.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalMinecraft
{
    public static class Golems
    {
        /// <summary>
        /// Counts golems created by Spawn; this code only ever increments it.
        /// </summary>
        public static int Built;

        // Called with the placed head's key and its block.
        public static bool ServerTryBuild(BlockKey key, BlockDef top)
        {
            // Without a block world, or when the placed block is neither a carved pumpkin nor a
            // jack o'lantern, no build is attempted.
            var w = BlockWorld.Instance;
            if (w == null || (top != Blocks.CarvedPumpkin && top != Blocks.JackOLantern))
                return false;
            // body is one step from the head in direction 0, and legs is one more step the same
            // way; both golem checks read these two keys.
            var body = key.Offset(0);
            var legs = body.Offset(0);
            // Snow: two blocks make a snow golem (it throws snowballs at monsters).
            if (SnowGolemAI.Type != null
                && w.DefAt(body) == Blocks.Snow && w.DefAt(legs) == Blocks.Snow)
            {
                // The spawn point is the legs block's centre lowered by half a block, so it sits
                // on the floor under the stack; with S = 1 and the legs centred at y 5.5, the
                // golem spawns at y 5.
                var at = w.WorldCenter(legs) - Vector3.up * (BlockWorld.S * 0.5f);
                Remove(body, legs); Spawn(SnowGolemAI.Type, at); return true;
            }
            // Snow is checked first, so a snow stack never gets here; if the iron golem is not
            // registered the iron blocks are left untouched.
            if (IronGolemAI.Type == null
                || w.DefAt(body) != Blocks.IronBlock || w.DefAt(legs) != Blocks.IronBlock)
                return false;
            // Arms: iron blocks straight out on either side (body level at their foot).
            foreach (var (left, right) in new[] {
                (Face.West, Face.East), (Face.South, Face.North) })
            {
                // West/East is tried before South/North, and the first pair that is iron on both
                // sides wins, so only that pair's arms are removed.
                var armL = body.Offset((int)left); var armR = body.Offset((int)right);
                if (w.DefAt(armL) != Blocks.IronBlock || w.DefAt(armR) != Blocks.IronBlock)
                    continue;
                var at = w.WorldCenter(legs) - Vector3.up * (BlockWorld.S * 0.5f);
                Remove(body, legs, armL, armR); Spawn(IronGolemAI.Type, at); return true;
            }
            return false;
        }

        static void Remove(params BlockKey[] keys)
        {
            // Each removal is broadcast as its own op, one per key.
            foreach (var k in keys) BlockNet.ServerBroadcastOp(Op.Remove(k, false));
        }

        static void Spawn(EnemyType t, Vector3 at)
        {
            // Opens a one-second MobSpawns.DevSpawnUntil window right before the spawn call.
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            RoundManager.Instance.SpawnEnemyGameObject(
                at, UnityEngine.Random.Range(0f, 360f), -1, t);
            // The sound plays one unit above the spawn point, and the clip is picked by comparing
            // the type with IronGolemAI.Type.
            BlockNet.ServerSound(at + Vector3.up, t == IronGolemAI.Type
                ? "golem.repair" : "snowgolem.idle", 0.9f, 1f);
            Built++;
        }

        /// <summary>
        /// True only for a living enemy whose type exists and can die; golems, creepers, pets,
        /// passive Minecraft mobs and zombified piglins angry at no one are excluded, and null
        /// gives false.
        /// </summary>
        public static bool IsFoe(EnemyAI e) =>
            e != null && !e.isEnemyDead && e.enemyType != null
            && !(e is GolemAI) && !(e is CreeperAI) && !(e is PetAI)
            && !(e is MinecraftMobAI m && m.IsPassive)
            && !(e is ZombifiedPiglinAI z && !z.AngryAtAnyone)
            && e.enemyType.canDie;
    }

    public abstract class GolemAI : MinecraftMobAI
    {
        /// <summary>
        /// Golems are not driven off by light and do not gnaw blocks; Reach and AttackEvery default
        /// to 2.2 units and 1.5 seconds for subclasses to override.
        /// </summary>
        protected override bool HatesLight => false;
        public override bool GnawsBlocks => false;
        protected virtual float Reach => 2.2f;
        protected virtual float AttackEvery => 1.5f;
        /// <summary>
        /// A grudge against one player: angryAt holds the client id and angryUntil the time it
        /// ends.
        /// </summary>
        ulong angryAt = ulong.MaxValue;
        float nextAttack, angryUntil;
        public EnemyAI Foe { get; private set; }

        /// <summary>
        /// Because angryUntil starts at 0, Wants stays false until a player hit sets both fields,
        /// and then it is true only for that player for 20 seconds.
        /// </summary>
        protected override bool Wants(GameNetcodeStuff.PlayerControllerB p) =>
            p != null && p.actualClientId == angryAt && Time.time < angryUntil;

        public override void HitEnemy(int force = 1,
            GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false,
            int hitID = -1)
        {
            // A hit with no player keeps any current grudge, while a player hit replaces the
            // target and restarts the 20-second timer.
            if (playerWhoHit != null)
            {
                angryAt = playerWhoHit.actualClientId;
                angryUntil = Time.time + 20f;
            }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        // Busy (the hostile AI stands down, like being tame): hunt the nearest
        // monster — walk to it, then swing.
        protected override bool BusyAI()
        {
            // Only the server picks targets and steers; clients return false.
            if (!IsServer) return false;
            // A target is dropped past 20 units but acquired only within 16, so a foe at 18 units
            // is kept, yet a new one at 18 is never chosen.
            if (Foe == null || !Golems.IsFoe(Foe)
                || Vector3.Distance(Foe.transform.position, transform.position) > 20f)
            {
                Foe = null;
                float best = 16f;
                // A linear scan keeps the strictly nearest foe, so on a tie the one found first
                // stays.
                foreach (var e in RoundManager.Instance.SpawnedEnemies)
                    if (Golems.IsFoe(e))
                    {
                        var d = Vector3.Distance(e.transform.position,
                            transform.position);
                        if (d < best) { best = d; Foe = e; }
                    }
            }
            if (Foe == null) return false;            // nothing to guard: patrol normally
            float dist = Vector3.Distance(Foe.transform.position, transform.position);
            // The golem stops at 80% of its reach so it stands inside attack range: the iron golem
            // (2.2) halts at 1.76, and the snow golem (10) halts at 8.
            if (agent != null && agent.isOnNavMesh)
            {
                agent.speed = ChaseSpeed;
                if (dist > Reach * 0.8f)
                    SetDestinationToPosition(Foe.transform.position, false);
                else if (agent.hasPath)
                    agent.ResetPath();
            }
            // It turns to face the foe in the horizontal plane only, and skips a near-zero vector
            // so LookRotation gets a usable direction.
            var toFoe = Foe.transform.position - transform.position; toFoe.y = 0f;
            if (toFoe.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(toFoe);
            // nextAttack is set before the attack, so the iron golem swings at most every 1.5 s
            // and the snow golem throws at most every 1 s.
            if (dist <= Reach && Time.time >= nextAttack)
            {
                nextAttack = Time.time + AttackEvery;
                ServerAttack(Foe);
            }
            // Returning true keeps the normal hostile AI stood down for as long as a foe exists.
            return true;
        }

        protected abstract void ServerAttack(EnemyAI foe);
    }

    public class IronGolemAI : GolemAI
    {
        /// <summary>
        /// Type stays null until Register runs with the option on; Swings and Repaired are counters
        /// only.
        /// </summary>
        public static EnemyType Type;
        public static int Swings;
        public static int Repaired;
        public const int MaxHp = 20;
        /// <summary>
        /// Both materials are static and shared by every iron golem, with cracked indexed by crack
        /// level 0–3.
        /// </summary>
        static Material sharedMat;
        static readonly Material[] cracked = new Material[4];
        /// <summary>
        /// Starting at -1 makes the first Update apply a material.
        /// </summary>
        int shownCrack = -1;

        public override string UseTip(string heldKey) =>
            heldKey == "iron_ingot" && enemyHP < MaxHp ? "Repair" : base.UseTip(heldKey);

        public override void ServerUse(GameNetcodeStuff.PlayerControllerB p, GrabbableObject held)
        {
            if (held is StackItem si && si.ItemKey == "iron_ingot"
                && enemyHP < MaxHp && !isEnemyDead)
            {
                // Each ingot restores 5 HP, capped at 20: 17 becomes 20 and 8 becomes 13.
                enemyHP = Mathf.Min(MaxHp, enemyHP + 5);
                Repaired++;
                if (!GameModes.IsCreative(p.actualClientId)) si.ServerUseUp(p);
                // The pitch is 1 plus the difference of two uniform randoms times 0.2, so it falls
                // between 0.8 and 1.2.
                BlockNet.ServerSound(transform.position + Vector3.up * 1.5f,
                    "golem.repair", 1f, 1f + (UnityEngine.Random.value
                        - UnityEngine.Random.value) * 0.2f);
                // HP never exceeds 20, so it fits the byte sent to clients.
                BlockNet.ServerMobState(NetworkObjectId, (byte)enemyHP);
            }
            else base.ServerUse(p, held);
        }

        public override void ReceiveState(byte a, byte b)
        {
            // The server keeps its own HP as authoritative and ignores its echo.
            if (!IsServer) enemyHP = a;        // repairs are synced from the server
        }

        public override void Update()
        {
            base.Update();
            // The golem shows cracks as its HP falls.
            float f = enemyHP / (float)MaxHp;
            // Crack level comes from the HP fraction: 15–20 HP gives 0, 10–14 gives 1, 5–9 gives 2
            // and 0–4 gives 3, so 12/20 = 0.6 gives 1. A dead golem keeps its shown level, and c
            // is negative only if it died before any was shown.
            int c = isEnemyDead ? shownCrack
                : f < 0.25f ? 3 : f < 0.5f ? 2 : f < 0.75f ? 1 : 0;
            if (c == shownCrack || c < 0) return;
            shownCrack = c;
            // Each level's layered material is built once and reused, while level 0 reuses the
            // plain body material.
            if (cracked[c] == null)
                cracked[c] = c == 0 ? sharedMat : EntityModels.Material(
                    "LMC_IronGolemCrack" + c.ToString(),
                    EntityModels.Layered("entity/iron_golem/iron_golem",
                        "entity/iron_golem/iron_golem_crackiness_" +
                            (c == 1 ? "low" : c == 2 ? "medium" : "high"),
                        UnityEngine.Color.white),
                    new Color(0.8f, 0.78f, 0.75f), false);
            var model = transform.Find("Model");
            // Every MeshRenderer under Model gets the material, inactive ones included.
            if (model != null && cracked[c] != null)
                foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true))
                    r.sharedMaterial = cracked[c];
        }

        protected override string Sound => "golem";
        protected override float ChaseSpeed => 3.6f;
        protected override float RoamSpeed => 1.2f;
        protected override int Damage => 35;
        protected override int Xp => 0;

        protected override void ServerAttack(EnemyAI foe)
        {
            // A swing hits with force 3 along the golem-to-foe direction, then tosses the foe with
            // strength 8.
            Swings++;
            BlockNet.ServerSound(transform.position + Vector3.up * 2f,
                "golem.attack", 1f, 1f);
            var dir = (foe.transform.position - transform.position).normalized;
            foe.HitEnemyOnLocalClient(3, dir, null, true);
            MobEffects.Toss(foe, 8f);             // the fling
        }

        protected override void ServerDrops(Vector3 at)
        {
            // Range's integer upper bound is exclusive, so this drops 3–5 ingots and 0–2 poppies,
            // with no poppy stack when the roll is 0.
            if (ModItems.ByKey.TryGetValue("iron_ingot", out var ing))
                ModItems.ServerSpawnStack(ing, UnityEngine.Random.Range(3, 6), at);
            int poppies = UnityEngine.Random.Range(0, 3);
            if (poppies > 0 && ModItems.ByKey.TryGetValue("poppy", out var pp))
                ModItems.ServerSpawnStack(pp, poppies, at);
        }

        public static void Register()
        {
            // With the option off, Type stays null and ServerTryBuild never builds this golem.
            if (!Plugin.Golems.Value) return;
            Type = Register<IronGolemAI>(
                "IronGolem", "Iron Golem", "Built from iron and a pumpkin: " +
                "it fights monsters", 0, MaxHp, 3.4f, 4, 1.2f,
                BuildModel, size: 1.6f);
        }

        // The iron golem model: chest-wide body, arms at body height, legs.
        static void BuildModel(Transform parent)
        {
            // p is one sixteenth of a block scaled by 0.95, so every coordinate below is in model
            // pixels.
            float p = 0.0625f * BlockWorld.S * 0.95f;
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_IronGolem",
                    "entity/iron_golem/iron_golem", new Color(0.8f, 0.78f, 0.75f));
            EntityModels.Part(parent, "Head", new Vector3(0, 38, 3.5f),
                new Vector3(8, 10, 8), 0, 0, p, sharedMat, 19);
            EntityModels.Part(parent, "Nose", new Vector3(0, 34, 8.5f),
                new Vector3(2, 4, 2), 24, 0, p, sharedMat, 19);
            EntityModels.Part(parent, "Chest", new Vector3(0, 27, 0),
                new Vector3(18, 12, 11), 0, 40, p, sharedMat, 19);
            EntityModels.Part(parent, "Waist", new Vector3(0, 18.5f, 0),
                new Vector3(9, 5, 6), 0, 70, p, sharedMat, 19);
            foreach (var (name, x, ao) in new[] { ("ArmR", -11f, 60),
                ("ArmL", 11f, 60) })
            {
                // Each arm and leg gets its own pivot at shoulder height (31) or hip height (16),
                // with the part hanging below, so it can be rotated about that joint.
                var arm = new GameObject(name).transform;
                arm.SetParent(parent, false);
                arm.localPosition = new Vector3(x, 31f, 0) * p;
                EntityModels.Part(arm, "Arm", new Vector3(0, -13, 0),
                    new Vector3(4, 30, 6), ao, name == "ArmR" ? 21 : 58, p,
                    sharedMat, 19);
            }
            foreach (var (name, x, lo) in new[] { ("LegL", 4f, 60),
                ("LegR", -4f, 37) })
            {
                var leg = new GameObject(name).transform;
                leg.SetParent(parent, false);
                leg.localPosition = new Vector3(x, 16f, 0) * p;
                EntityModels.Part(leg, "Leg", new Vector3(0, -8, 0),
                    new Vector3(6, 16, 5), lo, 0, p, sharedMat, 19);
            }
        }
    }

    public class SnowGolemAI : GolemAI
    {
        public static EnemyType Type;
        /// <summary>
        /// Sheared, SnowLaid and Melted are counters only.
        /// </summary>
        public static int Sheared;
        public static int SnowLaid;
        public static int Melted;
        public bool Pumpkin = true;          // false once sheared
        /// <summary>
        /// heat builds toward the next melt hit, and trailCheck counts down to the next snow-trail
        /// check.
        /// </summary>
        float heat, trailCheck;
        static Material sharedMat, headMat;
        protected override bool WaterHurts => true;   // snow golems melt in the rain

        protected override string Sound => "snowgolem";

        public override string UseTip(string heldKey) =>
            heldKey == "shears" && Pumpkin ? "Shear" : base.UseTip(heldKey);

        // Shearing the golem takes its pumpkin head.
        public override void ServerUse(GameNetcodeStuff.PlayerControllerB p,
            GrabbableObject held)
        {
            // Shearing needs shears, a head still on and a living golem; it drops the pumpkin
            // about 1.7 blocks up and uses one unit of the tool outside creative mode.
            if (held is ToolItem it && it.Kind == ToolKind.Shears
                && Pumpkin && !isEnemyDead)
            {
                Pumpkin = false;
                Sheared++;
                ModItems.ServerSpawnPlainKeyedOrStack("carved_pumpkin",
                    transform.position + Vector3.up * 1.7f * BlockWorld.S);
                BlockNet.ServerSound(transform.position + Vector3.up,
                    "sheep.shear", 0.8f, 1f);
                // State 2 is how clients learn the head is gone; their ReceiveState hides it.
                BlockNet.ServerMobState(NetworkObjectId, 2);
                if (!GameModes.IsCreative(p.actualClientId)) it.ServerUse(1);
            }
            else base.ServerUse(p, held);
        }

        public override void ReceiveState(byte a, byte b)
        {
            // Only state 2 has an effect; any other value is ignored.
            if (a == 2) { Pumpkin = false; ShowHead(); }
        }

        /// <summary>
        /// A null save means the default golem with its pumpkin, and only headless golems store a
        /// tag.
        /// </summary>
        public override string SaveState() => Pumpkin ? null : "nopumpkin";

        public override void LoadState(string s)
        {
            if (s == "nopumpkin")
            {
                Pumpkin = false; ShowHead();
                // The headless state is also broadcast, so clients already connected hide the head
                // too.
                BlockNet.ServerMobState(NetworkObjectId, 2);
            }
        }

        public override void ServerSyncTo(ulong client)
        {
            // A client that joins later is told the head is gone, but only that client.
            if (!Pumpkin) BlockNet.ServerMobState(NetworkObjectId, 2, 0, client);
        }

        void ShowHead()
        {
            var h = transform.Find("Model/Head");
            // The head object is found by the path Model/Head, which BuildModel creates.
            if (h != null) h.gameObject.SetActive(Pumpkin);
        }

        public override void Update()
        {
            base.Update();
            // Melting and the snow trail run only on the server and only for a living golem.
            if (!IsServer || isEnemyDead) return;
            // Heated climates (Variants): a snow golem melts over time.
            if (Variants.Desert || NetherFortress.Contains(transform.position))
                if ((heat += Time.deltaTime * 0.4f) >= 1f)
                { heat -= 1f; Melted++;
                    // In the desert variant or inside a nether fortress, heat rises 0.4 per
                    // second, so the golem takes 1 damage every 2.5 s, with any remainder carried
                    // over.
                    HitEnemyOnLocalClient(1, Vector3.up, null, true); }
            // Snowy climates: walking leaves snow behind.
            if (!Variants.Snowy) return;
            // The trail is checked every 0.25 s rather than every frame.
            if ((trailCheck -= Time.deltaTime) > 0f) return;
            trailCheck = 0.25f;
            var w = BlockWorld.Instance;
            if (w == null) return;
            // The cell is sampled 0.1 block above the feet.
            var cell = Ground.CellOf(transform.position
                + Vector3.up * 0.1f * BlockWorld.S);
            // A cell with no block that is not air and is at least 0.6 full is low terrain the
            // golem stands in, so the cell above is used instead.
            if (w.Get(Ground.KeyOf(cell)) == null && !Ground.IsAirCell(cell)
                && Ground.FillOf(cell) >= 0.6f)
                cell += Vector3Int.up;                // inside a low slab: next cell
            var pos = Ground.KeyOf(cell);
            var below = Ground.KeyOf(cell + Vector3Int.down);
            // One snow layer is placed only in an empty air cell that rests on a solid block or on
            // terrain at least 0.6 full.
            if (w.Get(pos) == null && Ground.IsAirCell(cell)
                && (w.IsSolidAt(below)
                    || (w.Get(below) == null
                        && Ground.FillOf(cell + Vector3Int.down) >= 0.6f)))
            {
                BlockNet.ServerBroadcastOp(Op.Set(pos,
                    new BlockData(Blocks.SnowLayer.Id, 1, 0)));
                SnowLaid++;
            }
        }

        protected override float ChaseSpeed => 3f;
        protected override float RoamSpeed => 1.4f;
        protected override int Damage => 0;
        protected override int Xp => 0;
        /// <summary>
        /// The snow golem does no melee damage and throws from 10 units; it halts at 8 because of
        /// BusyAI's 80% rule.
        /// </summary>
        protected override float Reach => 10f;        // throws from range
        protected override float AttackEvery => 1f;
        protected override void ServerAttack(EnemyAI foe)
        {
            // The snowball starts 2.2 up and 0.4 ahead of the golem and aims one unit above the
            // foe's position.
            var from = transform.position + Vector3.up * 2.2f
                + transform.forward * 0.4f;
            var aim = foe.transform.position + Vector3.up;
            BlockNet.ServerSnowball(from, Snowball.Aim(from, aim), NoLeash);
        }

        protected override void ServerDrops(Vector3 at)
        {
            // This drops 0–15 snowballs, and none when the roll is 0.
            int n = UnityEngine.Random.Range(0, 16);
            if (n > 0 && ModItems.ByKey.TryGetValue("snowball", out var s))
                ModItems.ServerSpawnStack(s, n, at);
        }

        public static void Register()
        {
            if (!Plugin.Golems.Value) return;
            Type = Register<SnowGolemAI>(
                "SnowGolem", "Snow Golem", "Built from snow and a pumpkin: " +
                "it throws snowballs at monsters", 0, 1, 2.4f, 6, 1.4f,
                BuildModel, size: 0.9f);
        }

        static void BuildModel(Transform parent)
        {
            // p is one sixteenth of a block, without the iron golem's 0.95 scale.
            float p = 0.0625f * BlockWorld.S;
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_SnowGolem", "entity/snow_golem",
                    new Color(0.95f, 0.95f, 0.97f));
            EntityModels.Part(parent, "Bottom", new Vector3(0, 6, 0),
                new Vector3(12, 12, 12), 0, 36, p, sharedMat, 19);
            EntityModels.Part(parent, "Body", new Vector3(0, 16, 0),
                new Vector3(10, 10, 10), 0, 16, p, sharedMat, 19);
            EntityModels.Part(parent, "SnowHead", new Vector3(0, 25, 0),
                new Vector3(8, 8, 8), 0, 0, p, sharedMat, 19);
            // the carved pumpkin on top
            var head = new GameObject("Head");
            head.transform.SetParent(parent, false);
            head.transform.localPosition = new Vector3(0, 25, 0) * p;
            // The pumpkin block mesh is scaled to 8 pixels times 1.15 at the snow head's centre,
            // so it encloses that head; ShowHead toggles this object.
            head.transform.localScale = Vector3.one * (8f * p * 1.15f);
            head.AddComponent<MeshFilter>().sharedMesh =
                MeshBuilder.For(Blocks.CarvedPumpkin, 0, 0);
            // headMat is built once and shared; its emissive intensity follows
            // ArmorModels.AmbientEV, and it is validated after the settings are made.
            if (headMat == null)
            {
                headMat = new Material(Atlas.Opaque);
                headMat.SetFloat("_AlbedoAffectEmissive", 1);
                HDMaterial.SetUseEmissiveIntensity(headMat, true);
                HDMaterial.SetEmissiveColor(headMat, Color.white);
                HDMaterial.SetEmissiveIntensity(headMat, ArmorModels.AmbientEV,
                    UnityEditor.Rendering.HighDefinition.EmissiveIntensityUnit.EV100);
                HDMaterial.ValidateMaterial(headMat);
            }
            var hr = head.AddComponent<MeshRenderer>();
            hr.sharedMaterials = new[] { headMat, Atlas.Emissive };
            Atlas.NoDecals(hr);
            head.layer = 19;
            // the carried sticks (two thin arms)
            foreach (var (name, x, zr) in new[] { ("StickR", -5f, 50f),
                ("StickL", 5f, -50f) })
            {
                // Each stick pivots at body height 18, is tilted ±50° about z and is offset 5
                // pixels toward its own side by the sign of x, so it points outward.
                var arm = new GameObject(name).transform;
                arm.SetParent(parent, false);
                arm.localPosition = new Vector3(x, 18, 0) * p;
                arm.localRotation = Quaternion.Euler(0, 0, zr);
                EntityModels.Part(arm, "Arm", new Vector3(Mathf.Sign(x) * 5f, 0, 0),
                    new Vector3(12, 2, 2), 32, 0, p, sharedMat, 19);
            }
        }
    }
}
