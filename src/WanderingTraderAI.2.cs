/*
 * Adds a wandering trader mob that the server may spawn after a level is generated, with two
 * llamas leashed to it, plus the llama mob itself and the local player's riding of it. Each trader
 * builds its offer list in Start from a random generator seeded by its network id. No offer list
 * is sent over the network; clients and the server refer to offers by their index in that list.
 * Trades and llama actions run on the server, which broadcasts a state code and a byte through
 * BlockNet.ServerMobState, and each client's ReceiveState applies them. LlamaRiding then pins the
 * local rider to the llama every frame until the llama or player dies or a dismount arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace LethalMinecraft;

[HarmonyPatch]
public class WanderingTraderAI : MinecraftMobAI
{
    public static EnemyType Type;
    /// <summary>
    /// Filled only in Start; an index into this list is what ServerTrade, the 231-based state codes
    /// and the trade UI share.
    /// </summary>
    public readonly List<Offer> Offers = new();
    /// <summary>
    /// A negative value means the configured WanderingTraderChance is used; any value of zero or
    /// more overrides it in Landed.
    /// </summary>
    public static float DevChance = -1;

    public const string Emerald = "scrap_emerald_ore";

    /// <summary>
    /// Each entry means: the player hands over giveN of give, receives getN of get, and the offer
    /// can be used uses times. Every entry here costs emeralds.
    /// </summary>
    private static readonly (string give, int giveN, string get, int getN, int uses)[] Sells =
    {
        (Emerald, 1, "sand", 8, 8),
        (Emerald, 1, "red_sand", 4, 6),
        (Emerald, 1, "vine", 3, 12),
        (Emerald, 1, "sugar_cane", 1, 8),
        (Emerald, 1, "pumpkin", 1, 4),
        (Emerald, 4, "slime_ball", 1, 5),
        (Emerald, 1, "gunpowder", 1, 8),
        (Emerald, 2, "glowstone", 1, 5),
        (Emerald, 1, "pumpkin_seeds", 1, 12),
        (Emerald, 3, "ice", 1, 6),
        (Emerald, 1, "wheat_seeds", 1, 12),
        (Emerald, 1, "carrot", 1, 12)
    };

    /// <summary>
    /// The reverse direction: each of these pays out one emerald.
    /// </summary>
    private static readonly (string give, int giveN, string get, int getN, int uses)[] Buys =
    {
        ("potion_water", 1, Emerald, 1, 2),
        ("baked_potato", 4, Emerald, 1, 2),
        ("hay_block", 1, Emerald, 1, 2)
    };

    protected override string Sound => "trader";
    protected override bool Passive => true;
    protected override int Xp => 0;

    protected override float RoamSpeed => 1.6f;

    public override void Start()
    {
        SetEnemyOutside(true);
        base.Start();
        // The seed multiplies the network id by a constant and reduces it modulo int.MaxValue, so
        // every peer with the same id gets the same shuffle. For example, id 1 gives 2654435761 -
        // 2147483647 = 506952114. Five sells and two buys are picked, and pairs whose key is
        // missing from ModItems.ByKey are dropped, so a trader has at most seven offers.
        var rng = new System.Random((int)(NetworkObjectId * 2654435761UL % int.MaxValue));
        foreach (var (give, giveN, get, getN, uses) in Sells.OrderBy(_ => rng.Next()).Take(5)
                     .Concat(Buys.OrderBy(_ => rng.Next()).Take(2)))
            if (ModItems.ByKey.ContainsKey(give) && ModItems.ByKey.ContainsKey(get))
                Offers.Add(new Offer { Give = give, GiveN = giveN, Get = get, GetN = getN, Uses = uses });
    }

    public override string UseTip(string heldKey) => "Trade";

    /// <summary>
    /// Using the trader does not trade. It broadcasts code 230 with the user's slot, so only that
    /// player's client opens the trade window.
    /// </summary>
    public override void ServerUse(PlayerControllerB p, GrabbableObject held) =>
        BlockNet.ServerMobState(NetworkObjectId, 230, (byte)p.playerClientId);

    /// <summary>
    /// Code 230 opens the window when b is this client's slot. Codes 231 to 246 set the remaining
    /// uses of offer a - 231 to b. Indices past the local list are ignored.
    /// </summary>
    public override void ReceiveState(byte a, byte b)
    {
        if (a == 230)
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p != null && b == (byte)p.playerClientId) TradeUI.Open(this);
        }
        else if (a >= 231 && a < 231 + 16 && a - 231 < Offers.Count)
        {
            Offers[a - 231].Uses = b;
            TradeUI.Changed(this);
        }
    }

    public void ServerTrade(ulong sender, int index)
    {
        var p = ServerLogic.PlayerFor(sender);
        // The checks run in this order: the player resolves, the index is valid and the trader is
        // alive. Then the offer has uses left and the player is within 6 units.
        if (p == null || index < 0 || index >= Offers.Count || isEnemyDead) return;
        var o = Offers[index];
        if (o.Uses <= 0 || Vector3.Distance(p.transform.position, transform.position) > 6f) return;
        // If the hotbar lacks the payment, only a toast is sent and nothing else changes.
        if (!Inventory.ServerTakeFromHotbar(p, o.Give, o.GiveN))
        {
            BlockNet.ServerToast(sender, $"It wants {o.GiveN} {Crafting.NameOf(o.Give)}.");
            return;
        }

        Inventory.ServerSpawnFor(sender, o.Get, o.GetN);
        o.Uses--;
        // Offer 0 goes out as code 231 with the new count. A use count above 255 would not fit the
        // byte, but the tables stay at 12 or less.
        BlockNet.ServerMobState(NetworkObjectId, (byte)(231 + index), (byte)o.Uses);
        BlockNet.ServerSound(transform.position + Vector3.up * 1.6f, "trader.yes", 0.8f);
        BlockNet.ServerXp(sender, 1);
        // Spawned and Trades are static, so they count across every trader.
        Trades++;
    }

    /// <summary>
    /// Left empty, so a dead trader drops nothing.
    /// </summary>
    protected override void ServerDrops(Vector3 at)
    {
    }

    public static void Register()
    {
        Type = Register<WanderingTraderAI>("WanderingTrader", "Wandering Trader", "Trades for emeralds",
            0, 4, 1.95f, 2, 1.6f, BuildModel, true, 0.6f, false);
        // Registering the llama here is what gives LlamaAI.Type a value before ServerSpawnNear
        // reads it.
        LlamaAI.Register();
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    [HarmonyPostfix]
    private static void Landed(RoundManager __instance)
    {
        if (Type == null || !BlockNet.IsServer || TerrainCarver.AtCompany) return;
        var chance = DevChance >= 0 ? DevChance : Plugin.WanderingTraderChance.Value;
        if (Random.value >= chance) return;
        __instance.StartCoroutine(SpawnLater());
    }

    private static IEnumerator SpawnLater()
    {
        // The trader arrives 12 seconds after landing, placed relative to the elevator's position
        // at that moment.
        yield return new WaitForSeconds(12f);
        if (ServerSpawnNear(StartOfRound.Instance.elevatorTransform.position))
            Plugin.Log.LogInfo("[trader] a wandering trader came, with two llamas");
    }

    public static int Spawned, Trades;

    /// <summary>Spawns the trader on the navmesh 15-40 units away, with two
    /// llamas leashed to him.</summary>
    public static bool ServerSpawnNear(Vector3 near)
    {
        // Makes up to 20 tries. Each picks a random heading and a distance of 15 to 40, then snaps
        // to the navmesh within 6 units, rejecting points below y = -100. If all tries fail,
        // nothing spawns and the method returns false.
        for (var i = 0; i < 20; i++)
        {
            var target = near + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(15f, 40f);
            if (!NavMesh.SamplePosition(target, out var hit, 6f, NavMesh.AllAreas) || hit.position.y < -100f) continue;
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            var trader = RoundManager.Instance.SpawnEnemyGameObject(hit.position, Random.Range(0f, 360f), -1, Type);
            Spawned++;
            if (LlamaAI.Type != null)
                for (var c = 0; c < 2; c++)
                {
                    // The offsets are world-axis, not turned with the trader: one llama goes at
                    // +1.5 x and one at -1.5 x, both at -1.5 z. A llama whose network objects do
                    // not resolve stays unleashed.
                    var llama = RoundManager.Instance.SpawnEnemyGameObject(
                        hit.position + new Vector3(c == 0 ? 1.5f : -1.5f, 0f, -1.5f), 0f, -1, LlamaAI.Type);
                    if (llama.TryGet(out var llamaNet) && llamaNet.GetComponent<LlamaAI>() is { } llamaAi
                                                       && trader.TryGet(out var traderNet))
                        llamaAi.ServerLeashToTrader(traderNet.GetComponent<WanderingTraderAI>());
                }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Created on the first build and then shared by every trader model.
    /// </summary>
    private static Material sharedMat;

    /// <summary>Blue robe; the arms fold across the chest.</summary>
    private static void BuildModel(Transform parent)
    {
        // k turns model pixels into world units, at one sixteenth of BlockWorld.S per pixel; the
        // head's 24 pixels are 1.5 S.
        var k = 0.0625f * BlockWorld.S;
        if (sharedMat == null)
            sharedMat = EntityModels.Material("LMC_WanderingTrader", "entity/wandering_trader",
                new Color(0.2f, 0.3f, 0.6f));

        var head = new GameObject("Head").transform;
        head.SetParent(parent, false);
        head.localPosition = new Vector3(0f, 24f, 0f) * k;
        EntityModels.Part(head, "Skull", new Vector3(0f, 5f, 0f), new Vector3(8f, 10f, 8f), 0, 0, k, sharedMat);
        EntityModels.Part(head, "Nose", new Vector3(0f, 1f, 5f), new Vector3(2f, 4f, 2f), 24, 0, k, sharedMat);
        EntityModels.Part(parent, "Body", new Vector3(0f, 18f, 0f), new Vector3(8f, 12f, 6f), 16, 20, k, sharedMat);
        var robe = EntityModels.Part(parent, "Robe", new Vector3(0f, 15f, 0f), new Vector3(8f, 18f, 6f), 0, 38, k, sharedMat);
        // Grows the 8x18x6 robe box to 9x19x7 so it sits just outside the body.
        robe.transform.localScale = new Vector3(1.125f, 1.0555556f, 7f / 6f);

        var folded = new GameObject("Folded").transform;
        folded.SetParent(parent, false);
        folded.localPosition = new Vector3(0f, 21f, 1f) * k;
        // Tilting the group -43 degrees about x lays the arms and hands across the chest.
        folded.localRotation = Quaternion.Euler(-43f, 0f, 0f);
        EntityModels.Part(folded, "ArmL", new Vector3(6f, -2f, 0f), new Vector3(4f, 8f, 4f), 44, 22, k, sharedMat);
        EntityModels.Part(folded, "ArmR", new Vector3(-6f, -2f, 0f), new Vector3(4f, 8f, 4f), 44, 22, k, sharedMat);
        EntityModels.Part(folded, "Hands", new Vector3(0f, -4f, 0f), new Vector3(8f, 4f, 4f), 40, 38, k, sharedMat);

        foreach (var (side, ox) in new[] { ("LegL", 2f), ("LegR", -2f) })
        {
            var leg = new GameObject(side).transform;
            leg.SetParent(parent, false);
            leg.localPosition = new Vector3(ox, 12f, 0f) * k;
            EntityModels.Part(leg, "Leg", new Vector3(0f, -6f, 0f), new Vector3(4f, 12f, 4f), 0, 22, k, sharedMat);
        }
    }

    /// <summary>
    /// Offer is a class, so ServerTrade's decrement and ReceiveState's write change the entry held
    /// in Offers.
    /// </summary>
    public class Offer
    {
        public string Give;
        public int GiveN;
        public string Get;
        public int GetN;
        public int Uses;
    }
}

/// <summary>A trader's llama, leashed to him by the server; it can be tamed,
/// ridden and given a chest.</summary>
public class LlamaAI : MinecraftMobAI
{
    public static EnemyType Type;
    public bool Tamed;
    public bool HasChest;
    /// <summary>
    /// Temper is the percent chance that the next taming attempt succeeds. It starts at 0 and rises
    /// by 10 per failure, up to 100.
    /// </summary>
    public int Temper;
    /// <summary>
    /// Holds the rider's actualClientId, or NoRider (ulong.MaxValue) when nobody rides.
    /// </summary>
    public ulong Rider = ulong.MaxValue;
    public const ulong NoRider = ulong.MaxValue;
    public static int Spits;
    private static readonly string[] Coats = { "creamy", "white", "brown", "gray" };

    protected override string Sound => "llama";
    protected override bool Passive => true;
    protected override int Xp => 1;

    /// <summary>Off the world grid: a key of its own for its chest storage.</summary>
    public BlockKey ChestKey =>
        new(250, 0, new Vector3Int((int)(NetworkObjectId & 0xFFFFFF), 0, 0));

    /// <summary>Server: leash this llama to the trader.</summary>
    public void ServerLeashToTrader(WanderingTraderAI t)
    {
        if (t == null) return;
        LeashedTo = TraderLeash;
        LeashMob = t;
        // State 202 is left to the base mob's ReceiveState.
        BlockNet.ServerMobState(NetworkObjectId, 202, 0);
    }

    /// <summary>Recolours the body to one of four coats picked by network id;
    /// the decor and the chests keep their own material.</summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // The coat is the id modulo 4; id 6 gives "brown". The same coat is picked on every peer
        // without any message.
        var mat = EntityModels.Material("LMC_Llama_" + Coats[NetworkObjectId % 4], "entity/llama/" + Coats[NetworkObjectId % 4], new Color(0.8f, 0.75f, 0.6f));
        var model = transform.Find("Model");
        if (model == null) return;
        foreach (var part in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            var t = part.transform;
            var inside = false;
            // Walks up the parents to the model root, so a renderer anywhere under Decor or Chests
            // keeps its own material.
            while (t != null && t != model)
            {
                if (t.name == "Decor" || t.name == "Chests") inside = true;
                t = t.parent;
            }

            if (!inside) part.sharedMaterial = mat;
        }

        var chests = model.Find("Chests");
        // Chest visibility is synced to HasChest here as well as on code 241.
        if (chests != null) chests.gameObject.SetActive(HasChest);
    }

    public override string UseTip(string heldKey)
    {
        // The checks follow the same order as ServerUse, so the tip shown matches what a use will
        // do.
        if (LeashedTo == TraderLeash) return "Take it off the lead";
        if (Rider != ulong.MaxValue) return null;
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (Tamed && !HasChest && heldKey == "chest") return "Put a chest on it";
        if (Tamed && HasChest && p != null && p.isCrouching) return "Open its chest";
        var t = base.UseTip(heldKey);
        return t ?? (Tamed ? "Ride" : "Ride (tame it)");
    }

    public override void ServerUse(PlayerControllerB p, GrabbableObject held)
    {
        // held2 is null for anything that is not a stack item, which rules out the chest, lead and
        // food branches.
        var held2 = held as StackItem;
        if (LeashedTo == TraderLeash)
        {
            ServerUnleash(false);
            BlockNet.ServerSound(transform.position + Vector3.up, "lead.break", 0.7f);
            return;
        }

        // The current rider using her again gets off.
        if (Rider == p.actualClientId)
        {
            ServerGetOff();
            return;
        }

        if (Rider != ulong.MaxValue) return;
        if (Tamed && !HasChest && held2 != null && held2.ItemKey == "chest")
        {
            // The chest is put on, not dropped: the block appears on its back.
            held2.ServerSetCount(held2.Count - 1);
            HasChest = true;
            BlockNet.ServerMobState(NetworkObjectId, 241, 1);
            return;
        }

        if (Tamed && HasChest && p.isCrouching)
        {
            BlockNet.ServerMobState(NetworkObjectId, 242, (byte)p.playerClientId);
            return;
        }

        // Food and a lead go to the common mob handling; otherwise she is mounted.
        if (held2 != null && (held2.ItemKey == "lead" || UseTip(held2.ItemKey) == "Feed"))
        {
            base.ServerUse(p, held);
            return;
        }

        // The broadcast carries the player's slot (playerClientId), while Rider keeps
        // actualClientId. ReceiveState turns the slot back into a player.
        Rider = p.actualClientId;
        BlockNet.ServerMobState(NetworkObjectId, 240, (byte)p.playerClientId);
        if (!Tamed) StartCoroutine(Buck(p.actualClientId));
    }

    // Taming: staying on is the test. Success tames her for good;
    // each failure raises the odds for the next try.
    private IEnumerator Buck(ulong who)
    {
        yield return new WaitForSeconds(Random.Range(1.5f, 3f));
        if (Rider != who || isEnemyDead) yield break;
        if (Random.Range(0, 100) < Temper)
        {
            Tamed = true;
            BlockNet.ServerMobState(NetworkObjectId, 243, 1);
            BlockNet.ServerToast(who, "The llama accepts you.");
        }
        else
        {
            Temper = Mathf.Min(100, Temper + 10);
            ServerGetOff();
            BlockNet.ServerSound(transform.position + Vector3.up * 1.5f, "llama.angry", 0.8f);
        }
    }

    private void ServerGetOff()
    {
        Rider = ulong.MaxValue;
        // The byte 255 stands for no rider, since slot 255 is never looked up.
        BlockNet.ServerMobState(NetworkObjectId, 240, 255);
    }

    public override void ReceiveState(byte a, byte b)
    {
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (a == 240)
        {
            // A slot of 255 or past the player array clears the rider.
            var p = b < 255 && b < StartOfRound.Instance.allPlayerScripts.Length
                ? StartOfRound.Instance.allPlayerScripts[b]
                : null;
            Rider = p != null ? p.actualClientId : NoRider;
            // Only the local rider's client sets LlamaRiding.Llama. The client that was riding
            // this llama runs GetOff once the rider changes.
            if (p != null && p == local)
                LlamaRiding.Llama = this;
            else if (LlamaRiding.Llama == this)
                LlamaRiding.GetOff();
        }
        else if (a == 241)
        {
            HasChest = b != 0;
            var chests = transform.Find("Model/Chests");
            if (chests != null) chests.gameObject.SetActive(HasChest);
        }
        else if (a == 242)
        {
            // Only the player whose slot matches opens the chest, using the key derived from this
            // llama's id.
            if (local != null && b == (byte)local.playerClientId) ChestUI.Open(ChestKey);
        }
        else if (a == 243)
            Tamed = b != 0;
    }

    /// <summary>When hit, she spits at whoever hit her.</summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // The spit is fired on the server only, after the base hit has been applied, and skipped
        // when no player hit her.
        if (!IsServer || isEnemyDead || playerWhoHit == null) return;
        var mouth = transform.position + transform.forward * 0.6f + Vector3.up * 1.7f;
        // A snowball leaves from a point 0.6 forward and 1.7 up, heading at the hitter's camera at
        // speed 16.
        BlockNet.ServerSnowball(mouth, (playerWhoHit.gameplayCamera.transform.position - mouth).normalized * 16f,
            NetworkObjectId);
        Spits++;
    }

    protected override void ServerDrops(Vector3 at)
    {
        // 0-2 leather, and the chest she had strapped on.
        if (ModItems.ByKey.TryGetValue("leather", out var leather))
        {
            // The integer Random.Range excludes its top, so n is 0, 1 or 2.
            var n = Random.Range(0, 3);
            if (n > 0) ModItems.ServerSpawnStack(leather, n, at);
        }

        if (HasChest)
        {
            if (ModItems.ByKey.TryGetValue("chest", out var chest))
                ModItems.ServerSpawnStack(chest, 1, at);
            if (Chests.Of(ChestKey) is { } contents)
            {
                // A llama's chest is not a world chest; its contents spill all.
                Chests.SpawnContents(contents, at);
                // The key's entry is removed after spilling, so the storage does not outlive her.
                Chests.All.Remove(ChestKey);
            }
        }
    }

    public static void Register()
    {
        Type = Register<LlamaAI>("TraderLlama", "Trader Llama", "A wandering trader's llama",
            0, 4, 1.9f, 4, 1.4f, BuildModel, true, 1f, false);
    }

    private static Material sharedMat, decorMat;

    /// <summary>The llama model, the trader-llama's blue decor shell and a
    /// chest rack that stays hidden until she carries one.</summary>
    private static void BuildModel(Transform parent)
    {
        var k = 0.0625f * BlockWorld.S;
        if (sharedMat == null)
            sharedMat = EntityModels.Material("LMC_Llama", "entity/llama/creamy",
                new Color(0.8f, 0.75f, 0.6f));
        // The body starts with the creamy material; OnNetworkSpawn later swaps in the coat for
        // that llama.
        Build(parent, k, sharedMat);

        if (decorMat == null)
            decorMat = EntityModels.Material("LMC_TraderLlamaDecor",
                "entity/equipment/llama_body/trader_llama", new Color(0.2f, 0.3f, 0.7f));
        var decor = new GameObject("Decor").transform;
        decor.SetParent(parent, false);
        decor.localScale = Vector3.one * 1.04f;
        // The decor is the same geometry scaled by 1.04 about the parent, lowered by 4% of 12
        // pixels, so it wraps the body as a shell.
        decor.localPosition = new Vector3(0f, -12f * k * 0.04f, 0f);
        Build(decor, k, decorMat);

        // The chest rack: 3x8x8 boxes hung each side.
        var chests = new GameObject("Chests").transform;
        chests.SetParent(parent, false);
        // One 3x8x8 box hangs at x = 7.5 and one at x = -7.5 pixels. Both stay inactive until
        // HasChest is set.
        foreach (var side in new[] { 7.5f, -7.5f })
            EntityModels.Part(chests, "ChestBox", new Vector3(side, 15f, -2f), new Vector3(3f, 8f, 8f), 45, 28, k,
                sharedMat);
        chests.gameObject.SetActive(false);
    }

    private static void Build(Transform parent, float k, Material mat)
    {
        // G returns its argument unchanged, so each size passes through as written.
        Vector3 G(Vector3 v) => v;
        var head = new GameObject("Head").transform;
        head.SetParent(parent, false);
        head.localPosition = new Vector3(0f, 17f, 6f) * k;
        EntityModels.Part(head, "Snout", new Vector3(0f, 12f, 5.5f),
            G(new Vector3(4f, 4f, 9f)), 0, 0, k, mat);
        EntityModels.Part(head, "Neck", new Vector3(0f, 7f, 3f),
            G(new Vector3(8f, 18f, 6f)), 0, 14, k, mat);
        EntityModels.Part(head, "EarL", new Vector3(2.5f, 17.5f, 3f),
            G(new Vector3(3f, 3f, 2f)), 17, 0, k, mat);
        EntityModels.Part(head, "EarR", new Vector3(-2.5f, 17.5f, 3f),
            G(new Vector3(3f, 3f, 2f)), 17, 0, k, mat);
        var body = new GameObject("BodyPivot").transform;
        body.SetParent(parent, false);
        body.localPosition = new Vector3(0f, 19f, -2f) * k;
        // The pivot turns 90 degrees about x, so the body box's 18-pixel length runs along z.
        body.localRotation = Quaternion.Euler(90f, 0f, 0f);
        EntityModels.Part(body, "Body", new Vector3(0f, 1f, 2f),
            G(new Vector3(12f, 18f, 10f)), 29, 0, k, mat);
        foreach (var (side, ox, z) in new[]
                 { ("LegL", 3.5f, 5f), ("LegR", -3.5f, 5f), ("LegBL", 3.5f, -6f), ("LegBR", -3.5f, -6f) })
        {
            var leg = new GameObject(side).transform;
            leg.SetParent(parent, false);
            leg.localPosition = new Vector3(ox, 14f, z) * k;
            EntityModels.Part(leg, "Leg", new Vector3(0f, -7f, 0f), G(new Vector3(4f, 14f, 4f)), 29, 29, k, mat);
        }
    }
}

/// <summary>Riding a llama: the local player is held on her back with
/// movement input disabled; crouching asks to get off.</summary>
[HarmonyPatch]
public static class LlamaRiding
{
    /// <summary>
    /// Set by LlamaAI.ReceiveState when the local player becomes the rider, and cleared by GetOff.
    /// </summary>
    public static LlamaAI Llama;

    /// <summary>Dismount: you land beside her, on her right side.</summary>
    public static void GetOff()
    {
        var local = GameNetworkManager.Instance?.localPlayerController;
        var h = Llama;
        // Llama is cleared before the teleport, so later frames of Sit stop pinning the player.
        Llama = null;
        if (local == null) return;
        local.disableMoveInput = false;
        if (h != null)
            local.TeleportPlayer(h.transform.position + h.transform.right * 1.4f + Vector3.up * 0.2f);
    }

    // While riding, crouching asks the server to let you off instead.
    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed"), HarmonyPrefix]
    private static bool CrouchOff(PlayerControllerB __instance)
    {
        if (Llama == null || __instance != GameNetworkManager.Instance?.localPlayerController) return true;
        BlockNet.RequestAnimal(Llama.NetworkObjectId);
        // Returning false skips the game's crouch, so the player does not crouch while mounted.
        return false;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
    private static void Sit(PlayerControllerB __instance)
    {
        var local = __instance;
        var l = Llama;
        if (l == null || local != GameNetworkManager.Instance?.localPlayerController) return;
        // A dead llama or dead rider ends the ride on this client without waiting for the server.
        if (l.isEnemyDead || local.isPlayerDead)
        {
            GetOff();
            return;
        }

        local.disableMoveInput = true;
        // Runs every LateUpdate, so the rider stays with the moving llama. The height is 19 pixels
        // minus 0.9; with S of 1 that is 1.1875 - 0.9 = 0.2875 above her origin.
        local.transform.position = l.transform.position + Vector3.up * (19f * 0.0625f * BlockWorld.S - 0.9f);
        // Zeroing both fall values keeps the fall counters from building up while the player is
        // held in the air.
        local.fallValue = 0f;
        local.fallValueUncapped = 0f;
    }
}
