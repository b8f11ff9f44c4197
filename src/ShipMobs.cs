using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

/// Keeps the animals aboard on re-landing. Vanilla wipes every mob on
/// landing and spawns a fresh set: we record what is aboard at launch and
/// bring it back. The animal belongs to the host the rest of this mod is,
/// so the branch that teleports pets to the owner never moves it. The save
/// serializes the type, the name and the state that lives in the AI.
public static class ShipMobs
{
    const string SaveKey = "LMC_ShipMobs_v1";

    /// ["owner saved id"] = "saved name", for recognizing the spawn after
    /// landing. Save identities never repeat across a campaign and a mob
    /// walking around was never in it, so a mob is somebody else's unless
    /// it is physically where this one was saved.
    public static readonly Dictionary<ulong, string> Names = new();
    /// an owner saved and not found yet (it may connect now)
    static readonly List<PetAI> pendingOwners = new();

    /// <summary>
    /// Names are keyed by network id, so a mob without a NetworkObject never has a name.
    /// </summary>
    public static string NameOf(EnemyAI e)
    {
        return e != null && e.NetworkObject != null
            && Names.TryGetValue(e.NetworkObjectId, out var n) ? n : null;
    }

    /// What comes back after landing: a named mob, a pet, a golem, a boat
    /// or a minecart, and the passive mobs of this mod, except the
    /// wandering trader and a wandering llama.
    public static bool Keeps(EnemyAI e)
    {
        if (e == null || e.isEnemyDead) return false;
        // This comes first so a named trader or wandering llama is still kept.
        if (NameOf(e) != null) return true;      // a player's, however it arrived
        if (e is PetAI or GolemAI or BoatAI or MinecartAI) return true;
        // This must run before the passive check below, which would otherwise keep an untamed,
        // unridden llama with these leash values.
        if (e is LlamaAI dl && !dl.Tamed && dl.Rider == ulong.MaxValue
            && (dl.LeashedTo == ulong.MaxValue
            || dl.LeashedTo == ulong.MaxValue - 2)) return false;  // a vanilla wandering llama
        return e is MinecraftMobAI m && m.IsPassive && e is not WanderingTraderAI;
    }

    public static void Reset()
    {
        Names.Clear();
        pendingOwners.Clear();
        // "this round's spawn" is one launch: a collection left over from
        // another round may trim what spawns in this one
        MobSpawns.Restored.Clear();
    }

    /// Every mob alive: the ones RoundManager counts and the summoned ones
    /// (vanilla summons through BeginEnemySpawning, which skips the list)
    public static List<EnemyAI> AllMobs()
    {
        // A mob can be in both sources, and the set keeps it once. Passing true also finds
        // inactive objects.
        var set = new HashSet<EnemyAI>();
        if (RoundManager.Instance != null)
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
                if (e != null) set.Add(e);
        foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyAI>(true))
            if (e != null) set.Add(e);
        return set.ToList();
    }

    public static bool Aboard(EnemyAI e)
    {
        if (e == null) return false;
        if (BlockWorld.InShip(e.transform.position)
            || ShipPassengers.IsRiding(e)) return true;
        // A settled parrot sits beside its owner, which has walked out: judge
        // by the owner, not by where the bird is standing.
        if (e is ParrotAI parrot && parrot.Perched)
        {
            var owner = parrot.OwnerPlayer;
            return owner != null
                   && (owner.isInHangarShipRoom || BlockWorld.InShip(owner.transform.position));
        }
        return false;
    }

    /// Naming the animal (server-side, the repository rule). The id rides
    /// the UpdateMobInfo broadcast, so everyone applies it.
    public static void ServerSetName(EnemyAI e, string name)
    {
        // Without a NetworkObject there is no id to key the name on.
        if (e == null || e.NetworkObject == null) return;
        if (string.IsNullOrEmpty(name))
            Names.Remove(e.NetworkObjectId);
        else
        {
            Names[e.NetworkObjectId] = name;
            NameKeeper.On(e.gameObject, e.NetworkObjectId, true);
        }
        // This is broadcast for removals too, so clearing a name also reaches clients.
        BlockNet.ServerMobInfo(e);
        Changed?.Invoke(e);
    }

    /// A client applies what the server decided
    public static void Receive(EnemyAI e, ulong look, string name)
    {
        if (e == null) return;
        if (e is MinecraftMobAI mc) mc.SetLook(look);
        if (string.IsNullOrEmpty(name))
            Names.Remove(e.NetworkObjectId);
        else
        {
            Names[e.NetworkObjectId] = name;
            NameKeeper.On(e.gameObject, e.NetworkObjectId, true);
        }
        Changed?.Invoke(e);
    }

    /// Something on this mod knows the mob changed (a name, a look, a
    /// reading change): the interaction prompt re-renders
    public static event Action<EnemyAI> Changed;

    /// On connecting, the spawned mobs go to the newcomer with their looks
    /// and names, and the mobs of this mod send their own state as well.
    public static void ServerSyncTo(ulong client)
    {
        foreach (var e in AllMobs())
        {
            if (e == null || e.NetworkObject == null || !e.NetworkObject.IsSpawned) continue;
            var mc = e as MinecraftMobAI;
            // a name and a look that travel together: only what differs
            // from the default, so nothing set up is wasted
            if ((mc != null && mc.LookId != e.NetworkObjectId) || NameOf(e) != null)
                BlockNet.ServerMobInfo(e, client);
            // Dead mobs get only their look and name, not their state.
            if (mc != null && !e.isEnemyDead) mc.ServerSyncTo(client);
        }
    }

    // ---- the save ----
    public static void Save(string file)
    {
        // ES3.Save is the last step, so any failure leaves the previous save untouched.
        try
        {
            var anchor = StartOfRound.Instance.elevatorTransform;   // the ship anchor
            var keep = AllMobs().Where(e => Keeps(e) && Aboard(e)).ToList();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(keep.Count);
            foreach (var e in keep)
            {
                var mc = e as MinecraftMobAI;
                // Position and yaw are stored relative to the ship anchor, so they come back
                // correct wherever the ship sits when loading.
                var local = anchor.InverseTransformPoint(e.transform.position);
                float yaw = (Quaternion.Inverse(anchor.rotation) * e.transform.rotation).eulerAngles.y;
                // Field order here must match Load exactly: type, outside flag, x, y, z, yaw,
                // look, name, state, stash flag, stash.
                w.Write(e.enemyType.enemyName);
                w.Write(e.enemyType.isOutsideEnemy);
                w.Write(local.x); w.Write(local.y); w.Write(local.z);
                w.Write(yaw);
                // Zero means no look, and Load skips SetLook for it.
                w.Write(mc != null ? mc.LookId : 0UL);
                w.Write(NameOf(e) ?? "");
                // the mob's inventory and spacing went with it at launch: put
                // them back so the ride home brings back what it was carrying
                w.Write(mc?.SaveState() ?? "");
                var pen = mc?.Storage;
                var stash = pen.HasValue ? Chests.Of(pen.Value) : null;
                w.Write(stash != null);
                // This writes a one-entry collection. Load reads it back and uses only the first
                // entry.
                if (stash != null) Chests.Write(w, new[] { new KeyValuePair<BlockKey, Chests.Contents>(pen.Value, stash) });
            }
            ES3.Save(SaveKey, System.Convert.ToBase64String(ms.ToArray()), file);
            if (keep.Count > 0)
                Plugin.Log.LogInfo($"[ship mobs] saved {keep.Count}: "
                    + string.Join(", ", keep.Select(e => e.enemyType.enemyName)));
        }
        catch (Exception e) { Plugin.Log.LogWarning("ship mobs save: " + e.Message); }
    }

    public static void Load(string file)
    {
        try
        {
            if (!ES3.KeyExists(SaveKey, file)) return;
            var r = new BinaryReader(new MemoryStream(System.Convert.FromBase64String(ES3.Load<string>(SaveKey, file))));
            var anchor = StartOfRound.Instance.elevatorTransform;
            var types = Resources.FindObjectsOfTypeAll<EnemyType>()
                .Where(t => t != null && t.enemyPrefab != null).ToList();
            int n = r.ReadInt32(), ok = 0;
            for (int i = 0; i < n; i++)
            {
                string type = r.ReadString();
                bool outside = r.ReadBoolean();
                var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                float ry = r.ReadSingle();
                ulong look = r.ReadUInt64();
                string nm = r.ReadString();
                string state = r.ReadString();
                Chests.Contents pack = null;
                if (r.ReadBoolean())
                {
                    var read = Chests.Read(r, 250);
                    if (read.Count > 0) pack = read[0].Value;
                }
                // the inside/outside flag is unreliable across builds
                // (ForcingOutside, hardened spawns), so prefer an exact match
                // but never turn an aboard animal into a missing one
                var et = types.FirstOrDefault(x => x.enemyName == type && x.isOutsideEnemy == outside)
                         ?? types.FirstOrDefault(x => x.enemyName == type);
                // The record has already been fully read here, so skipping it keeps the stream
                // aligned for the next one.
                if (et == null) { Plugin.Log.LogWarning($"[ship mobs] no '{type}' in this game: not brought back"); continue; }
                var world = anchor.TransformPoint(pos);
                MobSpawns.DevSpawnUntil = Time.time+1f;
                // The saved yaw was relative to the anchor, so the anchor's current yaw is added
                // back.
                var netRef = RoundManager.Instance.SpawnEnemyGameObject(world, anchor.eulerAngles.y + ry, -1, et);
                // A failed spawn is skipped and not counted in ok.
                if (!netRef.TryGet(out var netObj, null)) continue;
                var e = netObj.GetComponent<EnemyAI>();
                if (e == null) continue;
                MobSpawns.Restored.Add(e);
                if (e is MinecraftMobAI mc)
                {
                    if (look != 0) mc.SetLook(look);
                    if (state.Length > 0) mc.LoadState(state);
                    // what it was carrying: the mob takes ticks to find its way,
                    // and the created container stays empty until the stacks arrive
                    var pen = mc.Storage;
                    if (pack != null && pen.HasValue)
                    {
                        // The slot layout comes from where the pen is now, not from the save, and
                        // the stored contents replace any container already at that key.
                        pack.Slots = Chests.SlotsAt(pen.Value);
                        Chests.All[pen.Value] = pack;
                        BlockNet.ServerChest(pen.Value, pack);
                    }
                }
                if (nm.Length > 0)
                {
                    // The spawn has a fresh network id, so the name is keyed on the new one.
                    Names[e.NetworkObjectId] = nm;
                    NameKeeper.On(e.gameObject, e.NetworkObjectId, true);
                }
                BlockNet.ServerMobInfo(e);
                // Owners not found yet are retried from ServerTick until found, dead or destroyed.
                if (e is PetAI p && !p.ServerFindOwner()) pendingOwners.Add(p);
                // The save does not remember whether it was riding anything;
                // put it back in a rider spot if one is empty.
                ShipPassengers.Aboard(e);
                ok++;
            }
            // ok is added only after the loop, so if an exception stops the loop, mobs already
            // spawned stay but are not counted here.
            Restored += ok;
            if (ok > 0) Plugin.Log.LogInfo($"[ship mobs] {ok} back aboard from the save");
        }
        catch (Exception e) { Plugin.Log.LogWarning("ship mobs load: " + e); }
    }
    /// <summary>
    /// This only ever accumulates. Reset does not clear it.
    /// </summary>
    public static int Restored;

    // ---- firing the ship ----
    // firing walks away from the ship: every mob and summoned animal is on
    // the planet, so they come off aboard and leave with the search
    public static void ServerFired()
    {
        int n = 0;
        foreach (var e in AllMobs())
        {
            // Only mobs that Save would have stored are killed.
            if (Keeps(e) && Aboard(e))
            { e.KillEnemyOnOwnerClient(true); n++; }
        }
        // The saved list is deleted too, so a later load brings none of them back.
        if (GameNetworkManager.Instance != null
            && ES3.KeyExists(SaveKey, GameNetworkManager.Instance.currentSaveFileName))
            ES3.DeleteKey(SaveKey, GameNetworkManager.Instance.currentSaveFileName);
        if (n > 0) Plugin.Log.LogInfo($"[ship mobs] fired: {n} aboard gone");
    }

    static float nextOwnerLook;
    // look for the owner at a relaxed pace once landed
    public static void ServerTick()
    {
        if (pendingOwners.Count == 0 || Time.time < nextOwnerLook) return;
        // At most one owner search every two seconds.
        nextOwnerLook = Time.time + 2f;
        pendingOwners.RemoveAll(p => p == null || p.isEnemyDead || p.ServerFindOwner());
    }
}
