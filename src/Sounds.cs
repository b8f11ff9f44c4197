using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalMinecraft
{
    /// <summary>
    /// Plays the mod's sounds by id, scaled by the player's own volume for the id's category
    /// (SoundOptions). An id with no clip loaded plays nothing.
    /// </summary>
    public static class Sounds
    {
        public static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        public static void Play(string id, Vector3 at, float volume = 1f, float pitch = 1f, float maxDist = 16f)
        {
            var src = Source(id, volume, pitch);
            if (src == null) return;
            src.transform.position = at;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.maxDistance = maxDist;
            src.Play();
        }

        public static void Play2D(string id, float volume, float pitch = 1f)
        {
            var src = Source(id, volume, pitch);
            if (src == null) return;
            src.spatialBlend = 0f;
            src.Play();
        }

        static AudioSource Source(string id, float volume, float pitch)
        {
            float v = volume * SoundOptions.Factor(id);
            if (v <= 0f || id == null || !Clips.TryGetValue(id, out var clip) || clip == null) return null;
            var src = new GameObject("LMC_Sound_" + id).AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = v;
            src.pitch = pitch;
            // Pitch below 1 plays the clip longer.
            Object.Destroy(src.gameObject, clip.length / Mathf.Max(0.1f, pitch) + 0.1f);
            return src;
        }
    }
}
