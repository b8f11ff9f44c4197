/*
 * Runs llamas on the server and mirrors their state to clients through numbered mob-state messages
 * that ReceiveState applies. Feeding, carpets, chests and riding all enter through ServerUse,
 * which tests held items in a fixed order; UseTip shows the matching hint and is also queried by
 * ServerUse, so the two must agree. Untamed riders get thrown off after a delay unless a Temper
 * roll tames the llama. Trader llamas near a leashed llama form caravans, each following the one
 * ahead. LlamaRiding patches the local player so that a rider sits on the llama and crouches to
 * ask to get off.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalMinecraft;

/// <summary>Llamas: pen farms, trader caravans, and a working chest apiece.</summary>
public class LlamaAI : MinecraftMobAI
{
    /// <summary>
    /// Trader llama type, set in Register; PlainType and BabyType hold the plain adult and its
    /// baby.
    /// </summary>
    public static EnemyType Type;
    public bool Tamed;
    public bool HasChest;
    /// <summary>
    /// Client id of the rider, or the NoRider sentinel; ReceiveState converts the player index sent
    /// on the wire back into this id.
    /// </summary>
    public ulong Rider = NoRider;
    /// <summary>
    /// Kept between 0 and 100; feeding and failed rides raise it, and Buck uses it as the percent
    /// chance to tame.
    /// </summary>
    public int Temper;
    public const ulong NoRider = ulong.MaxValue;
    /// <summary>
    /// -1 means not inherited or loaded; Strength trusts bornStrength only when above zero,
    /// HealthStat trusts bornHealth from zero up.
    /// </summary>
    private int bornStrength = -1, bornHealth = -1;
    /// <summary>
    /// Index into Dyes.Colors, or -1 for no carpet.
    /// </summary>
    public int Carpet = -1;
    /// <summary>
    /// Spits, Ate, Carpets and Joined are counters that this class only ever increases.
    /// </summary>
    public static int Spits;
    protected override string Sound => "llama";
    protected override bool Passive => true;
    protected override int Xp => 1;
    public static EnemyType PlainType, BabyType;
    private static Material sharedMat, decorMat;
    protected override bool CanMate(MinecraftMobAI other) => other is LlamaAI;
    /// <summary>Carrying strength: inherited from the parents, or else picked from the look.</summary>
    public int Strength => bornStrength > 0 ? bornStrength
        : 1 + (int)((LookId * 10723151780598845931UL >> 8) % (LookId * 10723151780598845931UL % 100 < 4 ? 5u : 3u));
    /// <summary>
    /// Uses the inherited or loaded health when set, otherwise a value derived from the look.
    /// </summary>
    public int HealthStat => bornHealth >= 0 ? bornHealth : McHealthOf(LookId);
    protected override string[] Foods => ["wheat", "hay_block"];
    protected override string[] TemptItems => ["hay_block"];
    /// <summary>
    /// Random.Range with ints excludes the top, so s falls in 1..max parent strength; parents of 2
    /// and 4 give 1 to 4, and with the 3% bonus can give 5.
    /// </summary>
    public void ServerInherit(LlamaAI a, LlamaAI b)
    {
        int s = Random.Range(0, Mathf.Max(a.Strength, b.Strength)) + 1;
        if (Random.value < 0.03f) s++;                // a small chance to outdo both parents
        bornStrength = Mathf.Clamp(s, 1, 5);
        bornHealth = Mathf.RoundToInt(HorseAI.Offspring(a.HealthStat, b.HealthStat, 15, 30));
        ServerSendLlama();
    }
    /// <summary>
    /// With no target client the stats go to everyone; unset stats are skipped so clients keep
    /// their look-derived values.
    /// </summary>
    private void ServerSendLlama(ulong? to = null)
    {
        void Send(byte key, byte val)
        { if (to.HasValue) BlockNet.ServerMobState(NetworkObjectId, key, val, to.Value); else BlockNet.ServerMobState(NetworkObjectId, key, val); }
        if (bornStrength > 0) Send(244, (byte)bornStrength);
        if (bornHealth >= 0) Send(246, (byte)bornHealth);
        // Sent as Carpet + 1 so that byte 0 decodes to -1, no carpet, in ReceiveState.
        if (Carpet >= 0) Send(245, (byte)(Carpet + 1));
    }
    /// <summary>
    /// Returns false without using the item when it is not food or when feeding changes nothing,
    /// such as a full-health, tamed adult at maximum temper.
    /// </summary>
    private bool ServerEat(PlayerControllerB p, StackItem held)
    {
        string key = held.ItemKey;
        float hp; int grow, temper;
        if (key == "wheat") { hp = 2; grow = 10; temper = 3; }
        else if (key == "hay_block") { hp = 10; grow = 90; temper = 6; }
        else return false;
        bool any = false, fed = false;
        // Only a tamed adult that is not already in love can breed on hay.
        if (key == "hay_block" && Tamed && !IsBaby && !InLove)
        {
            int born = AnimalCare.Born;
            ServerFeedToBreed(p, held);                                // ServerFeedToBreed consumes the item itself
            // A breeding feed shows as entering love or as the shared birth counter moving; either
            // way the item is already spent, so the !fed check below avoids taking a second one.
            fed = InLove || AnimalCare.Born != born;
            any |= fed;
        }
        int max = LookHp > 0 ? LookHp : 4;
        if (enemyHP < max)
        {
            // Healing builds up in fifths: wheat adds 0.4, so three feeds give 0.4, 0.8, then 1.2,
            // which heals 1 HP and keeps 0.2; hay adds 2 and heals 2 at once.
            healAcc += hp / 5f;
            int whole = Mathf.FloorToInt(healAcc);
            if (whole > 0) { enemyHP = Mathf.Min(max, enemyHP + whole); healAcc -= whole; }
            any = true;
        }
        if (IsBaby) { AgeUp(grow); any = true; }
        // An untamed llama gains temper from any food, even at full health; a tamed one only when
        // the food did something else.
        if (any || !Tamed) if (Temper < 100) { Temper = Mathf.Min(100, Temper + temper); any = true; }
        if (any && !fed)
        {
            held.ServerUseUp(p, 1);
            BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "llama.eat", 0.8f);
        }
        if (any) Ate++;
        return any;
    }
    public static int Ate;
    public static int Carpets, Joined;
    public LlamaAI CaravanHead, CaravanTail;
    private float caravanCheck;
    private float healAcc;
    /// <summary>Trader llamas walk up behind each other, nose to tail.</summary>
    private bool CaravanAI()
    {
        // A leashed or ridden llama is not part of a caravan.
        if (LeashedTo != NoRider || Rider != NoRider) { LeaveCaravan(); return false; }
        // Drop the llama ahead when it died, when the chain above no longer reaches a leashed
        // llama, or when it is over 40 blocks away.
        if (CaravanHead != null && (CaravanHead.isEnemyDead || !FirstLed(CaravanHead)
            || Vector3.Distance(CaravanHead.transform.position, transform.position) > 40 * BlockWorld.S)) LeaveCaravan();
        if (CaravanHead == null)
        {
            // Searching for a caravan to join runs at most about once a second.
            if ((caravanCheck -= AIIntervalTime) > 0) return false;
            caravanCheck = 1;
            // first look for the back of a caravan, then for a leashed llama to start one
            LlamaAI ahead = null; float best = float.MaxValue;
            // Pass 0 looks for the back of an existing caravan, a follower with no tail; pass 1
            // falls back to a leashed llama with no tail. Both search a box 9 blocks wide and 4
            // high.
            for (int rank = 0; rank < 2 && ahead == null; rank++)
                foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                    if (e is LlamaAI o && o != this && !o.isEnemyDead && o.CaravanTail == null)
                    {
                        Vector3 d = o.transform.position - transform.position;
                        if (Mathf.Abs(d.x) > 9 * BlockWorld.S || Mathf.Abs(d.z) > 9 * BlockWorld.S || Mathf.Abs(d.y) > 4 * BlockWorld.S) continue;
                        if (!(rank == 0 ? o.CaravanHead == null : o.LeashedTo == NoRider) && d.sqrMagnitude < best) { best = d.sqrMagnitude; ahead = o; }
                    }
            // best is a squared distance, so 4·S² rejects a candidate nearer than 2 blocks;
            // joining also needs a leashed llama up the chain and a chain shorter than 8.
            if (ahead == null || best < 4 * BlockWorld.S * BlockWorld.S || !FirstLed(ahead) || Length(ahead) >= 8) return false;
            CaravanHead = ahead; ahead.CaravanTail = this;
            Joined++;
        }
        // Caravan following replaces roaming, so any roaming search is stopped.
        if (currentSearch.inProgress) StopSearch(currentSearch);
        Vector3 to = CaravanHead.transform.position - transform.position;
        float d2 = to.magnitude;
        // A caravan that cannot keep up tears itself apart; walk close and move fast.
        agent.speed = RoamSpeed * (d2 > 26 * BlockWorld.S ? 3.0f : 2.1f);
        // Aims at a point 2 blocks short of the llama ahead, and stops once within that gap so it
        // does not push into it.
        if (d2 > 2 * BlockWorld.S) SetDestinationToPosition(transform.position + to.normalized * (d2 - 2 * BlockWorld.S));
        else if (agent.hasPath) agent.ResetPath();
        return true;
    }
    private static bool FirstLed(LlamaAI l)
    {
        // Walks up to 10 links toward the front, so a chain that loops back on itself still ends.
        for (int i = 0; l != null && i < 10; i++, l = l.CaravanHead) if (l.LeashedTo != NoRider) return true;
        return false;
    }
    /// <summary>
    /// Counts this llama and those ahead, capped at 10 for the same reason.
    /// </summary>
    private static int Length(LlamaAI l) { int n = 1; while (l.CaravanHead != null && n < 10) { l = l.CaravanHead; n++; } return n; }
    /// <summary>
    /// Only clears the head's tail when it still points here; this llama's own CaravanTail is left
    /// for its follower, which checks its head on each tick.
    /// </summary>
    private void LeaveCaravan()
    { if (CaravanHead != null && CaravanHead.CaravanTail == this) CaravanHead.CaravanTail = null; CaravanHead = null; }
    /// <summary>
    /// Caravans are driven on the server only; returning true there skips the normal roaming AI.
    /// </summary>
    protected override bool BusyAI() => IsServer && CaravanAI();
    /// <summary>Trader llamas always wear their decor; plain ones only with a carpet, whose colour
    /// picks the texture.</summary>
    private void ShowDecor()
    {
        Transform d = transform.Find("Model/Decor");
        if (d == null) return;
        bool on = Carpet >= 0 || TraderDecor;
        d.gameObject.SetActive(on);
        if (!on) return;
        // A carpet index outside Dyes.Colors falls back to the trader texture.
        string texture = Carpet >= 0 && Carpet < Dyes.Colors.Length
            ? $"entity/equipment/llama_body/{Dyes.Colors[Carpet]}" : "entity/equipment/llama_body/trader_llama";
        // The material name ends with the texture's file name, such as trader_llama, so each
        // carpet colour gets its own material.
        Material m = EntityModels.Material("LMC_LlamaDecor_" + texture.Substring(texture.LastIndexOf('/') + 1),
            texture, new Color(0.2f, 0.3f, 0.7f));
        foreach (MeshRenderer r in d.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = m;
    }
    protected virtual bool TraderDecor => true;
    /// <summary>
    /// Per-llama chest key: x comes from the low 24 bits of the network id, y from strength, 3 ×
    /// Strength below 5 and 0 at 5, so Strength 2 gives y = 6.
    /// </summary>
    public BlockKey ChestKey => new(250, 0, new Vector3Int((int)(NetworkObjectId & 0xFFFFFF), Strength >= 5 ? 0 : 3 * Strength, 0));
    public override BlockKey? Storage => HasChest ? ChestKey : null;
    /// <summary>
    /// Writes "tamed,chest,temper|s:strength:carpet:health" only when something needs keeping; it
    /// saves Strength, not bornStrength, so a look-derived strength becomes fixed after reloading.
    /// </summary>
    public override string SaveState() => Tamed || HasChest || bornStrength > 0 || Carpet >= 0
        ? $"{(Tamed ? 1 : 0)},{(HasChest ? 1 : 0)},{Temper}|s:{Strength}:{Carpet}:{bornHealth}" : null;
    public override void ServerSyncTo(ulong client)
    {
        if (HasChest) BlockNet.ServerMobState(NetworkObjectId, 241, 1, client);
        if (Tamed) BlockNet.ServerMobState(NetworkObjectId, 243, 1, client);
        ServerSendLlama(client);
    }
    public override void LoadState(string s)
    {
        // The stats tail is split off first so the comma fields before it parse on their own.
        int tail = (s ?? "").IndexOf("|s:");
        if (tail >= 0)
        {
            string[] p = s.Substring(tail + 3).Split(':');
            if (p.Length >= 3)
            {
                // A failed parse sets the field to 0; bornStrength 0 then means not set, while
                // Carpet 0 is the first dye.
                int.TryParse(p[0], out bornStrength);
                int.TryParse(p[1], out Carpet);
                int.TryParse(p[2], out bornHealth);
            }
            s = s.Substring(0, tail);
        }
        else if ((s ?? "").Split(',').Length >= 3 && s.Split(',')[1] == "1")
            // saves before any stat lived in the tail had a chest at highest grade; hold that
            bornStrength = 5;
        // Visuals and the stat broadcast run before the comma fields, so they do not depend on
        // Tamed or HasChest.
        ShowDecor();
        if (!IsBaby) LookHealth(4, HealthStat);
        ServerSendLlama();
        string[] f = (s ?? "").Split(',');
        // Fewer than three fields leaves tame, chest and temper at their defaults.
        if (f.Length < 3) return;
        Tamed = f[0] == "1"; HasChest = f[1] == "1"; int.TryParse(f[2], out Temper);
        // The server applies the chest flag to its own model through ReceiveState, then sends both
        // flags to clients.
        ReceiveState(241, (byte)(HasChest ? 1 : 0));
        BlockNet.ServerMobState(NetworkObjectId, 241, (byte)(HasChest ? 1 : 0));
        BlockNet.ServerMobState(NetworkObjectId, 243, (byte)(Tamed ? 1 : 0));
    }
    /// <summary>Ties the llama to a wandering trader so it follows on the trader's lead.</summary>
    public void ServerLeashToTrader(WanderingTraderAI t)
    {
        if (t == null) return;
        // TraderLeash marks a trader's lead; UseTip and ServerUse treat it apart from a player's
        // lead.
        LeashedTo = TraderLeash;
        LeashMob = t;
        BlockNet.ServerMobState(NetworkObjectId, 202, 0);
    }
    public override void OnNetworkSpawn() { base.OnNetworkSpawn(); ApplyLook(); }
    protected override void ApplyLook()
    {
        // HealthStat has to be ready here, since the look is applied when the llama spawns on the
        // network.
        LookHealth(4, HealthStat);
        // LookId mod 4 picks the coat, so a given look always has the same colour.
        Material mat = EntityModels.Material(
            $"LMC_Llama_{Coats[LookId % (ulong)Coats.Length]}", $"entity/llama/{Coats[LookId % (ulong)Coats.Length]}",
            new Color(0.8f, 0.75f, 0.6f));
        Transform model = transform.Find("Model");
        if (model == null) return;
        // Decor and chests keep their own materials; everything else takes the coat.
        foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            Transform up = r.transform; bool overlay = false;
            // Walks up to the model root so that any renderer under Decor or Chests keeps its
            // overlay material.
            while (up != null && up != model) { if (up.name is "Decor" or "Chests") { overlay = true; break; } up = up.parent; }
            if (!overlay) r.sharedMaterial = mat;
        }
        Transform chests = model.Find("Chests");
        if (chests != null) chests.gameObject.SetActive(HasChest);
        ShowDecor();
    }
    public override string UseTip(string heldKey)
    {
        // The order here matches ServerUse, which compares its checks against these exact strings.
        if (LeashedTo == TraderLeash) return "Take it off the lead";
        if (Rider != NoRider) return null;
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        if (Tamed && !HasChest && heldKey == "chest") return "Put a chest on it";
        // Moss carpets end in _carpet but are not dyes, so they are excluded.
        if (Tamed && !IsBaby && heldKey is not null && heldKey.EndsWith("_carpet")
            && heldKey != "moss_carpet" && heldKey != "pale_moss_carpet") return "Put the carpet on it";
        if (heldKey is "wheat" or "hay_block") return "Feed";
        if (Tamed && HasChest && local != null && local.isCrouching) return "Open its chest";
        return base.UseTip(heldKey) ?? (Tamed ? "Ride" : "Ride (tame it)");
    }
    public override void ServerUse(PlayerControllerB p, GrabbableObject held)
    {
        StackItem s = held as StackItem;
        if (LeashedTo == TraderLeash)
        {
            ServerUnleash(false);                                     // it walks where it pleases again
            BlockNet.ServerSound(transform.position + Vector3.up, "lead.break", 0.7f);
            return;
        }
        // Using the llama again while riding it gets the rider off.
        if (Rider == p.actualClientId) { ServerGetOff(); return; }
        if (Rider != NoRider) return;
        if (Tamed && !HasChest && s != null && s.ItemKey == "chest")
        {
            // Takes one chest directly through the stack count.
            s.ServerSetCount(s.Count - 1);
            HasChest = true;
            BlockNet.ServerMobState(NetworkObjectId, 241, 1);
            BlockNet.ServerSound(transform.position + Vector3.up, "llama.chest", 0.8f);
            return;
        }
        if (Tamed && HasChest && p.isCrouching)
        {
            // Message 242 carries the player index; only that player's client opens the chest UI.
            BlockNet.ServerMobState(NetworkObjectId, 242, (byte)p.playerClientId);
            return;
        }
        if (s != null && UseTip(s.ItemKey) == "Put the carpet on it")
        {
            // Strips "_carpet" to find the dye; red_carpet looks up "red" in Dyes.Colors.
            int dye = System.Array.IndexOf(Dyes.Colors, s.ItemKey.Substring(0, s.ItemKey.Length - "_carpet".Length));
            if (dye < 0) return;
            // An old carpet is dropped as an item before the new one replaces it.
            if (Carpet >= 0) ModItems.ServerSpawnPlainKeyedOrStack(Dyes.Colors[Carpet] + "_carpet", transform.position + Vector3.up);
            s.ServerUseUp(p, 1);
            Carpet = dye; Carpets++;
            BlockNet.ServerMobState(NetworkObjectId, 245, (byte)(dye + 1));
            BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "llama.swag", 0.8f);
            return;
        }
        if (s != null && s.ItemKey is "wheat" or "hay_block")
        {
            ServerEat(p, s);
            return;
        }
        if (s != null && (s.ItemKey == "lead" || UseTip(s.ItemKey) == "Feed"))
        {
            base.ServerUse(p, held);                                 // lead, or a llama fed to breed
            return;
        }
        // Anything else mounts the player; an untamed llama then gets a chance to buck them off.
        Rider = p.actualClientId;
        BlockNet.ServerMobState(NetworkObjectId, 240, (byte)p.playerClientId);
        if (!Tamed) StartCoroutine(Buck(p.actualClientId));
    }
    private IEnumerator Buck(ulong who)
    {
        // Gives up if the rider changed or the llama died during the 1.5 to 3 second wait.
        yield return new WaitForSeconds(Random.Range(1.5f, 3f));
        if (Rider != who || isEnemyDead) yield break;
        // Temper is the percent chance to tame: 0 never tames, 30 tames 30% of the time.
        if (Random.Range(0, 100) < Temper)
        {
            Tamed = true;
            BlockNet.ServerMobState(NetworkObjectId, 243, 1);
            BlockNet.ServerToast(who, "The llama accepts you.");
            yield break;
        }
        // Each throw adds 10 temper, so persistent riders tame it sooner.
        Temper = Mathf.Min(100, Temper + 10);
        ServerGetOff();
        BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "llama.angry", 0.8f);
    }
    private void ServerGetOff()
    {
        Rider = NoRider;
        BlockNet.ServerMobState(NetworkObjectId, 240, 255);
    }
    public override void ReceiveState(byte a, byte b)
    {
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        if (a == 240)
        {
            // Index 255, or one past the player list, means no rider.
            PlayerControllerB r = b < 255 && b < StartOfRound.Instance.allPlayerScripts.Length
                ? StartOfRound.Instance.allPlayerScripts[b] : null;
            Rider = r != null ? r.actualClientId : NoRider;
            // Only the local rider's client sets LlamaRiding.Llama; any other rider clears the
            // local seat.
            if (r != null && r == local) LlamaRiding.Llama = this;
            else if (LlamaRiding.Llama == this) LlamaRiding.GetOff();    // the local player no longer rides it
        }
        else if (a == 241)
        {
            HasChest = b != 0;
            Transform c = transform.Find("Model/Chests");
            if (c != null) c.gameObject.SetActive(HasChest);
        }
        else if (a == 242)
        {
            // Only the player named in the message opens the chest; the return skips the later
            // branches.
            if (local != null && b == local.playerClientId) ChestUI.Open(ChestKey);
            return;
        }
        else if (a == 243) Tamed = b != 0;
        else if (a == 244) bornStrength = b;
        else if (a == 245) { Carpet = b - 1; ShowDecor(); }
        else if (a == 246) { bornHealth = b; if (!IsBaby) LookHealth(4, bornHealth); }
    }
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // Counterattacks run on the server, after a live hit from a player.
        if (!IsServer || isEnemyDead || playerWhoHit == null) return;
        Vector3 d = playerWhoHit.transform.position - transform.position; d.y = 0;
        // Turns toward the attacker on the ground plane only; the length check skips a near-zero
        // direction when the player stands on the llama.
        if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d);
        Vector3 eye = transform.position + transform.forward * 0.6f + Vector3.up * 1.7f;
        // Aims 0.6 below the camera, toward the body rather than the eyes.
        Vector3 dir = (playerWhoHit.gameplayCamera.transform.position + Vector3.down * 0.6f - eye).normalized;
        BlockNet.ServerSnowball(eye, dir * 30f * BlockWorld.S, NetworkObjectId, 2);
        BlockNet.ServerSound(eye, "llama.spit", 0.8f);
        Spits++;
    }
    protected override void ServerDrops(Vector3 at)
    {
        if (IsBaby) return;       // babies drop nothing
        if (ModItems.ByKey.TryGetValue("leather", out Item leather))
        {
            // Integer Random.Range excludes 3, so 0 to 2 leather drops.
            int n = Random.Range(0, 3);                                       // 0-2 leather
            if (n > 0) ModItems.ServerSpawnStack(leather, n, at);
        }
        if (Carpet >= 0) ModItems.ServerSpawnPlainKeyedOrStack(Dyes.Colors[Carpet] + "_carpet", at);
        if (HasChest)
        {
            if (ModItems.ByKey.TryGetValue("chest", out Item chest)) ModItems.ServerSpawnStack(chest, 1, at);
            Chests.Contents c = Chests.Of(ChestKey);
            // Chest contents spill at the death spot and the stored entry is removed.
            if (c != null) { Chests.SpawnContents(c, at); Chests.All.Remove(ChestKey); }
        }
    }
    public static void Register()
    {
        // The trader type uses LlamaAI with its decor; the plain type uses PlainLlamaAI.
        Type = Register<LlamaAI>("TraderLlama", "Trader Llama", "A wandering trader's llama",
            rarity: 0, hp: 4, height: 1.9f, maxCount: 4, speed: 1.4f, BuildModel);
        PlainType = Register<PlainLlamaAI>("Llama", "Llama", "A llama: hay breeds it",
            rarity: 0, hp: 4, height: 1.9f, maxCount: 4, speed: 1.4f, BuildModel);
        BabyType = RegisterBaby<PlainLlamaAI>(PlainType, "BabyLlama", "Young Llama", hp: 4,
            height: 1f, speed: 1.4f, b =>
            {
                BuildModel(b);
                b.localScale = Vector3.one * 0.5f;
            });
        // Trader llamas also breed the plain baby type.
        AnimalCare.BabyOf[Type] = BabyType;
    }
    private static readonly string[] Coats = ["creamy", "white", "brown", "gray"];
    private static void BuildModel(Transform parent)
    {
        // One model unit is 1/16 of a block, so parts are given in those units.
        float k = 0.0625f * BlockWorld.S;
        if (sharedMat == null) sharedMat = EntityModels.Material("LMC_Llama", "entity/llama/creamy", new Color(0.8f, 0.75f, 0.6f));
        Build(parent, k, sharedMat);
        if (decorMat == null) decorMat = EntityModels.Material("LMC_TraderLlamaDecor", "entity/equipment/llama_body/trader_llama", new Color(0.2f, 0.3f, 0.7f));
        // Decor is a second copy of the body, scaled 1.04 and moved slightly down, hidden or shown
        // by ShowDecor.
        Transform dress = new GameObject("Decor").transform;
        dress.SetParent(parent, false);
        dress.localScale = Vector3.one * 1.04f;                       // outside the body so it never z-fights
        dress.localPosition = new Vector3(0, -12 * k * 0.04f, 0);
        Build(dress, k, decorMat);
        Transform box = new GameObject("Chests").transform;
        box.SetParent(parent, false);
        // Two chest boxes, one per flank at x ±7.5; both stay hidden until HasChest shows them.
        foreach (float s in new[] { 7.5f, -7.5f })
            EntityModels.Part(box, "ChestBox", new Vector3(s, 15, -2), new Vector3(3, 8, 8), 45, 28, k, sharedMat);
        box.gameObject.SetActive(false);
    }
    private static void Build(Transform parent, float k, Material mat)
    {
        Transform head = new GameObject("Head").transform;
        head.SetParent(parent, false);
        // Each part is placed in model units and scaled by k into world size.
        head.localPosition = new Vector3(0, 17, 6) * k;
        EntityModels.Part(head, "Snout", new Vector3(0, 12, 5.5f), new Vector3(4, 4, 9), 0, 0, k, mat);
        EntityModels.Part(head, "Neck", new Vector3(0, 7, 3), new Vector3(8, 18, 6), 0, 14, k, mat);
        EntityModels.Part(head, "EarL", new Vector3(2.5f, 17.5f, 3), new Vector3(3, 3, 2), 17, 0, k, mat);
        EntityModels.Part(head, "EarR", new Vector3(-2.5f, 17.5f, 3), new Vector3(3, 3, 2), 17, 0, k, mat);
        Transform bp = new GameObject("BodyPivot").transform;
        bp.SetParent(parent, false);
        bp.localPosition = new Vector3(0, 19, -2) * k;
        // The body pivot is turned 90° about x so the body box lies along the llama.
        bp.localRotation = Quaternion.Euler(90, 0, 0);
        EntityModels.Part(bp, "Body", new Vector3(0, 1, 2), new Vector3(12, 18, 10), 29, 0, k, mat);
        foreach ((string n, float x, float z) in new[] { ("LegL", 3.5f, 5f), ("LegR", -3.5f, 5f),
            ("LegBL", 3.5f, -6f), ("LegBR", -3.5f, -6f) })
        {
            Transform leg = new GameObject(n).transform;
            leg.SetParent(parent, false);
            leg.localPosition = new Vector3(x, 14, z) * k;
            EntityModels.Part(leg, "Leg", new Vector3(0, -7, 0), new Vector3(4, 14, 4), 29, 29, k, mat);
        }
    }
}

/// <summary>The plain llama: the same animal without the trader decor.</summary>
public class PlainLlamaAI : LlamaAI
{
    protected override bool TraderDecor => false;
}

/// <summary>
/// Harmony patches on the player class that seat the local rider and let crouching ask to get off.
/// </summary>
[HarmonyPatch]
public static class LlamaRiding
{
    /// <summary>The llama the local player is sitting on, if any.</summary>
    public static LlamaAI Llama;

    /// <summary>Puts the local player down beside the llama.</summary>
    public static void GetOff()
    {
        PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
        LlamaAI l = Llama;
        // The seat is cleared before the player moves, so Sit stops pinning them in place.
        Llama = null;
        if (p == null) return;
        p.disableMoveInput = false;
        // Sets the player 1.4 to the llama's right and slightly up, beside it rather than inside
        // it.
        if (l != null) p.TeleportPlayer(l.transform.position + l.transform.right * 1.4f + Vector3.up * 0.2f, false);
    }

    /// <summary>Crouching asks the server to let the rider off.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed"), HarmonyPrefix]
    private static bool CrouchOff(PlayerControllerB __instance)
    {
        // Returning true lets a normal crouch run; returning false below replaces it with a
        // request to the server.
        if (Llama == null || __instance != GameNetworkManager.Instance?.localPlayerController) return true;
        BlockNet.RequestAnimal(Llama.NetworkObjectId);
        return false;
    }

    /// <summary>Sits the player on the llama after every move they make that frame, so camera and nav see
    /// them up there.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
    private static void Sit(PlayerControllerB __instance)
    {
        PlayerControllerB p = __instance;
        LlamaAI l = Llama;
        if (l == null || p != GameNetworkManager.Instance?.localPlayerController) return;
        // A death on either side ends the ride.
        if (l.isEnemyDead || p.isPlayerDead) { GetOff(); return; }
        p.disableMoveInput = true;                  // the llama does the moving
        // Seat height is 19 model units up, less 0.9 for the player's pivot.
        p.transform.position = l.transform.position + Vector3.up * (19 * 0.0625f * BlockWorld.S - 0.9f);
        // The fall values are zeroed each frame, so the pinned height does not add up as a fall.
        p.fallValue = 0; p.fallValueUncapped = 0;
    }
}
