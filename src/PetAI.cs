using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace LethalMinecraft;

/// <summary>
/// Tameable mob. Tamed: follows its owner, sits on command and rides back with the ship.
/// Untamed, each of its Food items fed to it has a one-in-three chance to tame it.
/// </summary>
[HarmonyPatch]
public abstract class PetAI : MinecraftMobAI
{
    /// <summary>
    /// Largest id, used as the value for having no owner.
    /// </summary>
    public const ulong NoOwner = ulong.MaxValue;

    public bool Tamed;
    public bool Sitting; // ignores follow + ground keeping while tamed
    public ulong Owner = NoOwner;
    // Which of the 16 dye colours its collar wears; saved after the sitting flag.
    public byte Collar = RedCollar;
    public const byte RedCollar = 14;

    public static int Poisoned;

    /// <summary>Whether this pet wears a dyeable collar.</summary>
    public virtual bool HasCollar => false;

    /// <summary>What was dyed, or -1. Dyes all end "_dye".</summary>
    public static int DyeColorOf(string key) =>
        key != null && key.EndsWith("_dye") ? System.Array.IndexOf(Dyes.Colors, key[..^4]) : -1;

    // The owner is who they say they are, not a wire id, so a rejoin is still their pet.
    public string OwnerIdentity;

    public string LastHurt; // "player:<name>" or "mob:<enemy type>"
    /// <summary>
    /// Starts well in the past so a new pet has no recent hit.
    /// </summary>
    public float LastHurtAt = -100f; // when LastHurt was set

    private bool deathTold;

    protected abstract string[] Food { get; }

    /// <summary>Reports a tamed pet's death, once.</summary>
    public void ServerDeathTold()
    {
        // Also reached for untamed pets, which report nothing.
        if (!Tamed || deathTold) return;
        deathTold = true;
        PetDeaths.ServerDied(this);
    }

    // Don't chew on the ship: that is a wild creature's habit, and a pet would chew its safest room.
    public override bool GnawsBlocks => false;

    protected override bool HatesLight => false;
    protected virtual float FollowSpeed => 5.2f;

    public PlayerControllerB OwnerPlayer => Owner != NoOwner
        ? StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p =>
            p != null && p.isPlayerControlled && p.actualClientId == Owner)
        : null;

    private Transform modelT;

    public override void Start()
    {
        base.Start();
        modelT = transform.Find("Model");
    }

    // A pet that sits rears back on its haunches instead of standing. Every pet sits the same way,
    // so it lives here rather than in each subclass.
    protected virtual bool TiltToSit => true;

    public override void Update()
    {
        base.Update();
        if (modelT != null && TiltToSit)
            modelT.localRotation = Quaternion.Slerp(modelT.localRotation,
                Quaternion.Euler(Sitting ? -18f : 0f, 0f, 0f), Time.deltaTime * 6f);
    }

    protected override bool BusyAI()
    {
        if (!Tamed) return false;
        if (currentSearch.inProgress) StopSearch(currentSearch); // a wandering search's own AI would shove it off the leash
        var owner = OwnerPlayer;
        // With its owner absent or dead, a tamed pet stays still rather than wandering.
        if (Sitting || owner == null || owner.isPlayerDead)
        {
            if (agent.hasPath) agent.ResetPath();
            return true;
        }
        // A pet's own tamed AI runs whether the owner is near (follow branch) or far (warp branch).
        if (TamedAI(owner)) return true;
        float toOwner = Vector3.Distance(transform.position, owner.transform.position);
        // The owner's inside flag equalling this pet's outside flag means they are in different
        // areas.
        bool insideMismatch = owner.isInsideFactory == isOutside;
        if (toOwner > 24f || insideMismatch)
        {
            // Owner left: come with rather than stranding. Warp to a walkable spot just behind
            // the owner, then switch which area's nodes this pet uses.
            if (NavMesh.SamplePosition(owner.transform.position - owner.transform.forward * 1.5f, out var hit, 3f, agent.areaMask))
            {
                agent.Warp(hit.position);
                // Only a door crossing changes the area; after a plain warp the flag must stay
                // or the next BusyAI tick sees a mismatch again and warps this pet away.
                if (insideMismatch)
                {
                    isOutside = !owner.isInsideFactory;
                    allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
                }
            }
            // Taken even when no walkable spot was found, so the pet stands still and tries again
            // next tick.
            return true;
        }
        // With the default 5.2, a pet more than 10 away runs at about 7.3.
        agent.speed = toOwner > 10f ? FollowSpeed * 1.4f : FollowSpeed; // a sprint to catch up
        // Starts walking beyond 3.5 but stops only inside 2.5, so it doesn't start and stop at one
        // distance.
        if (toOwner > 3.5f) SetDestinationToPosition(owner.transform.position);
        else if (agent.hasPath && toOwner < 2.5f) agent.ResetPath();
        return true;
    }

    /// <summary>A pet's own business while tamed; true when it took this tick.</summary>
    protected virtual bool TamedAI(PlayerControllerB owner) => false;

    protected override bool Wants(PlayerControllerB p) => !Tamed && base.Wants(p);

    /// <summary>Whether a sitting pet stands up when struck.</summary>
    protected virtual bool StandsWhenHurt => false;

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // Only the server changes the flag, then tells every client.
        if (Sitting && StandsWhenHurt && BlockNet.IsServer && !isEnemyDead)
        {
            Sitting = false;
            BlockNet.ServerPet(this);
        }
        // Record a hit from its owner, then pass it on without the player.
        if (Tamed && playerWhoHit != null && playerWhoHit.actualClientId == Owner)
        {
            LastHurt = "player:" + playerWhoHit.playerUsername;
            LastHurtAt = Time.time;
            // The owner is taken off the hit so it is not counted as the player's own attack.
            base.HitEnemy(force, null, playHitSFX, hitID); // no self-hit, no message
        }
        else base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public void ServerInteract(ulong sender)
    {
        var p = ServerLogic.PlayerFor(sender);
        if (p == null || isEnemyDead || Vector3.Distance(p.transform.position, transform.position) > 5f) return;
        // Poison kills the pet it is fed to, unless a tamed parrot is sitting.
        var held = p.currentlyHeldObjectServer as StackItem;
        if (held != null
            && Poisonous(held.ItemKey)
            && !(Tamed && Sitting && this is ParrotAI))
        {
            held.ServerUseUp(p);
            PetAI.Poisoned++;
            BlockNet.ServerSound(transform.position + Vector3.up, Sound + ".eat");
            // Ten more than its health makes this one hit always lethal.
            HitEnemyOnLocalClient(enemyHP + 10, Vector3.up, p, true);
            return;
        }
        if (Tamed)
        {
            // Someone else's tamed pet only tells who owns it.
            if (Owner != sender) { BlockNet.ServerToast(sender, "It's " + (OwnerPlayer != null ? OwnerPlayer.playerUsername : "someone") + "'s."); return; }
            // A pet's own feeding comes before dyeing and sitting.
            if (held != null && ServerFed(p, held)) return; // what this one eats, over and above its food
            // A dye into its collar: bare-handed still just sits it, like any other touch.
            int col = HasCollar && held != null ? DyeColorOf(held.ItemKey) : -1;
            if (col >= 0)
            {
                // Returns before the dye is used up, so dyeing to the same colour costs nothing.
                if (col == Collar) return; // already so; keep the dye
                Collar = (byte)col;
                held.ServerUseUp(p);
                BlockNet.ServerPet(this);
                return;
            }
            Sitting = !Sitting;
            BlockNet.ServerPet(this);
            return;
        }
        if (held == null || !Food.Contains(held.ItemKey)) return;
        held.ServerUseUp(p);
        BlockNet.ServerSound(transform.position + Vector3.up, Sound + ".eat");
        // The integer range excludes 3, so this is true for one roll in three.
        if (Random.Range(0, 3) == 0) ServerTame(sender);
        else BlockNet.ServerToast(sender, "Not yet...");
    }

    /// <summary>Food a tamed pet takes from its owner, beyond its taming food.</summary>
    public virtual bool FeedsWith(string key) => false;

    /// <summary>Food that kills this pet.</summary>
    public virtual bool Poisonous(string key) => false;

    /// <summary>Extra health once tamed.</summary>
    protected virtual int TamedHealthBonus => 0;

    // Applied once, whether tamed by food, by a loaded save or over the network.
    bool tamedHealth;
    private void TamedHealth()
    {
        // Guarded so the bonus is added once, however many of the taming paths run.
        if (Tamed && !tamedHealth) { tamedHealth = true; enemyHP += TamedHealthBonus; }
    }

    /// <summary>A pet's own use of what its owner holds; true when handled.</summary>
    protected virtual bool ServerFed(PlayerControllerB p, StackItem held) => false;

    public void ServerTame(ulong owner, bool quiet = false)
    {
        Tamed = true;
        Owner = owner;
        Sitting = false;
        TamedHealth();
        var op = ServerLogic.PlayerFor(owner);
        if (op != null) OwnerIdentity = Armor.IdentityOf(op);
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        // Drops any chase it was on when tamed.
        if (currentBehaviourStateIndex != (int)State.Normal) SwitchToBehaviourState((int)State.Normal);
        if (!quiet) { BlockNet.ServerToast(owner, "The " + enemyType.enemyName.ToLowerInvariant() + " is tamed."); Advancements.ServerGrant(owner, "bff"); }
        BlockNet.ServerPet(this);
    }

    public virtual void Receive(bool tamed, ulong owner, bool sitting)
    {
        bool was = Tamed;
        Tamed = tamed;
        Owner = owner;
        Sitting = sitting;
        TamedHealth();
        // The sound plays only on the change from wild to tamed, not on every resend.
        if (tamed && !was) Sounds.Play(Sound + ".tamed", transform.position + Vector3.up, 0.8f, 1f, 16f);
    }

    public override string SaveState()
    {
        var owner = OwnerPlayer;
        if (owner != null) OwnerIdentity = Armor.IdentityOf(owner);
        // The identity is refreshed from a present owner first, so the saved one is current.
        if (!Tamed) return null;
        // The collar rides its own string, so every save since this mod began stays readable.
        return (Sitting ? "1" : "0") + (Collar != RedCollar ? "/" + Collar : "") + "," + OwnerIdentity;
    }

    public override void LoadState(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        int comma = s.IndexOf(',');
        Tamed = true;
        Sitting = s.StartsWith("1");
        // Client ids are not kept across sessions, so the owner is cleared here and found again by
        // identity.
        Owner = NoOwner;
        TamedHealth();
        // "1/14": it had a collar. A bare "0" or "1" is every save since this mod began, and reads red.
        string flags = comma >= 0 ? s[..comma] : s;
        int slash = flags.IndexOf('/');
        // "1/3" gives collar 3; no slash, an unparsable number or anything from 16 up falls back
        // to red, so a bad save never puts a colour outside the 16 dyes.
        Collar = slash >= 0 && byte.TryParse(flags[(slash + 1)..], out var c) && c < 16 ? c : RedCollar;
        OwnerIdentity = comma >= 0 && comma + 1 < s.Length ? s[(comma + 1)..] : null;
        ServerFindOwner();
        BlockNet.ServerPet(this);
    }

    /// <summary>Claims this pet for its returning owner. True when it already has one or finds them now.</summary>
    public bool ServerFindOwner()
    {
        // True also when there is nothing to look for: untamed, already owned, or no identity
        // saved.
        if (!Tamed || Owner != NoOwner || string.IsNullOrEmpty(OwnerIdentity)) return true;
        var p = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x =>
            x != null && x.isPlayerControlled && Armor.IdentityOf(x) == OwnerIdentity);
        if (p == null) return false;
        Owner = p.actualClientId;
        BlockNet.ServerPet(this);
        return true;
    }

    public static void ServerSyncAll(ulong client)
    {
        var rm = RoundManager.Instance;
        if (rm == null) return;
        foreach (var e in rm.SpawnedEnemies)
            if (e is PetAI pet && !pet.isEnemyDead && pet.Tamed) BlockNet.ServerPet(pet, client);
    }

    // --------------------------------------------------------------- aim

    private const float Reach = 4f;
    private const int EnemyMask = 1 << 19;

    // An interact aimed at a pet goes to the pet only when it has something to do with it.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Interact_performed)), HarmonyPrefix]
    private static bool OnInteract(PlayerControllerB __instance)
    {
        var p = __instance;
        if (p != GameNetworkManager.Instance?.localPlayerController || !Builder.CanAct(p) || Riding.Horse != null)
            return true;
        var pet = Aimed(p);
        if (pet == null) return true;
        var held = p.currentlyHeldObjectServer as StackItem;
        bool offering = (pet.Tamed && pet.Owner == p.actualClientId)
            || (!pet.Tamed && held != null && pet.Food.Contains(held.ItemKey));
        // True hands the press back to the game; poison is sent even to someone else's pet or an
        // untamed one.
        if (!offering && !pet.Poisonous(held?.ItemKey)) return true;
        BlockNet.RequestPet(pet);
        return false;
    }

    public static PetAI Aimed(PlayerControllerB p)
    {
        var cam = p.gameplayCamera.transform;
        // The hits come back unordered, so they are sorted to pick the nearest live pet.
        foreach (var hit in Physics.RaycastAll(cam.position, cam.forward, Reach, EnemyMask,
                     QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            var col = hit.collider.GetComponent<EnemyAICollisionDetect>();
            if (col != null && col.mainScript is PetAI pet && !pet.isEnemyDead) return pet;
        }
        return null;
    }

    // The cursor tip for what interacting with the aimed pet will do.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.LateUpdate)), HarmonyPostfix]
    private static void Tip(PlayerControllerB __instance)
    {
        var p = __instance;
        if (p != GameNetworkManager.Instance?.localPlayerController || p.cursorTip == null
            || Riding.Horse != null || !Builder.CanAct(p)) return;
        var pet = Aimed(p);
        if (pet == null) return;
        var held = p.currentlyHeldObjectServer as StackItem;
        // Poison is offered like any food.
        if (pet.Poisonous(held?.ItemKey)) { p.cursorTip.text = "Feed : [E]"; return; }
        // A dye in hand: the cue says what has to change, and nothing when the pet already has.
        int col = pet.HasCollar ? DyeColorOf(held?.ItemKey) : -1;
        if (pet.Tamed && pet.Owner == p.actualClientId && col >= 0)
        {
            if (col != pet.Collar) p.cursorTip.text = "Dye its collar : [E]";
            return;
        }
        if (pet.Tamed && pet.Owner == p.actualClientId && held != null && pet.FeedsWith(held.ItemKey)) p.cursorTip.text = "Feed : [E]";
        else if (pet.Tamed && pet.Owner == p.actualClientId) p.cursorTip.text = pet.Sitting ? "Stand up : [E]" : "Sit : [E]";
        else if (!pet.Tamed && held != null && pet.Food.Contains(held.ItemKey)) p.cursorTip.text = "Tame : [E]";
    }

    // ------------------------------------------------------------- ship passengers
    // Tamed pets and iron golems in the ship as it leaves are taken out before it flies off,
    // and put back when it lands. A tamed pet remembers who owns it.

    private struct Passenger { public EnemyType Type; public ulong Owner; public bool Sitting; public byte Collar; public string OwnerIdentity; }
    private static readonly List<Passenger> aboard = new();

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave)), HarmonyPrefix]
    static void Board()
    {
        if (!BlockNet.IsServer || RoundManager.Instance == null) return;
        aboard.Clear();
        // Cleared first, so a list left from an earlier flight is never spawned.
        if (ShipPassengers.Enabled) return; // the flight carries them; a second carry would arrive twice
        foreach (var e in RoundManager.Instance.SpawnedEnemies)
        {
            if (e is PetAI pet && pet.Tamed && !pet.isEnemyDead && BlockWorld.InShip(pet.transform.position))
                aboard.Add(new Passenger { Type = pet.enemyType, Owner = pet.Owner, Sitting = pet.Sitting, Collar = pet.Collar, OwnerIdentity = pet.OwnerIdentity });
            else if (e is GolemAI g && !g.isEnemyDead && BlockWorld.InShip(g.transform.position))
                aboard.Add(new Passenger { Type = g.enemyType, Owner = NoOwner }); // an iron golem: no tamer
        }
        if (aboard.Count > 0) Plugin.Log.LogInfo($"[pets] {aboard.Count} aboard as the ship leaves");
    }

    private static bool landedSeen;

    /// <summary>Puts the passengers back in the ship once it has landed.</summary>
    public static void Tick()
    {
        var sor = StartOfRound.Instance;
        if (!BlockNet.IsServer || sor == null) return;
        // Landed and out of the ship phase.
        bool landed = !sor.inShipPhase && sor.shipHasLanded;
        // Runs only on the tick the ship goes from not landed to landed.
        if (landed && !landedSeen && aboard.Count > 0)
        {
            // The list is copied and cleared before spawning, so nothing is put back twice.
            var pack = aboard.ToList();
            aboard.Clear();
            foreach (var t in pack)
            {
                if (t.Type == null) continue;
                var pos = sor.shipInnerRoomBounds != null
                    ? sor.shipInnerRoomBounds.bounds.center
                    : sor.elevatorTransform.position;
                pos += new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-1.5f, 1.5f));
                if (NavMesh.SamplePosition(pos, out var hit, 4f, NavMesh.AllAreas)) pos = hit.position;
                // Marks the next second as this code's own spawn.
                MobSpawns.DevSpawnUntil = Time.time + 1f; // our spawn, not a wave
                var net = RoundManager.Instance.SpawnEnemyGameObject(pos, Random.Range(0f, 360f), -1, t.Type);
                // Untamed passengers such as golems spawn as themselves and are not tamed.
                if (net.TryGet(out var no) && no.GetComponent<PetAI>() is { } pet)
                {
                    // Taming clears the sitting flag, so it is put back afterwards and sent again.
                    pet.ServerTame(t.Owner, quiet: true);
                    pet.Sitting = t.Sitting;
                    pet.Collar = t.Collar;
                    if (t.OwnerIdentity != null) pet.OwnerIdentity = t.OwnerIdentity;
                    BlockNet.ServerPet(pet);
                }
            }
            Plugin.Log.LogInfo($"[pets] {pack.Count} back with the ship");
        }
        landedSeen = landed;
    }

    /// <summary>New round, no memory.</summary>
    public static void ResetSession()
    {
        aboard.Clear();
        landedSeen = false;
    }
}
