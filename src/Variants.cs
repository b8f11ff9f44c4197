using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// Husks, skeletons and the other flavors: which moons count as desert,
/// snowy or swamp, and swapping one mob for another.
/// </summary>
public static class Variants
{
    public static int Replaced;
    public static string DevMoon;

    /// <summary>
    /// A null list counts as empty. Commas and semicolons both separate entries.
    /// </summary>
    private static string[] Moons(string list) =>
        (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

    public static bool On(string list)
    {
        var lvl = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
        if (lvl == null || lvl.PlanetName == null) return false;
        foreach (var m in Moons(list))
            if (m.Trim().Length > 0 && lvl.PlanetName.IndexOf(m.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// A set DevMoon overrides the config completely. Any value other than these three makes all
    /// three false.
    /// </summary>
    public static bool Desert => DevMoon != null ? DevMoon == "desert" : On(Plugin.DesertMoons.Value);
    public static bool Snowy => DevMoon != null ? DevMoon == "snowy" : On(Plugin.SnowyMoons.Value);
    public static bool Swampy => DevMoon != null ? DevMoon == "swamp" : On(Plugin.SwampMoons.Value);

    /// <summary>Replace this mob with another type, carrying its look,
    /// state and name.</summary>
    public static void Replace(EnemyAI e, EnemyType with, bool natural = false)
    {
        // Only the server spawns and kills, so clients do nothing here.
        if (e == null || with == null || !e.IsServer) return;
        if (!natural) MobSpawns.DevSpawnUntil = Time.time + 1f;
        NetworkObjectReference nr = RoundManager.Instance.SpawnEnemyGameObject(
            e.transform.position, e.transform.eulerAngles.y, -1, with);
        Replaced++;

        if (nr.TryGet(out var no) && no.GetComponent<EnemyAI>() is EnemyAI to)
        {
            string named = ShipMobs.NameOf(e);
            // Only Minecraft mobs carry a look. State is copied only between identical runtime
            // types, because each type reads its own saved state.
            if (e is MinecraftMobAI src && to is MinecraftMobAI dst)
            {
                dst.SetLook(src.LookId);
                if (src.GetType() == dst.GetType())
                {
                    string st = src.SaveState();
                    if (!string.IsNullOrEmpty(st)) dst.LoadState(st);
                }

                if (MobSpawns.IsRestored(e)) MobSpawns.Restored.Add(to);
            }

            if (named != null) ShipMobs.ServerSetName(to, named);
            else BlockNet.ServerMobInfo(to);
        }

        // The old mob is killed last, so its name and state can still be read above.
        e.KillEnemyOnOwnerClient(true);
    }

    /// <summary>Hat and jacket for a zombie or skeleton: same rig, a bit
    /// bigger so it spreads over the body.</summary>
    public static void Overlay(Transform parent, float k, Material mat, int limb,
        (int, int) head, (int, int) body, (int, int) armR, (int, int) armL, (int, int) legR, (int, int) legL)
    {
        var ov = new GameObject("overlay").transform;
        ov.SetParent(parent, false);
        MinecraftMobAI.Biped(ov, k, mat, limb, head, body, armR, armL, legR, legL);
        // Each overlay part is moved onto the matching bone. A part with no matching bone stays
        // under the temporary root and is destroyed along with it.
        foreach (var b in new[] { ("Head", "Head"), ("Body", "Body"), ("ArmR/Arm", "ArmR"), ("ArmL/Arm", "ArmL"), ("LegL/Leg", "LegL"), ("LegR/Leg", "LegR") })
        {
            var part = ov.Find(b.Item1);
            var bone = parent.Find(b.Item2);
            if (part == null || bone == null) continue;
            // Keeping the world pose holds the part where Biped placed it, then scales it 8%
            // larger so it sits over the body.
            part.SetParent(bone, true);
            part.localScale *= 1.08f;
            part.name = "Overlay";
        }
        UnityEngine.Object.Destroy(ov.gameObject);
    }

    /// <summary>The baby proportions the biped builder does not cover:
    /// a baby's head is big and sits high.</summary>
    public static void Babyish(Transform parent, float k)
    {
        var head = parent.Find("Head");
        if (head == null) return;
        head.localScale = Vector3.one * 1.5f;
        // The head is 1.5 times normal size and sits 30 model units up, scaled by k.
        head.localPosition = new Vector3(0, 30, 0) * k;
    }

    /// <summary>Sit the rider's legs forward and raise its arms: zombie on
    /// a chicken, skeleton on a spider.</summary>
    public static void Sitting(Transform rider)
    {
        foreach (var n in new[] { "LegL", "LegR" })
        {
            var l = rider.Find(n);
            // The legs point forward at -80° and are splayed 10° apart on each side.
            if (l != null) l.localRotation = Quaternion.Euler(-80, n == "LegL" ? -10 : 10, 0);
        }
        foreach (var n in new[] { "ArmL", "ArmR" })
        {
            var a = rider.Find(n);
            // The arms point straight forward.
            if (a != null) a.localRotation = Quaternion.Euler(-90, 0, 0);
        }
    }
}
