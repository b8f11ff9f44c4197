/*
 * A passive mob that appears near the ship on some landings with two llamas leashed to him, and
 * trades items for emeralds. Start builds his offers from three tables, seeded from the network
 * id. ServerUse tells one client to open the trade window. ServerTrade does the swap on the server
 * and pushes each offer's remaining uses to clients as mob-state messages, which ReceiveState
 * applies. On the server, BusyAI makes him leave once his time is up and nobody has traded for 30
 * seconds, starts the drink that toggles invisibility at dusk and dawn, and overrides roaming with
 * short flights from pillagers and zombies. A Harmony postfix on level generation rolls the spawn
 * chance and, after a delay, places him and the llamas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft;

// The wandering trader: comes down to the moon with two llamas. He trades a random pick of offers each visit,
// drinks a potion of invisibility when night falls, drinks milk when the light comes back, runs from pillagers
// and zombies that come near, and lets go of the llamas when he dies.
[HarmonyPatch]
public class WanderingTraderAI : MinecraftMobAI
{
    /// <summary>Dev menu: 0..1 chance per landing to come; negative is the config's.</summary>
    public static float DevChance = -1f;

    /// <summary>Dev menu: seconds before he leaves again; zero or less is the default.</summary>
    public static float DevDespawnSeconds = -1f;

    /// <summary>
    /// The offers for this visit, built once in Start. Their order is the index used by ServerTrade
    /// and by the mob-state kinds 231 onwards.
    /// </summary>
    public readonly List<Offer> Offers = new();

    /// <summary>
    /// Negative means not set yet. The first server BusyAI call fixes it to the current time plus
    /// the lifetime.
    /// </summary>
    private float despawnAt = -1f;
    /// <summary>
    /// Starts far in the past so the 30-second "recently used" guard in BusyAI does not hold him
    /// back before anyone has traded.
    /// </summary>
    private float lastUseAt = -100f;

    // what he sells for emeralds
    private static readonly (string Give, int GiveN, string Get, int GetN, int Uses)[] Common =
    {
        (Emerald, 1, "white_dye", 3, 12),
        (Emerald, 1, "orange_dye", 3, 12),
        (Emerald, 1, "magenta_dye", 3, 12),
        (Emerald, 1, "light_blue_dye", 3, 12),
        (Emerald, 1, "yellow_dye", 3, 12),
        (Emerald, 1, "lime_dye", 3, 12),
        (Emerald, 1, "pink_dye", 3, 12),
        (Emerald, 1, "gray_dye", 3, 12),
        (Emerald, 1, "light_gray_dye", 3, 12),
        (Emerald, 1, "cyan_dye", 3, 12),
        (Emerald, 1, "purple_dye", 3, 12),
        (Emerald, 1, "blue_dye", 3, 12),
        (Emerald, 1, "brown_dye", 3, 12),
        (Emerald, 1, "green_dye", 3, 12),
        (Emerald, 1, "red_dye", 3, 12),
        (Emerald, 1, "black_dye", 3, 12),
        (Emerald, 3, "tropical_fish_bucket", 1, 4),
        (Emerald, 3, "pufferfish_bucket", 1, 4),
        (Emerald, 2, "sea_pickle", 1, 5),
        (Emerald, 4, "slime_ball", 1, 5),
        (Emerald, 2, "glowstone", 1, 5),
        (Emerald, 5, "nautilus_shell", 1, 5),
        (Emerald, 1, "fern", 1, 12),
        (Emerald, 1, "sugar_cane", 1, 8),
        (Emerald, 1, "pumpkin", 1, 4),
        (Emerald, 3, "kelp", 1, 12),
        (Emerald, 3, "cactus", 1, 8),
        (Emerald, 1, "dandelion", 1, 12),
        (Emerald, 1, "poppy", 1, 12),
        (Emerald, 1, "blue_orchid", 1, 8),
        (Emerald, 1, "allium", 1, 12),
        (Emerald, 1, "azure_bluet", 1, 12),
        (Emerald, 1, "red_tulip", 1, 12),
        (Emerald, 1, "orange_tulip", 1, 12),
        (Emerald, 1, "white_tulip", 1, 12),
        (Emerald, 1, "pink_tulip", 1, 12),
        (Emerald, 1, "oxeye_daisy", 1, 12),
        (Emerald, 1, "cornflower", 1, 12),
        (Emerald, 1, "lily_of_the_valley", 1, 7),
        (Emerald, 1, "open_eyeblossom", 1, 7),
        (Emerald, 1, "wheat_seeds", 1, 12),
        (Emerald, 1, "beetroot_seeds", 1, 12),
        (Emerald, 1, "pumpkin_seeds", 1, 12),
        (Emerald, 1, "melon_seeds", 1, 12),
        (Emerald, 5, "acacia_sapling", 1, 8),
        (Emerald, 5, "birch_sapling", 1, 8),
        (Emerald, 5, "dark_oak_sapling", 1, 8),
        (Emerald, 5, "jungle_sapling", 1, 8),
        (Emerald, 5, "oak_sapling", 1, 8),
        (Emerald, 5, "spruce_sapling", 1, 8),
        (Emerald, 5, "cherry_sapling", 1, 8),
        (Emerald, 5, "pale_oak_sapling", 1, 8),
        (Emerald, 5, "mangrove_propagule", 1, 8),
        (Emerald, 5, "poplar_sapling", 1, 8),
        (Emerald, 3, "brain_coral_block", 1, 8),
        (Emerald, 3, "bubble_coral_block", 1, 8),
        (Emerald, 3, "fire_coral_block", 1, 8),
        (Emerald, 3, "horn_coral_block", 1, 8),
        (Emerald, 3, "tube_coral_block", 1, 8),
        (Emerald, 1, "vine", 3, 4),
        (Emerald, 1, "pale_hanging_moss", 3, 4),
        (Emerald, 1, "brown_mushroom", 3, 4),
        (Emerald, 1, "red_mushroom", 3, 4),
        (Emerald, 1, "lily_pad", 5, 2),
        (Emerald, 1, "small_dripleaf", 2, 5),
        (Emerald, 1, "sand", 8, 8),
        (Emerald, 1, "red_sand", 4, 6),
        (Emerald, 1, "pointed_dripstone", 2, 5),
        (Emerald, 1, "sulfur_spike", 2, 5),
        (Emerald, 1, "rooted_dirt", 2, 5),
        (Emerald, 1, "moss_block", 2, 5),
        (Emerald, 1, "pale_moss_block", 2, 5),
        (Emerald, 1, "wildflowers", 1, 12),
        (Emerald, 1, "tall_dry_grass", 1, 12),
        (Emerald, 3, "firefly_bush", 1, 12),
        (Emerald, 2, "golden_dandelion", 1, 12),
        (Emerald, 1, "name_tag", 1, 5),
        (Emerald, 1, "shelf_mushroom", 3, 12)
    };

    /// <summary>
    /// Rarer stock: Start takes at most two of these per visit, against five from Common and two
    /// from Buys.
    /// </summary>
    private static readonly (string Give, int GiveN, string Get, int GetN, int Uses)[] Uncommon =
    {
        (Emerald, 1, "packed_ice", 1, 6),
        (Emerald, 6, "blue_ice", 1, 6),
        (Emerald, 1, "gunpowder", 4, 2),
        (Emerald, 3, "podzol", 3, 6),
        (Emerald, 1, "acacia_log", 8, 4),
        (Emerald, 1, "birch_log", 8, 4),
        (Emerald, 1, "dark_oak_log", 8, 4),
        (Emerald, 1, "jungle_log", 8, 4),
        (Emerald, 1, "oak_log", 8, 4),
        (Emerald, 1, "spruce_log", 8, 4),
        (Emerald, 1, "cherry_log", 8, 4),
        (Emerald, 1, "mangrove_log", 8, 4),
        (Emerald, 1, "pale_oak_log", 8, 4),
        (Emerald, 1, "poplar_log", 8, 4),
        (Emerald, 1, EnchantedPickaxe, 1, 1),
        (Emerald, 5, "potion_long_invisibility", 1, 1)
    };

    // what he buys for emeralds
    private static readonly (string Give, int GiveN, string Get, int GetN, int Uses)[] Buys =
    {
        ("potion_water", 1, Emerald, 1, 2),
        ("water_bucket", 1, Emerald, 2, 2),
        ("milk_bucket", 1, Emerald, 2, 2),
        ("fermented_spider_eye", 1, Emerald, 3, 2),
        ("baked_potato", 4, Emerald, 1, 2),
        ("hay_block", 1, Emerald, 1, 2)
    };

    /// <summary>
    /// An offer is kept only if both of its item keys resolve. The enchanted pickaxe key is not a
    /// real item key, so it is checked through the plain iron pickaxe instead.
    /// </summary>
    internal static bool Known(string k)
    {
        if (k == EnchantedPickaxe)
        {
            return ModItems.ByKey.ContainsKey("iron_pickaxe");
        }

        return ModItems.ByKey.ContainsKey(k);
    }

    /// <summary>
    /// Stays null until Register runs. Landed checks it before spawning anything.
    /// </summary>
    public static EnemyType Type;

    public const string Emerald = "scrap_emerald_ore";
    public const string EnchantedPickaxe = "iron_pickaxe#enchanted";
    public static int Spawned;
    public static int Trades;
    /// <summary>
    /// Set on the server when a drink finishes, and on clients by state kind 247. BusyAI compares
    /// it with the darkness to decide whether a drink is needed.
    /// </summary>
    public bool Invisible;
    private float drinkCheck;
    private float fleeCheck;
    private float fleeUntil;
    private Vector3 fleeFrom;
    public static int Drank;
    public static int Fled;
    public static int Despawned;

    protected override string Sound => "trader";
    protected override bool Passive => true;
    protected override int Xp => 0;
    protected override float RoamSpeed => 1.6f;

    public override void Start()
    {
        SetEnemyOutside(true);
        base.Start();
        // Every peer seeds the generator from the same NetworkObjectId, so each one builds the
        // same offer list as long as the same items are known. ulong arithmetic keeps the product
        // from overflowing before the modulo brings it into int range.
        var rng = new System.Random((int)(NetworkObjectId * 2654435761 % int.MaxValue));
        // Each table is filtered to known items, shuffled by random sort keys and cut. That gives
        // at most 2 + 5 + 2 = 9 offers, well under the 16 state kinds from 231 to 246.
        foreach (var d in Buys.Where(s => Known(s.Item1) && Known(s.Item3)).OrderBy(_ => rng.Next()).Take(2)
                     .Concat(Common.Where(s => Known(s.Item1) && Known(s.Item3)).OrderBy(_ => rng.Next()).Take(5))
                     .Concat(Uncommon.Where(s => Known(s.Item1) && Known(s.Item3)).OrderBy(_ => rng.Next()).Take(2)))
        {
            var get = d.Item3;
            if (get == EnchantedPickaxe)
            {
                // The enchantment roll draws from the same seeded generator, so every peer gets
                // the same enchantments. The last argument ranges from 5 to 19.
                var packed = Enchants.Pack(Enchants.Select(new System.Random(rng.Next()), EnchTarget.Tool, 14,
                    5 + rng.Next(15)));
                // If nothing was packed (0), the offer falls back to a plain iron pickaxe.
                get = packed > 0 ? ItemData.With("iron_pickaxe", Enchants.Data(0, packed)) : "iron_pickaxe";
            }

            Offers.Add(new Offer { Give = d.Item1, GiveN = d.Item2, Get = get, GetN = d.Item4, Uses = d.Item5 });
        }
    }

    private static bool DarkOutside()
    {
        var t = TimeOfDay.Instance;
        if (t == null)
        {
            return false;
        }

        // Turns the normalized day into minutes since midnight, counting from 06:00. For example,
        // with 18 hours and a normalized time of 0.5: 0.5 × 60 × 18 + 360 = 900, which is 15:00,
        // so it is not dark.
        var clock = t.normalizedTimeOfDay * 60f * t.numberOfHours + 360f;
        return clock >= 1140f || clock < 300f; // dark from 19:00 until 05:00
    }

    protected override bool BusyAI()
    {
        // Clients return false here. Only the server steers him, times his leaving and decides
        // when he drinks.
        if (!IsServer)
        {
            return false;
        }

        if (despawnAt < 0)
        {
            // The default lifetime is 2400 seconds, 40 minutes, unless the dev value is positive.
            despawnAt = Time.time + (DevDespawnSeconds > 0 ? DevDespawnSeconds : 2400f);
        }

        // He leaves only when both conditions hold, so a trade within the last 30 seconds keeps
        // him past his time.
        if (Time.time > despawnAt && Time.time - lastUseAt > 30)
        {
            Despawned++;
            Plugin.Log.LogInfo("[trader] its time is up: it leaves");
            KillEnemyOnOwnerClient(true);
            return true;
        }

        // Counts down by the AI interval so darkness is checked about once a second rather than on
        // every AI tick.
        if ((drinkCheck -= AIIntervalTime) <= 0)
        {
            drinkCheck = 1f;
            var dark = DarkOutside();
            // A drink starts only when his state disagrees with the darkness. While one is still
            // in progress, the drinking flag inside Drink turns away further starts.
            if (dark != Invisible)
            {
                StartCoroutine(Drink(dark));
            }
        }

        if ((fleeCheck -= AIIntervalTime) <= 0)
        {
            // The scan for threats runs every half second, and it stops at the first mob close
            // enough.
            fleeCheck = 0.5f;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead)
                {
                    continue;
                }

                // The flee radius is measured in blocks: 15 for pillagers and 8 for zombies of
                // either kind. Any other mob gets 0 and is skipped.
                var r = e switch
                {
                    PillagerAI => 15f,
                    ZombieAI or ZombifiedPiglinAI => 8f,
                    _ => 0f
                };
                if (r <= 0 || Vector3.Distance(e.transform.position, transform.position) > r * BlockWorld.S)
                {
                    continue;
                }

                // Fled counts a new flight only if the last one had already run out, so a threat
                // that stays near counts once.
                if (Time.time > fleeUntil)
                {
                    Fled++;
                }

                fleeFrom = e.transform.position;
                // Each scan that finds the threat pushes this one second ahead, so he keeps
                // running until a scan comes up empty.
                fleeUntil = Time.time + 1f;
                break;
            }
        }

        if (Time.time > fleeUntil)
        {
            return false;
        }

        // Stops the current roaming search so it cannot set its own destination over the flight
        // target.
        if (currentSearch.inProgress)
        {
            StopSearch(currentSearch, true);
        }

        var away = transform.position - fleeFrom;
        // Flattening the vector keeps the target on his own level. If the threat stands almost on
        // top of him, he runs forward instead, since normalizing a near-zero vector gives no
        // usable direction.
        away.y = 0;
        if (away.sqrMagnitude < 0.01f)
        {
            away = transform.forward;
        }

        agent.speed = RoamSpeed * 2;
        // Aims four blocks away from the threat at double roaming speed. Returning true reports
        // the tick as handled.
        SetDestinationToPosition(transform.position + away.normalized * (4f * BlockWorld.S));
        return true;
    }

    private IEnumerator Drink(bool potion)
    {
        if (drinking)
        {
            yield break;
        }

        // Set before the wait so a second call during the 1.6 seconds returns at once.
        drinking = true;
        // the warning: everyone nearby hears him drink before it takes effect
        BlockNet.ServerSound(transform.position + Vector3.up * 1.6f, potion ? "trader.drink_potion" : "trader.drink_milk", 0.8f);
        // The effect lands 1.6 seconds after the sound. If he died in the meantime, nothing
        // changes.
        yield return new WaitForSeconds(1.6f);
        drinking = false;
        if (isEnemyDead)
        {
            yield break;
        }

        Invisible = potion;
        Drank++;
        // State kind 247 carries the invisibility flag to clients, where ReceiveState hides or
        // shows the model.
        BlockNet.ServerMobState(NetworkObjectId, 247, potion ? (byte)1 : (byte)0);
        BlockNet.ServerSound(transform.position + Vector3.up * 1.6f, potion ? "trader.disappeared" : "trader.reappeared", 0.8f);
    }

    private bool drinking;
    /// <summary>
    /// Built once by the first BuildModel call and shared by every trader.
    /// </summary>
    private static Material sharedMat;

    /// <summary>Hidden, he is still there: it is the drawing that goes, not the mob.</summary>
    private void ShowInvisible()
    {
        // Only renderers under the child named "Model" are switched, so anything else on the mob
        // stays as it is.
        var model = transform.Find("Model");
        if (model == null)
        {
            return;
        }

        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = !Invisible;
        }
    }

    public override void ServerSyncTo(ulong client)
    {
        base.ServerSyncTo(client);
        // A client that joins late starts with him visible, so only the invisible state needs
        // sending.
        if (Invisible)
        {
            BlockNet.ServerMobState(NetworkObjectId, 247, 1, client);
        }
    }

    public override string UseTip(string heldKey)
    {
        return "Trade";
    }

    public override void ServerUse(PlayerControllerB p, GrabbableObject held)
    {
        // A trade window being opened counts as use and pushes back his leaving by 30 seconds.
        lastUseAt = Time.time;
        // Kind 230 carries the chosen player's client id. Every client receives it, but only that
        // player opens the window.
        BlockNet.ServerMobState(NetworkObjectId, 230, (byte)p.playerClientId);
        BlockNet.ServerSound(transform.position + Vector3.up * 1.6f, "trader.haggle", 0.7f);
    }

    public override void ReceiveState(byte kind, byte value)
    {
        if (kind == 230)
        {
            if (GameNetworkManager.Instance?.localPlayerController is { } me && value == me.playerClientId)
            {
                TradeUI.Open(this);
            }

            return;
        }

        // Kinds 231 to 246 stand for offer indexes 0 to 15. For example, kind 234 updates offer
        // 3's remaining uses.
        if (kind >= 231 && kind < 247)
        {
            if (kind - 231 < Offers.Count)
            {
                Offers[kind - 231].Uses = value;
                TradeUI.Changed(this);
            }

            return;
        }

        if (kind == 247)
        {
            Invisible = value != 0;
            ShowInvisible();
        }
    }

    /// <summary>Server: the swap itself. A refused trade hands the payment back.</summary>
    public void ServerTrade(ulong sender, int index)
    {
        // An unknown sender or an out-of-range index returns with nothing refunded.
        var p = ServerLogic.PlayerFor(sender);
        if (p == null || index < 0 || index >= Offers.Count)
        {
            return;
        }

        var o = Offers[index];
        // A dead trader, a used-up offer or a player more than 6 units away gets the payment back
        // instead of the goods.
        if (isEnemyDead || o.Uses <= 0 || Vector3.Distance(p.transform.position, transform.position) > 6f)
        {
            Inventory.ServerSpawnFor(sender, o.Give, o.GiveN);
            return;
        }

        Inventory.ServerSpawnFor(sender, o.Get, o.GetN);
        o.Uses--;
        lastUseAt = Time.time;
        // Uses fits in a byte, since no table entry allows more than 12.
        BlockNet.ServerMobState(NetworkObjectId, (byte)(231 + index), (byte)o.Uses);
        BlockNet.ServerSound(transform.position + Vector3.up * 1.6f, "trader.yes", 0.8f);
        // Random.Range with integers excludes its upper bound, so 3 to 6 experience is given.
        BlockNet.ServerXp(sender, UnityEngine.Random.Range(3, 7), transform.position + Vector3.up);
        Trades++;
    }

    protected override void ServerDrops(Vector3 at)
    {
        // On death he drops no items. Instead every living mob still leashed to him is let go.
        foreach (var m in RoundManager.Instance.SpawnedEnemies.OfType<MinecraftMobAI>())
        {
            if (!m.isEnemyDead && m.LeashedTo == TraderLeash && m.LeashMob == this)
            {
                m.ServerUnleash(true);
            }
        }
    }

    public static void Register()
    {
        Type = Register<WanderingTraderAI>("WanderingTrader", "Wandering Trader", "Trades for emeralds",
            0, 4, 1.95f, 2, 1.6f, BuildModel, true, 0.6f, false);
        // Registering the llamas here keeps LlamaAI.Type set for ServerSpawnNear.
        LlamaAI.Register();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    private static void Landed(RoundManager __instance)
    {
        // Spawning runs only on the server, never at the company, and only when Landing.Once lets
        // this landing through.
        if (Type == null || !BlockNet.IsServer || TerrainCarver.AtCompany || !Landing.Once(ref landed))
        {
            return;
        }

        var chance = DevChance >= 0 ? DevChance : Plugin.WanderingTraderChance.Value;
        // For example, a chance of 0.25 and a roll of 0.3 means no trader this landing.
        if (UnityEngine.Random.value >= chance)
        {
            return;
        }

        // Runs on the RoundManager, since this static method has no mob of its own to run a
        // coroutine on.
        __instance.StartCoroutine(SpawnLater());
    }

    private static IEnumerator SpawnLater()
    {
        // Waits 12 seconds after generation before placing him near the ship's elevator.
        yield return new WaitForSeconds(12f);
        if (ServerSpawnNear(StartOfRound.Instance.elevatorTransform.position))
        {
            Plugin.Log.LogInfo("[trader] a wandering trader came, with two llamas");
        }
    }

    /// <summary>Server: put him down 15-40 units from <paramref name="near"/>, with two llamas beside him.</summary>
    public static bool ServerSpawnNear(Vector3 near)
    {
        // Tries up to 20 random points in a ring 15 to 40 units out. Each must snap to the NavMesh
        // within 6 units and lie no lower than -100.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var p = near + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward *
                UnityEngine.Random.Range(15f, 40f);
            if (NavMesh.SamplePosition(p, out var hit, 6f, NavMesh.AllAreas) && hit.position.y >= -100f)
            {
                // Set one second ahead just before the spawn call.
                MobSpawns.DevSpawnUntil = Time.time + 1f;
                var o = RoundManager.Instance.SpawnEnemyGameObject(hit.position,
                    UnityEngine.Random.Range(0f, 360f), -1, Type);
                Spawned++;
                if (LlamaAI.Type != null)
                {
                    for (var i = 0; i < 2; i++)
                    {
                        // The llamas stand 1.5 units to either side and 1.5 units behind the
                        // trader's spot.
                        var l = RoundManager.Instance.SpawnEnemyGameObject(
                            hit.position + new Vector3(i == 0 ? 1.5f : -1.5f, 0, -1.5f), 0f, -1, LlamaAI.Type);
                        if (l.TryGet(out var llama) && llama.GetComponent<LlamaAI>() is { } ai && o.TryGet(out var trader))
                        {
                            ai.ServerLeashToTrader(trader.GetComponent<WanderingTraderAI>());
                        }
                    }
                }

                // Returns true once the trader is placed, even if one or both llamas could not be
                // leashed.
                return true;
            }
        }

        return false;
    }

    private static float landed = -100f;

    // "entity/wandering_trader": the head 8x10x8 at (0,0), the nose 2x4x2 at (24,0), the body 8x12x6 at (16,20),
    // the robe 8x18x6 at (0,38), folded arms 4x8x4 at (44,22) with hands 8x4x4 at (40,38), legs 4x12x4 at (0,22).
    private static void BuildModel(Transform parent)
    {
        // One model pixel is one sixteenth of a block. The offsets and sizes below are all in
        // pixels.
        var px = 0.0625f * BlockWorld.S;
        if (sharedMat == null)
        {
            sharedMat = EntityModels.Material("LMC_WanderingTrader", "entity/wandering_trader", new Color(0.2f, 0.3f, 0.6f));
        }

        // the head: skull and nose, turned as one
        var head = new GameObject("Head").transform;
        head.SetParent(parent, false);
        head.localPosition = new Vector3(0, 24, 0) * px;
        void HeadCube(string n, Vector3 a, Vector3 s, int u, int v)
        {
            EntityModels.Part(head, n, a, s, u, v, px, sharedMat, 19);
        }

        HeadCube("Skull", new Vector3(0, 5, 0), new Vector3(8, 10, 8), 0, 0);
        HeadCube("Nose", new Vector3(0, 1, 5), new Vector3(2, 4, 2), 24, 0);

        EntityModels.Part(parent, "Body", new Vector3(0, 18, 0), new Vector3(8, 12, 6), 16, 20, px, sharedMat, 19);
        // the robe is one pixel bigger than the body all round
        EntityModels.Part(parent, "Robe", new Vector3(0, 15, 0), new Vector3(8, 18, 6), 0, 38, px, sharedMat, 19)
            .transform.localScale = new Vector3(1 + 1f / 8, 1 + 1f / 18, 1 + 1f / 6);

        // his arms, folded into his sleeves in front of the robe
        var folded = new GameObject("Folded").transform;
        folded.SetParent(parent, false);
        folded.localPosition = new Vector3(0, 21, 1) * px;
        // Tilts the folded arms by -43 degrees about X so they lie across the chest.
        folded.localRotation = Quaternion.Euler(-43, 0, 0);
        void Arm(string n, Vector3 a, Vector3 s, int u, int v)
        {
            EntityModels.Part(folded, n, a, s, u, v, px, sharedMat, 19);
        }

        Arm("ArmL", new Vector3(6, -2, 0), new Vector3(4, 8, 4), 44, 22);
        Arm("ArmR", new Vector3(-6, -2, 0), new Vector3(4, 8, 4), 44, 22);
        Arm("Hands", new Vector3(0, -4, 0), new Vector3(8, 4, 4), 40, 38);

        // his legs, each pivoting at the hip, 12px up
        foreach (var (n, sideX) in new[] { ("LegL", 2f), ("LegR", -2f) })
        {
            var leg = new GameObject(n).transform;
            leg.SetParent(parent, false);
            leg.localPosition = new Vector3(sideX, 12, 0) * px;
            // The cube's centre sits 6 pixels below the hip pivot, so the leg hangs from 12 down
            // to 0.
            EntityModels.Part(leg, "Leg", new Vector3(0, -6, 0), new Vector3(4, 12, 4), 0, 22, px, sharedMat, 19);
        }
    }

    /// <summary>
    /// Uses is mutable: the server decrements it on each trade, and clients overwrite it from state
    /// messages.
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
