/*
 * Tracks how tamed pets were last hurt and turns that into Minecraft-style death messages. A
 * Harmony prefix on EnemyAI.HitEnemy stores a cause string such as "player:name", or the current
 * Context, on the pet along with the time. ServerDied and ServerLeftBehind format a message, log
 * and count it, then send it to the owner's client through BlockNet. Receive shows an incoming
 * message in chat. BlastBy must run shortly before a blast for TakeBlastBy to return its name.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    [HarmonyPatch]
    public static class PetDeaths
    {
        /// <summary>
        /// When no player made the hit, this is recorded as the cause, so callers set it around
        /// damage they deal to a pet.
        /// </summary>
        public static string Context;

        public static string NextBlastBy;

        public static int Told;
        public static string LastText = "";
        private static int nextBlastFrame = -1;

        public static void BlastBy(string who)
        {
            NextBlastBy = who;
            nextBlastFrame = Time.frameCount;
        }

        public static string TakeBlastBy()
        {
            // Returns the name only if BlastBy ran at most two frames ago; set at frame 100, it is
            // returned at 102 and is null at 103.
            return Time.frameCount - nextBlastFrame > 2 ? null : NextBlastBy;
        }

        [HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
        [HarmonyPrefix]
        private static void Hurt(EnemyAI __instance, PlayerControllerB playerWhoHit)
        {
            if (!(__instance is PetAI p) || !p.Tamed || p.isEnemyDead) return;
            // A hit with no player and no Context, under half a second after a player's hit, keeps
            // the player as the cause.
            if (playerWhoHit == null && Context == null
                && p.LastHurt != null && p.LastHurt.StartsWith("player:")
                && Time.time - p.LastHurtAt < 0.5f) return;              // THE ECHO, NOT A NEW HIT
            p.LastHurt = playerWhoHit != null ? "player:" + playerWhoHit.playerUsername
                                              : (Context ?? "generic");
            p.LastHurtAt = Time.time;
        }

        private static string NameOf(PetAI pet)
        {
            return ShipMobs.NameOf(pet) ?? pet.enemyType.enemyName;
        }

        public static string Message(string name, string cause)
        {
            if (cause == null) return name + " died";
            // Causes are "kind:what"; "explosion:Creeper" gives "was blown up by Creeper", while
            // "fall" has no colon, so what is null.
            var i = cause.IndexOf(':');
            var kind = i >= 0 ? cause.Substring(0, i) : cause;
            var what = i >= 0 ? cause.Substring(i + 1) : null;
            switch (kind)
            {
                case "player":    return name + " was slain by " + what;
                case "mob":       return name + " was slain by " + what;
                case "explosion": return what == null ? name + " blew up" : name + " was blown up by " + what;
                case "fireball":  return name + " was fireballed by " + (what ?? "Blaze");
                case "inFire":    return name + " went up in flames";
                case "lava":      return name + " tried to swim in lava";
                case "anvil":     return name + " was squashed by a falling anvil";
                case "fall":      return name + " fell from a high place";
                default:          return name + " died";
            }
        }

        public static void ServerDied(PetAI pet)
        {
            // Causes older than ten seconds are dropped, so the message falls back to "died".
            var cause = Time.time - pet.LastHurtAt < 10f ? pet.LastHurt : null;
            Tell(pet, Message(NameOf(pet), cause));
        }

        public static void ServerLeftBehind(PetAI pet)
        {
            var moon = StartOfRound.Instance?.currentLevel?.PlanetName ?? "the moon";
            var space = moon.IndexOf(' ');
            if (space > 0 && char.IsDigit(moon[0])) moon = moon.Substring(space + 1); // "35211 Infernis" -> "Infernis"
            Tell(pet, NameOf(pet) + " was left behind on " + moon);
        }

        private static void Tell(PetAI pet, string text)
        {
            var owner = pet.OwnerPlayer;
            Told++;
            LastText = text;
            Plugin.Log.LogInfo("[pets] " + text + " (owner " + (owner != null ? owner.playerUsername : "away") + ")");
            // With no owner, the message is only logged and counted.
            if (owner != null) BlockNet.ServerPetDeath(owner.actualClientId, text);
        }

        public static void Receive(string text)
        {
            LastText = text;
            // A chat failure is logged as a warning instead of thrown, and LastText is already
            // updated.
            try { McChat.Add(new[] { (text, McChat.White) }); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Minecraft chat: " + e.Message); }
        }
    }
}
