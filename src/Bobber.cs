using GameNetcodeStuff;
using Unity.Netcode;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// The fishing float. Flies out of the rod with the throw's momentum, lands where it
/// lands: in water it floats and bobs, rests on the ground, or lodges in a wall. A mob
/// or loose item it touches in flight gets hooked, after which the float rides along with it.
/// The local player lowering the rod recalls it.
/// </summary>
public class Bobber : MonoBehaviour
{
    /// <summary>
    /// Client id of the thrower; Holder matches it against each player's actualClientId, so it is
    /// null once that player is gone.
    /// </summary>
    public ulong Client;

    private Vector3 vel;
    public bool Floating, Grounded;
    /// <summary>
    /// biteAt of -1 means no bite is scheduled. Only the server arms it, when the float lands in
    /// water.
    /// </summary>
    public bool Biting; private float surface, biteUntil, dip; private float biteAt = -1f;
    /// <summary>What the float has hooked: it rides along with it until it is picked up or gone.</summary>
    public EnemyAI HookedMob; public GrabbableObject HookedItem;
    private LineRenderer line;
    private static Material lineMat, bob;

    public void Begin(ulong client, Vector3 from, Vector3 v)
    {
        Client = client; vel = v;
        transform.position = from;
        // A small red-and-white float out of two spheres, so you can see it far out
        // there. The cord is drawn from the rod tip every frame, so it tracks the
        // hand instead of trying to stay pinned to a point in the world.
        var top = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The colliders are stripped so the float's own spheres never turn up in its overlap and
        // line checks.
        Object.Destroy(top.GetComponent<Collider>());
        top.transform.SetParent(transform, false);
        top.transform.localScale = new Vector3(0.12f, 0.08f, 0.12f);
        top.transform.localPosition = Vector3.up * 0.05f;
        var stem = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(stem.GetComponent<Collider>());
        stem.transform.SetParent(transform, false);
        stem.transform.localScale = new Vector3(0.12f, 0.08f, 0.12f);
        stem.transform.localPosition = Vector3.down * 0.03f;
        // One red material is made once and shared by every float.
        if (bob == null) { bob = Atlas.MakeLit("LMC_BobberRed"); bob.SetColor("_BaseColor", new(0.8f, 0.1f, 0.1f)); }
        top.GetComponent<MeshRenderer>().sharedMaterial = bob;
        stem.GetComponent<MeshRenderer>().sharedMaterial = Atlas.MakeLit("LMC_BobberWhite");
        line = gameObject.AddComponent<LineRenderer>();
        // Both the HDRP unlit color and the plain color are set, so the cord is dark whichever
        // shader was found.
        if (lineMat == null) { lineMat = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color")); lineMat.SetColor("_UnlitColor", new(0.1f, 0.1f, 0.1f)); lineMat.color = new(0.1f, 0.1f, 0.1f); }
        line.sharedMaterial = lineMat; line.widthMultiplier = 0.012f; line.positionCount = 2; line.numCapVertices = 0;
    }

    private PlayerControllerB Holder => StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == Client);

    private void Update()
    {
        var pc = Holder; var dt = Time.deltaTime;
        // Clearing a hook leaves Floating and Grounded false, so on the next frame the float is in
        // flight again and drops from rest.
        if (HookedMob != null || HookedItem != null)
        {
            // Hauled: it rides along with the catch until that is picked up or gone.
            if (HookedMob != null && !HookedMob.isEnemyDead)
                transform.position = HookedMob.transform.position + Vector3.up * 0.8f * BlockWorld.S;
            else if (HookedItem != null && (HookedItem.isHeld || HookedItem.isPocketed)) { HookedMob = null; HookedItem = null; vel = Vector3.zero; }
            else if (HookedItem != null)
                transform.position = HookedItem.transform.position + Vector3.up * 0.1f;
            else
                { HookedMob = null; HookedItem = null; vel = Vector3.zero; }
        }
        else if (!Floating && !Grounded)
        {
            // In flight: the throw's momentum, eased out, with gravity winning. Ends as
            // water, ground or a wall.
            var p = transform.position + vel * dt;
            vel += Vector3.down * Fishing.HookGravity * dt;
            // Drag that does not depend on frame rate: 0.92 per twentieth of a second, so after
            // one second about 19% of the velocity is left (0.92^20 ≈ 0.19).
            vel *= Mathf.Pow(0.92f, dt * 20f);
            // hookAsked limits each float to one hook request, and only the server sends it.
            if (BlockNet.IsServer && !hookAsked)
                foreach (var h in Physics.OverlapSphere(p, 0.3f * 1f, -1, QueryTriggerInteraction.Collide))
                {
                    var mob = h.GetComponentInParent<EnemyAICollisionDetect>();
                    var item = h.GetComponentInParent<GrabbableObject>();
                    if (mob != null && mob.mainScript != null && !mob.mainScript.isEnemyDead)
                        { hookAsked = true; BlockNet.ServerFishHook(Client, mob.mainScript.NetworkObjectId); Fishing.Hooked++; break; }
                    // Only loose, networked items that have landed can be hooked. Rods are
                    // skipped, which includes the one that cast it.
                    if (item != null && !item.isHeld && !item.isPocketed && !item.isHeldByEnemy && item.hasHitGround && item.NetworkObject != null && item is not RodItem)
                        { hookAsked = true; BlockNet.ServerFishHook(Client, item.NetworkObjectId); Fishing.Hooked++; break; }
                }
            // Water is checked before solids, so on the same step the float always ends up
            // floating rather than grounded.
            if (Fishing.WaterAt(p, out surface))
            {
                Floating = true; p.y = surface;
                Sounds.Play("fish.splash_small", p, 1f, 0.6f, 16f);
                // Clients never schedule bites. They only see them through Bite().
                if (BlockNet.IsServer) { biteAt = Time.time + Fishing.WaitFor(Client); }
            }
            else if (Physics.Linecast(transform.position, p, out var hit, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer), QueryTriggerInteraction.Ignore))
            {
                // Ground and solid pieces catch it, just off the surface it hit.
                Grounded = true; p = hit.point + hit.normal * 0.05f;
            }
            // Applied after any snap to the water surface or a hit point.
            transform.position = p;
        }
        else
        {
            // Afloat: bobs on the surface, and dips under while a fish bites.
            if (Floating) { dip = Mathf.MoveTowards(dip, Biting ? 1 : 0, dt * 6); var wp = transform.position; wp.y = surface - 0.02f + Mathf.Sin(Time.time * 2f) * 0.015f - dip * 0.12f; transform.position = wp; }
        }
        // This runs on every machine, so the dip clears locally once the bite window ends.
        if (Biting && Time.time > biteUntil) Biting = false;
        // Bite timers run server-side.
        if (BlockNet.IsServer && Floating && biteAt > 0 && Time.time >= biteAt) { biteAt = Time.time + Fishing.WaitFor(Client); Fishing.ServerBite(Client); }
        if (pc != null && line != null)
        {
            var cam = pc.gameplayCamera.transform;
            Vector3 tip;
            // The local player sees through the camera, so the cord starts at a point in front of
            // the view. For other players it starts at their item holder, or at head height if
            // there is none.
            if (pc == GameNetworkManager.Instance?.localPlayerController)
                tip = cam.position + cam.forward * 0.6f + cam.right * 0.28f - cam.up * 0.17f;
            else
                tip = pc.serverItemHolder != null ? pc.serverItemHolder.position + Vector3.up * 0.5f + pc.transform.forward * 0.3f : pc.transform.position + Vector3.up * 1.6f;
            line.SetPosition(0, tip);
            // The 0.08 lift attaches the cord at the top sphere, not at the float's centre.
            line.SetPosition(1, transform.position + Vector3.up * 0.08f);
        }
        // Reels in with the rod: the local player lowering it recalls their own float.
        if (pc != null && pc == GameNetworkManager.Instance?.localPlayerController)
            if (pc.currentlyHeldObjectServer is not RodItem || pc.isPlayerDead || Vector3.Distance(pc.transform.position, transform.position) > 32f)
                if (!asked) { asked = true; BlockNet.RequestFish(1, Vector3.zero, Vector3.zero); }
    }

    /// <summary>
    /// A mob or item it touched in flight (checked on the server): it's hooked, and the
    /// float rides along with it.
    /// </summary>
    public void HookOn(EnemyAI mob, GrabbableObject item)
    {
        // A mob wins: if one is given, the item is ignored.
        HookedMob = mob; HookedItem = mob == null ? item : null;
        // The bite timer is only armed again if the float lands in water again.
        Floating = false; Grounded = false; Biting = false; biteAt = -1;
    }

    /// <summary>
    /// A fish takes it: the float dips for a moment with a splash.
    /// </summary>
    public void Bite()
    {
        // The dip eases in at 6 per second, so it reaches full depth in about 0.17 s of the 1.2 s
        // window.
        Biting = true; biteUntil = Time.time + 1.2f;
        Sounds.Play("fish.splash", transform.position, 1f, UnityEngine.Random.Range(0.9f, 1.1f), 20f);
    }

    /// <summary>
    /// Neither flag is reset, so a float sends at most one recall and one hook request.
    /// </summary>
    private bool asked; private bool hookAsked;
}
