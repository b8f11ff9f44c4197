/*
 * Runs the crossbow for the local player and checks its network requests on the server. Each frame
 * the crossbow is held, Hold charges it while use is held and plays sounds at set fractions of the
 * charge time. At full charge it loads from the rocket slot or an arrow stack and sends a load
 * request, and a later fresh press sends a shot request. The server first checks through Held that
 * the sender holds that crossbow, then sets or clears Loaded and resyncs the item. ServerShot
 * spawns one arrow or rocket per shot angle. The static charge state assumes one local holder, and
 * rockets carries a rocket id from load to shot.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Crossbow: hold use to charge and load, use again to fire.</summary>
    public static class Crossbow
    {
        /// <summary>
        /// Item key that IconFor uses to recognise a crossbow.
        /// </summary>
        public const string Key = "crossbow";
        public static float ChargeTime;
        public static int Shots, Loads;
        /// <summary>
        /// Last model layer shown for the locally held crossbow. ShowFrame only produces layers -1
        /// to 3, so -2 never matches and the next call always rebuilds the mesh.
        /// </summary>
        private static int frame = -2;
        /// <summary>
        /// Make each charge sound play at most once per charge; both are reset when a new charge
        /// starts.
        /// </summary>
        private static bool startPlayed, midPlayed;
        /// <summary>After the server consumes a load, hold still until release to prevent instant re-charge.</summary>
        private static bool waitRelease;
        public const float MobSpeed = 26f;
        /// <summary>
        /// Arrow speed; ServerShot multiplies it by a normalized direction to get the launch
        /// velocity.
        /// </summary>
        public static float Speed => 47.25f;
        public static bool On => Bow.On; // shared PlayerBows setting (host override)

        /// <summary>Quick Charge enchantment level of the item.</summary>
        public static int QuickCharge(ToolItem t) => Enchants.Level(t.Ench, EnchKind.QuickCharge);

        // Per-frame tick while the crossbow is held.
        public static void Hold(PlayerControllerB p, CrossbowItem cb, bool useHeld, bool useDown)
        {
            // When loaded, firing needs a fresh press (useDown) and no pending waitRelease, so a
            // button still held from the charge does not fire.
            if (cb.Loaded != CrossbowData.Load.None)
            {
                ChargeTime = 0;
                if (!useHeld) waitRelease = false;
                else if (useDown && !waitRelease) Fire(p, cb);
                ShowFrame(cb, -1);
            }
            else
            {
                // Letting go before full charge cancels it and shows the standby model; no ammo
                // has been taken yet.
                if (!useHeld) { Stop(cb); waitRelease = false; return; }
                if (waitRelease) return; // loaded already; wait for release before charging again
                // The on/ammo checks run only on the first frame of a charge, and tips show only
                // on the press frame so they do not repeat every frame.
                if (ChargeTime <= 0)
                {
                    if (!On)
                    { if (useDown) Tip("Crossbows are turned off on this server."); return; }
                    if (FindArrow(p) < 0 && RocketSlot(p) < 0 && !GameModes.IsCreative(p))
                    { if (useDown) Tip("No arrows."); return; }
                    startPlayed = midPlayed = false;
                }
                ChargeTime += Time.deltaTime;

                int ql = QuickCharge(cb);
                // Charge length in seconds, from ticks at 20 per second, with a floor of 0.05 s.
                // If ChargeTicks gave 25, ct is 1.25 s and the start sound plays at 0.25 s.
                float ct = Mathf.Max(0.05f, CrossbowData.ChargeTicks(ql) / 20f);
                float frac = ChargeTime / ct;
                if (frac >= 0.2f && !startPlayed)
                {
                    startPlayed = true;
                    // The quick-charge sound index is capped at 3, so level 5 plays
                    // "crossbow.quick3".
                    Sounds.Play(ql > 0 ? "crossbow.quick" + Mathf.Min(ql, 3) : "crossbow.load_start", p.transform.position + Vector3.up);
                }
                // The mid sound only plays without Quick Charge.
                if (frac >= 0.5f && !midPlayed && ql == 0)
                {
                    midPlayed = true;
                    Sounds.Play("crossbow.load_mid", p.transform.position + Vector3.up);
                }
                // Pull frame by progress: 0 below 58%, 1 up to full, 2 on the frame the charge
                // completes.
                ShowFrame(cb, frac < 0.58f ? 0 : frac < 1 ? 1 : 2);
                if (frac >= 1)
                {
                    Load(p, cb);
                    // Keeps the still-held button from firing straight away; clearing ChargeTime
                    // ends this charge.
                    waitRelease = true;
                    ChargeTime = 0;
                }
            }
        }

        /// <summary>
        /// Clears all per-hold state; the -2 frame makes the next ShowFrame rebuild the mesh.
        /// </summary>
        public static void Release()
        {
            ChargeTime = 0;
            waitRelease = false;
            frame = -2;
        }

        private static void Stop(CrossbowItem cb) { ChargeTime = 0; ShowFrame(cb, -1); }

        private static int FindArrow(PlayerControllerB p)
        {
            // Returns the first slot, in slot order, holding a Bow.ArrowKeys item with a count
            // above zero.
            for (int i = 0; i < p.ItemSlots.Length; i++)
                if (p.ItemSlots[i] is StackItem s && Array.IndexOf(Bow.ArrowKeys, s.ItemKey) >= 0 && Inventory.CountIn(p, i) > 0)
                    return i;
            return -1;
        }

        /// <summary>Firework-rocket in the hotbar slot right of the held one, or -1.</summary>
        private static int RocketSlot(PlayerControllerB p)
        {
            // Only the slot right after the held one is checked; when the held slot is last, s
            // equals Length and the result is -1.
            int s = p.currentItemSlot + 1;
            return s < p.ItemSlots.Length && p.ItemSlots[s] is StackItem x && ItemData.Is(x.ItemKey, "firework_rocket")
                && Inventory.CountIn(p, s) > 0 ? s : -1;
        }

        private static void Load(PlayerControllerB p, CrossbowItem cb)
        {
            var load = CrossbowData.Load.Arrow;
            int rs = RocketSlot(p);
            // A rocket in the next slot wins over arrows and is taken outside creative mode.
            if (rs >= 0)
            {
                int id = ItemData.Of(Crafting.KeyOf(p.ItemSlots[rs]));
                if (!GameModes.IsCreative(p)) Inventory.Take(p, rs);
                // Clients set Loaded right away for the visuals; on the server it is left to
                // ServerLoad, which validates the request.
                if (!BlockNet.IsServer) cb.Loaded = CrossbowData.Load.Rocket;
                ShowFrame(cb, -1);
                cb.SetControlTipsForItem();
                BlockNet.RequestCrossbowLoad(cb.NetworkObjectId, (byte)CrossbowData.Load.Rocket, id);
                Loads++;
                return;
            }
            // In creative mode no arrow is taken and the load stays a plain Arrow.
            if (!GameModes.IsCreative(p))
            {
                int si = FindArrow(p);
                // The arrows can be gone by the end of the charge, so the slot is looked up again
                // here.
                if (si < 0) { Tip("No arrows."); return; }
                load = CrossbowData.LoadFor(((StackItem)p.ItemSlots[si]).ItemKey);
                Inventory.Take(p, si);
            }
            if (!BlockNet.IsServer) cb.Loaded = load;
            ShowFrame(cb, -1);
            cb.SetControlTipsForItem();
            BlockNet.RequestCrossbowLoad(cb.NetworkObjectId, (byte)load);
            Loads++;
        }

        private static void Fire(PlayerControllerB p, CrossbowItem cb)
        {
            if (!On) { Tip("Crossbows are turned off on this server."); return; }
            // The server spawns one arrow per ShotAngles entry.
            var cam = p.gameplayCamera.transform;
            // The shot starts half a unit in front of the camera, a little right and down.
            Vector3 at = cam.position + cam.forward * 0.5f + cam.right * 0.1f - cam.up * 0.1f;
            BlockNet.RequestCrossbowShot(cb.NetworkObjectId, at, cam.forward);
            // Cleared locally at once; the server clears it too and resyncs.
            cb.Loaded = CrossbowData.Load.None;
            ShowFrame(cb, -1);
            cb.SetControlTipsForItem();
            Shots++;
        }

        /// <summary>Swap the held model to item_crossbow_pulling_{frame}. -1 = standby.</summary>
        public static void ShowFrame(CrossbowItem cb, int pull)
        {
            if (cb == null) return;
            // Tile order: firework if the atlas has it, otherwise any load shows the arrow tile,
            // then the pull frame, then standby.
            string tile = cb.Loaded == CrossbowData.Load.Rocket && Atlas.Tiles.ContainsKey("item_crossbow_firework")
                ? "item_crossbow_firework"
                : cb.Loaded != CrossbowData.Load.None ? "item_crossbow_arrow"
                : pull >= 0 ? "item_crossbow_pulling_" + pull
                : "item_crossbow_standby";
            // Layer 3 stands for any loaded state; otherwise the pull frame is the layer.
            int layer = cb.Loaded != CrossbowData.Load.None ? 3 : pull;
            // Only the local holder's model is cached by layer; for others the mesh is rebuilt on
            // every call.
            if (cb.isHeld && cb.playerHeldBy == GameNetworkManager.Instance?.localPlayerController)
            {
                if (layer == frame) return;
                frame = layer;
            }
            var mf = cb.transform.Find("model")?.GetComponent<MeshFilter>();
            // When the tile is missing from the atlas, the current mesh is kept.
            if (mf != null && Atlas.Tiles.ContainsKey(tile)) mf.sharedMesh = MeshBuilder.ExtrudedSprite(tile);
        }

        /// <summary>Crossbow icon for HUD: loaded with an arrow or a firework rocket; null when unloaded.</summary>
        public static Sprite IconFor(string key)
        {
            if (key == null || !ItemData.Is(key, Key)) return null;
            // The load kind is read from the item id for this key.
            var ld = CrossbowData.LoadOf(ItemData.Of(key));
            if (ld == CrossbowData.Load.Rocket)
                return Atlas.IconFor("item_crossbow_firework") ?? Atlas.IconFor("item_crossbow_arrow");
            return ld == CrossbowData.Load.None ? null : Atlas.IconFor("item_crossbow_arrow");
        }

        private static void Tip(string s)
        {
            // Exceptions are swallowed, for example when no HUDManager instance exists.
            try { HUDManager.Instance.DisplayTip("Crossbow", s, false, false, "LMC_Crossbow"); }
            catch { }
        }

        // ------------------------------------------------------------- server

        /// <param name="rocketId">Item ID when arrow is a firework rocket, else 0.</param>
        public static void ServerLoad(ulong sender, ulong itemId, byte load, int rocketId = 0)
        {
            // Refused when crossbows are off, when it is already loaded, or when load is outside
            // 1..4. Sending the item data corrects the client's early Loaded.
            var cb = Held(sender, itemId);
            if (cb == null) return;
            if (!On || cb.Loaded != CrossbowData.Load.None || load == 0 || load > 4)
            {
                BlockNet.ServerItemData(cb); // resync if refused
                return;
            }
            cb.Loaded = (CrossbowData.Load)load;
            // The rocket id stays keyed by the crossbow until ServerShot uses and removes it.
            if (cb.Loaded == CrossbowData.Load.Rocket) rockets[cb.NetworkObjectId] = rocketId;
            BlockNet.ServerItemData(cb);
            // Pitch 1/(r*0.5+1)+0.2 for r in [0,1]: 1.2 at r=0, about 0.87 at r=1.
            BlockNet.ServerSound(cb.transform.position, "crossbow.load_end", 1f / (UnityEngine.Random.value * 0.5f + 1f) + 0.2f);
        }

        public static void ServerShot(ulong sender, ulong itemId, Vector3 from, Vector3 dir)
        {
            var cb = Held(sender, itemId);
            if (cb == null) return;
            if (!On || cb.Loaded == CrossbowData.Load.None) { BlockNet.ServerItemData(cb); return; }
            var owner = cb.playerHeldBy;
            // A start point more than 2 units from the owner's camera is replaced by the camera
            // position, and a near-zero direction by the camera's forward.
            if (Vector3.Distance(from, owner.gameplayCamera.transform.position) > 2f)
                from = owner.gameplayCamera.transform.position;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : owner.gameplayCamera.transform.forward;
            var load = cb.Loaded;
            // Clearing before spawning means a repeated shot request finds it unloaded and is
            // refused.
            cb.Loaded = CrossbowData.Load.None;
            BlockNet.ServerItemData(cb);

            bool multishot = Enchants.Level(cb.Ench, EnchKind.Multishot) > 0;
            int pierce = Enchants.Level(cb.Ench, EnchKind.Piercing);
            byte variant = (byte)(load == CrossbowData.Load.Poison ? 6
                         : load == CrossbowData.Load.Slowness ? 5
                         : 0);
            // One projectile is spawned per entry, rotated by that many degrees.
            var angles = CrossbowData.ShotAngles(multishot);
            if (load == CrossbowData.Load.Rocket)
            {
                // Firework rocket: launch one rocket per shot angle.
                rockets.TryGetValue(cb.NetworkObjectId, out int rid);
                rockets.Remove(cb.NetworkObjectId);
                var rk = Fireworks.RocketOfId(rid);
                // right is up×dir, which is near zero when aiming straight up or down, so the
                // owner's right is used then. Rotating about up2 fans shots to the sides of the
                // aim.
                Vector3 right = Vector3.Cross(Vector3.up, dir);
                if (right.sqrMagnitude < 1e-6f) right = owner.transform.right;
                Vector3 up2 = Vector3.Cross(dir, right.normalized);
                foreach (float ang in angles)
                {
                    Vector3 d2 = (Quaternion.AngleAxis(ang, up2) * dir).normalized;
                    // Rocket velocity is 1.6 along the direction, with a lifetime from the
                    // rocket's Flight value.
                    BlockNet.ServerFireworkShot(from, d2 * 1.6f, rid, Fireworks.LifeTicks(rk.Flight));
                }
                BlockNet.ServerSound(from, "crossbow.shoot");
                Fireworks.CrossbowShots++;
                // Outside creative mode, ServerUse gets 3 per rocket here and 1 per arrow below.
                if (!GameModes.IsCreative(sender)) cb.ServerUse(3 * angles.Length);
                return;
            }
            Vector3 right2 = Vector3.Cross(Vector3.up, dir);
            if (right2.sqrMagnitude < 1e-6f) right2 = owner.transform.right;
            Vector3 up = Vector3.Cross(dir, right2.normalized);
            for (int i = 0; i < angles.Length; i++)
            {
                Vector3 d = (Quaternion.AngleAxis(angles[i], up) * dir).normalized;
                // Small Gaussian jitter.
                d = (d + new Vector3(Gauss(), Gauss(), Gauss()) * Bow.Spread).normalized;
                BlockNet.ServerArrow(from, d * Speed, sender, variant, Arrow.Flags(pierce, i > 0, true));
                // The first arrow plays at pitch 1. Extras use 1/(r*0.5+1.8) plus 0.63 for odd i
                // and 0.43 for even i; with r=0 and i=1 that is about 1.19.
                BlockNet.ServerSound(from, "crossbow.shoot", i == 0 ? 1f : 1f / (UnityEngine.Random.value * 0.5f + 1.8f) + ((i & 1) == 1 ? 0.63f : 0.43f));
            }
            if (!GameModes.IsCreative(sender)) cb.ServerUse(angles.Length);
        }

        /// <summary>
        /// Returns the crossbow only if the id is a spawned object with a CrossbowItem held by the
        /// sender's player; otherwise null, and callers do nothing.
        /// </summary>
        private static CrossbowItem Held(ulong sender, ulong itemId)
        {
            var p = ServerLogic.PlayerFor(sender);
            if (p == null || NetworkManager.Singleton == null) return null;
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var no)) return null;
            var cb = no.GetComponent<CrossbowItem>();
            return cb != null && cb.playerHeldBy == p ? cb : null;
        }

        /// <summary>
        /// Maps a crossbow's network id to the rocket item id loaded into it.
        /// </summary>
        private static readonly Dictionary<ulong, int> rockets = new Dictionary<ulong, int>();

        /// <summary>Box–Muller standard normal sample.</summary>
        private static float Gauss()
        {
            float u = UnityEngine.Random.value, v = UnityEngine.Random.value;
            // Builds a sample with mean 0 and spread 1 from two uniform values.
            return Mathf.Sqrt(-2f * Mathf.Log(1f - u)) * Mathf.Cos(2f * Mathf.PI * v);
        }
    }
}
