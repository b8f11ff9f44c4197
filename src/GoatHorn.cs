using System;
using UnityEngine;
using GameNetcodeStuff;

namespace LethalMinecraft
{
    // Minecraft's eight goat horns. Using a horn in the hand blows it: the host is
    // asked to play its sound at the blower's head, then the horn waits out its cooldown.
    public static class GoatHorn
    {
        public const string KeyPrefix = "goat_horn_";
        public const float Cooldown = 7f;
        /// <summary>
        /// One timer serves all eight horns, so blowing any horn locks every horn for Cooldown
        /// seconds.
        /// </summary>
        static float readyAt;
        public static int Blown;

        public static readonly string[] Instruments =
            { "ponder", "sing", "seek", "feel", "admire", "call", "yearn", "dream" };

        // index into Instruments, or -1 when the key is not a horn
        public static int InstrumentOf(string key)
        {
            string type = ItemData.TypeOf(key);
            if (type == null || !type.StartsWith(KeyPrefix)) return -1;
            // An unknown suffix also gives -1, since IndexOf returns that when nothing matches.
            return Array.IndexOf(Instruments, type.Substring(KeyPrefix.Length));
        }

        public static void Use(PlayerControllerB p, string key)
        {
            int instrument = InstrumentOf(key);
            // A refused use leaves readyAt alone, so spamming doesn't extend the wait.
            if (instrument < 0 || Time.time < readyAt) return;
            readyAt = Time.time + Cooldown;
            BlockNet.RequestHorn(p.gameplayCamera.transform.position, (byte)instrument);
            Blown++;
        }

        public static void Play(Vector3 at, byte instrument)
        {
            // The sound name uses the index, so call plays "horn.5".
            Sounds.Play("horn." + instrument, at, 1f, 1f, 256f * BlockWorld.S);
        }
    }
}
