// The horse, to Minecraft Java 1.21.2+. TAME: get on its back until it
// stops bucking you off (temper climbs; higher tempers settle sooner).
// SADDLE right-click it. RIDE it once saddled. Armor shows.

using GameNetcodeStuff;
using HarmonyLib;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Wild horse: wanders, bucks riders off until tamed, then
    /// takes a saddle and armor and can be ridden.</summary>
    [HarmonyPatch]
    public class HorseAI : MinecraftMobAI
    {
        /// <summary>
        /// Kept as a const so the enemy registration below and any lookups by name share one
        /// string.
        /// </summary>
        public const string Name = "Horse";
        public static EnemyType Type;
        protected override string Sound => "horse";
        protected override bool Passive => true;
        protected override float RoamSpeed => 1.6f;
        protected override float PanicSpeed => 6f;
        /// <summary>
        /// Reports the AI as busy whenever someone is on its back, whether or not the horse is
        /// tamed yet.
        /// </summary>
        protected override bool BusyAI() => Rider != NoRider;
        public bool Tamed, Saddled;
        public byte HorseArmor;   // 0 none, 1..4 leather/iron/gold/diamond
        public int Temper;        // 0..100: rising = about to tame
        // The rider's client id (NoRider when riderless).
        public ulong Rider = NoRider;
        /// <summary>
        /// Sentinel meaning "nobody rides"; Rider, heardRider and the leash check all compare
        /// against it.
        /// </summary>
        public const ulong NoRider = ulong.MaxValue;
        public const float RideSpeed = 8.5f;
        public const float GallopSpeed = 13f;
        /// <summary>
        /// These Min/Max pairs bound Offspring's reflection and the 0..255 byte packing in
        /// ServerSendStats, so both sides of the network must use the same values.
        /// </summary>
        public const float MinHealth = 15f;
        public const float MaxHealth = 30f;
        public const float MinJump = 0.4f;
        public const float MaxJump = 1f;
        public const float MinSpeed = 0.1125f;
        public const float MaxSpeed = 0.3375f;
        /// <summary>
        /// Running counters, bumped in ServerInherit, ServerEat and ServerBuck respectively;
        /// nothing in this class reads them.
        /// </summary>
        public static int Inherited;
        public static int Ate;
        public static int Rears;
        /// <summary>
        /// The three born* fields stay at -1 until a foal inherits or a save restores them; while
        /// -1, the stat getters derive values from LookId instead.
        /// </summary>
        float bornJump = -1f;
        float bornSpeed = -1f;
        int bornHealth = -1;
        /// <summary>
        /// Server-only time at which the current untamed ride ends in a buck; -1 means none is
        /// scheduled.
        /// </summary>
        float buckAt = -1f;
        /// <summary>
        /// The rider this client last applied in Receive, kept separately from Rider so mount and
        /// dismount transitions can be detected.
        /// </summary>
        ulong heardRider = NoRider;
        /// <summary>
        /// Fractional healing carried between feedings; see ServerEat.
        /// </summary>
        float healAcc;
        /// <summary>
        /// Returning false skips the game's own interact handling, so it only does so once a horse
        /// request has been sent; riding, a held lead or a leashed horse leave the normal handling
        /// in place.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed"), HarmonyPrefix]
        static bool OnInteract(PlayerControllerB __instance)
        {
            var p = __instance;
            if (p != GameNetworkManager.Instance?.localPlayerController
                || !Builder.CanAct(p) || Riding.Horse != null) return true;
            var h = Aimed(p);
            if (h == null) return true;
            var held = p.currentlyHeldObjectServer as StackItem;
            if (held?.ItemKey == "lead" || h.LeashedTo != NoRider) return true;
            BlockNet.RequestHorse(h, 0);
            return false;
        }
        /// <summary>The nearest living horse under the crosshair, within reach.</summary>
        public static HorseAI Aimed(PlayerControllerB p)
        {
            // Casts only against layer 19 and includes trigger colliders; hits are sorted nearest
            // first, and non-horse hits are stepped over, so a horse behind another collider on
            // that layer can still be picked.
            var cam = p.gameplayCamera.transform;
            foreach (var hit in Physics.RaycastAll(cam.position, cam.forward, 4f, 1 << 19,
                QueryTriggerInteraction.Collide).OrderBy(x => x.distance))
            {
                var detect = hit.collider.GetComponent<EnemyAICollisionDetect>();
                if (detect != null && detect.mainScript is HorseAI horse && !horse.isEnemyDead)
                    return horse;
            }
            return null;
        }
        static readonly string[] Coats = { "white", "creamy", "chestnut", "brown", "black", "gray", "darkbrown" };
        static readonly string[] Markings = { null, "white", "whitefield", "whitedots", "blackdots" };
        static readonly System.Collections.Generic.Dictionary<string, Material> coatMats = new();
        /// <summary>
        /// Materials are cached per texture path in coatMats; a miss builds one named after the
        /// path with '/' turned into '_'.
        /// </summary>
        static Material CoatMat(string tex)
            => coatMats.TryGetValue(tex, out var m)
                ? m : coatMats[tex] = EntityModels.Material("LMC_" + tex.Replace('/', '_'), tex, new Color(.45f, .28f, .16f), false);
        static readonly string[] ArmorTex = { null, "leather", "iron", "gold", "diamond" };
        /// <summary>Horse-armor item keys. null = none. Index 1..4 is the
        /// body texture above and the extra maximum health.</summary>
        public static readonly string[] ArmorKeys =
            { null, "leather_horse_armor", "iron_horse_armor", "golden_horse_armor", "diamond_horse_armor" };
        /// <summary>
        /// Extra maximum health per armor index; Receive applies the difference when armor changes.
        /// </summary>
        static readonly int[] ArmorHp = { 0, 1, 1, 2, 3 };
        /// <summary>-1, or a dyed leather horse armor's 0xRRGGBB.</summary>
        public int ArmorColor = -1;
        /// <summary>
        /// Without inherited stats, a fixed multiplier scrambles LookId and three 16-bit slices,
        /// each scaled to 0..1, add .2 each to MinJump, giving 0.4..1.0; slices of 0.5 each give
        /// 0.4 + 0.3 = 0.7.
        /// </summary>
        public float JumpStrength
        {
            get
            {
                if (bornJump >= 0) return bornJump;
                ulong id = LookId * 11400714819323198485UL;
                float r(int k) => ((id >> (k * 16)) & 0xFFFFUL) / 65535f;
                return MinJump + r(0) * .2f + r(1) * .2f + r(2) * .2f;
            }
        }
        /// <summary>
        /// Same scheme as JumpStrength: .45 plus three slices times .3 spans .45..1.35, and the .25
        /// factor maps that to exactly MinSpeed..MaxSpeed.
        /// </summary>
        public float SpeedStat
        {
            get
            {
                if (bornSpeed >= 0) return bornSpeed;
                ulong id = LookId * 14029467366897019727UL;
                float r(int k) => ((id >> (k * 16)) & 0xFFFFUL) / 65535f;
                return (.45f + r(0) * .3f + r(1) * .3f + r(2) * .3f) * .25f;
            }
        }
        public int HealthStat => bornHealth >= 0 ? bornHealth : McHealthOf(LookId);
        /// <summary>
        /// The midpoint speed .225 gives a factor of 1, so the factor runs from 0.5 to 1.5.
        /// </summary>
        public float SpeedFactor => SpeedStat / .225f;

        /// <summary>A foal's stat from its parents': their mean, spread by
        /// their difference, reflected back into [min, max].</summary>
        public static float Offspring(float a, float b, float min, float max)
        {
            // Example for health with parents 20 and 30: margin is 2.25, spread 14.5, mean 25; the
            // roll, an average of three uniforms minus .5, lies in [-.5, .5] and clusters near 0,
            // so v lies in 17.75..32.25, and a v of 31 reflects to 29.
            a = Mathf.Clamp(a, min, max);
            b = Mathf.Clamp(b, min, max);
            float margin = .15f * (max - min);
            float spread = Mathf.Abs(a - b) + margin * 2f;
            float roll = (Random.value + Random.value + Random.value) / 3f - .5f;
            float v = (a + b) / 2f + spread * roll;
            if (v > max) return max - (v - max);
            if (v < min) return min + (min - v);
            return v;
        }
        /// <summary>
        /// Server side: rolls each stat from both parents, rounds health to a whole number, then
        /// broadcasts the result.
        /// </summary>
        public void ServerInherit(HorseAI a, HorseAI b)
        {
            bornHealth = Mathf.RoundToInt(Offspring(a.HealthStat, b.HealthStat, MinHealth, MaxHealth));
            bornJump = Offspring(a.JumpStrength, b.JumpStrength, MinJump, MaxJump);
            bornSpeed = Offspring(a.SpeedStat, b.SpeedStat, MinSpeed, MaxSpeed);
            Inherited++;
            ServerSendStats(null);
        }
        /// <summary>
        /// Does nothing for horses without inherited stats. Jump and speed are packed as their
        /// position in the range times 255, so jump 0.7 is sent as 128 and read back as about
        /// 0.701; health fits a byte as is.
        /// </summary>
        void ServerSendStats(ulong? to)
        {
            if (bornJump < 0) return;
            byte jump = (byte)Mathf.RoundToInt(Mathf.InverseLerp(MinJump, MaxJump, bornJump) * 255f);
            byte speed = (byte)Mathf.RoundToInt(Mathf.InverseLerp(MinSpeed, MaxSpeed, bornSpeed) * 255f);
            BlockNet.ServerMobState(NetworkObjectId, 10, jump, to);
            BlockNet.ServerMobState(NetworkObjectId, 11, speed, to);
            BlockNet.ServerMobState(NetworkObjectId, 12, (byte)bornHealth, to);
        }
        /// <summary>
        /// A late joiner gets the base state first, then only this horse's inherited stats,
        /// addressed to that client alone.
        /// </summary>
        public override void ServerSyncTo(ulong client)
        {
            base.ServerSyncTo(client);
            ServerSendStats(client);
        }
        /// <summary>
        /// Kinds 10..12 undo ServerSendStats' packing; kind 13 is the buck signal and starts a
        /// one-second rear that Rear animates.
        /// </summary>
        public override void ReceiveState(byte kind, byte value)
        {
            switch (kind)
            {
                case 10: bornJump = Mathf.Lerp(MinJump, MaxJump, value / 255f); break;
                case 11: bornSpeed = Mathf.Lerp(MinSpeed, MaxSpeed, value / 255f); break;
                case 12:
                    bornHealth = value;
                    // Foals skip LookHealth here, as they do in ApplyLook and LoadState.
                    if (!IsBaby) LookHealth(3, bornHealth);
                    break;
                case 13: rearUntil = Time.time + 1f; break;
                default: base.ReceiveState(kind, value); break;
            }
        }
        /// <summary>
        /// ServerInteract and Tip both test held items against this list, so the two stay in step
        /// only while it matches the keys ServerEat handles.
        /// </summary>
        public static readonly string[] HorseFoods =
            { "wheat", "sugar", "hay_block", "apple", "carrot", "golden_carrot", "golden_apple", "enchanted_golden_apple" };
        protected override string[] TemptItems => new[] { "golden_carrot", "golden_apple", "enchanted_golden_apple" };
        /// <summary>
        /// Returns whether the feeding did anything; an item consumed here always yields true,
        /// while an unknown key returns false with nothing touched.
        /// </summary>
        bool ServerEat(PlayerControllerB p, StackItem held, string key)
        {
            float heal = 0; int grow = 0, tamer = 0; bool breed = false;
            switch (key)
            { // SpecialHorseFoods: values per Minecraft 1.21.2+
                case "wheat": heal = 2; grow = 20; tamer = 3; break;
                case "sugar": heal = 1; grow = 30; tamer = 3; break;
                case "hay_block": heal = 20; grow = 180; break;
                case "apple": case "carrot": heal = 3; grow = 60; tamer = 3; break;
                case "golden_carrot": heal = 4; grow = 60; tamer = 5; breed = true; break;
                case "golden_apple": case "enchanted_golden_apple": heal = 10; grow = 240; tamer = 10; breed = true; break;
                default: return false;
            }
            bool used = false;
            bool bred = false;
            // Breeding only applies to tamed adults not already in love; success is read back as
            // InLove turning on or AnimalCare.Born changing during ServerFeedToBreed.
            if (breed && Tamed && !IsBaby && !InLove)
            {
                int born = AnimalCare.Born;
                ServerFeedToBreed(p, held);
                bred = InLove || AnimalCare.Born != born;
                used |= bred;
            }
            // Falls back to 3 when LookHp is not set.
            int mhp = LookHp > 0 ? LookHp : 3;
            if (heal > 0 && enemyHP < mhp)
            { // healing builds up in fifths
                healAcc += heal / 5f;
                int g = Mathf.FloorToInt(healAcc);
                if (g > 0) { enemyHP = Mathf.Min(mhp, enemyHP + g); healAcc -= g; }
                used = true;
            }
            if (IsBaby && grow > 0) { AgeUp(grow); used = true; }
            // On a tamed horse, temper only rises alongside another effect; untamed horses take
            // tempering food even at full health.
            if (tamer > 0 && (used || !Tamed)
                && Temper < 100)
            {
                Temper = Mathf.Min(100, Temper + tamer);
                used = true;
            }
            // When breeding took, this method neither consumes the item nor plays the eating
            // sound.
            if (used && !bred)
            {
                held.ServerUseUp(p, 1);
                BlockNet.ServerSound(transform.position + Vector3.up * 1.5f,
                    "horse.eat", .8f, IsBaby ? 1.3f : 1f);
            }
            if (used) Ate++;
            return used;
        }
        /// <summary>Right-click: feed, armor, saddle, or get on.</summary>
        public void ServerInteract(ulong sender)
        {
            // Server entry point; the sender must be within 5 units. Priority is foal feeding,
            // then armor, food, saddle, and finally mounting.
            var p = ServerLogic.PlayerFor(sender);
            if (p == null || isEnemyDead
                || Vector3.Distance(p.transform.position, transform.position) > 5f) return;
            var held = p.currentlyHeldObjectServer as StackItem;
            var armored = p.currentlyHeldObjectServer as LeatherHorseArmorItem;
            // A leather armor item that isn't a StackItem is treated as the plain leather armor
            // key, with its dye read separately below.
            string key = held != null ? held.ItemKey
                : armored != null ? "leather_horse_armor" : null;
            if (IsBaby)
            {
                if (held != null) ServerEat(p, held, key);
                return;
            }
            int armor = key != null ? System.Array.IndexOf(ArmorKeys, key) : -1;
            if (armor > 0)
            {
                if (!Tamed)
                { BlockNet.ServerToast(sender,
                    "Tame it first: get on its back until it stops throwing you off."); return; }
                // Any armor already worn drops first, keeping its dye through ArmorItemKey, before
                // the new one is applied.
                if (HorseArmor > 0) ModItems.ServerSpawnPlainKeyedOrStack(
                    ArmorItemKey, transform.position + Vector3.up);
                int color = armored != null ? LeatherDye.ColorOf(Crafting.KeyOf(armored)) : -1;
                if (held != null) held.ServerUseUp(p, 1);
                else if (!GameModes.IsCreative(p)) BlockNet.ServerTakeHeld(armored);
                BlockNet.ServerSound(transform.position + Vector3.up * 1.5f,
                    "horse.armor", .9f, 1);
                // Applies the new armor locally with every other field unchanged, then broadcasts
                // so clients run the same Receive.
                Receive(Tamed, Saddled, Rider, false, (byte)armor, color);
                BlockNet.ServerHorse(this, false);
                return;
            }
            if (held != null && System.Array.IndexOf(HorseFoods, key) >= 0)
            {
                ServerEat(p, held, key); return;
            }
            if (key == "saddle")
            {
                if (!Tamed)
                { BlockNet.ServerToast(sender,
                    "Tame it first: get on its back until it stops throwing you off."); return; }
                if (Saddled) { BlockNet.ServerToast(sender, "It has a saddle already."); return; }
                // Only reached with a non-null held item, since the "saddle" key can only come
                // from held.ItemKey.
                held.ServerUseUp(p, 1);
                Saddled = true;
                BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "horse.saddle", .9f, 1);
                BlockNet.ServerHorse(this, false);
                return;
            }
            if (Rider != NoRider) return;
            Rider = sender;
            // Ownership moves to the mounting client so its movement drives the horse.
            ChangeOwnershipOfEnemy(sender); // the rider's client drives
            if (!Tamed)
            {
                // An integer roll of 0..99 against Temper: at 0 taming never happens, at 100 it
                // always does; each failed attempt adds 5, so twenty failed mounts from 0
                // guarantee the next one.
                if (Random.Range(0, 100) < Temper)
                {
                    Tamed = true;
                    BlockNet.ServerToast(sender, "The horse is tamed.");
                    Advancements.ServerGrant(sender, "bff");
                }
                else
                {
                    Temper = Mathf.Min(100, Temper + 5);
                    // Failed taming lets the rider stay on for 1.2..2.5 seconds before Update
                    // calls ServerBuck.
                    buckAt = Time.time + Random.Range(1.2f, 2.5f);
                }
            }
            BlockNet.ServerHorse(this, false);
        }
        /// <summary>The rider's request to get off.</summary>
        public void ServerDismount(ulong sender)
        {
            // Only the current rider can get off; other senders are ignored.
            if (Rider != sender) return;
            Rider = NoRider;
            BlockNet.ServerHorse(this, false);
        }
        void ServerBuck()
        {
            if (Rider == NoRider) return;
            // Kind 13 makes every client rear the horse; the final broadcast passes bucked as true
            // so the thrown rider sees a message and sound.
            BlockNet.ServerMobState(NetworkObjectId, 13, 1, null);
            Rears++;
            BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "horse.angry", 1f, 1);
            Rider = NoRider;
            BlockNet.ServerHorse(this, true);
        }
        /// <summary>Late joiner: every horse's current state.</summary>
        public static void ServerSyncAll(ulong client)
        {
            // Sends each living horse's state to one client only.
            if (RoundManager.Instance == null) return;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
                if (e is HorseAI h && !h.isEnemyDead) BlockNet.ServerHorse(h, false, client);
        }

        /// <summary>Off the navmesh while the local player rides and owns it.</summary>
        public override bool OffNavMesh => Riding.Horse == this && IsOwner;

        /// <summary>The rider can't hit their own horse.</summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false, int hitID = -1)
        {
            // Compares the hitter's client id with Rider, so other players can still hurt a ridden
            // horse.
            if (playerWhoHit != null && Rider == playerWhoHit.actualClientId) return;
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }
        protected override void ServerDrops(Vector3 at)
        { // 0-2 leather, plus whatever it wore
            // Random.Range with ints excludes the maximum, so 0..2 leather.
            int leather = Random.Range(0, 3);
            if (leather > 0 && ModItems.ByKey.TryGetValue("leather", out var leatherIt))
                ModItems.ServerSpawnStack(leatherIt, leather, at);
            if (Saddled && ModItems.ByKey.TryGetValue("saddle", out var s))
                ModItems.ServerSpawnStack(s, 1, at);
            if (HorseArmor > 0)
                ModItems.ServerSpawnPlainKeyedOrStack(ArmorItemKey, at);
        }
        /// <summary>
        /// A dyed leather armor keeps its color when dropped; if LeatherDye.With yields null, the
        /// plain key is used.
        /// </summary>
        string ArmorItemKey => HorseArmor == 1 && ArmorColor >= 0
            ? LeatherDye.With("leather_horse_armor", ArmorColor) ?? "leather_horse_armor"
            : ArmorKeys[HorseArmor];
        Transform saddle;

        public override void Start()
        {
            base.Start();
            // Links each leg of the base model to the matching leg of the Markings and HorseArmor
            // overlays so Update can copy their swing; the saddle layer has no legs.
            saddle = transform.Find("Model/Saddle");
            if (saddle != null) saddle.gameObject.SetActive(Saddled);
            var model = transform.Find("Model");
            if (model != null)
                foreach (var markingName in new[] { "Markings", "HorseArmor" })
                    foreach (var leg in new[] { "LegL", "LegR", "LegBL", "LegBR" })
                    {
                        var baseLeg = model.Find(leg);
                        var overlayLeg = model.Find(markingName + "/" + leg);
                        if (baseLeg != null && overlayLeg != null) layerLegs.Add((baseLeg, overlayLeg));
                    }
        }

        /// <summary>
        /// Returns null when there is nothing to keep, so an untamed, bare horse's temper alone
        /// isn't saved. Format is tamed,saddled,armor,temper, an optional dye color, then
        /// "|g:jump:speed:health" in invariant culture.
        /// </summary>
        public override string SaveState() => Tamed || Saddled || HorseArmor > 0 || bornJump >= 0
            ? $"{(Tamed ? 1 : 0)},{(Saddled ? 1 : 0)},{HorseArmor},{Temper}"
                + (HorseArmor == 1 && ArmorColor >= 0 ? "," + ArmorColor : "")
                + (bornJump >= 0 ? System.FormattableString.Invariant($"|g:{bornJump:F4}:{bornSpeed:F4}:{bornHealth}") : "") : null;
        public override void LoadState(string s)
        {
            // The inherited-stats suffix is parsed and cut off first, so the comma fields that
            // follow are split without it.
            int at = (s ?? "").IndexOf("|g:");
            if (at >= 0)
            {
                var f = (s.Substring(at + 3)).Split(':');
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                if (f.Length >= 3 && float.TryParse(f[0], System.Globalization.NumberStyles.Float, inv, out float jump)
                    && float.TryParse(f[1], System.Globalization.NumberStyles.Float, inv, out float speed)
                    && int.TryParse(f[2], out int hp))
                { bornJump = jump; bornSpeed = speed; bornHealth = hp; if (!IsBaby) LookHealth(3, bornHealth); ServerSendStats(null); }
                s = s.Substring(0, at);
            }
            var p = (s ?? "").Split(',');
            // Fewer than four comma fields leaves the horse unchanged.
            if (p.Length < 4) return;
            int.TryParse(p[2], out int armor);
            int.TryParse(p[3], out Temper);
            int color = -1;
            if (p.Length > 4) int.TryParse(p[4], out color);
            // Armor is clamped to 0..4 and the rider is always cleared, since nobody can be on a
            // horse just loaded.
            Receive(p[0] == "1", p[1] == "1", NoRider, false, (byte)Mathf.Clamp(armor, 0, 4), color);
            BlockNet.ServerHorse(this, false);
        }
        public override void OnNetworkSpawn()
        { base.OnNetworkSpawn(); ApplyLook(); } // late join: colour by id
        /// <summary>Coat and markings picked from the look id; then the armor.</summary>
        protected override void ApplyLook()
        {
            if (!IsBaby) LookHealth(3, HealthStat);
            // A multiplicative hash of LookId picks coat and markings; for a hash of 12 that is
            // coat 5 ("gray") and markings (12/7)%5 = 1 ("white"). Index 0 of Markings is null,
            // meaning none.
            ulong e = LookId * 2654435761UL;
            var coat = CoatMat("entity/horse/horse_" + Coats[e % 7]);
            string marks = Markings[(e / 7) % 5];
            var model = transform.Find("Model");
            if (model == null) return;
            // Only renderers outside the Saddle, Markings and HorseArmor layers get the coat; the
            // loop walks each renderer's parents up to the model root to tell.
            foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                var t = r.transform;
                bool layer = false;
                while (t != null && t != model)
                {
                    if (t.name == "Saddle" || t.name == "Markings" || t.name == "HorseArmor") { layer = true; break; }
                    t = t.parent;
                }
                if (!layer) r.sharedMaterial = coat;
            }
            var m = model.Find("Markings");
            if (m != null)
            {
                m.gameObject.SetActive(marks != null);
                if (marks != null) foreach (var r in m.GetComponentsInChildren<MeshRenderer>(true))
                    r.sharedMaterial = CoatMat("entity/horse/horse_markings_" + marks);
            }
            ShowArmor();
        }
        /// <summary>
        /// Base-leg and overlay-leg pairs filled once in Start.
        /// </summary>
        readonly System.Collections.Generic.List<(Transform, Transform)> layerLegs
            = new System.Collections.Generic.List<(Transform, Transform)>();

        /// <summary>
        /// Leather uses a tinted material, undyed ones falling back to the 0xA06540 tint; other
        /// tiers use their body texture.
        /// </summary>
        void ShowArmor()
        {
            var ha = transform.Find("Model/HorseArmor");
            if (ha == null) return;
            ha.gameObject.SetActive(HorseArmor > 0);
            if (HorseArmor > 0)
                foreach (var r in ha.GetComponentsInChildren<MeshRenderer>(true))
                    r.sharedMaterial = HorseArmor == 1
                        ? LeatherMat(ArmorColor < 0 ? 0xA06540 : ArmorColor)
                        : CoatMat("entity/equipment/horse_body/" + ArmorTex[HorseArmor]);
        }

        static Material LeatherMat(int rgb)
        {
            // Keyed by the six-digit hex color in the same cache as the coat textures, so each dye
            // color builds its material once.
            string key = "horse_leather_" + rgb.ToString("X6");
            return coatMats.TryGetValue(key, out var m)
                ? m : coatMats[key] = EntityModels.Material("LMC_" + key,
                    LeatherDye.Texture("entity/equipment/horse_body/leather",
                        "entity/equipment/horse_body/leather_overlay", rgb),
                    new Color(.63f, .4f, .25f), false);
        }

        /// <summary>
        /// Overlay legs copy the base legs' rotation each frame; the buck timer runs only on the
        /// server.
        /// </summary>
        public override void Update()
        {
            base.Update();
            foreach (var (baseLeg, overlayLeg) in layerLegs)
                overlayLeg.localRotation = baseLeg.localRotation;
            if (IsServer && buckAt > 0 && Time.time >= buckAt)
            { buckAt = -1f; ServerBuck(); }
            Rear();
        }
        static void Pose(ulong client, string trigger)
        {
            // Looks up another player by client id and fires an animator trigger on them; unknown
            // ids are ignored.
            var p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(
                x => x != null && x.actualClientId == client);
            if (p != null && p.playerBodyAnimator != null) p.playerBodyAnimator.SetTrigger(trigger);
        }
        /// <summary>
        /// Applies a full horse state on a client; the server also calls it directly for armor and
        /// loading.
        /// </summary>
        public void Receive(bool tamed, bool saddled, ulong rider, bool bucked,
            byte armor, int armorColor = -1)
        {
            if (armor != HorseArmor || armorColor != ArmorColor)
            {
                // Health shifts by the difference in armor bonus: swapping iron (1) for diamond
                // (3) adds 2. The Min guards the table index.
                enemyHP += ArmorHp[Mathf.Min(armor, (byte)4)] - ArmorHp[Mathf.Min(HorseArmor, (byte)4)];
                HorseArmor = armor;
                ArmorColor = armorColor;
                ShowArmor();
            }
            ulong old = heardRider;
            heardRider = rider;
            Tamed = tamed;
            Saddled = saddled;
            Rider = rider;
            if (saddle != null) saddle.gameObject.SetActive(saddled);
            ulong me = NetworkManager.Singleton != null
                ? NetworkManager.Singleton.LocalClientId
                : ulong.MaxValue;
            // Mount and dismount only fire on a change against heardRider, so repeated broadcasts
            // of the same rider do nothing.
            if (rider == me && old != me) Riding.Mount(this);
            else if (old == me && rider != me) Riding.Dismount(
                bucked ? "The horse threw you off." : null);
            // Other players' bodies are posed seated or standing; the local player's view is left
            // to Riding.
            if (rider != old)
            { // Minecraft's poses: sit on it, stand again
                if (old != NoRider && old != me) Pose(old, "SA_stopAnimation");
                if (rider != NoRider && rider != me) Pose(rider, "SA_SitOnCouch");
            }
            if (bucked)
                Sounds.Play("horse.angry", transform.position + Vector3.up * 2f, .9f, 1f, 24f);
        }
        float rearUntil;
        float standAnim;
        void Rear()
        { // Minecraft's stand: a quick rear and a quiet settle
            bool want = Time.time < rearUntil;
            if (!want && standAnim <= 0) return;
            // Scales the easing to 20 steps a second: at 60 fps t is 1/3, so from rest the first
            // frame rises to about 0.15, while settling eases out through the cubic term.
            float t = Time.deltaTime * 20f;
            standAnim = want
                ? Mathf.Min(1f, standAnim + ((1f - standAnim) * 0.4f + 0.05f) * t)
                : Mathf.Max(0f, standAnim + ((0.8f * standAnim * standAnim * standAnim - standAnim) * 0.6f - 0.05f) * t);
            var body = transform.Find("Model");
            var hind = body != null ? body.Find("LegBL") : null;
            if (body == null || hind == null) return;
            // Tilts the model up to 45 degrees and shifts it so the point level with the hind legs
            // stays fixed, keeping the hooves planted.
            var rot = Quaternion.Euler(-45f * standAnim, 0, 0);
            var pivot = new Vector3(0, 0, hind.localPosition.z);
            body.localRotation = rot;
            body.localPosition = pivot - rot * pivot;
        }

        /// <summary>Where the rider sits, relative to the horse.</summary>
        public static Vector3 Seat => new Vector3(0, 1.3125f * BlockWorld.S - 1.1f, 0.1f);
        /// <summary>
        /// Mirrors ServerInteract's priority, so the tip shown is the action E will take; foals
        /// show only feeding.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
        static void Tip(PlayerControllerB __instance)
        {
            var p = __instance;
            if (p != GameNetworkManager.Instance?.localPlayerController || p.cursorTip == null
                || Riding.Horse != null || !Builder.CanAct(p)) return;
            var h = Aimed(p);
            if (h == null) return;
            var held = p.currentlyHeldObjectServer as StackItem;
            string heldKey = held?.ItemKey;
            if (heldKey == "lead" || h.LeashedTo != NoRider) return;
            int armor = heldKey != null ? System.Array.IndexOf(ArmorKeys, heldKey) : -1;
            bool foodTip = heldKey != null && System.Array.IndexOf(HorseFoods, heldKey) >= 0;
            p.cursorTip.text = h.IsBaby ? (foodTip ? "Feed : [E]" : "")
                : armor > 0 && h.Tamed ? "Put on armor : [E]"
                : heldKey == "saddle" && h.Tamed && !h.Saddled ? "Saddle : [E]"
                : foodTip ? "Feed : [E]"
                : h.Rider == NoRider ? "Ride : [E]" : "";
        }

        static Material sharedMat, saddleMat;
        public static void Register()
        {
            // A rarity of zero or less leaves the horse and foal unregistered.
            if (Plugin.HorseRarity.Value <= 0) return;
            Type = Register<HorseAI>(Name, Name, "Tame it; ride it with a saddle",
                Plugin.HorseRarity.Value, 3, 2.2f, 3, 1.6f, BuildModel, true, 2.2f, false);
            RegisterBaby<HorseAI>(Type, "BabyHorse", "Foal", 2, 1.3f, 1.6f, b =>
            {
                BuildModel(b);
                // The foal reuses the adult model at 55% size.
                b.localScale = Vector3.one * .55f;
            }, true, 0.5f);
        }
        /// <summary>
        /// Builds the same geometry four times: base, markings at 1.005, armor at 1.07 and saddle
        /// at 1.04, so each overlay sits just outside the one beneath; armor and saddle start
        /// hidden, and all layers share materials that ApplyLook later replaces.
        /// </summary>
        private static void BuildModel(Transform parent)
        {
            // One model pixel is a sixteenth of BlockWorld.S, so positions and sizes below are
            // given in pixels.
            float k = BlockWorld.S * .0625f;
            if (sharedMat == null)
                sharedMat = EntityModels.Material("LMC_Horse", "entity/horse/horse_brown", new Color(.45f, .28f, .16f), false);
            if (saddleMat == null)
                saddleMat = EntityModels.Material("LMC_HorseSaddle", "entity/equipment/horse_saddle/saddle", new Color(.35f, .2f, .1f), false);
            Build(parent, k, sharedMat, 1f);
            var markings = new GameObject("Markings").transform;
            markings.SetParent(parent, false);
            Build(markings, k, sharedMat, 1.005f);
            var armored = new GameObject("HorseArmor").transform;
            armored.SetParent(parent, false);
            Build(armored, k, sharedMat, 1.07f);
            armored.gameObject.SetActive(false);
            var s = new GameObject("Saddle").transform;
            s.SetParent(parent, false);
            Build(s, k, saddleMat, 1.04f, false);
            s.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every part's own scale is set to grow; the saddle layer returns after the head, so it
        /// gets no mane, ears, tail or legs.
        /// </summary>
        static void Build(Transform parent, float k, Material mat, float grow, bool legs = true)
        {
            GameObject P(Transform par, string n, Vector3 l, Vector3 size, int u, int v)
            { var part = EntityModels.Part(par, n, l, size, u, v, k, mat, 19, 1f); part.transform.localScale = Vector3.one * grow; return part; }
            P(parent, "Body", new Vector3(0, 16, 1), new Vector3(10, 10, 22), 0, 32);
            var neck = new GameObject("Neck").transform;
            neck.SetParent(parent, false);
            neck.localPosition = new Vector3(0, 20, 12) * k;
            neck.localRotation = Quaternion.Euler(30, 0, 0);
            P(neck, "Neck", new Vector3(0, 0, -1.5f), new Vector3(4, 12, 7), 0, 35);
            P(neck, "Head", new Vector3(0, 8.5f, -1.5f), new Vector3(6, 5, 7), 0, 13);
            P(neck, "Mouth", new Vector3(0, 8.5f, 4.5f), new Vector3(4, 5, 5), 0, 25);
            if (!legs) return;
            P(neck, "Mane", new Vector3(0, 3, -6), new Vector3(2, 16, 2), 56, 36);
            P(neck, "EarL", new Vector3(1.55f, 11.5f, -4.5f), new Vector3(2, 3, 1), 19, 16);
            P(neck, "EarR", new Vector3(-1.55f, 11.5f, -4.5f), new Vector3(2, 3, 1), 19, 16);
            var tail = new GameObject("Tail").transform;
            tail.SetParent(parent, false);
            tail.localPosition = new Vector3(0, 20, -11) * k;
            tail.localRotation = Quaternion.Euler(30, 0, 0);
            P(tail, "Tail", new Vector3(0, -7, -2), new Vector3(3, 14, 4), 42, 36);
            // Leg pivots sit at height 10 with the leg hanging below, so rotating the pivot swings
            // the leg; these names are the ones Start and Rear look up.
            foreach (var (n, x, z) in new[] { ("LegL", 3f, 10f), ("LegR", -3f, 10f), ("LegBL", 3f, -7f), ("LegBR", -3f, -7f) })
            {
                var leg = new GameObject(n).transform;
                leg.SetParent(parent, false);
                leg.localPosition = new Vector3(x, 10, z) * k;
                P(leg, "Leg", new Vector3(0, -4.5f, -.5f), new Vector3(4, 11, 4), 48, 21);
            }
        }
    }
}
