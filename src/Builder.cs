using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalMinecraft
{
    /// <summary>
    /// The local player's block input: where a held block would go, and whether the player may
    /// act at all. Each frame it breaks what the break button is held on, and a press of the use
    /// button places the held block or uses the held item or the aimed block; [E] uses the aimed
    /// block. The host's side of placing, breaking and using is here too.
    /// </summary>
    [HarmonyPatch]
    public class Builder : MonoBehaviour
    {
        public static Builder Instance;
        // Reach for placing, breaking and using blocks, in blocks.
        public const float Reach = 5f;
        // The host's reach, from the camera: looser than the client's ray.
        static float ServerReach => 9f * BlockWorld.S + 3f;
        // RequestUse's argument for a block's own use (a face is 0..5, a shelf slot 0..2).
        const byte OwnUse = 6;
        // Pause after a block breaks before the next one starts.
        const float BreakPause = 0.25f;

        public static bool RmbHeld => Mouse.current != null && Mouse.current.rightButton.isPressed;

        BlockKey? breaking;
        // How far into breaking that block the player is (0..1).
        float progress, nextBreak;
        bool wasUse, wasBreak, drawing, charging, scoping;

        // Seeds and the crop block they plant.
        static readonly Dictionary<string, string> Planted = new Dictionary<string, string>
        {
            ["wheat_seeds"] = "wheat_crop", ["carrot"] = "carrot_crop", ["potato"] = "potato_crop",
            ["beetroot_seeds"] = "beetroot_crop", ["nether_wart"] = "nether_wart_crop", ["melon_seeds"] = "melon_stem",
            ["pumpkin_seeds"] = "pumpkin_stem", ["sweet_berries"] = "sweet_berry_bush",
        };

        // A tool's base speed by tier (0 hand, 1 wood .. 5 netherite).
        static readonly float[] TierSpeed = { 1f, 2f, 4f, 6f, 8f, 9f };

        static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>The player is alive, in control and not busy with a menu, chat or terminal.</summary>
        public static bool CanAct(PlayerControllerB p)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isTypingChat || p.inTerminalMenu
                || p.inSpecialInteractAnimation) return false;
            if (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen) return false;
            return !SlotScreen.AnyOpen;
        }

        /// <summary>The block the player looks at within reach, and the face the ray came in by.</summary>
        public bool Aim(PlayerControllerB p, out BlockKey k, out int face, out RaycastHit hit)
        {
            k = default; face = 1;
            var cam = p.gameplayCamera.transform;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer);
            // Blocks one walks through (levers, torches, plants, open doors) are triggers, but still aimed at.
            var first = Physics.RaycastAll(cam.position, cam.forward, Reach * BlockWorld.S, mask, QueryTriggerInteraction.Collide)
                .Where(h => Aimable(h.collider)).OrderBy(h => h.distance).Take(1).ToList();
            hit = first.Count > 0 ? first[0] : default;
            if (first.Count == 0) return false;
            var bw = BlockWorld.Instance;
            var r = hit.collider.GetComponentInParent<BlockRef>();
            if (r != null) k = r.Key;
            else
            {
                // Moon ground: the cell just behind the surface that was hit.
                if (!bw.WorldFrameAvailable) return false;
                k = Ground.KeyOf(Ground.CellOf(hit.point - hit.normal * (BlockWorld.S * 0.1f)));
            }
            var n = bw.ToFrameLocalDir(k.Frame, hit.normal);
            face = FaceOf(n);
            return true;
        }

        // A solid collider, or a block's trigger other than a fluid's.
        static bool Aimable(Collider c)
        {
            if (!c.isTrigger) return true;
            var r = c.GetComponentInParent<BlockRef>();
            var def = r != null ? BlockWorld.Instance.DefAt(r.Key) : null;
            return def != null && def != Blocks.Water && def != Blocks.Lava;
        }

        static int FaceOf(Vector3 n)
        {
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            if (ay >= ax && ay >= az) return n.y < 0 ? 0 : 1;
            if (ax >= az) return n.x < 0 ? 4 : 5;
            return n.z < 0 ? 3 : 2;
        }

        /// <summary>
        /// Where the held block def would be placed: the free cell in front of the aimed face,
        /// and its facing (the side toward the player for blocks that turn, else the face).
        /// Logs and lightning rods lie along the face clicked, things hung on a block face away from it, and
        /// banners, heads and signs set on top take 16 plus the step (of 16) that turns them to the player.
        /// </summary>
        public bool ComputePlacement(PlayerControllerB p, BlockDef def, out BlockKey k, out byte facing)
        {
            facing = 0;
            k = default;
            if (def == null || !Aim(p, out var at, out int face, out _)) return false;
            var bw = BlockWorld.Instance;
            k = at.Offset(face);
            if (bw.Has(k) || Ground.IsUndugGround(k)) return false;
            var look = bw.ToFrameLocalDir(k.Frame, p.gameplayCamera.transform.forward);
            if (face == 1 && (def.Shape == BlockShape.Banner || def.Shape == BlockShape.Head || def.Shape == BlockShape.Sign))
            {
                // A standing sign stands too (its front is its -z side, so it is turned the other way round).
                float yaw = Mathf.Atan2(-look.x, -look.z) * Mathf.Rad2Deg + (def.Shape == BlockShape.Sign ? 180f : 0f);
                facing = (byte)(16 + (Mathf.RoundToInt(yaw / 22.5f) & 15));
                return true;
            }
            // A hopper feeds the block it was put against, or down when set on top of or under one.
            if (def == Blocks.Hopper) { facing = face <= 1 ? (byte)0 : Faces.Opposite((byte)face); return true; }
            if (Blocks.IsPillar(def) || def == Blocks.LightningRod || (def.Directional && !def.StandsAlone && Hangs(def.Shape)))
            {
                if (def.Shape == BlockShape.Ladder && face < 2) return false;
                facing = (byte)face;
                return true;
            }
            // Side faces keep the face clicked; top and bottom clicks face away from the player.
            facing = face >= 2 ? (byte)face : Faces.Opposite(Faces.FromVectorHorizontal(look));
            return true;
        }

        // Shapes that hang on the block they were put against.
        static bool Hangs(BlockShape s) => s == BlockShape.Torch || s == BlockShape.Button || s == BlockShape.Ladder
            || s == BlockShape.Cluster || s == BlockShape.Cross;

        // ---- the local player's input ----

        private void Update()
        {
            var p = Local;
            if (p == null || BlockWorld.Instance == null || StartOfRound.Instance == null) return;
            bool act = CanAct(p);
            bool left = Plugin.PlaceWithLeftClick.Value;
            bool useHeld = act && (left ? DevServer.LmbHeld : RmbHeld);
            bool breakHeld = act && (left ? RmbHeld : DevServer.LmbHeld);
            bool useDown = useHeld && !wasUse, breakDown = breakHeld && !wasBreak;
            wasUse = useHeld;
            wasBreak = breakHeld;
            var held = p.isHoldingObject ? p.currentlyHeldObjectServer : null;
            HoldItems(p, act ? held : null, useHeld, useDown);
            // A sword swings at a mob it aims at (a hit per press), and breaks blocks where it aims at none.
            bool atMob = breakHeld && held is ToolItem { Kind: ToolKind.Sword } sword
                && sword.Swing(p, breakDown, Aim(p, out _, out _, out var at) ? at.distance : Reach * BlockWorld.S);
            Break(p, breakHeld && !atMob);
            if (useDown) Use(p, held);
            if (act && ModKeys.Inventory.WasPressedThisFrame())
            {
                if (GameModes.LocalCreative) CreativeUI.Open();
                else CraftingUI.Open(null);
            }
        }

        /// <summary>Items used by holding the use button: drawn, charged or looked through while held.</summary>
        void HoldItems(PlayerControllerB p, GrabbableObject held, bool useHeld, bool useDown)
        {
            var bow = held as BowItem;
            if (bow != null) Bow.Hold(p, bow, useHeld);
            else if (drawing) Bow.Release();
            drawing = bow != null;
            var cb = held as CrossbowItem;
            if (cb != null) Crossbow.Hold(p, cb, useHeld, useDown);
            else if (charging) Crossbow.Release();
            charging = cb != null;
            bool glass = held is StackItem s && s.ItemKey == Spyglass.Key;
            if (glass) Spyglass.Hold(p, useHeld);
            else if (scoping) Spyglass.Release();
            scoping = glass;
        }

        /// <summary>Holding break on a block wears it down; when done the host is asked to break it.</summary>
        void Break(PlayerControllerB p, bool held)
        {
            if (!held || Time.time < nextBreak || !Aim(p, out var k, out _, out var hit)) { breaking = null; progress = 0f; return; }
            if (!breaking.HasValue || !breaking.Value.Equals(k)) { breaking = k; progress = 0f; }
            // The ship's own hull is dug only where and when the ship roof rules allow.
            var go = hit.collider.gameObject;
            if (hit.collider.GetComponentInParent<BlockRef>() == null && ShipRoof.IsPart(go)
                && !(ShipRoof.Diggable(go) && ShipRoof.CellOk(go, Ground.Center(k.Pos)))) { progress = 0f; return; }
            var def = BlockWorld.Instance.DefAt(k) ?? (Ground.IsUndugGround(k) ? Ground.MaterialOf(k.Pos) : null);
            if (def == null || def.Unbreakable) { progress = 0f; return; }
            float secs = GameModes.LocalCreative ? 0f : BreakSeconds(def, p.currentlyHeldObjectServer as ToolItem);
            progress += secs <= 0f ? 1f : Time.deltaTime / secs;
            if (progress < 1f) return;
            progress = 0f;
            breaking = null;
            nextBreak = Time.time + BreakPause;
            BlockNet.RequestBreak(k);
        }

        /// <summary>
        /// Seconds to break a block: its time by hand, or with its own kind of tool the time the
        /// lowest tier that harvests it takes, shortened by a better tier and by Efficiency.
        /// </summary>
        static float BreakSeconds(BlockDef def, ToolItem tool)
        {
            if (tool == null || def.Tool == ToolKind.None || tool.Kind != def.Tool) return def.HandTime;
            float speed = TierSpeed[Mathf.Clamp(tool.Tier, 1, 5)];
            float t = def.PickTime * TierSpeed[Mathf.Clamp(def.HarvestTier, 1, 5)] / speed;
            return t / Enchants.EfficiencyFactor(Enchants.Level(tool.Ench, EnchKind.Efficiency), speed);
        }

        /// <summary>A press of the use button: the aimed block's own use, else the held item's.</summary>
        void Use(PlayerControllerB p, GrabbableObject held)
        {
            bool aimed = Aim(p, out var k, out int face, out var hit);
            var b = aimed ? BlockWorld.Instance.Get(k) : null;
            // Crouching skips the block's use, so a block can be set against a chest or a door.
            if (b != null && !p.isCrouching && UseBlock(p, b, held, hit)) return;
            string key = held != null ? Crafting.KeyOf(held) : null;
            string type = ItemData.TypeOf(key);
            switch (held)
            {
                case null: case BowItem _: case CrossbowItem _: return;
                case RodItem _: Fishing.Use(p); return;
                case FlintAndSteelItem f: f.Strike(b != null && b.Data.Def == Blocks.TNT ? k : k.Offset(face), aimed); return;
                case BannerItem banner: BannerDesigns.TryPlaceHeld(p, banner); return;
                case BookItem book: BookUI.Open(book); return;
            }
            if (HeadBlocks.TryPlace(p, held, this, aimed)) return;
            // A piece to wear goes on; a pumpkin only when it isn't set on a block.
            if (Armor.Get(key) != null && (!aimed || !(held is StackItem))) { Armor.Wear(p, held); return; }
            if (type == "snowball" || type == "egg") { Snowball.Throw(p, type == "egg" ? Snowball.EggKind : Snowball.SnowballKind); return; }
            if (type == ExperienceBottle.Key) { ExperienceBottle.Throw(p); return; }
            if (Potions.IsSplash(key)) { SplashPotion.Throw(p, key); return; }
            if (GoatHorn.InstrumentOf(key) >= 0) { GoatHorn.Use(p, key); return; }
            if ((held is ToolItem { Kind: ToolKind.Shears } || type == "glass_bottle") && Honeycomb.AimedHive(p) is GrabbableObject hive)
            { BlockNet.RequestHive(hive.NetworkObjectId, type == "glass_bottle"); return; }
            if (BoatAI.TypeFor(type) != null) { PlaceBoat(p, key); return; }
            // An empty bucket or a bottle takes from the fluid looked at, which a plain ray passes through.
            if ((type == "bucket" || type == "glass_bottle") && Fluid(p, out var wet)) { BlockNet.RequestUse(wet, 1); return; }
            if (!aimed) return;
            var def = Blocks.Get(type);
            if (held is StackItem st && def != null && !def.NoItem) { Place(p, st, def, k, face, hit); return; }
            // Tools, buckets, bone meal, seeds, eggs and carts on a block: the host sees what it does.
            BlockNet.RequestUse(k, (byte)face);
        }

        /// <summary>
        /// The aimed block's own use ([E], or the use button when not crouching): its screen, or
        /// what the host does with it. False when the block has none.
        /// </summary>
        bool UseBlock(PlayerControllerB p, BlockInstance b, GrabbableObject held, RaycastHit hit)
        {
            var def = b.Data.Def;
            var k = b.Key;
            if (def == null) return false;
            if (Blocks.IsChest(def) || def == Blocks.Hopper || def == Blocks.Dropper || def == Blocks.Dispenser || def == Blocks.Crafter)
                ChestUI.Open(k);
            else if (def.Key == "crafting_table") CraftingUI.Open(k);
            else if (def == Blocks.Furnace) FurnaceUI.Open(k);
            else if (def == Blocks.BrewingStand) BrewingUI.Open(k);
            else if (def == Blocks.EnchantingTable) EnchantUI.Open(k);
            else if (Blocks.IsAnvil(def)) AnvilUI.Open(k);
            else if (def == Blocks.Loom) LoomUI.Open(k);
            else if (def.Key == "smithing_table") SmithingUI.Open();
            else if (Signs.IsSign(def)) Signs.UseLocal(p, b);
            else if (def == Blocks.Lectern)
            {
                if (Lecterns.BookOn(k) != null) BookUI.OpenLectern(k);
                else if (held is BookItem)
                {
                    // The book leaves the hand and the host lays it on the lectern.
                    string key = Crafting.KeyOf(held);
                    if (Inventory.Take(p, p.currentItemSlot, 1) != null) BlockNet.RequestLectern(k, 0, 0, key);
                }
                else return false;
            }
            else if (WoodShelves.Is(def))
            {
                // Slot 0 is on the shelf's +x side, 2 on its -x side.
                float x = b.Go.transform.InverseTransformPoint(hit.point).x;
                BlockNet.RequestUse(k, (byte)(x > 1f / 6f ? 0 : x < -1f / 6f ? 2 : 1));
            }
            else if (def.Shape == BlockShape.Fence ? AnimalCare.FenceTip(k) != null : HostUses(def)) BlockNet.RequestUse(k, OwnUse);
            else return false;
            return true;
        }

        // Blocks whose use the host carries out whatever is held.
        static bool HostUses(BlockDef def) =>
            def == Blocks.Composter || def == Blocks.Cauldron || def == Blocks.DecoratedPot || def == Blocks.Jukebox
            || Opens(def) || def.Key == "lever" || (def.Shape == BlockShape.Button && def.Key.EndsWith("button"));

        // Doors, trapdoors and gates a hand opens (iron ones only answer to redstone).
        static bool Opens(BlockDef def) =>
            (def.Shape == BlockShape.Door || def.Shape == BlockShape.Trapdoor || def.Shape == BlockShape.Gate) && !def.Key.StartsWith("iron_");

        /// <summary>The held block at the aimed face, with its facing and its half or turn.</summary>
        void Place(PlayerControllerB p, StackItem held, BlockDef def, BlockKey at, int face, RaycastHit hit)
        {
            var w = BlockWorld.Instance;
            var old = w.Get(at);
            // A slab on the open side of a like slab makes it whole.
            if (def.Shape == BlockShape.Slab && old != null && old.Data.Def == def
                && (((old.Data.State & 3) == 0 && face == 1) || ((old.Data.State & 3) == 1 && face == 0)))
            { BlockNet.RequestPlace(at, old.Data.Facing, 2); return; }
            // A resin clump grows onto the face it was put against, into a clump already there too.
            if (Resin.IsClump(def))
            {
                byte dir = Faces.Opposite((byte)face);
                // Aimed at a clump, the face is the one aimed at behind it: where the ray leaves its cell.
                var fwd = p.gameplayCamera.transform.forward;
                bool into = old != null && Resin.IsClump(old.Data.Def);
                if (into && hit.collider.Raycast(new Ray(hit.point + fwd * (2f * BlockWorld.S), -fwd), out var exit, 2f * BlockWorld.S))
                    dir = (byte)FaceOf(w.ToFrameLocalDir(at.Frame, exit.normal));
                BlockNet.RequestPlace(into ? at : at.Offset(face), dir, (byte)(1 << dir));
                return;
            }
            if (!ComputePlacement(p, def, out var k, out var facing)) return;
            byte state = 0;
            if (facing >= 16) { state = (byte)((facing - 16) & 15); facing = 1; }
            else if (def.Shape == BlockShape.Slab || def.Shape == BlockShape.Stairs)
            {
                // The upper half: against a ceiling, or the top half of a side.
                float y = w.ToFrameLocal(k.Frame, hit.point).y / BlockWorld.S - k.Pos.y - k.YOff / 1000f;
                if (face == 0 || (face >= 2 && y > 0.5f)) state = (byte)(def.Shape == BlockShape.Slab ? 1 : 4);
            }
            BlockNet.RequestPlace(k, facing, state);
        }

        /// <summary>A boat goes where the player looks: on water, or on whatever the ray meets.</summary>
        void PlaceBoat(PlayerControllerB p, string key)
        {
            var cam = p.gameplayCamera.transform;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer);
            var hits = Physics.RaycastAll(cam.position, cam.forward, Reach * BlockWorld.S, mask, QueryTriggerInteraction.Collide)
                .Where(h => h.collider.GetComponentInParent<PlayerControllerB>() == null).OrderBy(h => h.distance).ToList();
            if (hits.Count == 0) return;
            if (!GameModes.LocalCreative && Inventory.Take(p, p.currentItemSlot, 1) == null) return;
            BlockNet.RequestBoat(key, hits[0].point, p.transform.eulerAngles.y);
        }

        /// <summary>The water or lava looked at: a fluid block, or the moon's own water (the cell under its surface).</summary>
        bool Fluid(PlayerControllerB p, out BlockKey k)
        {
            k = default;
            var cam = p.gameplayCamera.transform;
            var w = BlockWorld.Instance;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer);
            float far = Reach * BlockWorld.S;
            foreach (var h in Physics.RaycastAll(cam.position, cam.forward, far, mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                var r = h.collider.GetComponentInParent<BlockRef>();
                var def = r != null ? w.DefAt(r.Key) : null;
                if (def == Blocks.Water || def == Blocks.Lava) { k = r.Key; return true; }
                if (!h.collider.isTrigger) { far = h.distance; break; }
            }
            if (!w.WorldFrameAvailable) return false;
            for (float d = 0f; d <= far; d += 0.25f * BlockWorld.S)
            {
                var pt = cam.position + cam.forward * d;
                if (MoonWater.Depth(pt) <= 0f) continue;
                k = Ground.KeyOf(Ground.CellOf(pt + Vector3.down * (0.6f * BlockWorld.S)));
                return true;
            }
            return false;
        }

        /// <summary>[E] on a block with a use of its own; anything else goes on to the game's interact.</summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed"), HarmonyPrefix, HarmonyPriority(Priority.VeryLow)]
        static bool OnInteract(PlayerControllerB __instance, bool __runOriginal)
        {
            var p = __instance;
            var me = Instance;
            // A mob or name tag patch before this one already took the key.
            if (!__runOriginal) return false;
            if (me == null || p != Local || !CanAct(p) || !me.Aim(p, out var k, out _, out var hit)) return true;
            var b = BlockWorld.Instance.Get(k);
            return b == null || !me.UseBlock(p, b, p.isHoldingObject ? p.currentlyHeldObjectServer : null, hit);
        }

        /// <summary>What the aimed block offers, under the cursor. Mob tips come after and win.</summary>
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix, HarmonyPriority(Priority.High)]
        static void Tip(PlayerControllerB __instance)
        {
            var p = __instance;
            var me = Instance;
            if (me == null || p != Local || p.cursorTip == null || !CanAct(p) || !me.Aim(p, out var k, out _, out _)) return;
            var b = BlockWorld.Instance.Get(k);
            var def = b?.Data.Def;
            if (def == null) return;
            string tip = def == Blocks.Composter || def == Blocks.Cauldron ? Composting.HoverTip(b)
                : def == Blocks.DecoratedPot ? Pots.HoverTip(b)
                : WoodShelves.Is(def) ? WoodShelves.HoverTip(b)
                : def == Blocks.BrewingStand ? Brewing.Describe(k)
                : def.Shape == BlockShape.Fence ? AnimalCare.FenceTip(k) : null;
            if (tip != null) p.cursorTip.text = tip;
        }

        // ---- the host's side ----

        static bool InReach(PlayerControllerB p, BlockWorld w, BlockKey k) =>
            Vector3.Distance(p.gameplayCamera.transform.position, w.WorldCenter(k)) <= ServerReach;

        /// <summary>A block on the ship changed while in orbit: saved at once, as banners and signs are.</summary>
        static void Changed(BlockKey k)
        {
            Redstone.MarkDirty(); Gravity.MarkDirty();
            if (k.Frame == 1 && StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase) ShipPersistence.Save();
        }

        /// <summary>Host: a player broke a block (or dug the ground) in reach; the tool in hand wears.</summary>
        public static void ServerBreak(ulong sender, BlockKey k)
        {
            var w = BlockWorld.Instance;
            var p = ServerLogic.PlayerFor(sender);
            if (w == null || p == null || p.isPlayerDead || (k.Frame == 0 && !w.WorldFrameAvailable) || !InReach(p, w, k)) return;
            var b = w.Get(k);
            if (b == null && !Ground.IsUndugGround(k)) return;
            var def = b != null ? b.Data.Def : Ground.MaterialOf(k.Pos);
            // A decorated pot shatters, spilling what it holds.
            if (b != null && def == Blocks.DecoratedPot) Pots.ServerShatter(k);
            else ServerLogic.BreakBlock(k, true, p);
            if (!GameModes.IsCreative(p) && def != null && def.Hardness > 0f && p.currentlyHeldObjectServer is ToolItem t && t.Kind != ToolKind.None)
                t.ServerUse(t.Kind == ToolKind.Sword ? 2 : 1);
            Changed(k);
        }

        /// <summary>
        /// Host: the held block into a free cell in reach that something holds up; one of the
        /// stack is used up unless the player is in creative.
        /// </summary>
        public static void ServerPlace(ulong sender, BlockKey k, byte facing, byte state)
        {
            var w = BlockWorld.Instance;
            var p = ServerLogic.PlayerFor(sender);
            if (w == null || p == null || p.isPlayerDead) return;
            var held = p.currentlyHeldObjectServer as StackItem;
            var def = held != null && held.Count > 0 && !held.Despawning ? Blocks.Get(ItemData.TypeOf(held.ItemKey)) : null;
            if (def == null || def.NoItem || k.Frame > 1 || Redstone.OutOfWorld(k)) return;
            if (k.Frame == 0 && !w.WorldFrameAvailable) { BlockNet.ServerToast(sender, "You can't build out here."); return; }
            if (!InReach(p, w, k)) return;
            var old = w.Get(k);
            if (Resin.IsClump(def) && old != null && Resin.IsClump(old.Data.Def))
            {
                if (!Resin.ServerAddFace(k, old, facing)) return;
            }
            else
            {
                bool whole = def.Shape == BlockShape.Slab && state == 2 && old != null && old.Data.Def == def && (old.Data.State & 3) < 2;
                if (!whole && (old != null || Ground.IsUndugGround(k) || (def.Collides && ServerLogic.Obstructed(k, 0.6f)) || !Stands(w, k, def, facing, state)))
                    return;
                BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(def.Id, facing, state)));
                // A clump beside that held on where this block now is sheds that face.
                var shed = new List<Op>();
                for (int f = 0; f < 6; f++) if (w.Get(k.Offset(f)) is BlockInstance n) Resin.ServerCheckFaces(n.Key, n.Data, shed);
                if (shed.Count > 0) BlockNet.ServerBroadcastOps(shed);
            }
            if (!GameModes.IsCreative(p)) held.ServerUseUp(p);
            BlockNet.ServerSound(w.WorldCenter(k), def.Sound, 1f, 0.8f);
            if (Rails.IsRail(def)) Rails.ServerReshape(k);
            // A golem built takes its head with it.
            if ((def == Blocks.CarvedPumpkin || def == Blocks.JackOLantern) && Golems.ServerTryBuild(k, def)) BlockNet.ServerBroadcastOp(Op.Remove(k, false));
            Changed(k);
        }

        /// <summary>Something holds the block up, as ServerLogic's support rule has it, and it may stand there.</summary>
        static bool Stands(BlockWorld w, BlockKey k, BlockDef def, byte facing, byte state)
        {
            if (Saplings.IsSapling(def)) return Saplings.CanStand(k);
            if (def.Key == "brown_mushroom" || def.Key == "red_mushroom") return Mushrooms.CanStand(k);
            if (Resin.IsClump(def)) return facing <= 5 && state == 1 << facing && Resin.CanAttach(k, facing);
            if (def.StandsAlone || def.Shape == BlockShape.Water) return true;
            var s = def.Directional && facing <= 5 ? k.Offset(Faces.Opposite(facing)) : k.Offset(0);
            return w.IsSolidAt(s) || (!w.Has(s) && Ground.IsUndugGround(s));
        }

        /// <summary>
        /// Host: a use on a block: the block's own (composter, cauldron, pot, shelf slot, jukebox,
        /// door, lever, button, a fence with a lead), else what the held item does to it.
        /// </summary>
        public static void ServerUse(ulong sender, BlockKey k, byte arg)
        {
            var w = BlockWorld.Instance;
            var p = ServerLogic.PlayerFor(sender);
            if (w == null || p == null || p.isPlayerDead || !InReach(p, w, k)) return;
            var b = w.Get(k);
            var def = b?.Data.Def;
            var held = p.currentlyHeldObjectServer;
            if (def != null)
            {
                if (def == Blocks.Composter || def == Blocks.Cauldron) { Composting.ServerUse(sender, k); return; }
                if (def == Blocks.DecoratedPot) { Pots.ServerUse(sender, k); return; }
                if (WoodShelves.Is(def)) { WoodShelves.ServerUse(sender, k, arg); return; }
                if (def.Shape == BlockShape.Fence && arg == OwnUse) { AnimalCare.ServerFence(sender, k); return; }
                if (def == Blocks.Jukebox) { ServerJukebox(p, w, k, held); return; }
                if (Toggle(w, b)) return;
            }
            if (held == null) return;
            ServerHeldUse(p, w, k, (byte)Mathf.Min(arg, 5), def ?? (Ground.IsUndugGround(k) ? Ground.MaterialOf(k.Pos) : null), held);
        }

        static void ServerJukebox(PlayerControllerB p, BlockWorld w, BlockKey k, GrabbableObject held)
        {
            var at = w.WorldCenter(k) + Vector3.up * BlockWorld.S;
            if (Jukebox.Discs.ContainsKey(k)) { ModItems.ServerSpawnPlainKeyed(Jukebox.ServerTakeDisc(k), at); return; }
            if (held is DiscItem && Jukebox.ServerPutDisc(k, Crafting.KeyOf(held))) BlockNet.ServerTakeHeld(held);
        }

        /// <summary>Opens or shuts a door, trapdoor or gate, flips a lever, pushes a button in for a moment.</summary>
        static bool Toggle(BlockWorld w, BlockInstance b)
        {
            var def = b.Data.Def;
            var d = b.Data;
            var at = w.WorldCenter(b.Key);
            if (Opens(def))
            {
                d.State ^= 128;
                BlockNet.ServerBroadcastOp(Op.State(b.Key, d));
                BlockNet.ServerSound(at, (d.State & 128) != 0 ? "door.open" : "door.close");
                return true;
            }
            bool lever = def.Key == "lever";
            if (!lever && !(def.Shape == BlockShape.Button && def.Key.EndsWith("button"))) return false;
            if (!lever && (d.State & 1) != 0) return true;
            d.State ^= 1;
            BlockNet.ServerBroadcastOp(Op.State(b.Key, d));
            BlockNet.ServerSound(at, "click", 0.6f, (d.State & 1) != 0 ? 0.6f : 0.5f);
            Redstone.MarkDirty();
            if (lever) return true;
            // A wooden button stays in for 30 ticks, a stone one for 20.
            var k = b.Key;
            Redstone.Schedule(def.Tool == ToolKind.Axe ? 30 : 20, () =>
            {
                var b2 = BlockWorld.Instance?.Get(k);
                if (b2 == null || b2.Data.Type != d.Type) return;
                var d2 = b2.Data; d2.State &= unchecked((byte)~1);
                BlockNet.ServerBroadcastOp(Op.State(k, d2));
                Redstone.MarkDirty();
            });
            return true;
        }

        /// <summary>What a held item does to a block (def: the block, or the ground's material).</summary>
        static void ServerHeldUse(PlayerControllerB p, BlockWorld w, BlockKey k, byte face, BlockDef def, GrabbableObject held)
        {
            ulong sender = p.actualClientId;
            bool creative = GameModes.IsCreative(p);
            string key = Crafting.KeyOf(held);
            string type = ItemData.TypeOf(key);
            var stack = held as StackItem;
            var tool = held as ToolItem;
            var b = w.Get(k);
            var at = w.WorldCenter(k);
            var above = k.Offset(1);
            bool aboveFree = !w.Has(above) && !Ground.IsUndugGround(above);
            void Spend() { if (!creative) { if (stack != null) stack.ServerUseUp(p); else BlockNet.ServerTakeHeld(held); } }
            void Wear() { if (!creative) tool.ServerUse(); }
            void Swap(string to) { if (creative) return; stack.ServerUseUp(p); Inventory.ServerSpawnFor(sender, to, 1, true); }
            void Set(BlockDef to, byte facing, byte state) => BlockNet.ServerBroadcastOp(Op.Set(k, new BlockData(to.Id, facing, state)));

            // Fluids: an empty bucket or a bottle takes from a source or the moon's water.
            if (type == "bucket" || type == "glass_bottle")
            {
                bool source = b != null && (def == Blocks.Water || def == Blocks.Lava) && (b.Data.State & 15) == 0;
                bool moon = b == null && k.Frame == 0 && MoonWater.Depth(at) > 0f;
                if (!source && !moon) return;
                if (type == "glass_bottle") { if (def != Blocks.Lava) { Swap("potion_water"); BlockNet.ServerSound(at, "bottle.fill", 0.8f); } return; }
                if (source) BlockNet.ServerBroadcastOp(Op.Remove(k));
                Swap(def == Blocks.Lava ? "lava_bucket" : "water_bucket");
                BlockNet.ServerSound(at, "bucket.fill", 0.8f);
                return;
            }
            if (held is BucketItem full && full.Full)
            {
                var to = k.Offset(face);
                if (w.Has(to) || Ground.IsUndugGround(to) || Redstone.OutOfWorld(to) || (to.Frame == 0 && !w.WorldFrameAvailable)) return;
                BlockNet.ServerBroadcastOp(Op.Set(to, new BlockData(full.Fluid.Id, 0, 0)));
                Swap("bucket");
                BlockNet.ServerSound(w.WorldCenter(to), "bucket.empty", 0.8f);
                Changed(to);
                return;
            }
            if (type == "bone_meal") { if (Farming.ServerBoneMeal(k)) Spend(); return; }
            if (type == "honeycomb") { Copper.ServerWax(p, k); return; }
            if (Planted.TryGetValue(type ?? "", out var cropKey))
            {
                var crop = Blocks.Get(cropKey);
                bool soil = cropKey == "nether_wart_crop" ? def == Blocks.SoulSand
                    : cropKey == "sweet_berry_bush" ? def == Blocks.Grass || def == Blocks.Dirt : def == Blocks.Farmland;
                if (crop == null || face != 1 || !soil || !aboveFree) return;
                BlockNet.ServerBroadcastOp(Op.Set(above, new BlockData(crop.Id, 0, 0)));
                Spend();
                BlockNet.ServerSound(w.WorldCenter(above), crop.Sound, 0.8f);
                Changed(above);
                return;
            }
            if (held is SpawnEggItem)
            {
                if (SpawnEggs.ServerHatch(key, w.WorldCenter(k.Offset(face)))) Spend();
                return;
            }
            int cart = System.Array.IndexOf(MinecartAI.Keys, type);
            if (cart >= 0)
            {
                if (!Rails.IsRail(def)) return;
                MinecartAI.ServerSpawnOn(sender, k, (byte)cart);
                Spend();
                return;
            }
            if (type == "potion_water" && def == Blocks.Dirt)
            {
                Set(Blocks.Mud, 0, 0);
                Swap("glass_bottle");
                Changed(k);
                return;
            }
            if (tool == null || def == null) return;
            if (tool.Kind == ToolKind.Axe)
            {
                var wood = Blocks.Woods.FirstOrDefault(x => x.Log == def || x.Wood == def);
                if (wood == null) { Copper.ServerScrape(p, k); return; }
                Set(def == wood.Log ? wood.StrippedLog : wood.StrippedWood, b.Data.Facing, b.Data.State);
                BlockNet.ServerSound(at, "wood", 0.8f, 0.9f);
                Wear();
                Changed(k);
                return;
            }
            if ((tool.Kind == ToolKind.Hoe || tool.Kind == ToolKind.Shovel) && (def == Blocks.Grass || def == Blocks.Dirt) && face != 0 && aboveFree)
            {
                // A hoe tills grass or dirt, a shovel flattens grass into a path.
                var to = tool.Kind == ToolKind.Hoe ? Blocks.Farmland : def == Blocks.Grass ? Blocks.Get("dirt_path") : null;
                if (to == null) return;
                Set(to, 0, 0);
                BlockNet.ServerSound(at, to.Sound, 0.8f);
                Wear();
                Changed(k);
                return;
            }
            if (tool.Kind == ToolKind.Shears && def.Key == "pumpkin")
            {
                // Carved on the side clicked (the side toward the player when clicked from above),
                // and the seeds fall out.
                var look = w.ToFrameLocalDir(k.Frame, p.gameplayCamera.transform.forward);
                Set(Blocks.CarvedPumpkin, face >= 2 ? face : Faces.Opposite(Faces.FromVectorHorizontal(look)), 0);
                if (ModItems.ByKey.TryGetValue("pumpkin_seeds", out var seeds))
                    ModItems.ServerSpawnStack(seeds, 4, w.WorldCenter(k.Offset(face)));
                BlockNet.ServerSound(at, "sheep.shear", 0.8f);
                Wear();
                Changed(k);
            }
        }
    }
}
