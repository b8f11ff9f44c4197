/*
 * Intercepts chat on the host: a Harmony prefix catches lines starting with '/', maps the sender's
 * id to a player, runs the command, posts any answer to chat and stops the original message. Run
 * splits the line into words and dispatches on the first word, ignoring case; the dev commands
 * match only while DevMode is on, and otherwise they fall through to the unknown-command reply.
 * BodyFits tests a shrunken player box against the game's colliders and the block world's solid
 * layer, and NearestFit searches outward from a point with it.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The host's chat commands (a chat line starting with '/'), and the body-fit checks that
    /// Unwedge uses.
    /// </summary>
    [HarmonyPatch]
    public static class Commands
    {
        /// <summary>
        /// The prefix runs before the chat RPC; returning true lets the RPC continue as usual.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "AddTextToChatServerRpc"), HarmonyPrefix]
        static bool Chat(string chatMessage, int playerId)
        {
            // Clients, empty lines and lines without a leading slash pass through untouched.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer
                || string.IsNullOrEmpty(chatMessage) || chatMessage[0] != '/') return true;
            var round = StartOfRound.Instance;
            // An id outside allPlayerScripts gives a null player, so Run answers null, but the
            // slash line is still not sent as chat.
            var p = round != null && playerId >= 0 && playerId < round.allPlayerScripts.Length ? round.allPlayerScripts[playerId] : null;
            string reply = Run(p, chatMessage.Substring(1));
            if (reply != null) HUDManager.Instance.AddTextToChatOnServer(reply);
            // Returning false keeps the command text from being broadcast as an ordinary chat
            // message.
            return false;
        }

        /// <summary>Runs one command for player p; returns the answer for the chat, or null.</summary>
        public static string Run(PlayerControllerB p, string line)
        {
            // Removing empty entries means repeated spaces add no empty arguments: "respawn  bob"
            // gives ["respawn", "bob"].
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || p == null) return null;
            switch (a[0].ToLowerInvariant())
            {
                case "respawn":
                    // With no name, the sender respawns themselves; a name is matched by prefix in
                    // Find.
                    var t = a.Length > 1 ? Find(a[1]) : p;
                    if (t == null) return "No such player.";
                    // Any non-null string from ServerRespawn becomes the reply; null gives the "is
                    // back" message.
                    return Respawn.ServerRespawn(t) ?? t.playerUsername + " is back.";
                case "spectate":
                    // Only the exact word "off" turns spectating off; no argument, or any other
                    // word such as "OFF", turns it on.
                    bool on = a.Length < 2 || a[1] != "off";
                    Spectator.ServerSet(p.actualClientId, on);
                    return p.playerUsername + (on ? " is spectating." : " stopped spectating.");
                case "gamemode":
                    // Anything other than "creative", in any case, including no argument, selects
                    // survival.
                    bool creative = a.Length > 1 && a[1].ToLowerInvariant() == "creative";
                    BlockNet.ServerGameMode(p.actualClientId, creative);
                    return p.playerUsername + (creative ? " is in creative mode." : " is in survival mode.");
                case "advancements":
                    return Advancements.Describe(p);
                // The dev tools' switches, known only with DevMode on.
                case "god" when Plugin.DevMode.Value:
                    DevDeathLog.God = !DevDeathLog.God;
                    return "God " + (DevDeathLog.God ? "on." : "off.");
                case "soundlog" when Plugin.DevMode.Value:
                    DevSoundLog.On = !DevSoundLog.On;
                    return "Sound log " + (DevSoundLog.On ? "on." : "off.");
                case "interior" when Plugin.DevMode.Value:
                    // "/interior 3" sets 3, while a missing, non-numeric or negative argument
                    // resets the value to -1.
                    DevInterior.Force = a.Length > 1 && int.TryParse(a[1], out int n) && n >= 0 ? n : -1;
                    return DevInterior.Force < 0 ? "Interior not forced." : "Interior " + DevInterior.Force + " on the next floor.";
                case "obtainable" when Plugin.DevMode.Value:
                    string report = Obtainable.Report();
                    Plugin.Log.LogInfo("[dev] obtainable: " + report);
                    // Only the text before the first " | " goes to chat; the full report goes to
                    // the log.
                    return report.Split(" | ")[0];
                default:
                    return "Unknown command: /" + a[0];
            }
        }

        static PlayerControllerB Find(string name)
        {
            // Returns the first player in array order whose name starts with the given text,
            // ignoring case; only controlled or dead players count.
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && p.playerUsername != null
                    && p.playerUsername.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// The block world's solid layer is added to the game's usual collision mask.
        /// </summary>
        static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer);

        /// <summary>The player's body, shrunk by margin on every side, touches nothing solid at pos.</summary>
        public static bool BodyFits(Vector3 pos, PlayerControllerB p, float margin)
        {
            var c = p.thisController;
            // Radius and height are shrunk by margin, with at least 0.05 for the radius and twice
            // the radius for the height: radius 0.4, height 2 and margin 0.03 give r 0.37 and h
            // 1.94.
            float r = Mathf.Max(0.05f, c.radius - margin), h = Mathf.Max(r * 2f, c.height - 2f * margin);
            var half = new Vector3(r, h * 0.5f, r);
            // pos is taken as the feet, so the box is centred half the controller's full height
            // above it; trigger colliders are ignored.
            return !Physics.CheckBox(pos + Vector3.up * (c.height * 0.5f), half, Quaternion.identity, Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The nearest spot around pos where the body fits, searched in rings a quarter block
        /// apart up to three blocks out, upward first at each ring; null when there is none.
        /// </summary>
        public static Vector3? NearestFit(Vector3 pos, PlayerControllerB p)
        {
            // Twelve rings a quarter block apart reach three blocks out.
            float step = BlockWorld.S * 0.25f;
            for (int ring = 1; ring <= 12; ring++)
            {
                float d = ring * step;
                // At each distance, straight up is tried first and then eight horizontal
                // directions 45 degrees apart, starting forward; downward is never tried, and the
                // first fit found is returned.
                if (BodyFits(pos + Vector3.up * d, p, 0.03f)) return pos + Vector3.up * d;
                for (int i = 0; i < 8; i++)
                {
                    var dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                    if (BodyFits(pos + dir * d, p, 0.03f)) return pos + dir * d;
                }
            }
            return null;
        }
    }
}
