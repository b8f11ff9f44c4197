using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// Helpers for biome and baby variants: which biome the current moon belongs to,
/// replacing a live enemy with a variant, and model tweaks for overlays, babies and riders.
/// </summary>
public static class Variants
{
    /// <summary>Number of enemies replaced by a variant.</summary>
    public static int Replaced;

    /// <summary>Dev override: force a biome regardless of config.</summary>
    public static string DevMoon;

    /// <summary>
    /// Commas and semicolons both separate moons, and empty entries are dropped; a null list gives
    /// no moons.
    /// </summary>
    static string[] Moons(string list) => (list ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);

    public static bool On(string list)
    {
        SelectableLevel level = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
        if (level == null || level.PlanetName == null)
        {
            return false;
        }
        foreach (string moon in Moons(list))
        {
            // Each entry is trimmed and matched as a case-insensitive substring of the planet
            // name, so a partial name matches every planet containing it.
            if (moon.Trim().Length > 0 && level.PlanetName.IndexOf(moon.Trim(), System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A non-null DevMoon overrides config for all three biomes, and each biome it does not name
    /// reads false.
    /// </summary>
    public static bool Desert => DevMoon != null ? DevMoon == "desert" : On(Plugin.DesertMoons.Value);
    public static bool Snowy => DevMoon != null ? DevMoon == "snowy" : On(Plugin.SnowyMoons.Value);
    public static bool Swampy => DevMoon != null ? DevMoon == "swamp" : On(Plugin.SwampMoons.Value);

    /// <summary>Remove an original live enemy and spawn our replacement in its place (server only).</summary>
    public static void Replace(EnemyAI e, EnemyType with)
    {
        if (e == null || with == null || !e.IsServer)
        {
            return;
        }
        // The replacement takes the original's position and yaw. The spawn and kill run only on
        // the server.
        RoundManager.Instance.SpawnEnemyGameObject(e.transform.position, e.transform.eulerAngles.y, -1, with);
        Replaced++;
        e.KillEnemyOnOwnerClient(true);
    }

    /// <summary>Overlay hat layer: inflated parts parented onto a built model ('Head'..'LegR').</summary>
    public static void Overlay(Transform parent, float k, Material mat, int limb, (int, int) head, (int, int) body, (int, int) armR, (int, int) armL, (int, int) legR, (int, int) legL)
    {
        Transform temp = new GameObject("overlay").transform;
        temp.SetParent(parent, false);
        MinecraftMobAI.Biped(temp, k, mat, limb, head, body, armR, armL, legR, legL);
        // Arm and leg parts sit under a pivot in the temporary build. They go onto the same-named
        // pivot of the host model, keeping their world placement.
        foreach ((string path, string key) in new[] { ("Head", "Head"), ("Body", "Body"), ("ArmR/Arm", "ArmR"), ("ArmL/Arm", "ArmL"), ("LegL/Leg", "LegL"), ("LegR/Leg", "LegR") })
        {
            Transform part = temp.Find(path);
            Transform host = parent.Find(key);
            if (part == null || host == null)
            {
                continue;
            }
            part.SetParent(host, true);
            // Slightly inflated so the layer sits outside the base skin.
            part.localScale *= 1.08f;
            part.name = "Overlay";
        }
        // Parts with no host are destroyed here along with the temporary root.
        Object.Destroy(temp.gameObject);
    }

    /// <summary>Make a baby out of a built model by enlarging and raising the head.</summary>
    public static void Babyish(Transform parent, float k)
    {
        Transform head = parent.Find("Head");
        if (head == null)
        {
            return;
        }
        // Absolute scale and position, so calling this twice gives the same result.
        head.localScale = Vector3.one * 1.5f;
        head.localPosition = new Vector3(0, 30f, 0) * k;
    }

    /// <summary>Lay a rider's legs and arms forward onto whatever it is sitting on.</summary>
    public static void Sitting(Transform rider)
    {
        foreach (string leg in new[] { "LegL", "LegR" })
        {
            Transform t = rider.Find(leg);
            if (t != null)
            {
                // Legs are pitched nearly horizontal and splayed 10 degrees outward each.
                t.localRotation = Quaternion.Euler(-80f, leg == "LegL" ? -10f : 10f, 0);
            }
        }
        foreach (string arm in new[] { "ArmL", "ArmR" })
        {
            Transform t = rider.Find(arm);
            if (t != null)
            {
                t.localRotation = Quaternion.Euler(-90f, 0, 0);
            }
        }
    }
}
