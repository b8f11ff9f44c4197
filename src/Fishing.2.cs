/*
 * Runs fishing: a rod use sends a cast or reel request through BlockNet, the server checks it and
 * broadcasts a fish message, and Receive turns each message kind into spawning, biting or removing
 * a Bobber for that client. The bobbers map is shared static state keyed by client id, so a player
 * has at most one bobber and a new cast replaces the old one. Each Bobber flies under gravity
 * until it reaches water or hits a solid, then floats while the server schedules bites at random
 * times. A reel request that arrives inside the short bite window rolls a loot table and spawns
 * the catch near the player before the bobber is removed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GameNetcodeStuff;

 namespace LethalMinecraft;

public static class Fishing
{
    public const string RodKey = "fishing_rod";
    public const float CastSpeed = 11f;
    public const float Reach = 32f;
    public const float BiteWindow = 1.2f;

    /// <summary>
    /// Keyed by client id; Unity objects that were destroyed compare equal to null, which is why
    /// lookups also test b != null.
    /// </summary>
    private static readonly Dictionary<ulong, Bobber> bobbers = new Dictionary<ulong, Bobber>();
    /// <summary>
    /// Catches and LastCatch change only in the successful catch branch of ServerRequest.
    /// </summary>
    public static int Catches;
    public static string LastCatch = "-";

    public static bool Out(ulong client) => bobbers.TryGetValue(client, out var b) && b != null;
    public static Bobber Of(ulong client) => bobbers.TryGetValue(client, out var b) ? b : null;

    public static void Use(PlayerControllerB p)
    {
        // A second use while a bobber is out is a reel request (kind 1), and the server ignores
        // its positions.
        if (Out(p.actualClientId))
        {
            BlockNet.RequestFish(1, Vector3.zero, Vector3.zero);
            return;
        }
        var cam = p.gameplayCamera.transform;
        Vector3 from = cam.position + cam.forward * 0.6f + Vector3.down * 0.2f;
        var aim = cam.forward;
        // Clamping pitch flattens steep downward casts: at 45° down, forward (0,-0.707,0.707)
        // becomes (0,-0.15,0.707), normalizes to about (0,-0.208,0.978), and gives vel of about
        // (0,1.21,10.76) after the upward 3.5.
        aim.y = Mathf.Max(aim.y, -0.15f);
        Vector3 vel = aim.normalized * CastSpeed + Vector3.up * 3.5f;
        BlockNet.RequestFish(0, from, vel);
    }

    /// <summary>
    /// Applies a broadcast fish message: kind 0 casts, kind 1 starts a bite on the existing bobber,
    /// and any other kind removes it.
    /// </summary>
    public static void Receive(ulong client, byte kind, Vector3 from, Vector3 vel)
    {
        if (kind == 0)
        {
            // Removing first destroys any previous bobber, so a recast does not leave an extra
            // GameObject behind.
            Remove(client);
            var go = new GameObject("LMC_Bobber");
            var b = go.AddComponent<Bobber>();
            b.Begin(client, from, vel);
            bobbers[client] = b;
            Sounds.Play("fish.cast", from, 1f, Random.Range(0.8f, 1.1f), 16f);
        }
        else if (kind == 1)
        {
            var b = Of(client);
            if (b != null) b.Bite();
        }
        else
        {
            Remove(client);
        }
    }

    private static void Remove(ulong client)
    {
        if (bobbers.TryGetValue(client, out var old) && old != null)
            Object.Destroy(old.gameObject);
        bobbers.Remove(client);
    }

    /// <summary>
    /// Destroys every bobber and empties the map; Catches and LastCatch keep their values.
    /// </summary>
    public static void ResetAll()
    {
        foreach (var b in bobbers.Values)
            if (b != null) Object.Destroy(b.gameObject);
        bobbers.Clear();
    }

    public static void ServerRequest(ulong sender, byte kind, Vector3 from, Vector3 vel)
    {
        var p = ServerLogic.PlayerFor(sender);
        if (p == null) return;
        if (kind == 0)
        {
            // A cast is rebroadcast only if the sender holds a StackItem with the rod key;
            // otherwise it is dropped without reply.
            if (!(p.currentlyHeldObjectServer is StackItem s) || s.ItemKey != RodKey) return;
            BlockNet.ServerFish(sender, 0, from, vel);
        }
        else
        {
            // Any non-zero kind counts as a reel: it pays out only while the bobber is Biting, and
            // the removal broadcast below runs whether or not anything was caught.
            var b = Of(sender);
            if (b != null && b.Biting && p != null)
            {
                var (key, count) = Catch();
                if (ModItems.ByKey.TryGetValue(key, out var it))
                {
                    // The catch spawns 85% of the way from the bobber to a point one unit above
                    // the player, so it lands close to the fisher.
                    Vector3 pos = Vector3.Lerp(b.transform.position, p.transform.position + Vector3.up, 0.85f);
                    ModItems.ServerSpawnStack(it, count, pos);
                    // Grants 1 to 6 XP, because the int overload of Random.Range excludes its
                    // upper bound.
                    BlockNet.ServerXp(sender, Random.Range(1, 7));
                    Catches++;
                    LastCatch = key;
                    Plugin.Log.LogInfo("[fishing] " + p.playerUsername + " caught " + key);
                }
            }
            BlockNet.ServerFish(sender, 2, Vector3.zero, Vector3.zero);
        }
    }

    public static void ServerBite(ulong client)
    {
        BlockNet.ServerFish(client, 1, Vector3.zero, Vector3.zero);
    }

    /// <summary>
    /// Rolls a tier, then an item: 85% fish, 10% junk, 5% treasure. Within fish, cod 60%, salmon
    /// 25%, pufferfish 13%, tropical 2%, so cod comes up 0.85 × 0.6 = 51% of the time overall.
    /// </summary>
    private static (string key, int count) Catch()
    {
        float r = Random.value;
        if (r < 0.85f)
        {
            float f = Random.value;
            string k = f < 0.6f ? "raw_cod" : f < 0.85f ? "raw_salmon" : f < 0.98f ? "pufferfish" : "tropical_fish";
            return (k, 1);
        }
        if (r < 0.95f)
        {
            // Only keys registered in ModItems are candidates; if none are, the roll falls back to
            // a fish key.
            string[] junk = new[] { "bone", "string", "stick", "leather", "rotten_flesh", "bowl" }
                .Where(k => ModItems.ByKey.ContainsKey(k)).ToArray();
            return (junk.Length > 0 ? junk[Random.Range(0, junk.Length)] : "raw_cod", 1);
        }
        string[] treasure = new[] { "saddle", "ender_pearl", "golden_apple" }
            .Where(k => ModItems.ByKey.ContainsKey(k)).ToArray();
        return (treasure.Length > 0 ? treasure[Random.Range(0, treasure.Length)] : "raw_salmon", 1);
    }

    /// <summary>
    /// Checks water triggers first, then water blocks; surface is left at the probe's own height
    /// when neither is found.
    /// </summary>
    public static bool WaterAt(Vector3 p, out float surface)
    {
        surface = p.y;
        foreach (var c in Physics.OverlapSphere(p, 0.12f, ~0, QueryTriggerInteraction.Collide))
        {
            var qt = c.GetComponent<QuicksandTrigger>();
            if (qt != null && qt.isWater)
            {
                // For a water trigger, the surface is the top of its collider bounds.
                surface = c.bounds.max.y;
                return true;
            }
        }
        if (WaterSwim.FluidCellAt(p, out BlockInstance f) && f.Data.Def == Blocks.Water && f.Go != null)
        {
            // For a water block, the surface is 0.4 block sizes above the block object's position.
            surface = f.Go.transform.position.y + BlockWorld.S * 0.4f;
            return true;
        }
        return false;
    }
}

/// <summary>
/// One cast bobber, advanced each frame in Update through flight, floating and bite states, while
/// it also draws the line back to the rod.
/// </summary>
public class Bobber : MonoBehaviour
{
    public ulong Client;
    private Vector3 vel;
    public bool Floating;
    public bool Grounded;
    public bool Biting;
    private float surface;
    private float biteUntil;
    /// <summary>
    /// Stays -1 on clients, which keeps the bite scheduler in Update from running for them; the
    /// server sets it when the bobber lands.
    /// </summary>
    private float biteAt = -1f;
    private float dip;
    private LineRenderer line;
    private static Material lineMat;
    private static Material bobMat;
    /// <summary>
    /// Latches after the first reel request so Update does not send it again every frame.
    /// </summary>
    private bool asked;

    public void Begin(ulong client, Vector3 from, Vector3 v)
    {
        Client = client;
        vel = v;
        transform.position = from;
        // "8-shaped" bobber visual: a red cube over a white cube, both stretched.
        var top = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.Destroy(top.GetComponent<Collider>());
        top.transform.SetParent(transform, false);
        top.transform.localScale = new Vector3(0.12f, 0.08f, 0.12f);
        top.transform.localPosition = Vector3.up * 0.05f;
        var bot = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.Destroy(bot.GetComponent<Collider>());
        bot.transform.SetParent(transform, false);
        bot.transform.localScale = new Vector3(0.12f, 0.08f, 0.12f);
        bot.transform.localPosition = Vector3.down * 0.03f;
        // The red material is built once and shared by every later bobber.
        if (bobMat == null)
        {
            bobMat = Atlas.MakeLit("LMC_BobberRed", false, false, false);
            bobMat.SetColor("_BaseColor", new Color(0.8f, 0.1f, 0.1f));
        }
        top.GetComponent<MeshRenderer>().sharedMaterial = bobMat;
        bot.GetComponent<MeshRenderer>().sharedMaterial = Atlas.MakeLit("LMC_BobberWhite", false, false, false);

        // Hanging line (always visible, local or networked).
        line = gameObject.AddComponent<LineRenderer>();
        if (lineMat == null)
        {
            // Falls back to another unlit shader if the HDRP one is not found; setting both
            // _UnlitColor and color colors the line under either shader.
            lineMat = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
            lineMat.SetColor("_UnlitColor", new Color(0.1f, 0.1f, 0.1f));
            lineMat.color = new Color(0.1f, 0.1f, 0.1f);
        }
        line.sharedMaterial = lineMat;
        line.widthMultiplier = 0.012f;
        line.positionCount = 2;
        line.numCapVertices = 0;
    }

    /// <summary>
    /// Looked up by client id each frame; when it is null, line drawing and reel checks are
    /// skipped.
    /// </summary>
    private PlayerControllerB Holder =>
        StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == Client);

    private void Update()
    {
        var holder = Holder;
        float dt = Time.deltaTime;
        if (!Floating && !Grounded)
        {
            // Position moves with the old velocity, then gravity of 18 units/s² is added, one
            // Euler step per frame.
            Vector3 next = transform.position + vel * dt;
            vel += Vector3.down * 18f * dt;
            // Water is tested at the next point before the solid linecast, so a step that ends in
            // water floats even if it also crosses ground.
            if (Fishing.WaterAt(next, out surface))
            {
                Floating = true;
                next.y = surface;
                Sounds.Play("fish.splash_small", next, 1f, 0.6f, 16f);
                // The server decides when fish bite; each bobber gets a random wait.
                if (BlockNet.IsServer)
                    biteAt = Time.time + Random.Range(5f, 30f);
            }
            else if (Physics.Linecast(transform.position, next, out var hit,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
            {
                Grounded = true;
                // A grounded bobber is nudged 0.05 off the hit surface and from then on neither
                // moves, floats nor gets bites.
                next = hit.point + hit.normal * 0.05f;
            }
            transform.position = next;
        }
        else if (Floating)
        {
            // Bob on the surface; dip hard while a fish is biting.
            dip = Mathf.MoveTowards(dip, Biting ? 1f : 0f, dt * 6f);
            Vector3 p = transform.position;
            // Bobs ±0.015 with a period of about 3.14 s; dip moves toward 1 at 6 per second, so a
            // bite pulls it 0.12 lower within about a sixth of a second.
            p.y = surface - 0.02f + Mathf.Sin(Time.time * 2f) * 0.015f - dip * 0.12f;
            transform.position = p;
        }
        // A bite lasts BiteWindow seconds after Bite(), giving the player 1.2 s to reel.
        if (Biting && Time.time > biteUntil)
            Biting = false;

        // Server drives bites after a random wait so they can occur any time.
        if (BlockNet.IsServer && Floating && biteAt > 0f && Time.time >= biteAt)
        {
            // Rescheduling before the broadcast makes bites repeat every 5 to 30 s until the
            // bobber is reeled in.
            biteAt = Time.time + Random.Range(5f, 30f);
            Fishing.ServerBite(Client);
        }

        // Redraw the hanging line from the rod (tool hand for the owner; server
        // item holder spot for others) down to the bobber.
        if (holder != null && line != null)
        {
            var cam = holder.gameplayCamera.transform;
            Vector3 rodTip;
            // The local owner's rod tip is offset from the camera to match the first-person hand;
            // other players use their held-item anchor, or a head-height point when that anchor is
            // missing.
            if (holder == GameNetworkManager.Instance?.localPlayerController)
                rodTip = cam.position + cam.forward * 0.6f + cam.right * 0.28f - cam.up * 0.17f;
            else
                rodTip = holder.serverItemHolder != null
                    ? holder.serverItemHolder.position + Vector3.up * 0.5f + holder.transform.forward * 0.3f
                    : holder.transform.position + Vector3.up * 1.6f;
            line.SetPosition(0, rodTip);
            line.SetPosition(1, transform.position + Vector3.up * 0.08f);
        }

        // Reel request: the fisherman lets go of the rod, dies or walks out of reach.
        if (holder != null && holder == GameNetworkManager.Instance?.localPlayerController)
        {
            var held = holder.currentlyHeldObjectServer as StackItem;
            // Asks to reel when the rod is no longer held, the player is dead, or the bobber is
            // farther than Reach (32 units).
            bool out_ = held != null && held.ItemKey == Fishing.RodKey && !holder.isPlayerDead
                && Vector3.Distance(holder.transform.position, transform.position) <= Fishing.Reach;
            if (!out_ && !asked)
            {
                asked = true;
                BlockNet.RequestFish(1, Vector3.zero, Vector3.zero);
            }
        }
    }

    public void Bite()
    {
        Biting = true;
        biteUntil = Time.time + Fishing.BiteWindow;
        Sounds.Play("fish.splash", transform.position, 1f, Random.Range(0.9f, 1.1f), 20f);
    }
}
