/*
 * Runs a networked fishing rod. A client's use either casts or reels in, and goes to the server
 * through BlockNet. The server checks the request and hands a kind code to BlockNet.ServerFish,
 * which Receive reads on each peer: 0 spawns that client's Bobber, 1 makes it bite, and anything
 * else removes it. A reel on the server first pulls a hooked mob, then a hooked item, then rolls a
 * catch if the bobber is biting, then charges wear for a grounded bobber, and it always ends the
 * cast. The rod's Lure and Luck levels are stored per sender at cast time and read later by
 * WaitFor and Catch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using BepInEx.Configuration;
using HarmonyLib;
using DunGen;
using Newtonsoft.Json;
using LethalLib.Modules;

namespace LethalMinecraft;

public static class Fishing
{
    public const string RodKey = "fishing_rod";
    public const float Reach = 32f; // blocks

    /// <summary>
    /// One bobber per client id. An entry can point at a destroyed object, so lookups test it with
    /// Unity's object truth check.
    /// </summary>
    static readonly Dictionary<ulong, Bobber> bobbers = new();
    /// <summary>
    /// Server-side tallies, raised only in ServerRequest.
    /// </summary>
    public static int Catches, Hooked, Pulled;
    public static string LastCatch = "-";
    // per client lure/luck levels of the rod used for the cast
    public static readonly Dictionary<ulong, int> Lure = new(), Luck = new();

    // weighted loot tables
    static readonly (string key, int w)[] FishTable = {
        ("raw_cod", 60), ("raw_salmon", 25), ("tropical_fish", 2), ("pufferfish", 13) };
    /// <summary>
    /// Junk weights sum to 100, as fish weights do. Every treasure entry is equally likely.
    /// </summary>
    static readonly (string key, int w)[] JunkTable = {
        ("lily_pad", 17), ("leather_boots", 10), ("leather", 10), ("bone", 10),
        ("potion_water", 10), ("string", 5), (RodKey, 2), ("bowl", 10), ("stick", 5),
        ("ink_sac", 1), ("tripwire_hook", 10), ("rotten_flesh", 10) };
    static readonly (string key, int w)[] TreasureTable = {
        ("name_tag", 1), ("saddle", 1), ("bow", 1), (RodKey, 1), ("book", 1), ("nautilus_shell", 1) };

    /// <summary>
    /// Scaled by BlockWorld.S so speeds are given in blocks.
    /// </summary>
    public static float CastSpeed => 12f * BlockWorld.S;
    public static float HookGravity => 12f * BlockWorld.S;
    public const float BiteWindow = 1.2f;    // seconds to answer the splash yell

    /// <summary>
    /// True only when the entry exists and its object is still alive.
    /// </summary>
    public static bool Out(ulong client) => bobbers.TryGetValue(client, out var b) && b;
    public static Bobber Of(ulong client) => bobbers.TryGetValue(client, out var b) ? b : null;

    // ---- client ----
    public static void Use(PlayerControllerB p)
    {
        // A second use while the bobber is out sends kind 1, which the server treats as a reel.
        if (Out(p.actualClientId)) { BlockNet.RequestFish(1, Vector3.zero, Vector3.zero); return; }
        var cam = p.gameplayCamera.transform;
        var from = cam.position + cam.forward * 0.6f + Vector3.down * 0.2f;
        var bd = cam.forward;
        var flat = new Vector3(bd.x, 0, bd.z);
        float ln = flat.magnitude;
        // Looking straight up or down leaves no horizontal direction, so the body's facing is
        // used.
        if (ln < 0.001f) { flat = p.transform.forward; ln = 1; }  // straight up/down: bail to facing
        // The vertical part is the slope bd.y/ln, clamped to ±5 before normalizing, so no cast is
        // steeper than about 79°. Looking 45° up gives slope 1, so the direction is (0.707, 0.707)
        // in the plane of the look.
        var vel = new Vector3(flat.x / ln,
            Mathf.Clamp(bd.y / Mathf.Max(ln, 0.001f), -5f, 5f), flat.z / ln).normalized;
        // Casting speed varies by ±3%.
        BlockNet.RequestFish(0, from, vel * CastSpeed * UnityEngine.Random.Range(0.97f, 1.03f));
    }

    public static void Receive(ulong client, byte kind, Vector3 from, Vector3 vel)
    {
        // A new cast replaces any bobber that client already had.
        if (kind == 0)
        {
            Remove(client);
            var go = new GameObject("LMC_Bobber");
            var b = go.AddComponent<Bobber>();
            b.Begin(client, from, vel);
            bobbers[client] = b;
            Sounds.Play("fish.cast", from, 1, UnityEngine.Random.Range(0.8f, 1.1f), 16);
        }
        else if (kind == 1) { var b = Of(client); if (b) b.Bite(); }
        else Remove(client);
    }

    public static void ReceiveHook(ulong client, ulong target)
    {
        var b = Of(client);
        // Gives up quietly if there is no bobber, no network manager, or no spawned object with
        // that id.
        if (!b || NetworkManager.Singleton == null ||
            !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(target, out var net)) return;
        // Either component may be null; the bobber gets both and uses whichever exists.
        b.HookOn(net.GetComponent<EnemyAI>(), net.GetComponent<GrabbableObject>());
    }

    static void Remove(ulong client)
    {
        // The entry is dropped even when its object was already destroyed.
        if (bobbers.TryGetValue(client, out var b) && b) UnityEngine.Object.Destroy(b.gameObject);
        bobbers.Remove(client);
    }

    public static void ResetAll()
    {
        foreach (var b in bobbers.Values) if (b) UnityEngine.Object.Destroy(b.gameObject);
        bobbers.Clear();
    }

    // ---- server ----
    public static void ServerRequest(ulong sender, byte kind, Vector3 from, Vector3 vel)
    {
        var pl = ServerLogic.PlayerFor(sender);
        if (!pl) return;
        if (kind == 0)
        {
            // A cast counts only if the server sees the sender holding a rod. The enchant levels
            // are taken from that rod now.
            var rod = pl.currentlyHeldObjectServer as RodItem;
            if (rod == null) return;       // stale -- must be holding it
            Lure[sender] = Enchants.Level(rod.Ench, EnchKind.Lure);
            Luck[sender] = Enchants.Level(rod.Ench, EnchKind.LuckOfTheSea);
            BlockNet.ServerFish(sender, 0, from, vel);
            return;
        }
        // Checked in order: live hooked mob, loose hooked item, bite, snag.
        var bobber = Of(sender);
        int wear = 0;
        if (bobber && bobber.HookedMob && !bobber.HookedMob.isEnemyDead)
        {
            // reel the hooked mob towards the player
            var d = pl.transform.position - bobber.HookedMob.transform.position;
            // Pull strength grows with distance in blocks: a mob 10 blocks away is pulled with
            // 2.2.
            MobEffects.Pull(bobber.HookedMob, d, d.magnitude / BlockWorld.S * 0.22f);
            wear = 5; Pulled++;
        }
        else if (bobber && bobber.HookedItem && !bobber.HookedItem.isHeld && !bobber.HookedItem.isPocketed)
        {
            var to = pl.transform.position + pl.transform.forward * 0.6f + Vector3.up * 0.5f;
            BlockNet.ServerItemMoved(bobber.HookedItem, to);   // sync pos
            wear = 3; Pulled++;
        }
        else if (bobber && bobber.Biting)
        {
            var (key, n) = Catch(Luck.TryGetValue(sender, out var l) ? l : 0);
            wear = 1;
            // The catch spawns 85% of the way from the bobber to just above the player.
            var pos = Vector3.Lerp(bobber.transform.position, pl.transform.position + Vector3.up, 0.85f);
            // If ItemData.Of is not positive, the key must be in ModItems.ByKey, or nothing
            // spawns.
            if (ItemData.Of(key) > 0)
                for (int k = 0; k < n; k++) ModItems.ServerSpawnPlainKeyedOrStack(key, pos);
            else if (ModItems.ByKey.TryGetValue(key, out var it)) ModItems.ServerSpawnStack(it, n, pos);
            // Gives 1–6 XP, because the int Range excludes its top value.
            BlockNet.ServerXp(sender, UnityEngine.Random.Range(1, 7), pl.transform.position + Vector3.up * 0.5f);
            Catches++; LastCatch = key;
            Plugin.Log.LogInfo($"[fishing] {pl.playerUsername} caught {key}");
        }
        else if (bobber && bobber.Grounded) wear = 2;   // reel in a snag: still costs durability
        // Wear is charged only if a rod is still held and the player is not in creative mode.
        if (wear > 0 && pl.currentlyHeldObjectServer is RodItem r && !GameModes.IsCreative(sender))
            r.ServerUse(wear);
        // Every reel ends the cast on all peers, even with nothing hooked.
        BlockNet.ServerFish(sender, 2, Vector3.zero, Vector3.zero);
    }

    public static void ServerBite(ulong client) => BlockNet.ServerFish(client, 1, Vector3.zero, Vector3.zero);

    // seconds until a bite: 5-30s, each Lure level takes 5s off, floor 1s
    public static float WaitFor(ulong client) =>
        Mathf.Max(1f, UnityEngine.Random.Range(5f, 30f) - 5f *
            (Lure.TryGetValue(client, out var l) ? l : 0));
    /// <summary>
    /// Weighted pick over only the registered entries. With the fish table and x = 70: 70−60 = 10,
    /// then 10−25 &lt; 0, so the result is raw_salmon. An empty pool gives Range(0,1) = 0 and falls
    /// through to "raw_cod".
    /// </summary>
    static string Pick((string key, int w)[] table)
    {
        // skip entries whose items aren't registered
        var pool = table.Where(e => ModItems.ByKey.ContainsKey(e.key)).ToArray();
        int tot = pool.Sum(e => e.w);
        int x = UnityEngine.Random.Range(0, Mathf.Max(1, tot));
        foreach (var (key, w) in pool) { x -= w; if (x < 0) return key; }
        return pool.Length > 0 ? pool[^1].key : "raw_cod";
    }

    // luck: fish -1 and junk -2 per level, treasure +2 per level
    public static (string key, int count) Catch(int luck = 0)
    {
        // At luck 0 the weights are 85/10/5. At luck 3 they are 82/4/11, so treasure comes up
        // about 11% of the time. From luck 5 on, junk can't be caught.
        float fW = 85 - luck, jW = Mathf.Max(0, 10 - 2 * luck), tW = 5 + 2 * luck;
        float p = UnityEngine.Random.value * (fW + jW + tW);
        if (p < fW)   // all fish catches = 1 item
            return (Pick(FishTable), 1);
        if (p < fW + jW)
        {
            string k = Pick(JunkTable);
            // An ink sac comes as a stack of 10.
            if (k == "ink_sac") return (k, 10);
            // worn boots
            if (k == "leather_boots")
                return (ArmorWear.WithDamage(k, Mathf.RoundToInt(UnityEngine.Random.value * 0.9f * ArmorWear.Max(k))), 1);
            // A junk rod can have up to 90% of its uses spent and is never enchanted.
            if (k == RodKey) return (Worn(k, 0.9f), 1);
            return (k, 1);
        }
        string t = Pick(TreasureTable);
        // A treasure bow or rod is at most 25% worn and is also rolled for enchantments.
        if (t == "bow" || t == RodKey) return (Worn(t, 0.25f, true), 1);
        if (t == "book")
        {
            var ench = Enchants.Select(new System.Random(UnityEngine.Random.Range(0, int.MaxValue)),
                EnchTarget.Book, 1, 30, true);
            // If no enchantment was rolled or packed, the result is a plain book.
            int packed = ench.Count > 0 ? Enchants.Pack(ench, 0) : 0;
            return (packed > 0 ? ItemData.With("enchanted_book", Enchants.Data(0, packed)) : "book", 1);
        }
        return (t, 1);
    }

    // worn copy of a tool: up to upTo of its uses spent, optionally enchanted
    static string Worn(string key, float upTo, bool enchant = false)
    {
        // Fallback use counts, replaced by the prefab's ToolItem MaxUses when that is positive.
        int max = key == "bow" ? 384 : 64;
        if (ModItems.ByKey.TryGetValue(key, out var item) && item.spawnPrefab)
        {
            var t = item.spawnPrefab.GetComponent<ToolItem>();
            if (t && t.MaxUses > 0) max = t.MaxUses;
        }
        // For example, max 64, upTo 0.25 and a roll of 0.5 give 8 uses spent.
        int dmg = Mathf.RoundToInt(UnityEngine.Random.value * upTo * max);
        int packed = 0;
        if (enchant)
        {
            var e = Enchants.Select(new System.Random(UnityEngine.Random.Range(0, int.MaxValue)),
                key == "bow" ? EnchTarget.Bow : EnchTarget.FishingRod, 1, 30, true);
            packed = e.Count > 0 ? Mathf.Max(0, Enchants.Pack(e, 0)) : 0;
        }
        // An unworn, unenchanted tool stays a bare key.
        return dmg <= 0 && packed <= 0 ? key : ItemData.With(key, Enchants.Data(dmg, packed));
    }

    // water the bobber is in: water trigger, or a water fluid block.
    // returns the surface height so the bobber can rest on it
    public static bool WaterAt(Vector3 p, out float surface)
    {
        // With no water, surface stays at the probe height.
        surface = p.y;
        // The query uses layer mask -1 and collides with triggers, so water trigger volumes are
        // found.
        foreach (var c in Physics.OverlapSphere(p, 0.12f, -1, QueryTriggerInteraction.Collide))
        {
            var t = c.GetComponent<QuicksandTrigger>();
            if (t && t.isWater) { surface = c.bounds.max.y; return true; }
        }
        if (WaterSwim.FluidCellAt(p, out var b) && b.Data.Def == Blocks.Water && b.Go)
        {
            // The surface rests 0.4 of a block above the water block object's position.
            surface = b.Go.transform.position.y + BlockWorld.S * 0.4f;
            return true;
        }
        return false;
    }
}
