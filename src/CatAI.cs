/*
 * Implements a cat mob on top of PetAI. On the server, a wild cat creeps toward the nearest player
 * holding a fish it eats, as long as that player approaches slowly; otherwise it flees any player
 * in line of sight. A tamed cat near its owner now and then picks a nearby chest, lit furnace or
 * bed and perches on it. The perched flag goes to clients as a mob state and, together with
 * sitting, drives a pose that Update applies to model parts whose standing transforms Start
 * recorded. The coat material comes from LookId and is cached per coat and collar; Register
 * creates the adult and kitten enemy types.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LethalMinecraft;

public class CatAI : PetAI
{
    public const string Name = "Cat";
    public static EnemyType Type;
    public static EnemyType KittenType;

    /// <summary>
    /// Static tallies that event handlers increment, shared by all cats; nothing in this class
    /// resets them.
    /// </summary>
    public static int Hisses, Gifts, Perches, Wary, Tempted, Scared, Bred;

    /// <summary>
    /// Set on the server through SetPerched and on clients through ReceiveState; Update and SitsOn
    /// read it.
    /// </summary>
    public bool Perched;

    /// <summary>
    /// perchKey is meaningful only while hasPerch is true; perchSince is the time that perch was
    /// chosen.
    /// </summary>
    private BlockKey perchKey;
    private bool hasPerch;
    private float perchSince;
    /// <summary>
    /// Until this time a wild cat ignores held fish and only runs from sight.
    /// </summary>
    private float scaredUntil;
    /// <summary>
    /// Last sample of the nearest player, used to estimate that player's speed between BusyAI
    /// calls.
    /// </summary>
    private Vector3 lastPlayerPos;
    private PlayerControllerB lastPlayer;
    private float lastPlayerAt;
    private const int MaxHp = 2;
    /// <summary>
    /// State id sent by ServerMobState and matched in ReceiveState.
    /// </summary>
    private const byte StatePerched = 5;

    /// <summary>
    /// Indexed by LookId modulo the array length: LookId 13 gives 13 % 11 = 2, "red".
    /// </summary>
    private static readonly string[] Coats =
        { "tabby", "black", "red", "siamese", "british_shorthair", "calico", "persian", "ragdoll", "white", "jellie", "all_black" };

    /// <summary>
    /// Shared by every cat; keyed by the coat alone, or by coat, "_tame" and collar for a tamed
    /// cat.
    /// </summary>
    private static readonly Dictionary<string, Material> coatMaterials = new();

    protected override string Sound => "cat";
    protected override bool Passive => true;
    protected override string[] Food => new[] { "raw_cod", "raw_salmon", "tropical_fish" };
    protected override float RoamSpeed => 1.4f;
    protected override float PanicSpeed => 5.5f;
    protected override void ServerDrops(Vector3 at)
    {
        // The integer Random.Range excludes its upper bound, so 0 to 2 string drop; 0 drops
        // nothing.
        int n = Random.Range(0, 3);
        if (n > 0 && ModItems.ByKey.TryGetValue("string", out var s))
        {
            ModItems.ServerSpawnStack(s, n, at);
        }
    }
    public override bool HasCollar => true;
    protected override bool TiltToSit => false;

    public override bool FeedsWith(string key) => Food.Contains(ItemData.TypeOf(key));
    /// <summary>
    /// Healing comes first: a cat at 1 hp eats and goes to 2. At MaxHp, adults go on to breeding
    /// and babies refuse. Returning false leaves the item in hand.
    /// </summary>
    protected override bool ServerFed(PlayerControllerB p, StackItem held)
    {
        if (!Food.Contains(held.ItemKey))
        {
            return false;
        }
        if (enemyHP < MaxHp)
        {
            enemyHP++;
            held.ServerUseUp(p);
            BlockNet.ServerSound(transform.position + Vector3.up, "cat.eat", 0.8f);
            return true;
        }
        if (IsBaby)
        {
            return false;
        }
        ServerFeedToBreed(p, held);
        Bred++;
        return true;
    }

    public override void ReceiveState(byte id, byte value)
    {
        // Perched is handled here on clients; every other id goes to the base class.
        if (id == StatePerched)
        {
            Perched = value != 0;
            return;
        }
        base.ReceiveState(id, value);
    }

    /// <summary>
    /// Returns early when nothing changes, so Perches counts only transitions and a network message
    /// is sent only on a change.
    /// </summary>
    private void SetPerched(bool on)
    {
        if (Perched == on)
        {
            return;
        }
        Perched = on;
        if (on)
        {
            Perches++;
        }
        BlockNet.ServerMobState(NetworkObjectId, StatePerched, on ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// Returning true means this call set the movement; false lets the ordinary AI run. Tamed cats
    /// and non-server instances defer to the base class.
    /// </summary>
    protected override bool BusyAI()
    {
        if (Tamed || !IsServer)
        {
            return base.BusyAI();
        }

        // A wild cat creeps toward the nearest player holding fish it likes while they come on slowly,
        // and is put off for a while if they rush it. Otherwise it runs from anyone in sight.
        PlayerControllerB who = null;
        // Starting at 16 blocks means players farther away are never picked.
        float bestD = 16f * BlockWorld.S;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead)
            {
                continue;
            }
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (d < bestD)
            {
                bestD = d;
                who = p;
            }
        }
        if (who == null)
        {
            // Clearing this stops a returning player from being timed against a stale sample.
            lastPlayer = null;
            return false;
        }

        // Speed is total distance moved per second, in any direction. A player who moved 3 units
        // in 0.5 s gives 6. The time check avoids dividing by zero.
        float closingSpeed = 0f;
        if (lastPlayer == who && Time.time > lastPlayerAt)
        {
            closingSpeed = Vector3.Distance(who.transform.position, lastPlayerPos) / (Time.time - lastPlayerAt);
        }
        lastPlayer = who;
        lastPlayerPos = who.transform.position;
        lastPlayerAt = Time.time;

        var held = who.currentlyHeldObjectServer as StackItem;
        if (held != null && Food.Contains(held.ItemKey) && bestD < 10f * BlockWorld.S && Time.time > scaredUntil)
        {
            // Moving faster than 2 blocks per second scares the cat for 5 s. This call then falls
            // through to the sight check below.
            if (closingSpeed > 2f * BlockWorld.S)
            {
                scaredUntil = Time.time + 5f;
                Scared++;
            }
            else
            {
                // The roaming search is stopped so it cannot replace the destination set here.
                if (currentSearch.inProgress)
                {
                    StopSearch(currentSearch);
                }
                Tempted++;
                agent.speed = RoamSpeed;
                // The cat walks up to 2.5 blocks away, then stops and waits.
                if (bestD > 2.5f * BlockWorld.S)
                {
                    SetDestinationToPosition(who.transform.position);
                }
                else if (agent.hasPath)
                {
                    agent.ResetPath();
                }
                return true;
            }
        }

        // A ray from the cat's eye to the player's camera, tested against room colliders and solid
        // blocks; a hit means the view is blocked.
        if (Physics.Linecast(eye.position, who.gameplayCamera.transform.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << BlockWorld.SolidLayer),
            QueryTriggerInteraction.Ignore))
        {
            return false; // out of sight; ordinary AI decides
        }

        if (currentSearch.inProgress)
        {
            StopSearch(currentSearch);
        }
        Wary++;
        // Flees flat along the ground. If the player stands on the cat's spot, the cat uses its
        // own forward direction instead.
        Vector3 away = transform.position - who.transform.position;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
        {
            away = transform.forward;
        }
        // Full panic speed within 7 blocks, 60% beyond. The target is 4 blocks away and is
        // recomputed on each call.
        agent.speed = bestD < 7f * BlockWorld.S ? PanicSpeed : PanicSpeed * 0.6f;
        SetDestinationToPosition(transform.position + away.normalized * 4f * BlockWorld.S);
        return true;
    }

    /// <summary>
    /// Counted down by AIIntervalTime on each TamedAI call without a perch, so the first search
    /// comes after about 5 s.
    /// </summary>
    private float perchCooldown = 5f;

    /// <summary>
    /// The perch is dropped when the owner is more than 10 blocks away, after 60 s in total, or
    /// after 20 s if the cat never reached it.
    /// </summary>
    protected override bool TamedAI(PlayerControllerB owner)
    {
        BlockWorld w = BlockWorld.Instance;
        if (w == null || Vector3.Distance(owner.transform.position, transform.position) > 10f * BlockWorld.S)
        {
            StopPerch();
            return false;
        }

        if (!hasPerch)
        {
            if ((perchCooldown -= AIIntervalTime) > 0f)
            {
                return false;
            }
            // The cooldown resets before the search, so a failed search also waits 10 to 20 s.
            perchCooldown = Random.Range(10f, 20f);
            if (!FindPerch(w, out perchKey))
            {
                return false;
            }
            hasPerch = true;
            perchSince = Time.time;
        }

        // Checked again on every call, so opening the chest or a furnace going out sends the cat
        // away.
        if (!PerchOk(w, perchKey) || Time.time - perchSince > 60f ||
            (!Perched && Time.time - perchSince > 20f))
        {
            StopPerch();
            return false;
        }

        // The block's top face. The cat counts as there within 0.45 blocks horizontally and no
        // lower than 0.25 below the top.
        Vector3 top = w.WorldCenter(perchKey) + Vector3.up * 0.5f * BlockWorld.S;
        Vector3 d = transform.position - top;
        d.y = 0f;
        bool there = d.magnitude < 0.45f * BlockWorld.S && transform.position.y > top.y - 0.25f * BlockWorld.S;
        SetPerched(there);
        if (there)
        {
            if (agent.hasPath)
            {
                agent.ResetPath();
            }
        }
        else
        {
            // Heads for the perch at 1.5 times roaming speed.
            agent.speed = RoamSpeed * 1.5f;
            SetDestinationToPosition(top);
        }
        return true;
    }

    private void StopPerch()
    {
        hasPerch = false;
        if (Perched)
        {
            SetPerched(false);
        }
    }

    // Unwatched chests, lit furnaces, beds: anything flat the cat can stand on with air above.
    private static bool PerchOk(BlockWorld w, BlockKey k)
    {
        // Chests qualify only with no viewers, furnaces only when listed and lit, beds only with
        // state bit 0 clear; every other block is rejected. The cell keyed by Offset(1) must then
        // hold neither a block nor solid ground.
        BlockInstance b = w.Get(k);
        if (b == null)
        {
            return false;
        }
        BlockDef def = b.Data.Def;
        bool flat = def == Blocks.Chest
            ? Chests.Viewers(k) == 0
            : def == Blocks.Furnace
                ? Crafting.Furnaces.TryGetValue(k, out Crafting.Furnace f) && f.Lit
                : def.Shape == BlockShape.Bed && (b.Data.State & 1) == 0;
        if (!flat)
        {
            return false;
        }
        BlockKey above = k.Offset(1);
        return w.Get(above) == null && !Ground.IsSolidCell(Ground.CellOf(w.WorldCenter(above)));
    }

    /// <summary>
    /// Scans a 17×3×17 box of cells around the cat and keeps the nearest by squared offset. An
    /// offset of (2,0,1) scores 5 and beats (0,1,3), which scores 10. Ties keep the first found.
    /// </summary>
    private bool FindPerch(BlockWorld w, out BlockKey best)
    {
        best = default;
        float bestScore = float.MaxValue;
        bool found = false;
        Vector3Int c = Ground.CellOf(transform.position + Vector3.up * 0.1f * BlockWorld.S);
        for (int dx = -8; dx <= 8; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dz = -8; dz <= 8; dz++)
                {
                    var k = Ground.KeyOf(c + new Vector3Int(dx, dy, dz));
                    if (!PerchOk(w, k))
                    {
                        continue;
                    }
                    float s = dx * dx + dy * dy + dz * dz;
                    if (s < bestScore)
                    {
                        bestScore = s;
                        best = k;
                        found = true;
                    }
                }
            }
        }
        return found;
    }

    // Whether a perched or sitting cat is on top of the chest.
    public static bool SitsOn(BlockKey chest)
    {
        // True when a living cat that is perched or sitting is within half a block horizontally of
        // the chest's center and between 0.25 below and 0.75 above its top.
        BlockWorld w = BlockWorld.Instance;
        if (w == null || RoundManager.Instance == null)
        {
            return false;
        }
        Vector3 top = w.WorldCenter(chest) + Vector3.up * 0.5f * BlockWorld.S;
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
        {
            if (e is CatAI c && !c.isEnemyDead && (c.Perched || c.Sitting))
            {
                Vector3 d = c.transform.position - top;
                if (Mathf.Abs(d.x) < 0.5f * BlockWorld.S && Mathf.Abs(d.z) < 0.5f * BlockWorld.S &&
                    d.y > -0.25f * BlockWorld.S && d.y < 0.75f * BlockWorld.S)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Plays the cat's hiss.</summary>
    public void ServerHiss()
    {
        // Bumps the tally, then plays the sound half a unit above the cat.
        Hisses++;
        BlockNet.ServerSound(transform.position + Vector3.up * 0.5f, "cat.hiss", 0.9f);
    }

    // ---------------------------------------------------------------- model pose

    private readonly Dictionary<Transform, (Vector3 pos, Quaternion rot)> stand = new();
    /// <summary>
    /// Whether the full sitting pose is currently applied to the model.
    /// </summary>
    private bool posedSitting;

    /// <summary>
    /// An empty stand map means Start found no model parts, so nothing is posed. On a change the
    /// standing transforms are restored first, because Sit moves the head parts relative to their
    /// current place. While sitting, only the legs are set again on later frames.
    /// </summary>
    public override void Update()
    {
        base.Update();
        if (stand.Count == 0)
        {
            return;
        }
        bool sit = Sitting || Perched;
        if (posedSitting != sit)
        {
            posedSitting = sit;
            foreach (KeyValuePair<Transform, (Vector3 pos, Quaternion rot)> p in stand)
            {
                p.Key.localPosition = p.Value.pos;
                p.Key.localRotation = p.Value.rot;
            }
            if (sit)
            {
                // Sit(false) applies the full pose, including the one-time head offset.
                Sit(false);
            }
        }
        else if (sit)
        {
            Sit(true);
        }
    }

    // The body tilts up, the legs tuck in, the tail curls and the head rises.
    private void Sit(bool legsOnly = false)
    {
        Transform model = transform.Find("Model");
        if (model == null)
        {
            return;
        }
        // One model pixel: 1/16 of a block scaled by 0.8, the same unit BuildModel uses.
        float k = 0.0625f * BlockWorld.S * 0.8f;
        // Sets an absolute pixel position and x rotation; parts not found are skipped.
        void at(string n, Vector3 pos, float xRot)
        {
            Transform t = model.Find(n);
            if (t != null)
            {
                t.localPosition = pos * k;
                t.localRotation = Quaternion.Euler(xRot, 0, 0);
            }
        }
        at("LegL", new Vector3(1.2f, 7.9f, 7f), -9);
        at("LegR", new Vector3(-1.2f, 7.9f, 7f), -9);
        at("LegBL", new Vector3(1.1f, 3f, -1f), -90);
        at("LegBR", new Vector3(-1.1f, 3f, -1f), -90);
        if (legsOnly)
        {
            return;
        }
        at("Body", new Vector3(0f, 4.686f, 0.757f), 45);
        at("Tail", new Vector3(0f, 1f, -6f), 99);
        Transform tail2 = model.Find("Tail/Tail2");
        if (tail2 != null)
        {
            tail2.localRotation = Quaternion.Euler(54, 0, 0);
        }
        foreach (string head in new[] { "Head", "Nose", "EarL", "EarR" })
        {
            Transform t = model.Find(head);
            if (t != null)
            {
                // Added to the current position rather than assigned, so it must start from the
                // restored standing pose.
                t.localPosition += new Vector3(0f, 3.3f, -1f) * k;
            }
        }
    }

    public override void Start()
    {
        base.Start();
        ApplyLook();
        Transform model = transform.Find("Model");
        if (model != null)
        {
            // Records each part's standing local transform; "Tail/Tail2" is a path to the nested
            // joint.
            foreach (string p in new[] { "Head", "Nose", "EarL", "EarR", "Body", "Tail", "Tail/Tail2", "LegL", "LegR", "LegBL", "LegBR" })
            {
                Transform t = model.Find(p);
                if (t != null)
                {
                    stand[t] = (t.localPosition, t.localRotation);
                }
            }
        }
    }

    protected override void ApplyLook()
    {
        // Each key's material is built only once. Assigning it through sharedMaterial gives the
        // same instance to every renderer, inactive ones included.
        string coat = Coats[(int)(LookId % (ulong)Coats.Length)];
        string key = Tamed ? coat + "_tame" + Collar : coat;
        if (!coatMaterials.TryGetValue(key, out Material mat))
        {
            mat = Tamed
                ? EntityModels.Material("LMC_Cat_" + key,
                    EntityModels.Layered("entity/cat/" + coat, "entity/cat/cat_collar",
                        EntityModels.DyeColor(Collar)),
                    new Color(0.6f, 0.45f, 0.3f))
                : EntityModels.Material("LMC_Cat_" + coat, "entity/cat/" + coat, new Color(0.6f, 0.45f, 0.3f));
            coatMaterials[key] = mat;
        }
        Transform model = transform.Find("Model");
        if (model != null)
        {
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                r.sharedMaterial = mat;
            }
        }
    }

    public override void Receive(bool tamed, ulong owner, bool sitting)
    {
        base.Receive(tamed, owner, sitting);
        // collar and look arrive after the enemy has already picked a coat
        ApplyLook();
    }

    /// <summary>Any living cat within `r` of `pos`.</summary>
    public static CatAI Near(Vector3 pos, float r)
    {
        // Returns the first match in SpawnedEnemies order, which need not be the nearest; null
        // when none is found.
        if (RoundManager.Instance == null)
        {
            return null;
        }
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
        {
            if (e is CatAI c && !c.isEnemyDead && Vector3.Distance(c.transform.position, pos) < r)
            {
                return c;
            }
        }
        return null;
    }

    public static void Register()
    {
        // With rarity at 0 or below, nothing is registered and Type and KittenType stay null.
        if (Plugin.CatRarity.Value <= 0)
        {
            return;
        }
        Type = MinecraftMobAI.Register<CatAI>(Name, Name, "Tame it with raw meat. Creepers fear it",
            Plugin.CatRarity.Value, 2, 0.8f, 3, 1.4f, BuildModel, outside: true);
        // The kitten reuses the adult model at half scale.
        KittenType = MinecraftMobAI.RegisterBaby<CatAI>(Type, "Kitten", "Kitten", 2, 0.5f, 1.4f,
            b => { BuildModel(b); b.localScale = Vector3.one * 0.5f; }, outside: true, size: 0.5f);
    }

    /// <summary>
    /// Sizes and positions are in model pixels multiplied by k. Each segment of the tail and each
    /// leg hangs from its own pivot GameObject. A box is centered half its length below the pivot
    /// so that rotating the pivot turns it about its end. The back legs sit 2 pixels back from the
    /// hip and the front legs 1.
    /// </summary>
    private static void BuildModel(Transform parent)
    {
        float k = 0.0625f * BlockWorld.S * 0.8f; // MC pixels, cat-scaled
        Material mat = EntityModels.Material("LMC_Cat_tabby", "entity/cat/tabby",
            new Color(0.6f, 0.45f, 0.3f));
        // cat.json: head 5×4×5 → Unity y = 24-15 = 9
        EntityModels.Part(parent, "Head", new Vector3(0f, 9f, 9.5f), new Vector3(5, 4, 5),
            0, 0, k, mat);
        EntityModels.Part(parent, "Nose", new Vector3(0f, 8f, 12f), new Vector3(3, 2, 2),
            0, 24, k, mat);
        EntityModels.Part(parent, "EarL", new Vector3(1.5f, 11.5f, 8f), new Vector3(1, 1, 2),
            6, 10, k, mat);
        EntityModels.Part(parent, "EarR", new Vector3(-1.5f, 11.5f, 8f), new Vector3(1, 1, 2),
            0, 10, k, mat);
        var body = EntityModels.Part(parent, "Body", new Vector3(0f, 7f, -1f), new Vector3(4, 16, 6),
            20, 0, k, mat);
        // Turned 90° about x so the 16-pixel length runs along the body instead of upward.
        body.transform.localRotation = Quaternion.Euler(90, 0, 0);
        // tail: two 1×8 segments pointing back and up, jointed at the middle
        var tail = new GameObject("Tail").transform;
        tail.SetParent(parent, false);
        tail.localPosition = new Vector3(0, 9, -8) * k;
        tail.localRotation = Quaternion.Euler(52, 0, 0);
        EntityModels.Part(tail, "Tail1", new Vector3(0, -4, 0), new Vector3(1, 8, 1), 0, 15, k, mat);
        var tail2 = new GameObject("Tail2").transform;
        tail2.SetParent(tail, false);
        // The second joint sits at the end of the first 8-pixel segment.
        tail2.localPosition = new Vector3(0, -8, 0) * k;
        tail2.localRotation = Quaternion.Euler(45, 0, 0);
        EntityModels.Part(tail2, "Tail2", new Vector3(0, -4, 0), new Vector3(1, 8, 1), 4, 15, k, mat);
        foreach ((string n, float x, float y, float z, float len, int u, int v) in new[]
        {
            ("LegL", 1.2f, 10f - 0.1f, 5f, 10f, 40, 0),
            ("LegR", -1.2f, 10f - 0.1f, 5f, 10f, 40, 0),
            ("LegBL", 1.1f, 7f - 1f, -5f, 6f, 8, 13),
            ("LegBR", -1.1f, 7f - 1f, -5f, 6f, 8, 13),
        })
        {
            var p = new GameObject(n).transform;
            p.SetParent(parent, false);
            p.localPosition = new Vector3(x, y, z) * k;
            EntityModels.Part(p, "Leg", new Vector3(0, -len / 2f, n.StartsWith("LegB") ? -2 : -1),
                new Vector3(2, len, 2), u, v, k, mat);
        }
    }
}
