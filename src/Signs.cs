using System;using System.Collections.Generic;using System.IO;using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// Signs - four lines of text a side, on a standing or a hanging sign. The host
    /// keeps the text: a client asks it to write, dye or wax a sign, the host sends every
    /// change to the clients, and a client that joins is sent them all.
    /// </summary>
    public static class Signs
    {
        public const int Lines = 4;
        public const byte Attached = 16;

        // Counts the text edits the host has accepted.
        public static int Edits;

        public static bool IsSign(BlockDef d) { return d != null && (d.Shape == BlockShape.Sign || d.Shape == BlockShape.HangingSign); }
        public static bool IsHanging(BlockDef d) { return d != null && d.Shape == BlockShape.HangingSign; }

        /// <summary>The widest a line may be - narrower on a hanging sign.</summary>
        public static int MaxWidth(BlockDef d)
        {
            return IsHanging(d) ? 60 : 90;
        }

        // A sign's text, both sides, with each side's dye and whether it is waxed.
        public class Text
        {
            public string[] Front = { "", "", "", "" };
            public string[] Back = { "", "", "", "" };
            public byte FrontColor, BackColor;
            public bool Waxed;
        }

        public static readonly Dictionary<BlockKey, Text> All = new Dictionary<BlockKey, Text>();

        /// <summary>
        /// Null for a sign that has no text yet.
        /// </summary>
        public static Text Of(BlockKey k) { All.TryGetValue(k, out Text t); return t; }

        public static void Reset() { All.Clear(); }

        /// <summary>Drops a frame's signs without telling anyone.</summary>
        public static void ForgetFrame(int frame)
        {
            // The keys are copied first, since removing while enumerating the dictionary would
            // throw.
            foreach (BlockKey k in All.Keys.Where(k => k.Frame == frame).ToList())
                All.Remove(k);
        }

        /// <summary>The host's <see cref="ForgetFrame"/> - and tells the clients, so that their copies go too.</summary>
        public static void ServerForgetFrame(int frame)
        {
            foreach (BlockKey k in All.Keys.Where(k => k.Frame == frame).ToList())
            {
                All.Remove(k);
                // A null state tells the clients to drop their copy.
                BlockNet.ServerSignState(k, null);
            }
        }

        /// <summary>A line made fit to keep - one line, at most 50 characters, cut down to the width allowed.</summary>
        public static string Fit(string s, int maxWidth)
        {
            // Newlines become spaces and carriage returns are dropped, so the text stays on one
            // line.
            s = (s ?? "").Replace("\n", " ").Replace("\r", "");
            if (s.Length > 50) s = s.Substring(0, 50);
            // Characters are cut from the end until the line fits. Before the font is ready only
            // the 50-character limit applies.
            while (s.Length > 0 && McFont.Ready && McFont.Width(s) > maxWidth)
                s = s.Substring(0, s.Length - 1);
            return s;
        }

        /// <summary>Whether a point is on the side of the sign's front.</summary>
        public static bool FacingFront(BlockInstance b, Vector3 from)
        {
            // A block with no object counts as front.
            if (b?.Go == null) return true;
            // The front faces against the block's forward axis. Height is ignored, and a point
            // level with the face counts as front.
            Vector3 face = -b.Go.transform.forward;
            Vector3 d = from - b.Go.transform.position;
            d.y = 0f;
            return Vector3.Dot(face, d) >= 0f;
        }

        // ---- through the block's own interaction ----

        /// <summary>Using a sign - a dye on it, a honeycomb on it, or the screen to write on it.</summary>
        public static void UseLocal(GameNetcodeStuff.PlayerControllerB p, BlockInstance b)
        {
            StackItem held = p.currentlyHeldObjectServer as StackItem;
            // Op 2 dyes, op 1 waxes, and any other op writes lines. Side 0 is the front and side 1
            // is the back. A dye held at a waxed sign falls through to the click below.
            if (held != null && Dyes.IndexOf(held.ItemKey) >= 0 && !(Of(b.Key)?.Waxed ?? false))
                BlockNet.RequestSign(b.Key, 2, (byte)(FacingFront(b, p.gameplayCamera.transform.position) ? 0 : 1));
            else if (held != null && held.ItemKey == "honeycomb")
            {
                // Honeycomb on a waxed sign does nothing, not even the click.
                if (!(Of(b.Key)?.Waxed ?? false))
                    BlockNet.RequestSign(b.Key, 1, 0);
            }
            else if (Of(b.Key)?.Waxed ?? false)
                Sounds.Play("click", b.Go.transform.position, 0.5f, 0.8f, 24f);
            else
                SignUI.Open(b.Key, FacingFront(b, p.gameplayCamera.transform.position));
        }

        // ---- the host's answers to what a client asks of it ----

        public static void ServerRequest(ulong sender, BlockKey k, byte op, byte side, string[] lines)
        {
            BlockWorld w = BlockWorld.Instance;
            GameNetcodeStuff.PlayerControllerB player = ServerLogic.PlayerFor(sender);
            if (w == null || player == null || !IsSign(w.DefAt(k))) return;

            // The reach is measured from the player's camera to the sign's cell centre, as nine
            // cells plus 3.
            if (Vector3.Distance(player.gameplayCamera.transform.position, w.WorldCenter(k)) > BlockWorld.S * 9f + 3f) return; // out of reach

            if (!All.TryGetValue(k, out Text t))
                All[k] = t = new Text();

            if (op == 2) // dye
            {
                if (t.Waxed)
                    return;
                StackItem d = player.currentlyHeldObjectServer as StackItem;
                if (d == null)
                    return;
                int ix = Dyes.IndexOf(d.ItemKey);
                if (ix < 0)
                    return;
                // Setting the colour a side already has returns before any dye is used, anything
                // is broadcast or the sign is saved.
                if (side == 0) { if (t.FrontColor == ix) return; t.FrontColor = (byte)ix; } // the same colour again uses no dye
                else           { if (t.BackColor == ix) return; t.BackColor = (byte)ix; }
                // In creative mode nothing is used up.
                if (!GameModes.IsCreative(sender))
                    d.ServerUseUp(player, 1);
                BlockNet.ServerSound(w.WorldCenter(k), "dye.use", 1f, 1f);
            }
            else if (op == 1) // wax
            {
                if (t.Waxed)
                    return;
                StackItem h = player.currentlyHeldObjectServer as StackItem;
                if (h == null || h.ItemKey != "honeycomb")
                    return;
                if (!GameModes.IsCreative(sender))
                    h.ServerUseUp(player, 1);
                t.Waxed = true;
                BlockNet.ServerSound(w.WorldCenter(k), "honeycomb.wax", 1f, 1f);
            }
            else
            {
                // A waxed sign can no longer be written. Missing lines become empty, and lines
                // past the fourth are ignored.
                if (t.Waxed || lines == null)
                    return;
                int mw = MaxWidth(w.DefAt(k));
                string[] lineSide = side == 0 ? t.Front : t.Back;
                for (int i = 0; i < Lines; i++)
                    lineSide[i] = Fit(i < lines.Length ? lines[i] : "", mw);
                Edits++;
            }
            BlockNet.ServerSignState(k, t);
            // a sign on the ship, changed while in orbit, is saved right away
            if (k.Frame == (int)Frame.Ship && StartOfRound.Instance.inShipPhase)
                ShipPersistence.Save();
        }

        public static void ServerRemoved(BlockKey k)
        {
            // Nothing is sent for a sign that never had text.
            if (!All.Remove(k))
                return;
            BlockNet.ServerSignState(k, null);
        }

        public static void ServerSyncTo(ulong client)
        {
            foreach (KeyValuePair<BlockKey, Text> kv in All)
                BlockNet.ServerSignState(kv.Key, kv.Value, client);
        }

        /// <summary>A client's end of a sign's state from the host.</summary>
        public static void Receive(BlockKey k, Text t)
        {
            // A null state means the sign's text was removed.
            if (t == null)
                All.Remove(k);
            else
                All[k] = t;
            // a sign that is standing is redrawn at once
            BlockInstance b = BlockWorld.Instance?.Get(k);
            if (b?.Go != null)
            {
                SignBlock sb = b.Go.GetComponent<SignBlock>();
                sb?.Refresh();
            }
        }

        // ---- the ship's signs are saved with it ----

        const string SaveKey = "LMC_Signs_v1";

        public static void Save(string file)
        {
            try
            {
                var ms = new MemoryStream();
                var bw = new BinaryWriter(ms);
                // Only signs on the ship are saved. Signs in other frames are not written.
                var keys = All.Where(kv => kv.Key.Frame == (int)Frame.Ship).ToList();
                // Load reads YOff as Int16 and the position as three Int32s, then eight strings
                // with the front first, two bytes and a bool. The field types and this order fix
                // the format.
                bw.Write(keys.Count);
                foreach (var kv in keys)
                {
                    bw.Write(kv.Key.YOff);
                    bw.Write(kv.Key.Pos.x);
                    bw.Write(kv.Key.Pos.y);
                    bw.Write(kv.Key.Pos.z);
                    foreach (string l in kv.Value.Front.Concat(kv.Value.Back))
                        bw.Write(l ?? "");
                    bw.Write(kv.Value.FrontColor);
                    bw.Write(kv.Value.BackColor);
                    bw.Write(kv.Value.Waxed);
                }
                // The binary is kept as a Base64 string under one ES3 key.
                ES3.Save(SaveKey, Convert.ToBase64String(ms.ToArray()), file);
            }
            catch (Exception e) { Plugin.Log.LogWarning("signs save: " + e.Message); }
        }

        public static void Load(string file)
        {
            try
            {
                // Ship signs are dropped first, so a save without this key leaves the ship with no
                // signs. Signs in other frames are kept.
                foreach (BlockKey k in All.Keys.Where(k => k.Frame == (int)Frame.Ship).ToList())
                    All.Remove(k);
                if (!ES3.KeyExists(SaveKey, file))
                    return;
                var br = new BinaryReader(new MemoryStream(Convert.FromBase64String(ES3.Load<string>(SaveKey, file))));
                int n = br.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    short yOff = br.ReadInt16();
                    int x = br.ReadInt32(), y = br.ReadInt32(), z = br.ReadInt32();
                    var t = new Text();
                    for (int j = 0; j < Lines; j++) t.Front[j] = br.ReadString();
                    for (int j = 0; j < Lines; j++) t.Back[j] = br.ReadString();
                    t.FrontColor = br.ReadByte();
                    t.BackColor = br.ReadByte();
                    t.Waxed = br.ReadBoolean();
                    var k = new BlockKey((int)Frame.Ship, yOff, new Vector3Int(x, y, z));
                    All[k] = t;
                    // Ship signs are sent out again as each one is read. A failing read keeps the
                    // signs read before it.
                    BlockNet.ServerSignState(k, t); // and the clients are told
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("signs load: " + e.Message); }
        }

        // ---- the text's colour by dye - an undyed sign's is black ----

        public static Color32 TextColor(byte dye)
        {
            uint[] palette = { 0x000000, 0xF9801D, 0xC74EBD, 0x3AB3DA, 0xFED83D, 0x80C71F, 0xF38BAA, 0x474F52, 0x9D9D97, 0x169C9C, 0x8932B8, 0x3C44AA, 0x835432, 0x5E7C16, 0xB02E26, 0xF0F0F0 };
            // A dye past the palette falls back to index 0, the undyed black.
            uint c = palette[dye < palette.Length ? dye : 0];
            // The value is read as 0xRRGGBB, so 0x123456 gives 0x12, 0x34 and 0x56 at full alpha.
            return new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
        }
    }
}
