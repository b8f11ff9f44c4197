using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The ominous bottle: <c>ominous_bottle_1</c>..<c>5</c> with the level in the key, and
    /// drinking it gives the player Bad Omen of that level, with the bottle sound where
    /// you're standing.
    /// </summary>
    public static class OminousBottle
    {
        public const string KeyPrefix = "ominous_bottle_";
        /// <summary>How long the effect lasts, each drunk.</summary>
        public const float Seconds = 6000f;

        /// <summary>
        /// The level is clamped: 0 gives ominous_bottle_1, and 9 gives ominous_bottle_5.
        /// </summary>
        public static string KeyFor(int level) => KeyPrefix + Mathf.Clamp(level, 1, 5);
        public static int LevelOf(string key)
        {
            var t = ItemData.TypeOf(key);
            // Anything that is not a bottle key, or a level outside 1..5 such as
            // "ominous_bottle_7", gives 0.
            return t != null && t.StartsWith(KeyPrefix) && int.TryParse(t.Substring(KeyPrefix.Length), out int n)
                   && n >= 1 && n <= 5 ? n : 0;
        }

        /// <summary>Drops one of a random level.</summary>
        public static void ServerDrop(Vector3 at)
        {
            // The integer Range excludes 6, so levels run 1..5, and an unregistered key drops
            // nothing.
            if (ModItems.ByKey.TryGetValue(KeyFor(UnityEngine.Random.Range(1, 6)), out var d))
                ModItems.ServerSpawnStack(d, 1, at);
        }

        /// <summary>Use one.</summary>
        public static void Drunk(string key)
        {
            int level = LevelOf(key);
            if (level <= 0) return;          // some other item sharing the key space's namespace
            Potions.GiveEffect(Potions.Effect.BadOmen, level, Seconds);
            var me = GameNetworkManager.Instance?.localPlayerController;
            // The sound plays only when there is a local player, and always after the effect is
            // given.
            if (me != null) Sounds.Play("ominous.dispose", me.transform.position + Vector3.up, 0.8f, 1f, 12f);
        }
    }
}
