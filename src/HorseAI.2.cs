/*
 * Handles horse mobs: taming, feeding, saddling, armor, riding, and how a horse looks. The server
 * handles each interaction in ServerInteract, changes the state, and calls BlockNet.ServerHorse.
 * Receive applies a full state snapshot on a client: it mounts or dismounts the local player and
 * poses other riders. BuildModel makes the body plus Markings, HorseArmor and Saddle overlay
 * copies, and Update copies the real legs' rotations onto the overlay legs each frame. The Riding
 * class patches the local player: crouch asks to dismount, jump is blocked, the Update prefix
 * steers an owned, saddled horse, and the LateUpdate postfix pins the player to the seat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace LethalMinecraft;

[HarmonyPatch]
public class HorseAI : MinecraftMobAI
{
    /// <summary>
    /// Indexed by armor tier, where 0 means no armor, so ArmorTex and ArmorHp must keep the same
    /// order; ArmorHp is the extra hit points each tier adds.
    /// </summary>
    public static readonly string[] ArmorKeys = { null, "leather_horse_armor", "iron_horse_armor", "golden_horse_armor", "diamond_horse_armor" };
    static readonly string[] ArmorTex = { null, "leather", "iron", "gold", "diamond" };
    static readonly int[] ArmorHp = { 0, 1, 1, 2, 3 };
    /// <summary>
    /// Picked from the NetworkObjectId hash in OnNetworkSpawn; the null entry in Markings means the
    /// markings layer is hidden.
    /// </summary>
    static readonly string[] Coats = { "white", "creamy", "chestnut", "brown", "black", "gray", "darkbrown" };
    static readonly string[] Markings = { null, "white", "whitefield", "whitedots", "blackdots" };

    public const string Name = "Horse";
    public static EnemyType Type;
    /// <summary>
    /// A sentinel rider id meaning nobody rides.
    /// </summary>
    public const ulong NoRider = ulong.MaxValue;
    /// <summary>
    /// Units per second passed to agent.Move in Riding.Steer; gallop is used while Sprint is held.
    /// </summary>
    public const float RideSpeed = 8.5f, GallopSpeed = 13f;

    public bool Tamed, Saddled;
    public byte HorseArmor;
    public ulong Rider = NoRider;
    /// <summary>
    /// Clamped to 0..100 and used as the percent chance that a mount attempt tames the horse.
    /// </summary>
    public int Temper;

    Transform saddle;
    static Material sharedMat, saddleMat;
    /// <summary>
    /// Time at which the server throws the current rider off; -1 means no buck is pending.
    /// </summary>
    float buckAt = -1f;
    /// <summary>
    /// The last rider value Receive applied. On the server, Rider is set before the broadcast, so
    /// Receive compares against this value to detect the change.
    /// </summary>
    ulong heardRider = NoRider;
    /// <summary>
    /// Pairs each real leg with its copy in an overlay layer, so armor and markings move with the
    /// leg animation.
    /// </summary>
    readonly List<(Transform real, Transform copy)> layerLegs = new();
    static readonly Dictionary<string, Material> coatMats = new();

    protected override string Sound => "horse";
    protected override bool Passive => true;
    protected override float RoamSpeed => 1.6f;
    protected override float PanicSpeed => 6f;
    protected override bool BusyAI() => Rider != NoRider;

    /// <summary>
    /// Caches one material per texture path; slashes become underscores in the material name.
    /// </summary>
    static Material CoatMat(string tex) => coatMats.TryGetValue(tex, out var m) ? m
        : coatMats[tex] = EntityModels.Material("LMC_" + tex.Replace('/', '_'), tex, new Color(0.45f, 0.28f, 0.16f));

    protected override void ServerDrops(Vector3 at)
    {
        // The int overload of Range excludes the upper bound, so this drops 0 to 2 leather.
        int n = UnityEngine.Random.Range(0, 3);
        if (n > 0 && ModItems.ByKey.TryGetValue("leather", out var leather)) ModItems.ServerSpawnStack(leather, n, at);
        //saddle and crafted armor would otherwise vanish with the carcass
        if (Saddled && ModItems.ByKey.TryGetValue("saddle", out var saddle)) ModItems.ServerSpawnStack(saddle, 1, at);
        // Armor is returned as an item too, looked up by its tier key.
        if (HorseArmor > 0 && ModItems.ByKey.TryGetValue(ArmorKeys[HorseArmor], out var a)) ModItems.ServerSpawnStack(a, 1, at);
    }


    public override void Start()
    {
        base.Start();
        saddle = transform.Find("Model/Saddle");
        if (saddle != null) saddle.gameObject.SetActive(Saddled);
        // Finds each leg under both overlay layers; a pair is skipped if either transform is
        // missing.
        var model = transform.Find("Model");
        if (model != null)
            foreach (var layer in new[] { "Markings", "HorseArmor" })
                foreach (var leg in new[] { "LegL", "LegR", "LegBL", "LegBR" })
                {
                    var real = model.Find(leg);
                    var copy = model.Find(layer + "/" + leg);
                    if (real != null && copy != null) layerLegs.Add((real, copy));
                }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Multiplies the id by a fixed odd constant so neighbouring ids get different looks, and
        // every client gets the same result. For id 1 the seed is 2654435761; mod 7 gives 5, so
        // the coat is "gray". Seed / 7 = 379205108, and mod 5 gives 3, so the markings are
        // "whitedots".
        ulong seed = NetworkObjectId * 2654435761UL;
        var coat = CoatMat("entity/horse/horse_" + Coats[seed % (ulong)Coats.Length]);
        var mark = Markings[(int)(seed / (ulong)Coats.Length % (ulong)Markings.Length)];
        var model = transform.Find("Model");
        if (model == null) return;
        // Walks each renderer's parents up to Model; anything under an overlay keeps its own
        // material, and only the base body gets the coat.
        foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            bool skip = false;
            for (var t = r.transform; t != null && t != model; t = t.parent)
                if (t.name == "Saddle" || t.name == "Markings" || t.name == "HorseArmor")
                { skip = true; break; }
            if (!skip) r.sharedMaterial = coat;
        }
        var m = model.Find("Markings");
        if (m != null)
        {
            m.gameObject.SetActive(mark != null);
            if (mark != null)
                foreach (var r in m.GetComponentsInChildren<MeshRenderer>(true))
                    r.sharedMaterial = CoatMat("entity/horse/horse_markings_" + mark);
        }
        // Armor visuals depend on HorseArmor, which Receive may already have set.
        ShowArmor();
    }

    void ShowArmor()
    {
        var a = transform.Find("Model/HorseArmor");
        if (a == null) return;
        a.gameObject.SetActive(HorseArmor > 0);
        if (HorseArmor > 0)
            foreach (var r in a.GetComponentsInChildren<MeshRenderer>(true))
                r.sharedMaterial = CoatMat("entity/equipment/horse_body/" + ArmorTex[HorseArmor]);
    }

    public override void Update()
    {
        base.Update();
        // Must run every frame after base.Update so the overlay legs follow this frame's leg
        // rotations.
        foreach (var (real, copy) in layerLegs)
            copy.localRotation = real.localRotation;

        // Only the server runs the buck timer; it clears the timer before bucking so the buck
        // fires once.
        if (IsServer && buckAt > 0f && Time.time >= buckAt)
        {
            buckAt = -1f;
            ServerBuck();
        }
    }

    public void Receive(bool tamed, bool saddled, ulong rider, bool bucked, byte armor)
    {
        // Changes HP by the difference between tiers, with lookups clamped to 4. For example, iron
        // (1) replaced by diamond (3) adds 2.
        if (armor != HorseArmor) { enemyHP += ArmorHp[Mathf.Min(armor, (byte)4)] - ArmorHp[Mathf.Min(HorseArmor, (byte)4)]; HorseArmor = armor; ShowArmor(); }
        ulong was = heardRider; heardRider = rider;
        Tamed = tamed; Saddled = saddled; Rider = rider;
        if (saddle != null) saddle.gameObject.SetActive(saddled);
        // Without a NetworkManager, the local id falls back to the same value as NoRider.
        ulong me = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : ulong.MaxValue;
        // Mounts only on the change to the local player and dismounts only on the change away from
        // it. A buck adds a message.
        if (rider == me && was != me) Riding.Mount(this);
        else if (was == me && rider != me) Riding.Dismount(bucked ? "The horse threw you off." : null);
        if (rider != was)
        {
            // Other clients' riders are animated through body triggers; the local player is
            // positioned by Riding instead.
            if (was != NoRider && was != me) Pose(was, "SA_stopAnimation");
            if (rider != NoRider && rider != me) Pose(rider, "SA_SitOnCouch");
        }
        if (bucked) Sounds.Play("horse.angry", transform.position + Vector3.up * 2f, 0.9f, range: 24f);
    }

    static void Pose(ulong client, string trigger)
    {
        var p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == client);
        if (p != null && p.playerBodyAnimator != null) p.playerBodyAnimator.SetTrigger(trigger);
    }

    public void ServerInteract(ulong sender)
    {
        var p = ServerLogic.PlayerFor(sender);
        // Ignores missing players, dead horses and anyone farther than 5 units.
        if (p == null || isEnemyDead || Vector3.Distance(p.transform.position, transform.position) > 5f) return;
        var held = p.currentlyHeldObjectServer as StackItem;
        string key = held != null ? held.ItemKey : null;

        // Foals only eat apples or golden carrots; they cannot be tamed, armored, saddled or
        // ridden.
        if (IsBaby)
        {
            if (key is "golden_carrot" or "apple") { held.ServerUseUp(p, 1); BlockNet.ServerSound(transform.position + Vector3.up, "horse.eat", 0.8f, 1.3f); }
            return;
        }

        // A key not in ArmorKeys gives -1, and a non-null key never matches the null entry at 0,
        // so only real armor gives a tier above 0.
        int armor = key != null ? Array.IndexOf(ArmorKeys, key) : -1;
        if (armor > 0)
        {
            if (!Tamed) { BlockNet.ServerToast(sender, "Tame it first: get on its back until it stops throwing you off."); return; }
            // Any armor already worn drops as an item before the new tier replaces it.
            if (HorseArmor > 0 && ModItems.ByKey.TryGetValue(ArmorKeys[HorseArmor], out var old))
                ModItems.ServerSpawnStack(old, 1, transform.position + Vector3.up);
            held.ServerUseUp(p, 1);
            BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "horse.armor", 0.9f, 1f);
            // The server calls Receive itself so HP and visuals update before the broadcast.
            Receive(Tamed, Saddled, Rider, false, (byte)armor);
            BlockNet.ServerHorse(this, false);
            return;
        }

        // Golden food on a tamed horse goes to breeding and is checked before the saddle and
        // taming branches.
        if (Tamed && (key == "golden_carrot" || key == "golden_apple")) { ServerFeedToBreed(p, held); return; }

        if (key == "saddle")
        {
            if (!Tamed) { BlockNet.ServerToast(sender, "Tame it first: get on its back until it stops throwing you off."); return; }
            if (Saddled) { BlockNet.ServerToast(sender, "It has a saddle already."); return; }
            held.ServerUseUp(p, 1);
            Saddled = true;
            BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "horse.saddle", 0.9f, 1f);
            BlockNet.ServerHorse(this, false);
            return;
        }

        if (!Tamed && (key == "golden_carrot" || key == "apple"))
        {
            held.ServerUseUp(p, 1);
            // A golden carrot adds 10 temper and an apple adds 3, capped at 100.
            Temper = Mathf.Min(100, Temper + (key == "golden_carrot" ? 10 : 3));
            BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "horse.eat", 0.8f, 1f);
            return;
        }

        // Only a free horse can be mounted. Ownership passes to the rider so their client owns the
        // agent, which Riding.Steer requires.
        if (Rider != NoRider) return;
        Rider = sender;
        ChangeOwnershipOfEnemy(sender);
        if (!Tamed)
        {
            // Rolls 0..99 against Temper, so temper 0 always fails and 30 succeeds 30% of the
            // time. A failure adds 5 temper and schedules a buck 1.2 to 2.5 s later.
            if (UnityEngine.Random.Range(0, 100) < Temper)
            {
                Tamed = true;
                BlockNet.ServerToast(sender, "The horse is tamed.");
                Advancements.ServerGrant(sender, "bff");
            }
            else { Temper = Mathf.Min(100, Temper + 5); buckAt = Time.time + UnityEngine.Random.Range(1.2f, 2.5f); }
        }
        // Broadcasts even when the horse was not tamed, so clients see the mount before any buck.
        BlockNet.ServerHorse(this, false);
    }

    public void ServerDismount(ulong sender)
    {
        // Only the current rider can dismount.
        if (Rider != sender) return;
        Rider = NoRider;
        BlockNet.ServerHorse(this, false);
    }

    /// <summary>
    /// Broadcasts with bucked set so clients show the throw-off message and the angry sound.
    /// </summary>
    void ServerBuck()
    {
        if (Rider == NoRider) return;
        Rider = NoRider;
        BlockNet.ServerHorse(this, true);
    }

    /// <summary>
    /// Sends the state of every live horse to a single client.
    /// </summary>
    public static void ServerSyncAll(ulong client)
    {
        if (RoundManager.Instance == null) return;
        foreach (var e in RoundManager.Instance.SpawnedEnemies)
            if (e is HorseAI h && !h.isEnemyDead) BlockNet.ServerHorse(h, false, client);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        //cancel punches at your own mount
        if (playerWhoHit != null && Rider == playerWhoHit.actualClientId) return;
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public static void Register()
    {
        // A rarity of 0 or less disables horses and foals entirely.
        if (Plugin.HorseRarity.Value <= 0) return;
        Type = Register<HorseAI>(Name, Name, "Tame it; ride it with a saddle", Plugin.HorseRarity.Value, 3, 2.2f, 3, 1.6f, BuildModel, true, 2.2f, false);
        // The foal reuses the adult model at 0.55 scale.
        RegisterBaby<HorseAI>(Type, "BabyHorse", "Foal", 2, 1.3f, 1.6f, t => { BuildModel(t); t.localScale = Vector3.one * 0.55f; }, true, 0.5f);
    }

    /// <summary>
    /// Seat point in the horse's local space, used by Riding.Sit.
    /// </summary>
    public static Vector3 Seat => new(0f, 1.3125f * BlockWorld.S - 1.1f, 0.1f);

    /// <summary>
    /// Overlays repeat the body geometry slightly larger (markings 1.005, saddle 1.04, armor 1.07)
    /// so they draw over the base. Armor and saddle start hidden until state shows them.
    /// </summary>
    static void BuildModel(Transform parent)
    {
        float k = BlockWorld.S / 16f;
        if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Horse", "entity/horse/horse_brown", new Color(0.45f, 0.28f, 0.16f));
        if (saddleMat == null) saddleMat = EntityModels.Material("LMC_HorseSaddle", "entity/equipment/horse_saddle/saddle", new Color(0.35f, 0.2f, 0.1f));
        Build(parent, k, sharedMat, 1f);
        var markings = new GameObject("Markings").transform; markings.SetParent(parent, false); Build(markings, k, sharedMat, 1.005f);
        var armor = new GameObject("HorseArmor").transform; armor.SetParent(parent, false); Build(armor, k, sharedMat, 1.07f);
        armor.gameObject.SetActive(false);
        var saddle = new GameObject("Saddle").transform; saddle.SetParent(parent, false); Build(saddle, k, saddleMat, 1.04f, legs: false);
        saddle.gameObject.SetActive(false);
    }

    static void Build(Transform parent, float k, Material mat, float grow, bool legs = true)
    {
        // Builds one box and scales it by grow, so each part of an overlay layer is enlarged
        // around its own pivot.
        GameObject P(Transform par, string n, Vector3 l, Vector3 size, int u, int v)
        { var g = EntityModels.Part(par, n, l, size, u, v, k, mat); g.transform.localScale = Vector3.one * grow; return g; }
        P(parent, "Body", new(0, 16, 1), new(10, 10, 22), 0, 32);

        var neck = new GameObject("Neck").transform;
        neck.SetParent(parent, false);
        // Positions are in model pixels, and k converts them to world units.
        neck.localPosition = new Vector3(0, 20, 12) * k;
        neck.localRotation = Quaternion.Euler(30, 0, 0);
        P(neck, "Neck", new(0, 0, -1.5f), new(4, 12, 7), 0, 35);
        P(neck, "Head", new(0, 8.5f, -1.5f), new(6, 5, 7), 0, 13);
        P(neck, "Mouth", new(0, 8.5f, 4.5f), new(4, 5, 5), 0, 25);
        // The saddle layer stops here, with only the body, neck, head and mouth.
        if (!legs) return;
        P(neck, "Mane", new(0, 3, -6), new(2, 16, 2), 56, 36);
        P(neck, "EarL", new(1.55f, 11.5f, -4.5f), new(2, 3, 1), 19, 16);
        P(neck, "EarR", new(-1.55f, 11.5f, -4.5f), new(2, 3, 1), 19, 16);

        var tail = new GameObject("Tail").transform;
        tail.SetParent(parent, false);
        tail.localPosition = new Vector3(0, 20, -11) * k;
        tail.localRotation = Quaternion.Euler(30, 0, 0);
        P(tail, "Tail", new(0, -7, -2), new(3, 14, 4), 42, 36);

        // Leg names must match those that Start looks up for layerLegs.
        foreach (var (n, x, z) in new[] { ("LegL", 3f, 10f), ("LegR", -3f, 10f), ("LegBL", 3f, -7f), ("LegBR", -3f, -7f) })
        {
            var leg = new GameObject(n).transform;
            leg.SetParent(parent, false);
            leg.localPosition = new Vector3(x, 10, z) * k;
            P(leg, "Leg", new(0, -4.5f, -0.5f), new(4, 11, 4), 48, 21);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed"), HarmonyPrefix]
    static bool OnInteract(PlayerControllerB __instance)
    {
        var p = __instance;
        // Applies only to the local player when able to act and not already riding; otherwise the
        // normal interact runs.
        if (p != GameNetworkManager.Instance?.localPlayerController || !Builder.CanAct(p) || Riding.Horse != null) return true;
        var h = Aimed(p);
        if (h == null) return true;
        // Leads and leashed horses are left to the leash logic.
        if ((p.currentlyHeldObjectServer as StackItem)?.ItemKey == "lead" || h.LeashedTo != ulong.MaxValue) return true;
        // Action 0 asks the server to interact; returning false skips the game's own interact.
        BlockNet.RequestHorse(h, 0);
        return false;
    }

    public static HorseAI Aimed(PlayerControllerB p)
    {
        var t = p.gameplayCamera.transform;
        // Casts 4 units against layer 19, including triggers, sorted by distance so the nearest
        // live horse wins.
        foreach (var hit in Physics.RaycastAll(t.position, t.forward, 4f, 1 << 19, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            var d = hit.collider.GetComponent<EnemyAICollisionDetect>();
            if (d != null && d.mainScript is HorseAI h && !h.isEnemyDead) return h;
        }
        return null;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
    static void Tip(PlayerControllerB __instance)
    {
        var p = __instance; if (p != GameNetworkManager.Instance?.localPlayerController || p.cursorTip == null || Riding.Horse != null || !Builder.CanAct(p)) return;
        var h = Aimed(p); if (h == null) return;
        string key = (p.currentlyHeldObjectServer as StackItem)?.ItemKey;
        if (key == "lead" || h.LeashedTo != ulong.MaxValue) return;
        int armor = key != null ? Array.IndexOf(ArmorKeys, key) : -1;
        // Follows the same branch order as ServerInteract so the tip matches what pressing E does.
        p.cursorTip.text = h.IsBaby
            ? ""
            : armor > 0 && h.Tamed ? "Put on armor : [E]"
            : key == "saddle" && h.Tamed && !h.Saddled ? "Saddle : [E]"
            : (!h.Tamed && key is "golden_carrot" or "apple") || (h.Tamed && key is "golden_carrot" or "golden_apple") ? "Feed : [E]"
            : h.Rider == NoRider ? "Ride : [E]"
            : "";
    }
}

[HarmonyPatch]
public static class Riding
{
    /// <summary>
    /// The horse the local player rides, or null when not riding.
    /// </summary>
    public static HorseAI Horse;
    static InputAction move, sprint;

    public static void Mount(HorseAI h)
    {
        if (GameNetworkManager.Instance?.localPlayerController == null) return;
        Horse = h;
        // The owner clears the current path so the horse stops roaming under the rider.
        if (h.IsOwner && h.agent != null && h.agent.isOnNavMesh) h.agent.ResetPath();
        Sounds.Play("horse.idle", h.transform.position + Vector3.up * 2f, 0.7f, range: 20f);
    }

    public static void Dismount(string why)
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        var h = Horse; Horse = null;
        if (p == null) return;
        p.disableMoveInput = false;
        if (h != null)
        {
            // Puts the player 1.6 units to the horse's right, snapped to the NavMesh within 3
            // units if possible.
            var spot = h.transform.position + h.transform.right * 1.6f;
            if (NavMesh.SamplePosition(spot, out var hit, 3f, -1)) spot = hit.position;
            p.TeleportPlayer(spot + Vector3.up * 0.1f, false, 0f, false, true);
        }
        if (why != null) McHud.Toast(why);
    }

    //crouch dismounts; jump does nothing in the saddle
    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed"), HarmonyPrefix]
    static bool CrouchOff(PlayerControllerB __instance)
    { if (Horse == null || __instance != GameNetworkManager.Instance?.localPlayerController) return true; BlockNet.RequestHorse(Horse, 1); return false; }
    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed"), HarmonyPrefix]
    static bool NoJump(PlayerControllerB __instance)
    { return Horse == null || __instance != GameNetworkManager.Instance?.localPlayerController; }

    [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPrefix]
    static void Steer(PlayerControllerB __instance)
    {
        var p = __instance;
        var h = Horse;
        if (h == null || p != GameNetworkManager.Instance?.localPlayerController) return;
        // Stops riding if the horse or player died or the player lost control; a living player
        // still asks the server to dismount.
        if (h.isEnemyDead || p.isPlayerDead || !p.isPlayerControlled) { Horse = null; p.disableMoveInput = false; if (!p.isPlayerDead) BlockNet.RequestHorse(h, 1); return; }
        p.disableMoveInput = true;
        // Clears fall state every frame so being held on the seat never builds up fall damage.
        p.fallValue = p.fallValueUncapped = 0f;
        p.takingFallDamage = false;
        // Only the owning client of a saddled horse steers; an unsaddled mount can be sat on, for
        // example while taming, but not driven.
        if (!h.IsOwner || !h.Saddled || h.agent == null || !h.agent.isOnNavMesh) return;
        // The input actions are looked up once, lazily; failure leaves them null, and then the
        // horse does not move.
        if (move == null) try { var a = IngamePlayerSettings.Instance.playerInput.actions; move = a.FindAction("Move"); sprint = a.FindAction("Sprint"); } catch { }
        var axis = move != null && !p.isTypingChat && !p.inTerminalMenu && !SlotScreen.AnyOpen ? move.ReadValue<Vector2>() : Vector2.zero;
        // Clears any path each frame so the navmesh AI does not fight the manual movement.
        if (h.agent.hasPath) h.agent.ResetPath();
        if (axis.sqrMagnitude < 0.01f) { return; }
        // Turns the input by the camera yaw. With a yaw of 90 and forward input (0,1), dir becomes
        // (1,0,0).
        var dir = Quaternion.Euler(0f, p.gameplayCamera.transform.eulerAngles.y, 0f) * new Vector3(axis.x, 0f, axis.y);
        float speed = sprint != null && sprint.IsPressed() ? HorseAI.GallopSpeed : HorseAI.RideSpeed;
        // Clamped so diagonal input is not faster; at 8.5 speed and 0.02 s the horse moves 0.17
        // units.
        h.agent.Move(Vector3.ClampMagnitude(dir, 1f) * speed * Time.deltaTime);
        // Turns only for forward or sideways input, so pure backward input backs up without
        // spinning round.
        if (axis.y > 0.1f || Mathf.Abs(axis.x) > 0.1f)
            h.transform.rotation = Quaternion.Slerp(h.transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 8f);
    }

    //latest of all so nothing (footing, gravity) drags us off the mount after this pose
    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
    static void Sit(PlayerControllerB __instance)
    {
        var p = __instance;
        if (Horse == null || p != GameNetworkManager.Instance?.localPlayerController) return;
        // Runs after the player's own LateUpdate so the seat position wins over anything that
        // moved the player this frame.
        p.transform.position = Horse.transform.TransformPoint(HorseAI.Seat);
        p.fallValue = p.fallValueUncapped = 0f;
    }
}
