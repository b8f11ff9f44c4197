/*
 * Sheep behavior for a mob that keeps two pieces of state, a wool color id (0–15) and whether it
 * is shorn. Server-side shearing, dyeing, regrowth and loading change that state and broadcast it
 * with BlockNet.ServerMobState. ReceiveState applies a received pair and calls ShowWool, which
 * puts a cached tinted material on every renderer whose name starts with "Wool" and hides those
 * renderers while shorn. The starting color comes from the network object id, so it needs no
 * message of its own. BuildModel creates those wool renderers, and Jeb finds them by the same name
 * prefix.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LethalMinecraft
{
    /// <summary>
    /// Sheep: passive, wool in 16 colors (dyeable, shearable), shears -> 1-3 wool,
    /// holding wheat lures, babies, white is common and pink is rare. Retexture-ready.
    /// </summary>
    public class SheepAI : MinecraftMobAI
    {
        /// <summary>
        /// Assigned only by Register, so they stay unset when the sheep rarity setting is zero or
        /// below.
        /// </summary>
        public static EnemyType Type, BabyType;
        /// <summary>
        /// The array index is the color id used throughout the class, and its order must match
        /// Tints entry for entry.
        /// </summary>
        public static readonly string[] Colors = { "white", "orange", "magenta", "light_blue", "yellow", "lime", "pink", "gray",
            "light_gray", "cyan", "purple", "blue", "brown", "green", "red", "black" };
        /// <summary>
        /// Packed 0xRRGGBB values, in the same order as Colors.
        /// </summary>
        private static readonly uint[] Tints = { 0xF9FFFE, 0xF9801D, 0xC74EBD, 0x3AB3DA, 0xFED83D, 0x80C71F, 0xF38BAA, 0x474F52,
            0x9D9D97, 0x169C9C, 0x8932B8, 0x3C44AA, 0x835432, 0x5E7C16, 0xB02E26, 0x1D1D21 };
        /// <summary>
        /// One lazily built material per color id, shared by every sheep of that color.
        /// </summary>
        private static readonly Dictionary<int, Material> woolMats = new Dictionary<int, Material>();
        public static int Shorn;
        /// <summary>
        /// A per-sheep copy, so the cycling colors never change the shared cached wool materials.
        /// </summary>
        private Material jebMat;
        protected override string Sound => "sheep";
        protected override bool Passive => true;
        protected override string Tempt => "wheat";
        protected override float RoamSpeed => 1.2f;
        protected override float PanicSpeed => 4.4f;
        public int Color { get; private set; }
        public bool Sheared { get; private set; }
        public static int DyedCount;

        /// <summary>
        /// The id is clamped before lookup, so 20 gives "wool_black" and -1 gives "wool_white".
        /// </summary>
        public static string WoolKey(int color) => "wool_" + Colors[Mathf.Clamp(color, 0, 15)];

        /// <summary>
        /// Shears without using up a tool, and returns false for babies, dead sheep or ones already
        /// shorn. The int overload of Random.Range excludes its upper bound, so 1–3 wool drop one
        /// unit above the sheep. The sheep is still shorn if the wool item is not registered.
        /// </summary>
        public bool ServerShearFree()
        {
            if (Sheared || IsBaby || isEnemyDead) return false;
            Sheared = true;
            Shorn++;
            if (ModItems.ByKey.TryGetValue(WoolKey(Color), out var wool))
                ModItems.ServerSpawnStack(wool, Random.Range(1, 4), transform.position + Vector3.up);
            BlockNet.ServerSound(transform.position + Vector3.up, "sheep.shear", 0.8f);
            BlockNet.ServerMobState(NetworkObjectId, 1, (byte)Color);
            return true;
        }

        /// <summary>
        /// Each entry is (dye, dye, result), and the two inputs match in either order.
        /// </summary>
        private static readonly (string, string, string)[] Mixes = { ("red", "yellow", "orange"), ("red", "white", "pink"),
            ("blue", "white", "light_blue"), ("green", "white", "lime"), ("black", "white", "gray"), ("gray", "white", "light_gray"),
            ("blue", "green", "cyan"), ("red", "blue", "purple"), ("purple", "pink", "magenta") };
        /// <summary>Offspring color: a dye mix of the parents' colors, else a coin flip between parents.</summary>
        public static int OffspringColor(int a, int b)
        {
            // For example red (14) and white (0) match ("red", "white", "pink") and give 6. White
            // with white has no mix and falls through to the coin flip, which returns a or b
            // unclamped.
            string x = Colors[Mathf.Clamp(a, 0, 15)], y = Colors[Mathf.Clamp(b, 0, 15)];
            foreach (var (first, second, result) in Mixes)
                if ((first == x && second == y) || (first == y && second == x))
                    return System.Array.IndexOf(Colors, result);
            return Random.value < 0.5f ? a : b;
        }

        private static int NaturalColor(ulong id)
        {
            // relative weights: white 81.836, gray 5, light_gray 5, black 5, brown 3, pink 0.164
            float r = (id * 2654435761ul) % 100000 / 1000f;
            // The thresholds are running sums of the weights. For id 1 the product is 2654435761,
            // which mod 100000 is 35761, so r = 35.761 and the color is white.
            if (r < 81.836f) return 0;
            if (r < 86.836f) return 7;
            if (r < 91.836f) return 8;
            if (r < 96.836f) return 15;
            if (r < 99.836f) return 12;
            return 6;
        }

        /// <summary>
        /// The same id gives the same color on every peer, and LoadState or ReceiveState can
        /// overwrite it later.
        /// </summary>
        public override void OnNetworkSpawn() { base.OnNetworkSpawn(); Color = NaturalColor(NetworkObjectId); ShowWool(); }
        /// <summary>
        /// While on, this is meant to be called repeatedly. t grows 20 per second, so each color
        /// step lasts 25/20 = 1.25 s, and f blends toward the next tint. Adding id % 16 puts
        /// neighbouring sheep out of step.
        /// </summary>
        public void Jeb(bool on)
        {
            var model = transform.Find("Model");
            if (model == null) return;
            if (!on)
            {
                // Turning off destroys the copy, and ShowWool puts back the cached material for
                // the real color.
                if (jebMat != null) { Object.Destroy(jebMat); jebMat = null; ShowWool(); }
                return;
            }
            float t = Time.time * 20f;
            var phase = (int)(t / 25f) + (int)(NetworkObjectId % 16);
            float f = (t % 25f) / 25f;
            if (jebMat == null)
            {
                // ShowWool runs first so the copy is made from the current color's material and
                // the shorn state is applied.
                ShowWool();
                foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr.gameObject.name.StartsWith("Wool"))
                    {
                        // A single copy is made from the first wool renderer and shared by all the
                        // wool parts.
                        if (jebMat == null) jebMat = new Material(mr.sharedMaterial) { name = "LMC_SheepWool_jeb" };
                        mr.sharedMaterial = jebMat;
                    }
                // With no wool renderers there is nothing to tint, so later calls try the search
                // again.
                if (jebMat == null) return;
            }
            jebMat.SetColor("_BaseColor", Color32.Lerp(Tint(phase % 16), Tint((phase + 1) % 16), f));
        }

        /// <summary>
        /// The byte casts keep only the low 8 bits, which pulls out red, green and blue in turn.
        /// </summary>
        private static Color32 Tint(int c) => new Color32((byte)(Tints[c] >> 16), (byte)(Tints[c] >> 8), (byte)Tints[c], 255);

        /// <summary>The undyed fleece is a retexturable material (LMC_SheepWool_*); the tint rides on it.</summary>
        private void ShowWool()
        {
            var model = transform.Find("Model");
            if (model == null) return;
            // Color indexes Colors and Tints directly here, so it has to be 0–15.
            if (!woolMats.TryGetValue(Color, out var mat))
            {
                mat = EntityModels.Material("LMC_SheepWool_" + Colors[Color], "entity/sheep/sheep_wool", UnityEngine.Color.white);
                uint t = Tints[Color];
                mat.SetColor("_BaseColor", new Color((t >> 16 & 255) / 255f, (t >> 8 & 255) / 255f, (t & 255) / 255f));
                woolMats[Color] = mat;
            }
            foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.gameObject.name.StartsWith("Wool"))
                {
                    mr.sharedMaterial = mat;
                    // Only this line shows or hides the fleece, so every state change must be
                    // followed by a ShowWool call.
                    mr.gameObject.SetActive(!Sheared);
                }
        }

        /// <summary>
        /// Any nonzero a means shorn, and b is taken as the color id.
        /// </summary>
        public override void ReceiveState(byte a, byte b) { Sheared = a != 0; Color = b; ShowWool(); }

        // wear persists with the world: "sheared,color"
        public override string SaveState() => (Sheared ? "1," : "0,") + Color;
        /// <summary>
        /// Sends the current state to a single client.
        /// </summary>
        public override void ServerSyncTo(ulong client) => BlockNet.ServerMobState(NetworkObjectId, (byte)(Sheared ? 1 : 0), (byte)Color, client);
        public override void LoadState(string s)
        {
            // Null becomes an empty string. Input with one part or a non-numeric color leaves the
            // spawn color in place, and any first part other than "1" counts as unshorn.
            var p = (s ?? "").Split(',');
            if (p.Length < 2 || !int.TryParse(p[1], out var c)) return;
            Sheared = p[0] == "1"; Color = Mathf.Clamp(c, 0, 15);
            ShowWool();
            BlockNet.ServerMobState(NetworkObjectId, (byte)(Sheared ? 1 : 0), (byte)Color);
        }

        public override string UseTip(string heldKey)
        {
            // Babies and shorn sheep fall back to the base tip.
            if (heldKey == "shears") return IsBaby || Sheared ? base.UseTip(heldKey) : "Shear";
            // The Dyes index is compared with Color, so the Dyes order has to line up with Colors.
            int d = Dyes.IndexOf(heldKey);
            return d < 0 || d == Color ? base.UseTip(heldKey) : "Dye";
        }

        public override void ServerUse(PlayerControllerB p, GrabbableObject held)
        {
            if (held is StackItem s)
            {
                int d = Dyes.IndexOf(s.ItemKey);
                // A dye of the sheep's current color is not used up and falls through to the base
                // behavior.
                if (d >= 0 && d != Color)
                {
                    Color = d;
                    DyedCount++;
                    s.ServerUseUp(p);
                    BlockNet.ServerSound(transform.position + Vector3.up, "dye.use");
                    BlockNet.ServerMobState(NetworkObjectId, (byte)(Sheared ? 1 : 0), (byte)Color);
                    ShowWool();
                    return;
                }
            }
            if (held is ToolItem t && t.ItemKey == "shears")
            {
                if (!ServerShearFree()) return;
                // Creative players do not wear out their shears.
                if (!GameModes.IsCreative(p.actualClientId)) t.ServerUse();
                return;
            }
            base.ServerUse(p, held);
        }

        public static float WoolSeconds = 60f;

        /// <summary>Wool grows back: a fixed per-interval chance (server only), syncing the state.</summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Regrowth is decided only on the server, and clients learn of it from the broadcast.
            if (!IsServer || !Sheared || isEnemyDead) return;
            // Each interval has a chance of AIIntervalTime / WoolSeconds. With a 0.2 s interval
            // that is about 0.0033, so regrowth takes WoolSeconds (60 s) on average.
            if (Random.value < AIIntervalTime / WoolSeconds)
            {
                Sheared = false;
                BlockNet.ServerMobState(NetworkObjectId, 0, (byte)Color);
            }
        }

        protected override void ServerDrops(Vector3 at)
        {
            // An unshorn sheep drops one wool of its color, and mutton comes in 1–2.
            if (!Sheared && ModItems.ByKey.TryGetValue(WoolKey(Color), out var wool))
                ModItems.ServerSpawnStack(wool, 1, at);
            if (ModItems.ByKey.TryGetValue("raw_mutton", out var meat))
                ModItems.ServerSpawnStack(meat, Random.Range(1, 3), at);
        }

        public static void Register()
        {
            if (Plugin.SheepRarity.Value <= 0) return;
            Type = MinecraftMobAI.Register<SheepAI>("Sheep", "Sheep", "Baa. Shear it for wool", Plugin.SheepRarity.Value, 2, 1.3f, 4, 1.2f, BuildModel, true, 1.3f, false);
            // Lambs use the adult model scaled to half size.
            BabyType = RegisterBaby<SheepAI>(Type, "BabySheep", "Lamb", 1, 0.7f, 1.2f,
                (Transform b) => { BuildModel(b); b.localScale = Vector3.one * 0.5f; }, true, 0.5f);
        }

        private static Material sharedMat;
        public static void BuildModel(Transform parent)
        {
            // du is one sixteenth of a block, so the offsets and sizes below are in pixel units.
            float du = 0.0625f * BlockWorld.S;
            if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Sheep", "entity/sheep/sheep", new Color(0.85f, 0.8f, 0.75f));
            // A white placeholder that ShowWool swaps for the tinted cached material.
            var wmat = EntityModels.Material("LMC_SheepWool_white", "entity/sheep/sheep_wool", UnityEngine.Color.white);
            EntityModels.Part(parent, "Body", new Vector3(0, 15, 0), new Vector3(8, 16, 6), 28, 8, du, sharedMat).transform.localRotation = Quaternion.Euler(90f, 0, 0);
            EntityModels.Part(parent, "Head", new Vector3(0, 19, 10), new Vector3(6, 6, 8), 0, 0, du, sharedMat);
            PigAI.Legs(parent, du, sharedMat, 12, 3, 5, -7, new Vector3(4, 12, 4), 0, 16);
            // the fleece: a separate retexturable layer + undyed material (LMC_SheepWool_*) that ShowWool tints
            var wool = EntityModels.Part(parent, "WoolBody", new Vector3(0, 15, 0), new Vector3(8, 16, 6), 28, 8, du, wmat);
            wool.transform.localRotation = Quaternion.Euler(90f, 0, 0);
            // The fleece is 3.5 pixels bigger than the body on every axis: 8×1.4375 = 11.5,
            // 16×1.21875 = 19.5, 6×1.5833 = 9.5.
            wool.transform.localScale = new Vector3(1.4375f, 1.21875f, 1.5833334f);
            var wh = EntityModels.Part(parent, "WoolHead", new Vector3(0, 19, 9), new Vector3(6, 6, 6), 0, 0, du, wmat);
            wh.transform.localScale = Vector3.one * 1.2f;
            foreach (string limb in new[] { "LegL", "LegR", "LegBL", "LegBR" })
            {
                var l = parent.Find(limb);
                // A missing leg is skipped, so the model still builds without that wool.
                if (l == null) continue;
                var lw = EntityModels.Part(l, "WoolLeg", new Vector3(0, -3, 0), new Vector3(4, 6, 4), 0, 16, du, wmat);
                // Each leg sleeve is 5×7×5 pixels, one pixel bigger than the 4×6×4 leg.
                lw.transform.localScale = new Vector3(1.25f, 7f / 6f, 1.25f);
            }
        }
    }
}
