using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>A latch per feature that opens once per landing, however often the level-ready call repeats.</summary>
    public static class Landing
    {
        /// <summary>Landings are at least this far apart.</summary>
        const float Gap = 60f;

        /// <summary>True on the first call of a landing; landed keeps the time it last fired.</summary>
        public static bool Once(ref float landed)
        {
            if (Time.time - landed < Gap) return false;
            landed = Time.time;
            return true;
        }
    }
}
