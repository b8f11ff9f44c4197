/*
 * Runs a Minecraft-style wolf on top of PetAI. Wild wolves hunt skeleton-type mobs, and now and
 * then sheep or rabbits. A player who hits one angers it and every other wild wolf within 10
 * blocks for 20–40 seconds, and Wants then targets only that player. Tamed wolves defend their
 * owner. Pick first takes the enemy the owner hit in the last 10 seconds, which the Noted postfix
 * stores in LastHitBy, and otherwise the nearest enemy targeting the owner. Meat heals a tamed
 * wolf up to TamedMaxHp or goes to breeding, and Update keeps the skin and tail angle in step with
 * the state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// Wolf. A pack that answers together: hit one and the ones near
/// it turn too. They only track the one that hit them. Bone tames them.
/// </summary>
[HarmonyPatch]
public class WolfAI : PetAI
{
    public const string Name = "Wolf";
    /// <summary>
    /// Caps meat healing and sets the tamed tail angle in Update.
    /// </summary>
    public const int TamedMaxHp = 8;

    /// <summary>Per player: the last enemy they hit, and when.</summary>
    public static readonly Dictionary<ulong, (EnemyAI, float)> LastHitBy = new Dictionary<ulong, (EnemyAI, float)>();

    /// <summary>
    /// Both are set by Register and stay null when the wolf rarity is zero or below.
    /// </summary>
    public static EnemyType Type, PuppyType;
    /// <summary>
    /// Counters incremented by ServerFed and the pack alert in HitEnemy; nothing in this file reads
    /// them.
    /// </summary>
    public static int Healed, Joined;

    /// <summary>
    /// FeedsWith checks ItemData.TypeOf(key) against this set, while ServerFed checks the held item
    /// key directly.
    /// </summary>
    static readonly HashSet<string> Meat = new HashSet<string>
        { "raw_beef", "steak", "raw_porkchop", "porkchop", "raw_chicken", "cooked_chicken",
          "raw_mutton", "cooked_mutton", "raw_rabbit", "cooked_rabbit", "rotten_flesh" };

    protected override int TamedHealthBonus => 6;
    public override bool FeedsWith(string key) => Meat.Contains(ItemData.TypeOf(key));

    protected override bool ServerFed(PlayerControllerB p, StackItem held)
    {
        if (!Meat.Contains(held.ItemKey)) return false;
        // A baby at full health refuses meat, so babies eat only to heal and never reach the
        // breeding branch.
        if (IsBaby && enemyHP >= TamedMaxHp) return false;
        if (enemyHP < TamedMaxHp)
        {
            // heal first
            int restore = ModItems.Foods.TryGetValue(held.ItemKey, out var f) ? f.Hunger : 2;
            // Heals max(1, round(hunger / 5)), capped at 8. With hunger 8, round(1.6) gives 2, so
            // a wolf at 7 HP ends at 8. A key missing from Foods uses 2, and round(0.4) = 0 is
            // lifted to 1.
            enemyHP = Mathf.Min(TamedMaxHp, enemyHP + Mathf.Max(1, Mathf.RoundToInt(restore / 5f)));
            held.ServerUseUp(p, 1); Healed++;
            BlockNet.ServerSound(transform.position + Vector3.up, "wolf.eat", 0.8f);
            BlockNet.ServerPet(this);
            return true;
        }
        // A full-health adult spends the meat on breeding and still reports the feeding as
        // handled.
        ServerFeedToBreed(p, held);
        return true;
    }

    protected override string Sound => "wolf";
    protected override string[] Food => new[] { "bone" };
    protected override float ChaseSpeed => 5.5f;
    protected override float RoamSpeed => 1.6f;
    protected override int Damage => 15;
    /// <summary>
    /// Wolves leave nothing on death.
    /// </summary>
    protected override void ServerDrops(Vector3 at) { }

    // --- pack behavior ---------------------------------------------------

    protected override bool Wants(PlayerControllerB p) => !Tamed && p != null && p.actualClientId == angryAt;

    /// <summary>
    /// Only wild wolves retaliate. The wolf that was hit is angered wherever this runs, but the
    /// alert to nearby wolves happens on the server only.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (!Tamed && playerWhoHit != null)
        {
            Anger(playerWhoHit.actualClientId);
            // alert nearby unangry wolves
            if (IsServer)
                foreach (var o in RoundManager.Instance.SpawnedEnemies)
                    if (o is WolfAI w && w != this && !w.Tamed && !w.isEnemyDead
                        && Vector3.Distance(w.transform.position, transform.position) < 10f * BlockWorld.S)
                    { w.Anger(playerWhoHit.actualClientId); Joined++; }
        }
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    /// <summary>
    /// ulong.MaxValue means the wolf is angry at nobody.
    /// </summary>
    ulong angryAt = ulong.MaxValue;
    /// <summary>
    /// A new hit replaces the target and restarts the random 20–40 second timer.
    /// </summary>
    void Anger(ulong who) { angryAt = who; angryUntil = Time.time + Random.Range(20f, 40f); }
    float angryUntil;

    public override void Update()
    {
        base.Update();
        // Anger expires only on the server.
        if (IsServer && angryAt != ulong.MaxValue && Time.time > angryUntil) angryAt = ulong.MaxValue;
        // the skin follows the state: tamed, angry or wild
        var m = Tamed ? TameMat(Collar) : currentBehaviourStateIndex == 1 ? AngryMat() : wildMat;
        // The material is set only when it changes, and a null material, such as wildMat before
        // any model is built, is skipped.
        if (m != shownSkin && m != null) { shownSkin = m; SetSkin(m); }
        // the tail says how many lives left
        var tail = transform.Find("Model/Tail");
        // A tamed tail sits at (0.55 − missing HP × 0.1) × 180 degrees: 99° at full health and 27°
        // at 4 HP. Angry wolves hold 88.2° and wild wolves 36°, which matches the tilt BuildModel
        // starts with.
        if (tail != null) tail.localRotation = Quaternion.Euler(
            Tamed ? (0.55f - (TamedMaxHp - enemyHP) * 5f * 0.02f) * 180f : currentBehaviourStateIndex == 1 ? 88.2f : 36, 0, 0);
    }

    Material shownSkin;
    static Material angryMat;
    /// <summary>
    /// Built on first use and then shared by every wolf.
    /// </summary>
    static Material AngryMat() => angryMat ??= EntityModels.Material("LMC_WolfAngry", "entity/wolf/wolf_angry", new Color(0.75f, 0.72f, 0.7f), false);

    // --- hunting ----------------------------------------------------------

    protected override bool BusyAI()
    {
        // Tamed wolves defer to the base. Angry wolves and babies return false and leave control
        // to the base.
        if (Tamed) return base.BusyAI();
        if (angryAt != ulong.MaxValue || IsBaby) return false;
        // look for new prey when the old one is gone or too far
        if (prey == null || prey.isEnemyDead || Vector3.Distance(prey.transform.position, transform.position) > 16f * BlockWorld.S)
        {
            // Prey is kept until it dies or moves past 16 blocks, and a new search runs at most
            // every 3 seconds.
            if (Time.time >= nextHunt)
            {
                nextHunt = Time.time + 3f;
                // skeletons are its game, sheep and rabbits now and then
                prey = null;
                var near = 12f * BlockWorld.S;
                foreach (var o in RoundManager.Instance.SpawnedEnemies)
                {
                    if (o == null || o == this || o.isEnemyDead) continue;
                    // Skeletons are matched by any type name containing "Skeleton", plus the stray
                    // and bogged types.
                    bool skel = o.GetType().Name.Contains("Skeleton") || o is StrayAI || o is BoggedAI;
                    bool sheep = o is SheepAI || o is RabbitAI;
                    // Each sheep or rabbit passes only a 10% roll per search, while skeletons
                    // always qualify. The nearest candidate within 12 blocks wins.
                    if (!skel && !(sheep && Random.value < 0.1f)) continue;
                    var d = Vector3.Distance(o.transform.position, transform.position);
                    if (d < near) { near = d; prey = o; }
                }
                // Counts searches that found prey.
                if (prey != null) Hunted++;
            }
        }
        if (prey == null || prey.isEnemyDead) return false;
        agent.speed = ChaseSpeed;
        SetDestinationToPosition(prey.transform.position);
        // Bites for 1 damage at most once a second within 1.9 units, with no player credited.
        if (Vector3.Distance(transform.position, prey.transform.position) < 1.9f && Time.time >= biteAt)
        {
            biteAt = Time.time + 1f;
            Sounds.Play("wolf.hit", transform.position + Vector3.up * 0.6f, 0.8f, Random.Range(0.9f, 1.1f), 16f);
            prey.HitEnemyOnLocalClient(1, transform.forward, null, true, -1);
        }
        return true;
    }
    float biteAt, nextHunt;
    public static int Hunted;
    EnemyAI prey;

    // --- defend --------------------------------------------------------

    EnemyAI fight;

    /// <summary>
    /// The current fight is kept until it dies or moves more than 18 units from the owner; that
    /// distance is not scaled by BlockWorld.S. Returning false hands control to the base.
    /// </summary>
    protected override bool TamedAI(PlayerControllerB owner)
    {
        // keep the current fight while it lasts and stays near the owner
        if (fight == null || fight.isEnemyDead || Vector3.Distance(fight.transform.position, owner.transform.position) > 18f) fight = Pick(owner);
        if (fight == null) return false;
        agent.speed = ChaseSpeed;
        SetDestinationToPosition(fight.transform.position);
        if (Vector3.Distance(transform.position, fight.transform.position) < 1.9f && Time.time >= biteAt)
        {
            biteAt = Time.time + 1f;
            Sounds.Play("wolf.hit", transform.position + Vector3.up * 0.6f, 0.8f, Random.Range(0.9f, 1.1f), 16f);
            // Unlike a wild hunting bite, this hit names the owner as the attacker.
            fight.HitEnemyOnLocalClient(1, transform.forward, owner, true, -1);
        }
        return true;
    }

    /// <summary>
    /// A target the owner hit in the last 10 seconds wins at any distance, unless it is this wolf,
    /// one of the owner's tamed pets, a creeper or a ghast. Otherwise the nearest enemy within 14
    /// units of the owner that can die, is no pet, is not passive and targets the owner is picked.
    /// </summary>
    EnemyAI Pick(PlayerControllerB owner)
    {
        EnemyAI best = null;
        // what the owner is in a fight with is always fair
        if (LastHitBy.TryGetValue(owner.actualClientId, out var last)
            && last.Item1 != null && !last.Item1.isEnemyDead && Time.time - last.Item2 < 10f
            && last.Item1 != this && !(last.Item1 is PetAI sp && sp.Tamed && sp.Owner == owner.actualClientId)
            && !NeverAttacks(last.Item1)) return last.Item1;
        float bd = 14f;
        foreach (var o in RoundManager.Instance.SpawnedEnemies)
        {
            if (o == null || o == this || o.isEnemyDead || !o.enemyType.canDie || o is PetAI) continue;
            // passive mobs are no threat
            if (o is MinecraftMobAI mm && mm.IsPassive) continue;
            if (NeverAttacks(o)) continue;
            if (o.targetPlayer != owner) continue;
            float d = Vector3.Distance(o.transform.position, owner.transform.position);
            if (d < bd) { bd = d; best = o; }
        }
        return best;
    }

    /// <summary>
    /// Creepers and ghasts are never chosen as a fight.
    /// </summary>
    static bool NeverAttacks(EnemyAI e) => e is CreeperAI || e is GhastAI;

    // note whoever hit anything in this world, so the wolf can answer for its owner
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemy)), HarmonyPostfix]
    static void Noted(EnemyAI __instance, PlayerControllerB playerWhoHit)
    {
        // Only the server records hits, pets are skipped, and each player keeps just their latest
        // hit.
        if (playerWhoHit != null && BlockNet.IsServer && !(__instance is PetAI))
            LastHitBy[playerWhoHit.actualClientId] = (__instance, Time.time);
    }

    // --- skins -----------------------------------------------------------

    public override bool HasCollar => true;
    protected override bool StandsWhenHurt => true;

    public override void Receive(bool tamed, ulong owner, bool sitting)
    {
        base.Receive(tamed, owner, sitting);
        // Applies the skin right away when the tamed state arrives, without waiting for Update.
        SetSkin(tamed ? TameMat(Collar) : wildMat);
    }

    static readonly Material[] tameMats = new Material[16];
    static Material TameMat(byte collar)
    {
        // Collar values of 16 or more fall back to 14.
        if (collar >= 16) collar = 14;
        // One material per collar colour, built once and cached.
        return tameMats[collar] ??= EntityModels.Material("LMC_WolfTame_" + collar,
            EntityModels.Layered("entity/wolf/wolf_tame", "entity/wolf/wolf_collar", EntityModels.DyeColor(collar)),
            new Color(0.8f, 0.78f, 0.75f), false);
    }

    void SetSkin(Material m)
    {
        var model = transform.Find("Model");
        if (model == null || m == null) return;
        // Also covers inactive children, and shares one material across all renderers.
        foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = m;
    }

    // --- registration & model ---------------------------------------------

    public static void Register()
    {
        // A rarity of zero or below skips registration, leaving Type and PuppyType null.
        if (Plugin.WolfRarity.Value <= 0) return;
        Type = Register<WolfAI>(Name, Name, "Tame it with a bone",
            Plugin.WolfRarity.Value, 2, 1.3f, 3, 1.6f, BuildModel, true, 1.3f, false);
        // The puppy reuses the adult model at half scale.
        PuppyType = RegisterBaby<WolfAI>(Type, "BabyWolf", "Puppy",
            2, 0.7f, 1.6f, b => { BuildModel(b); b.localScale = Vector3.one * 0.5f; }, true, 0.5f);
    }

    static Material wildMat;

    /// <summary>Builds the blocky wolf: head, ears, nose, body, mane, tail and four legs.</summary>
    static void BuildModel(Transform parent)
    {
        // u is one model pixel, a sixteenth of a block, and every Part position and size below is
        // given in pixels.
        var u = 0.0625f * BlockWorld.S;
        wildMat ??= EntityModels.Material("LMC_Wolf", "entity/wolf/wolf", new Color(0.75f, 0.72f, 0.7f), false);
        var skin = wildMat; const int Layer = 19;
        // head 6×6×4, ears 2×2×1 on top of the head, nose 3×3×4 in front
        EntityModels.Part(parent, "Head", new Vector3(0, 10.5f, 7), new Vector3(6, 6, 4), 0, 0, u, skin, Layer, 1f);
        EntityModels.Part(parent, "EarL", new Vector3(2, 14.5f, 6.5f), new Vector3(2, 2, 1), 16, 14, u, skin, Layer, 1f);
        EntityModels.Part(parent, "EarR", new Vector3(-2, 14.5f, 6.5f), new Vector3(2, 2, 1), 16, 14, u, skin, Layer, 1f);
        EntityModels.Part(parent, "Nose", new Vector3(0, 9, 10), new Vector3(3, 3, 4), 0, 10, u, skin, Layer, 1f);
        EntityModels.Part(parent, "Body", new Vector3(0, 10, -4.5f), new Vector3(6, 9, 6), 18, 14, u, skin, Layer, 1f).transform.localRotation = Quaternion.Euler(90, 0, 0);
        // the mane, 8 wide, laid along the body
        EntityModels.Part(parent, "Mane", new Vector3(0, 10.5f, 3), new Vector3(8, 6, 7), 21, 0, u, skin, Layer, 1f)
            .transform.localRotation = Quaternion.Euler(90, 0, 0);
        // tail 2×8×2 AT (9,18), tilted up
        var tail = new GameObject("Tail").transform; tail.SetParent(parent, false); tail.localPosition = new Vector3(0, 12, -8) * u;
        // This 36° start is the angle Update keeps for a wild wolf.
        tail.localRotation = Quaternion.Euler(36, 0, 0);
        EntityModels.Part(tail, "Tail", new Vector3(0, -4, 0), new Vector3(2, 8, 2), 9, 18, u, skin, Layer, 1f);
        // legs 2×8×2, pivot at the top of the leg
        foreach (var (n, lx, lz) in new[] { ("LegL", 1.5f, 4f), ("LegR", -1.5f, 4f), ("LegBL", 1.5f, -7f), ("LegBR", -1.5f, -7f) })
        {
            // The leg's pivot is at its top, with the part hung 4 pixels below it, so a rotation
            // swings the leg from the hip.
            var leg = new GameObject(n).transform; leg.SetParent(parent, false); leg.localPosition = new Vector3(lx, 8, lz) * u;
            EntityModels.Part(leg, "Leg", new Vector3(0, -4, 0), new Vector3(2, 8, 2), 0, 18, u, skin, Layer, 1f);
        }
    }
}
