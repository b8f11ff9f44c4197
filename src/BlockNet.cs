/*
 * Sends every mod message between host and clients as a Netcode named custom message. A sender
 * method packs its arguments as a count byte followed by type-tagged values (Send, then Put, then
 * Post). On arrival, the callback that Register installed rebuilds the values with ReadArgs and
 * Get and calls the entry in the handlers table with the same name minus the prefix. Request
 * handlers run on the host and usually answer with Server messages to the asker or to everyone.
 * Container states cross as JSON strings, while block keys and ops use a fixed binary layout.
 * Register must run after the NetworkManager exists and before messages arrive; Unregister removes
 * the same names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The mod's network hub, on Netcode's named messages. A message is named after the member
    /// that sends it ("LMC_RequestFish", "LMC_ServerSound", ...) and carries that member's
    /// arguments, each with a type tag. Request* goes to the host, which runs the handler the
    /// feature holds (sender = the asking client); Server* goes from the host to every client
    /// (the host included) or to one. The host's own requests take the same path.
    /// </summary>
    public static class BlockNet
    {
        /// <summary>
        /// Added to every name on registration and on sending. The handler keys, the strings the
        /// sender methods pass and the wire names must therefore match exactly; a misspelled name
        /// in a sender reaches no entry.
        /// </summary>
        const string Prefix = "LMC_";
        /// <summary>
        /// The largest size in bytes (1 &lt;&lt; 20 = 1,048,576) a temporary writer may grow to. A
        /// message that needs more makes the Safe writes throw while it is being packed.
        /// </summary>
        const int MaxSize = 1 << 20;

        /// <summary>Scrap values that arrived before their object spawned here (negative: not counted in the level's total).</summary>
        public static readonly Dictionary<ulong, int> PendingScrap = new Dictionary<ulong, int>();
        /// <summary>Crack stage (0..9) of blocks a mob is chewing on, as the host last told.</summary>
        public static readonly Dictionary<BlockKey, sbyte> Cracks = new Dictionary<BlockKey, sbyte>();

        /// <summary>
        /// Read on every use, so members see the singleton once it exists. Each public entry point
        /// checks it for null; Post relies on its callers having done so.
        /// </summary>
        static NetworkManager Net => NetworkManager.Singleton;
        /// <summary>
        /// True on the host. The chest, furnace and brewing receivers use it so the host keeps its
        /// own store instead of replacing it with the JSON copy it just sent itself.
        /// </summary>
        public static bool IsServer => Net != null && Net.IsServer;
        /// <summary>
        /// Counts a client only once it is fully connected; a client that is still connecting, or a
        /// manager that isn't listening, gives false.
        /// </summary>
        public static bool IsConnected => Net != null && Net.IsListening && (Net.IsServer || Net.IsConnectedClient);

        /// <summary>
        /// Replace makes Json.NET build fresh collections instead of adding to ones a constructor
        /// already filled. A received chest, furnace or stand then holds exactly the sent entries.
        /// </summary>
        static readonly JsonSerializerSettings JsonSet = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
        static string Json(object o) => JsonConvert.SerializeObject(o, JsonSet);
        /// <summary>
        /// Casts the raw argument to string, so it expects a value made by Json(). Json(null)
        /// produces the text "null", which deserializes back to null; the receivers then remove the
        /// entry for that key.
        /// </summary>
        static T Json<T>(object s) => JsonConvert.DeserializeObject<T>((string)s, JsonSet);

        /// <summary>
        /// Null until the game's network manager and local player exist; GotXp drops XP messages in
        /// that case.
        /// </summary>
        static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        /// <summary>
        /// Looks a player up by index in allPlayerScripts. With no round, or an index outside the
        /// array, the result is null and the calling handler ignores the message.
        /// </summary>
        static PlayerControllerB PlayerAt(int i)
        {
            var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            return all != null && i >= 0 && i < all.Length ? all[i] : null;
        }
        /// <summary>
        /// Unboxes the argument as ulong, so the sender must pass a ulong; any other tag fails the
        /// cast. Null when the object hasn't spawned here yet or lacks the component; handlers then
        /// skip through ?. or a null check.
        /// </summary>
        static T Find<T>(object id) where T : Component =>
            Net != null && Net.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out var no) && no != null ? no.GetComponent<T>() : null;

        // ---- the handlers, by message name ----
        static readonly Dictionary<string, Action<ulong, object[]>> handlers = new Dictionary<string, Action<ulong, object[]>>
        {
            // client -> host
            ["RequestSync"] = (s, a) => SyncTo(s),
            ["RequestAdvancement"] = (s, a) => Advancements.ServerGrant(s, (string)a[0]),
            ["RequestAnimal"] = (s, a) => AnimalCare.ServerUse(s, (ulong)a[0]),
            ["RequestAnvil"] = (s, a) => Anvils.ServerUse(s, (BlockKey)a[0], (string)a[1], (int)a[2], (string)a[3]),
            ["RequestArmor"] = (s, a) => { var p = ServerLogic.PlayerFor(s); if (p != null) Armor.ServerSet(s, (string[])a[0], true, p.transform.position); },
            ["RequestBannerPlace"] = (s, a) => BannerDesigns.ServerPlace(s, (string)a[0], (BlockKey)a[1], (byte)a[2]),
            ["RequestBowShot"] = (s, a) => Bow.ServerShot(s, (Vector3)a[0], (Vector3)a[1], (byte)a[2]),
            ["RequestBook"] = (s, a) => Books.ServerSave(s, (int)a[0], ((string[])a[1]).ToList(), (bool)a[2], (string)a[3]),
            ["RequestBoat"] = (s, a) => BoatAI.ServerPlace(s, (string)a[0], (Vector3)a[1], (float)a[2]),
            ["RequestBreak"] = (s, a) => Builder.ServerBreak(s, (BlockKey)a[0]),
            ["RequestBrewPut"] = (s, a) =>
            {
                // Brewing.ServerPut returns an item key and a count, which go straight back to the
                // asking client. The reply's last value is true only when the requested slot was
                // negative.
                var (kept, left) = Brewing.ServerPut((BlockKey)a[0], (int)a[1], (string)a[2], (int)a[3], (bool)a[4]);
                Send("ServerBrewGot", s, kept, left, (int)a[1] < 0);   // what the stand didn't take goes back
            },
            ["RequestBrewTake"] = (s, a) =>
            {
                // A take answers with the same message as a put. The client's toInventory flag is
                // echoed unchanged as the last argument.
                var (key, got) = Brewing.ServerTakeSlot((BlockKey)a[0], (int)a[1], (int)a[2]);
                Send("ServerBrewGot", s, key, got, (bool)a[3]);
            },
            ["RequestBoatInput"] = (s, a) => Find<BoatAI>(a[0])?.ServerInput(s, (byte)a[1]),
            ["RequestCartPush"] = (s, a) => Find<MinecartAI>(a[0])?.ServerRiderPush(ServerLogic.PlayerFor(s), (Vector3)a[1]),
            ["RequestChestOpen"] = (s, a) =>
            {
                // Chests.Watching holds, per chest, the ids of clients that have it open. The set
                // is created on the first request for that chest, even if that request is a close.
                var k = (BlockKey)a[0];
                if (!Chests.Watching.TryGetValue(k, out var who)) Chests.Watching[k] = who = new HashSet<ulong>();
                // A close only leaves the set; no reply is sent.
                if (!(bool)a[1]) { who.Remove(s); return; }
                who.Add(s);
                // An open sends the chest's current state to this client alone; other watchers get
                // nothing new.
                ServerChest(k, Chests.Ensure(k), s);
            },
            ["RequestChestPut"] = (s, a) => ChestPut(s, (BlockKey)a[0], (int)a[1], (string)a[2], (int)a[3], (bool)a[4]),
            ["RequestChestTake"] = (s, a) =>
            {
                var k = (BlockKey)a[0];
                var c = Chests.Of(k);
                // A chest with no stored contents gives (null, 0), so the client still gets a
                // reply.
                var (key, n) = c != null ? Chests.TakeFrom(c, (int)a[1], (int)a[2]) : (null, 0);
                // Every client gets the new contents, but only when something was actually taken.
                if (n > 0) ServerChest(k, c);
                // The asker is always answered, even with a count of 0, with its toInventory flag
                // echoed back.
                Send("ServerChestGot", s, key, n, (bool)a[3]);
            },
            ["RequestConsume"] = (s, a) => Consume(a[0], (int)a[1]),
            ["RequestCraft"] = (s, a) => Crafting.ServerCraft(s, (int)a[0], (int)a[1]),
            ["RequestCrossbowLoad"] = (s, a) => Crossbow.ServerLoad(s, (ulong)a[0], (byte)a[1], (int)a[2]),
            ["RequestCrossbowShot"] = (s, a) => Crossbow.ServerShot(s, (ulong)a[0], (Vector3)a[1], (Vector3)a[2]),
            ["RequestEat"] = (s, a) => Consume(a[0], 1),
            ["RequestEnchSet"] = (s, a) => EnchSetsNet.ServerRegister((string)a[0]),
            ["RequestFish"] = (s, a) => Fishing.ServerRequest(s, (byte)a[0], (Vector3)a[1], (Vector3)a[2]),
            ["RequestFurnacePut"] = (s, a) =>
            {
                // Same shape as the brewing put, on the furnace store; the last flag is true only
                // for a negative slot.
                var (kept, left) = Crafting.ServerPut((BlockKey)a[0], (int)a[1], (string)a[2], (int)a[3], (bool)a[4]);
                Send("ServerFurnaceGot", s, kept, left, (int)a[1] < 0);
            },
            ["RequestFurnaceTake"] = (s, a) =>
            {
                // Unlike the brewing take, this passes the sender on to Crafting.ServerTakeSlot.
                // The reply still echoes the client's flag.
                var (key, got) = Crafting.ServerTakeSlot(s, (BlockKey)a[0], (int)a[1], (int)a[2]);
                Send("ServerFurnaceGot", s, key, got, (bool)a[3]);
            },
            ["RequestGive"] = (s, a) => Inventory.ServerSpawnFor(s, (string)a[0], (int)a[1], true),
            ["RequestHeadPlace"] = (s, a) => HeadBlocks.ServerPlace(s, (ulong)a[0], (BlockKey)a[1], (byte)a[2]),
            ["RequestHive"] = (s, a) => Honeycomb.ServerShear(s, (ulong)a[0], (bool)a[1]),
            ["RequestHorn"] = (s, a) => Send("ServerHorn", null, a[0], a[1]),
            ["RequestHorse"] = (s, a) =>
            {
                // Nothing happens if the horse hasn't spawned on the host.
                var h = Find<HorseAI>(a[0]);
                if (h == null) return;
                // The second argument picks the action: 0 interacts, any other value dismounts.
                if ((int)a[1] == 0) h.ServerInteract(s); else h.ServerDismount(s);
            },
            ["RequestIgnite"] = (s, a) => Fire.ServerLight(s, (BlockKey)a[0]),
            ["RequestInside"] = (s, a) => { var p = ServerLogic.PlayerFor(s); if (p != null) Send("ServerInside", null, (int)p.playerClientId, a[0]); },
            ["RequestLectern"] = (s, a) => Lecterns.ServerRequest(s, (BlockKey)a[0], (byte)a[1], (int)a[2], (string)a[3]),
            ["RequestLoom"] = (s, a) => LoomUI.ServerWove(s, (string)a[0], (int)a[1]),
            ["RequestNameMob"] = (s, a) => NameTags.ServerName(s, (ulong)a[0]),
            ["RequestParrotOptOut"] = (s, a) =>   // the list without the sender, and with it if it opts out, to everyone
                Send("ServerParrotOptOuts", null, ParrotVoices.OptOuts.Where(i => i != s).Concat((bool)a[0] ? new[] { s } : new ulong[0]).ToArray()),
            ["RequestPet"] = (s, a) => Find<PetAI>(a[0])?.ServerInteract(s),
            ["RequestPlace"] = (s, a) => Builder.ServerPlace(s, (BlockKey)a[0], (byte)a[1], (byte)a[2]),
            ["RequestProvoke"] = (s, a) => Find<EndermanAI>(a[0])?.ServerProvoke(s),
            ["RequestShown"] = (s, a) => Send("ServerShown", null, s, a[0], a[1]),
            ["RequestSign"] = (s, a) => Signs.ServerRequest(s, (BlockKey)a[0], (byte)a[1], (byte)a[2], (string[])a[3]),
            ["RequestSlotLayout"] = (s, a) => SlotSync.ServerReceive(s, (int)a[0], (ulong[])a[1], (ulong)a[2]),
            ["RequestSnowball"] = (s, a) => ServerSnowball((Vector3)a[0], (Vector3)a[1], s, (byte)a[2]),
            ["RequestSplash"] = (s, a) => Send("ServerSplash", null, a[0], a[1], a[2], s),
            ["RequestStorage"] = (s, a) => SendStorage(s),
            ["RequestStoragePut"] = (s, a) =>
            {
                // The reply's last flag is true when the put used a negative slot.
                var (key, n) = SlotScreen.ServerStoragePut(s, (int)a[0], (string)a[1], (int)a[2], (bool)a[3]);
                Send("ServerStorageGot", s, key, n, (int)a[0] < 0);
                // The full storage follows every put, even one that took nothing, so the client's
                // view always ends up matching the host's.
                SendStorage(s);
            },
            ["RequestStorageTake"] = (s, a) =>
            {
                // Same order as a put: the taken key and count first, then the whole storage.
                var (key, n) = SlotScreen.ServerStorageTake(s, (int)a[0], (int)a[1]);
                Send("ServerStorageGot", s, key, n, (bool)a[2]);
                SendStorage(s);
            },
            ["RequestTrade"] = (s, a) => Find<WanderingTraderAI>(a[0])?.ServerTrade(s, (int)a[1]),
            ["RequestUse"] = (s, a) => Builder.ServerUse(s, (BlockKey)a[0], (byte)a[1]),
            ["RequestXpBottle"] = (s, a) => ServerXpBottle((Vector3)a[0], (Vector3)a[1]),

            // host -> clients
            ["ServerBroadcastOp"] = (s, a) => BlockWorld.Instance?.Apply((Op)a[0]),
            ["ServerBroadcastOps"] = (s, a) => BlockWorld.Instance?.Apply((List<Op>)a[0]),
            ["ServerSound"] = (s, a) => Sounds.Play((string)a[1], (Vector3)a[0], (float)a[2], (float)a[3]),
            ["ServerToast"] = (s, a) => McHud.Toast((string)a[0]),
            ["ServerMobState"] = (s, a) =>
            {
                var m = Find<MinecraftMobAI>(a[0]);
                // ReceiveCommon gets the first chance at the kind byte. Only when it returns false
                // does the mob's own ReceiveState handle the pair.
                if (m != null && !m.ReceiveCommon((byte)a[1], (byte)a[2])) m.ReceiveState((byte)a[1], (byte)a[2]);
            },
            ["ServerMobInfo"] = (s, a) => ShipMobs.Receive(Find<EnemyAI>(a[0]), (ulong)a[1], (string)a[2]),
            ["ServerMobSwirl"] = (s, a) => { if ((uint)a[1] == 0) Swirls.Mobs.Remove((ulong)a[0]); else Swirls.Mobs[(ulong)a[0]] = (uint)a[1]; },
            ["ServerEndermanCarry"] = (s, a) => Find<EndermanAI>(a[0])?.ShowCarried((ushort)a[1]),
            ["ServerParrotMimic"] = (s, a) => Find<ParrotAI>(a[0])?.Mimic((byte)a[1], (ulong)a[2]),
            ["ServerParrotVoices"] = (s, a) => ParrotVoices.HostAllows = (bool)a[0],
            ["ServerParrotOptOuts"] = (s, a) => ParrotVoices.ReceiveOptOuts((ulong[])a[0]),
            ["ServerPet"] = (s, a) => Find<PetAI>(a[0])?.Receive((bool)a[1], (ulong)a[2], (bool)a[3]),
            ["ServerHorse"] = (s, a) => Find<HorseAI>(a[0])?.Receive((bool)a[1], (bool)a[2], (ulong)a[3], (bool)a[4], (byte)a[5], (int)a[6]),
            ["ServerChest"] = (s, a) =>
            {
                var k = (BlockKey)a[0];
                if (!IsServer)   // the host's own store is the original
                {
                    // A chest that was removed arrives as serialized null and is dropped here
                    // rather than stored as an empty entry.
                    var c = Json<Chests.Contents>(a[1]);
                    if (c == null) Chests.All.Remove(k); else Chests.All[k] = c;
                }
                // Runs on the host as well, so an open chest screen refreshes on every peer.
                ChestUI.Changed(k);
            },
            ["ServerChestGot"] = (s, a) => ChestUI.Received((string)a[0], (int)a[1], (bool)a[2]),
            ["ServerFurnace"] = (s, a) =>
            {
                var k = (BlockKey)a[0];
                if (!IsServer)
                {
                    // Same rule as chests: a null furnace removes the entry; the host keeps its
                    // own object.
                    var f = Json<Crafting.Furnace>(a[1]);
                    if (f == null) Crafting.Furnaces.Remove(k); else Crafting.Furnaces[k] = f;
                }
                // Every peer, the host included, is told the state changed.
                FurnaceUI.OnStateChanged(k);
            },
            ["ServerFurnaceGot"] = (s, a) => FurnaceUI.Received((string)a[0], (int)a[1], (bool)a[2]),
            ["ServerBrewing"] = (s, a) =>
            {
                var k = (BlockKey)a[0];
                if (!IsServer)
                {
                    // A null stand removes the key; any other value replaces the stand the client
                    // held.
                    var st = Json<Brewing.Stand>(a[1]);
                    if (st == null) Brewing.Stands.Remove(k); else Brewing.Stands[k] = st;
                }
                // Called on host and clients alike after the store is settled.
                BrewingUI.OnStateChanged(k);
            },
            ["ServerBrewGot"] = (s, a) => BrewingUI.Received((string)a[0], (int)a[1], (bool)a[2]),
            ["ServerArmor"] = (s, a) => Armor.Receive((ulong)a[0], (string[])a[1]),
            ["ServerStorage"] = (s, a) => SlotScreen.StorageReceived((string[])a[0], (int[])a[1]),
            ["ServerStorageGot"] = (s, a) => SlotScreen.StorageGot((string)a[0], (int)a[1], (bool)a[2]),
            ["ServerSignState"] = (s, a) => Signs.Receive((BlockKey)a[0], Json<Signs.Text>(a[1])),
            ["ServerBannerDesign"] = (s, a) => BannerDesigns.Receive((int)a[0], (string)a[1]),
            ["ServerBannerPlaced"] = (s, a) => BannerDesigns.ReceivePlaced((BlockKey)a[0], (int)a[1]),
            ["ServerBook"] = (s, a) => Books.Receive((int)a[0], Json<Books.Book>(a[1])),
            ["ServerEnchSet"] = (s, a) => EnchSetsNet.Receive((int)a[0], (string)a[1]),
            ["ServerItemName"] = (s, a) => ItemNames.ReceiveName((int)a[0], (string)a[1]),
            ["ServerObjectName"] = (s, a) => ItemNames.ReceiveObject((ulong)a[0], (int)a[1]),
            ["ServerStackData"] = (s, a) => StackData.Receive((ulong)a[0], (int)a[1]),
            ["ServerItemData"] = (s, a) => Find<GrabbableObject>(a[0])?.LoadItemSaveData((int)a[1]),
            ["ServerItemMoved"] = (s, a) => { var g = Find<GrabbableObject>(a[0]); if (g != null) g.transform.position = (Vector3)a[1]; },
            ["ServerTakeHeld"] = (s, a) =>
            {
                // Only the holder's client gets this message, because ServerTakeHeld addresses it
                // there.
                var g = Find<GrabbableObject>(a[0]);
                var p = g != null ? g.playerHeldBy : null;
                // If the item is no longer in one of that player's slots, IndexOf gives -1 and
                // nothing is destroyed.
                int slot = p != null ? Array.IndexOf(p.ItemSlots, g) : -1;
                if (slot >= 0) p.DestroyItemInSlotAndSync(slot);
            },
            ["ServerScrapValue"] = (s, a) =>
            {
                // A negative value marks a re-value that must not count toward the level's total;
                // for example, -40 sets a value of 40.
                ulong id = (ulong)a[0]; int v = (int)a[1];
                var g = Find<GrabbableObject>(id);
                if (g != null) g.SetScrapValue(Mathf.Abs(v));
                // An OreScrapItem keeps the signed value even when it was found, while other items
                // found here are valued at once.
                if (g == null || g is OreScrapItem) PendingScrap[id] = v;   // its Start takes it (and counts it)
            },
            ["ServerSlotLayout"] = (s, a) => { var p = PlayerAt((int)a[0]); if (p != null) SlotSync.ClientReceive(p, (int)a[1], (ulong[])a[2], (ulong)a[3], (bool)a[4]); },
            ["ServerSpectators"] = (s, a) => Spectator.Receive((ulong[])a[0]),
            ["ServerGameMode"] = (s, a) => GameModes.Set((ulong)a[0], (bool)a[1]),
            ["ServerShown"] = (s, a) =>
            {
                // The third argument is the player's swirl value for Swirls.Players.
                ulong who = (ulong)a[0]; uint swirl = (uint)a[2];
                Invisibility.Set(who, (bool)a[1]);
                // Zero removes the player's entry; any other value replaces it.
                if (swirl == 0) Swirls.Players.Remove(who); else Swirls.Players[who] = swirl;
            },
            ["ServerInside"] = (s, a) => { var p = PlayerAt((int)a[0]); if (p != null) p.isInsideFactory = (bool)a[1]; },
            ["ServerRespawn"] = (s, a) => Respawn.Apply((int)a[0]),
            ["ServerAdvancement"] = (s, a) => Advancements.Announce((int)a[0], (string)a[1]),
            ["ServerPetDeath"] = (s, a) => PetDeaths.Receive((string)a[0]),
            ["ServerXp"] = (s, a) => GotXp((ulong)a[0], (int)a[1], a[2]),
            ["ServerFish"] = (s, a) => Fishing.Receive((ulong)a[0], (byte)a[1], (Vector3)a[2], (Vector3)a[3]),
            ["ServerFishHook"] = (s, a) => Fishing.ReceiveHook((ulong)a[0], (ulong)a[1]),
            ["ServerCrack"] = (s, a) => { var k = (BlockKey)a[0]; sbyte st = (sbyte)a[1]; if (st < 0) Cracks.Remove(k); else Cracks[k] = st; },
            ["ServerAnvilHit"] = (s, a) => Anvils.ClientHit((Vector3)a[0], (int)a[1]),
            ["ServerExplosion"] = (s, a) =>
            {
                Vector3 at = (Vector3)a[0];
                // Each peer picks its own pitch between 0.8 and 1, so peers don't hear exactly the
                // same sound.
                Sounds.Play("explode", at, 1f, UnityEngine.Random.Range(0.8f, 1f), 64f);
                BlastDamage.Apply(at, (float)a[1] / BlockWorld.S);   // the blast radius in blocks is its power
            },
            ["ServerBows"] = (s, a) => Bow.ApplyHost((bool)a[0], true),
            ["ServerDigRoof"] = (s, a) => ShipRoof.HostAllows = (bool)a[0],
            ["ServerArrow"] = (s, a) => Arrow.Launch((Vector3)a[0], (Vector3)a[1], (ulong)a[2], (byte)a[3], (byte)a[4], (byte)a[5]),
            ["ServerSnowball"] = (s, a) => Snowball.Launch((Vector3)a[0], (Vector3)a[1], (ulong)a[2], (byte)a[3]),
            ["ServerXpBottle"] = (s, a) => ExperienceBottle.Launch((Vector3)a[0], (Vector3)a[1]),
            ["ServerSplash"] = (s, a) => SplashPotion.Launch((Vector3)a[0], (Vector3)a[1], (string)a[2], (ulong)a[3]),
            ["ServerWitchPotion"] = (s, a) => WitchPotion.Launch((Vector3)a[0], (Vector3)a[1], (WitchPotion.Kind)(byte)a[2]),
            ["ServerHorn"] = (s, a) => GoatHorn.Play((Vector3)a[0], (byte)a[1]),
            ["ServerFireball"] = (s, a) => Fireball.Launch((Vector3)a[0], (Vector3)a[1], (bool)a[2]),
            ["ServerFireworkShot"] = (s, a) => Fireworks.Launch((Vector3)a[0], (Vector3)a[1], (int)a[2], (int)a[3], (ulong)a[4]),
        };

        // ---- setup ----
        public static void Register()
        {
            // Without a NetworkManager nothing is registered and nothing is reset, so this must
            // run again once networking has started.
            var m = Net != null ? Net.CustomMessagingManager : null;
            if (m == null) return;
            foreach (var kv in handlers)
            {
                var h = kv.Value;
                // Each callback reads the tagged arguments with ReadArgs and hands them, with the
                // sender's client id, to this entry's handler.
                m.RegisterNamedMessageHandler(Prefix + kv.Key, (sender, r) => h(sender, ReadArgs(ref r)));
            }
            // ServerRoof has no tagged arguments: ShipRoof reads its own layout straight from the
            // buffer, matching what ShipRoof.Write puts there in SyncTo.
            m.RegisterNamedMessageHandler(Prefix + "ServerRoof", (sender, r) => ShipRoof.Read(ref r));
            // The host's bow and parrot settings hold for the game: its own at once, a client's on sync.
            Bow.ResetSession();
            if (IsServer) Bow.ApplyHost(Plugin.PlayerBows.Value, true);
            ParrotVoices.Reset();
            // On a client this starts false and only changes when the host's ServerParrotVoices
            // arrives during sync.
            ParrotVoices.HostAllows = IsServer && Plugin.ParrotMimicVoices.Value;
        }

        public static void Unregister()
        {
            // A no-op without a manager, mirroring Register's early return.
            var m = Net != null ? Net.CustomMessagingManager : null;
            if (m == null) return;
            foreach (var name in handlers.Keys) m.UnregisterNamedMessageHandler(Prefix + name);
            // ServerRoof is outside the handlers table, so it is removed by name, as it was added.
            m.UnregisterNamedMessageHandler(Prefix + "ServerRoof");
        }

        // ---- client -> host ----
        static void Ask(string name, params object[] args) => Send(name, NetworkManager.ServerClientId, args);

        /// <summary>
        /// Sent by a joining client; the host answers through SyncTo, addressed to that client
        /// alone.
        /// </summary>
        public static void RequestSync() => Ask("RequestSync");
        public static void RequestAdvancement(string id) => Ask("RequestAdvancement", id);
        public static void RequestAnimal(ulong netId) => Ask("RequestAnimal", netId);
        public static void RequestAnvil(BlockKey anvil, string key, int count, string rename) => Ask("RequestAnvil", anvil, key, count, rename);
        /// <summary>
        /// The cast to object makes params take the array as a single argument rather than as the
        /// whole argument list.
        /// </summary>
        public static void RequestArmor(string[] pieces) => Ask("RequestArmor", (object)pieces);
        /// <summary>
        /// The list goes out as a string array, since the wire has a tag for string arrays but not
        /// for lists; the host handler turns it back into a list.
        /// </summary>
        public static void RequestBook(int id, List<string> pages, bool sign, string title) => Ask("RequestBook", id, pages.ToArray(), sign, title);
        public static void RequestBoat(string itemKey, Vector3 at, float yaw) => Ask("RequestBoat", itemKey, at, yaw);
        public static void RequestBreak(BlockKey k) => Ask("RequestBreak", k);
        public static void RequestBannerPlace(string itemKey, BlockKey k, byte facing) => Ask("RequestBannerPlace", itemKey, k, facing);
        public static void RequestBowShot(Vector3 from, Vector3 vel, byte effect) => Ask("RequestBowShot", from, vel, effect);
        public static void RequestBrewPut(BlockKey k, int slot, string key, int n, bool swap) => Ask("RequestBrewPut", k, slot, key, n, swap);
        public static void RequestBrewTake(BlockKey k, int slot, int n, bool toInventory) => Ask("RequestBrewTake", k, slot, n, toInventory);
        public static void RequestBoatInput(ulong boatId, byte keys) => Ask("RequestBoatInput", boatId, keys);
        public static void RequestCartPush(ulong cartId, Vector3 dir) => Ask("RequestCartPush", cartId, dir);
        public static void RequestChestOpen(BlockKey k, bool open) => Ask("RequestChestOpen", k, open);
        public static void RequestChestPut(BlockKey k, int slot, string key, int n, bool swap) => Ask("RequestChestPut", k, slot, key, n, swap);
        public static void RequestChestTake(BlockKey k, int slot, int n, bool toInventory) => Ask("RequestChestTake", k, slot, n, toInventory);
        /// <summary>
        /// Only the stack's network id crosses the wire; the host finds the stack itself and
        /// subtracts n.
        /// </summary>
        public static void RequestConsume(StackItem item, int n) => Ask("RequestConsume", item.NetworkObjectId, n);
        public static void RequestCraft(int recipe, int times) => Ask("RequestCraft", recipe, times);
        public static void RequestCrossbowLoad(ulong itemId, byte load, int rocketId = 0) => Ask("RequestCrossbowLoad", itemId, load, rocketId);
        public static void RequestCrossbowShot(ulong itemId, Vector3 from, Vector3 dir) => Ask("RequestCrossbowShot", itemId, from, dir);
        /// <summary>
        /// On the host, eating is a consume of exactly one.
        /// </summary>
        public static void RequestEat(StackItem item) => Ask("RequestEat", item.NetworkObjectId);
        public static void RequestEnchSet(string text) => Ask("RequestEnchSet", text);
        public static void RequestFish(byte kind, Vector3 from, Vector3 vel) => Ask("RequestFish", kind, from, vel);
        public static void RequestFurnacePut(BlockKey k, int slot, string key, int n, bool swap) => Ask("RequestFurnacePut", k, slot, key, n, swap);
        public static void RequestFurnaceTake(BlockKey k, int slot, int n, bool toInventory) => Ask("RequestFurnaceTake", k, slot, n, toInventory);
        public static void RequestGive(string key, int count) => Ask("RequestGive", key, count);
        public static void RequestHeadPlace(ulong itemId, BlockKey k, byte facing) => Ask("RequestHeadPlace", itemId, k, facing);
        public static void RequestHive(ulong hiveId, bool bottle) => Ask("RequestHive", hiveId, bottle);
        public static void RequestHorn(Vector3 at, byte instrument) => Ask("RequestHorn", at, instrument);
        /// <summary>
        /// what is sent as an int; the handler treats 0 as interact and anything else as dismount.
        /// </summary>
        public static void RequestHorse(HorseAI h, int what) => Ask("RequestHorse", h.NetworkObjectId, what);
        public static void RequestIgnite(BlockKey k) => Ask("RequestIgnite", k);
        public static void RequestInside(bool inside) => Ask("RequestInside", inside);
        public static void RequestLectern(BlockKey k, byte op, int arg, string bookKey) => Ask("RequestLectern", k, op, arg, bookKey);
        public static void RequestLoom(string spec, int nameId) => Ask("RequestLoom", spec, nameId);
        public static void RequestNameMob(ulong mobId) => Ask("RequestNameMob", mobId);
        public static void RequestParrotOptOut(bool optOut) => Ask("RequestParrotOptOut", optOut);
        public static void RequestPet(PetAI pet) => Ask("RequestPet", pet.NetworkObjectId);
        public static void RequestPlace(BlockKey k, byte facing, byte state) => Ask("RequestPlace", k, facing, state);
        public static void RequestProvoke(ulong endermanId) => Ask("RequestProvoke", endermanId);
        public static void RequestShown(bool invisible, uint swirl) => Ask("RequestShown", invisible, swirl);
        /// <summary>
        /// With no lines, the null goes out under the Null tag, and the handler's string[] cast
        /// yields null.
        /// </summary>
        public static void RequestSign(BlockKey k, byte op, byte side, string[] lines = null) => Ask("RequestSign", k, op, side, lines);
        public static void RequestSlotLayout(int cur, ulong[] ids, ulong belt) => Ask("RequestSlotLayout", cur, ids, belt);
        public static void RequestSnowball(Vector3 from, Vector3 vel, byte kind = Snowball.SnowballKind) => Ask("RequestSnowball", from, vel, kind);
        public static void RequestSplash(Vector3 from, Vector3 vel, string key) => Ask("RequestSplash", from, vel, key);
        public static void RequestStorage() => Ask("RequestStorage");
        public static void RequestStoragePut(int slot, string key, int n, bool swap) => Ask("RequestStoragePut", slot, key, n, swap);
        public static void RequestStorageTake(int slot, int n, bool toInventory) => Ask("RequestStorageTake", slot, n, toInventory);
        public static void RequestTrade(ulong traderId, int index) => Ask("RequestTrade", traderId, index);
        public static void RequestUse(BlockKey k, byte arg) => Ask("RequestUse", k, arg);
        public static void RequestXpBottle(Vector3 from, Vector3 vel) => Ask("RequestXpBottle", from, vel);

        // ---- host -> clients (to = one client, null = everyone) ----
        public static void ServerBroadcastOp(Op op) => Send("ServerBroadcastOp", null, op);
        /// <summary>
        /// With to set, only that client receives. SyncTo uses this to send the world to a joining
        /// client.
        /// </summary>
        public static void ServerBroadcastOps(List<Op> ops, ulong? to = null) => Send("ServerBroadcastOps", to, ops);
        public static void ServerSound(Vector3 at, string key, float volume = 1f, float pitch = 1f) => Send("ServerSound", null, at, key, volume, pitch);
        public static void ServerToast(ulong client, string text) => Send("ServerToast", client, text);
        public static void ServerMobState(ulong mobId, byte kind, byte value = 0, ulong? to = null) => Send("ServerMobState", to, mobId, kind, value);
        /// <summary>
        /// For a MinecraftMobAI the second value is its LookId; any other enemy sends its own
        /// network id twice.
        /// </summary>
        public static void ServerMobInfo(EnemyAI e, ulong? to = null) =>
            Send("ServerMobInfo", to, e.NetworkObjectId, e is MinecraftMobAI mc ? mc.LookId : e.NetworkObjectId, ShipMobs.NameOf(e));
        public static void ServerMobSwirl(ulong mobId, uint color) => Send("ServerMobSwirl", null, mobId, color);
        public static void ServerEndermanCarry(ulong mobId, ushort carrying) => Send("ServerEndermanCarry", null, mobId, carrying);
        public static void ServerParrotMimic(ParrotAI parrot, byte kind, ulong id) => Send("ServerParrotMimic", null, parrot.NetworkObjectId, kind, id);
        /// <summary>
        /// Sends the pet's tamed flag, owner id and sitting flag, in the order PetAI.Receive takes
        /// them.
        /// </summary>
        public static void ServerPet(PetAI pet, ulong? to = null) => Send("ServerPet", to, pet.NetworkObjectId, pet.Tamed, pet.Owner, pet.Sitting);
        public static void ServerHorse(HorseAI h, bool bucked, ulong? to = null) =>
            Send("ServerHorse", to, h.NetworkObjectId, h.Tamed, h.Saddled, h.Rider, bucked, h.HorseArmor, h.ArmorColor);
        public static void ServerArmor(ulong client, string[] pieces, ulong? to = null) => Send("ServerArmor", to, client, pieces);
        /// <summary>
        /// Contents travel as a JSON string. Null contents become "null" and make clients drop the
        /// chest.
        /// </summary>
        public static void ServerChest(BlockKey k, Chests.Contents c, ulong? to = null) => Send("ServerChest", to, k, Json(c));
        public static void ServerFurnace(BlockKey k, Crafting.Furnace f, ulong? to = null) => Send("ServerFurnace", to, k, Json(f));
        public static void ServerBrewing(BlockKey k, Brewing.Stand s, ulong? to = null) => Send("ServerBrewing", to, k, Json(s));
        public static void ServerSignState(BlockKey k, Signs.Text t, ulong? to = null) => Send("ServerSignState", to, k, Json(t));
        public static void ServerBannerDesign(int id, string spec, ulong? to = null) => Send("ServerBannerDesign", to, id, spec);
        public static void ServerBannerPlaced(BlockKey k, int id, ulong? to = null) => Send("ServerBannerPlaced", to, k, id);
        public static void ServerBook(int id, Books.Book b, ulong? to = null) => Send("ServerBook", to, id, Json(b));
        /// <summary>
        /// These three have no default for to, so each caller chooses between one client and null
        /// for everyone.
        /// </summary>
        public static void ServerEnchSet(int id, string text, ulong? to) => Send("ServerEnchSet", to, id, text);
        public static void ServerItemName(int id, string text, ulong? to) => Send("ServerItemName", to, id, text);
        public static void ServerObjectName(ulong obj, int id, ulong? to) => Send("ServerObjectName", to, obj, id);
        public static void ServerStackData(ulong obj, int n, ulong? to = null) => Send("ServerStackData", to, obj, n);
        /// <summary>The item's save data (book id, crossbow load, enchants...) to every copy of it.</summary>
        public static void ServerItemData(GrabbableObject g) => Send("ServerItemData", null, g.NetworkObjectId, g.GetItemDataToSave());
        public static void ServerItemMoved(GrabbableObject g, Vector3 to) => Send("ServerItemMoved", null, g.NetworkObjectId, to);
        /// <summary>The holder's client drops the item out of its slot and despawns it.</summary>
        public static void ServerTakeHeld(GrabbableObject g)
        {
            // Sent only to the holding client; an item that nobody holds sends nothing.
            if (g != null && g.playerHeldBy != null) Send("ServerTakeHeld", g.playerHeldBy.actualClientId, g.NetworkObjectId);
        }
        /// <summary>A re-valued item (noTotal) doesn't add to the level's scrap total again.</summary>
        public static void ServerScrapValue(ulong obj, int value, bool noTotal = false) => Send("ServerScrapValue", null, obj, noTotal ? -value : value);
        public static void ServerSlotLayout(PlayerControllerB p, int cur, ulong[] ids, ulong belt, bool force) =>
            Send("ServerSlotLayout", null, (int)p.playerClientId, cur, ids, belt, force);
        /// <summary>
        /// The sequence is copied to an array so it travels under the ULongs tag.
        /// </summary>
        public static void ServerSpectators(IEnumerable<ulong> ids, ulong? to = null) => Send("ServerSpectators", to, ids.ToArray());
        public static void ServerGameMode(ulong client, bool creative, ulong? to = null) => Send("ServerGameMode", to, client, creative);
        public static void ServerRespawn(int playerIndex) => Send("ServerRespawn", null, playerIndex);
        public static void ServerAdvancement(int playerIndex, string id) => Send("ServerAdvancement", null, playerIndex, id);
        /// <summary>
        /// Goes only to the owner's client.
        /// </summary>
        public static void ServerPetDeath(ulong owner, string text) => Send("ServerPetDeath", owner, text);
        /// <summary>XP for one client; ulong.MaxValue: for the living player nearest the spot.</summary>
        public static void ServerXp(ulong client, int amount, Vector3? at = null) => Send("ServerXp", null, client, amount, at);
        public static void ServerFish(ulong client, byte kind, Vector3 from, Vector3 vel) => Send("ServerFish", null, client, kind, from, vel);
        public static void ServerFishHook(ulong client, ulong target) => Send("ServerFishHook", null, client, target);
        public static void ServerCrack(BlockKey k, sbyte stage) => Send("ServerCrack", null, k, stage);
        public static void ServerAnvilHit(Vector3 at, int damage) => Send("ServerAnvilHit", null, at, damage);
        public static void ServerExplosion(Vector3 at, float radius)
        {
            // Mobs are hit on the host before the broadcast. The broadcast then plays the sound
            // and applies the blast on every peer, the host included.
            ServerLogic.BlastMobs(at, radius);
            Send("ServerExplosion", null, at, radius);
        }
        public static void ServerArrow(Vector3 from, Vector3 vel, ulong shooter = ulong.MaxValue, byte effect = 0, byte flags = 0, byte ench = 0) =>
            Send("ServerArrow", null, from, vel, shooter, effect, flags, ench);
        public static void ServerSnowball(Vector3 from, Vector3 vel, ulong thrower, byte kind = Snowball.SnowballKind) => Send("ServerSnowball", null, from, vel, thrower, kind);
        public static void ServerXpBottle(Vector3 from, Vector3 vel) => Send("ServerXpBottle", null, from, vel);
        public static void ServerFireball(Vector3 from, Vector3 dir, bool explode) => Send("ServerFireball", null, from, dir, explode);
        /// <summary>A flying rocket (Fireworks' rocket id, its flight in ticks) on every peer.</summary>
        public static void ServerFireworkShot(Vector3 from, Vector3 vel, int rocketId, int lifeTicks, ulong shooter = ulong.MaxValue) =>
            Send("ServerFireworkShot", null, from, vel, rocketId, lifeTicks, shooter);
        public static void ServerWitchPotion(Vector3 from, Vector3 vel, byte kind) => Send("ServerWitchPotion", null, from, vel, kind);

        // ---- host-side helpers ----
        static void Consume(object itemId, int n)
        {
            var st = Find<StackItem>(itemId);
            // Nothing happens for a stack not spawned on the host, or for n of 0 or less; for
            // example, a stack of 5 with n = 2 is set to 3.
            if (st != null && n > 0) st.ServerSetCount(st.Count - n, true);
        }

        /// <summary>
        /// A put into a storage: a slot takes what fits (a swap trades the slot's different stack
        /// for it), slot -1 spreads it over the storage; what stays out goes back to the sender.
        /// </summary>
        static void ChestPut(ulong sender, BlockKey k, int slot, string key, int n, bool swap)
        {
            // Works on the host's own store, which is created if the chest has none.
            var c = Chests.Ensure(k);
            string back = key;
            int left = n;
            // A swap happens only for a real slot that holds a different item. An empty slot, the
            // same key or a negative slot falls through to a plain put.
            if (swap && slot >= 0 && slot < c.Slots && c.Count[slot] > 0 && c.Key[slot] != key)
            {
                // The old stack is taken out whole before the new one goes in. For example, a slot
                // of 10 sand swapped with 5 dirt empties to (sand, 10), and the dirt goes in its
                // place.
                var (old, had) = Chests.TakeFrom(c, slot, c.Count[slot]);
                // Whatever part of the new stack doesn't fit goes straight back to the sender in a
                // reply of its own. The second reply below then carries the old stack.
                int rest = Chests.PutInto(c, slot, key, n, false).remaining;
                if (rest > 0) Send("ServerChestGot", sender, key, rest, true);
                (back, left) = (old, had);
            }
            else left = Chests.PutInto(c, slot, key, n, slot < 0).remaining;
            // Clients are updated only when the store changed: part of the put was accepted, or a
            // swap happened.
            if (left != n || back != key) ServerChest(k, c);
            // The last flag is true only for a spread put that returns the item's own key. For
            // example, 64 put at slot -1 into room for 40 replies with 24 of the same key and
            // true.
            Send("ServerChestGot", sender, back, left, slot < 0 && back == key);
        }

        /// <summary>A player's own storage, as the host holds it, to that player.</summary>
        static void SendStorage(ulong client)
        {
            var st = Storage.Of(client);
            // Keys and counts go as two parallel arrays, under the Strings and Ints tags.
            Send("ServerStorage", client, st.Key, st.Count);
        }

        /// <summary>A joining client gets the world and every feature's state.</summary>
        static void SyncTo(ulong client)
        {
            var w = BlockWorld.Instance;
            // The moon's dug cells first (a removal from undug ground digs it), then the blocks, some in those cells.
            foreach (var part in Ground.Dug.Select(c => Op.Remove(Ground.KeyOf(c))).Chunk(2048))
                ServerBroadcastOps(part.ToList(), client);
            // Without a block world only the dug cells go out.
            if (w != null)
                foreach (var part in w.Blocks.Values.Select(b => Op.Set(b.Key, b.Data)).Chunk(2048))
                    ServerBroadcastOps(part.ToList(), client);
            // Every container goes to the joining client only, one message each.
            foreach (var kv in Chests.All) ServerChest(kv.Key, kv.Value, client);
            foreach (var kv in Crafting.Furnaces) ServerFurnace(kv.Key, kv.Value, client);
            foreach (var kv in Brewing.Stands) ServerBrewing(kv.Key, kv.Value, client);
            // The feature stores that keep their own state send it themselves, all addressed to
            // this client.
            Signs.ServerSyncTo(client);
            BannerDesigns.ServerSyncTo(client);
            Books.ServerSyncTo(client);
            EnchSetsNet.ServerSyncTo(client);
            ItemNames.ServerSyncTo(client);
            StackData.ServerSyncTo(client);
            ShipMobs.ServerSyncTo(client);
            MobArmor.ServerSyncTo(client);
            HorseAI.ServerSyncAll(client);
            PetAI.ServerSyncAll(client);
            ServerSpectators(Spectator.All, client);
            // The host's config values go out so the client adopts them in place of the defaults
            // Register set.
            Send("ServerBows", client, Plugin.PlayerBows.Value);
            Send("ServerDigRoof", client, Plugin.DigShipRoof.Value);
            Send("ServerParrotVoices", client, Plugin.ParrotMimicVoices.Value);
            // Armor is sent for every controlled player; a game-mode message goes only for players
            // in creative.
            if (StartOfRound.Instance != null)
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                    if (p != null && p.isPlayerControlled)
                    {
                        ServerArmor(p.actualClientId, Armor.Of(p.actualClientId), client);
                        if (GameModes.IsCreative(p)) ServerGameMode(p.actualClientId, true, client);
                    }
            // The roof uses ShipRoof's own layout on a bare writer rather than Send's tagged
            // format; Post sends it and disposes the writer.
            var roof = Writer();
            ShipRoof.Write(ref roof);
            Post("ServerRoof", client, roof);
        }

        // ---- client-side helpers ----
        static void GotXp(ulong client, int amount, object at)
        {
            var me = Local;
            if (me == null) return;
            // at arrives as a boxed Vector3 or as null. Without a spot, client stays
            // ulong.MaxValue and goes on to the id check below.
            if (client == ulong.MaxValue && at is Vector3 spot)
            {
                // the living player nearest the spot takes it, the same answer on every peer
                var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : new PlayerControllerB[0];
                // Players at equal distance keep their allPlayerScripts order, since OrderBy is a
                // stable sort.
                var near = all.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead)
                              .OrderBy(p => Vector3.Distance(p.transform.position, spot)).FirstOrDefault();
                // With no living controlled player, the XP goes to nobody.
                if (near == null) return;
                client = near.actualClientId;
            }
            // Every peer gets the message; only the client whose player matches adds the XP.
            if (client != me.actualClientId) return;
            Survival.AddXp(amount);
            // The orb sound plays only for the player who gained the XP, at a pitch between 0.8
            // and 1.2.
            Sounds.Play2D("orb", 0.6f, UnityEngine.Random.Range(0.8f, 1.2f));
        }

        // ---- the wire ----
        static FastBufferWriter Writer() => new FastBufferWriter(256, Allocator.Temp, MaxSize);

        static void Send(string name, ulong? to, params object[] args)
        {
            // Without a listening NetworkManager the message is dropped without notice.
            if (Net == null || !Net.IsListening) return;
            var w = Writer();
            // The argument count is a single byte, so a message holds at most 255 arguments.
            w.WriteValueSafe((byte)args.Length);
            // Values are written in argument order, the order in which the handler indexes a[0],
            // a[1] and so on.
            foreach (var o in args) Put(ref w, o);
            Post(name, to, w);
        }

        static void Post(string name, ulong? to, FastBufferWriter w)
        {
            // finally disposes the writer whether the send succeeds or throws, so callers never
            // dispose it themselves.
            try
            {
                var m = Net.CustomMessagingManager;
                // Delivery is reliable and in order, and fragmentation lets a message span more
                // than one packet. A set to value goes to that client only; null goes to all.
                if (to.HasValue) m.SendNamedMessage(Prefix + name, to.Value, w, NetworkDelivery.ReliableFragmentedSequenced);
                else m.SendNamedMessageToAll(Prefix + name, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
        }

        /// <summary>
        /// Handlers index into this array by position, so a sender and its handler must agree on
        /// both the position and the type of every value.
        /// </summary>
        static object[] ReadArgs(ref FastBufferReader r)
        {
            r.ReadValueSafe(out byte n);
            var a = new object[n];
            for (int i = 0; i < n; i++) a[i] = Get(ref r);
            return a;
        }

        /// <summary>
        /// The byte value of each member is the wire tag. Reordering or inserting members shifts
        /// every later tag; adding members at the end keeps the existing ones.
        /// </summary>
        enum Tag : byte { Null, Bool, Byte, SByte, UShort, Int, UInt, ULong, Float, String, Vector3, Key, Op, Strings, ULongs, Ints, Ops }

        static void Put(ref FastBufferWriter w, object o)
        {
            // A boxed value matches only its runtime type, so the sender's static type decides the
            // tag. Passing an int where the handler casts to byte makes that unboxing cast fail on
            // arrival.
            switch (o)
            {
                // Null carries no payload; Get returns null for it through its default branch.
                case null: w.WriteValueSafe(Tag.Null); break;
                case bool v: w.WriteValueSafe(Tag.Bool); w.WriteValueSafe(v); break;
                case byte v: w.WriteValueSafe(Tag.Byte); w.WriteValueSafe(v); break;
                case sbyte v: w.WriteValueSafe(Tag.SByte); w.WriteValueSafe(v); break;
                case ushort v: w.WriteValueSafe(Tag.UShort); w.WriteValueSafe(v); break;
                case int v: w.WriteValueSafe(Tag.Int); w.WriteValueSafe(v); break;
                case uint v: w.WriteValueSafe(Tag.UInt); w.WriteValueSafe(v); break;
                case ulong v: w.WriteValueSafe(Tag.ULong); w.WriteValueSafe(v); break;
                case float v: w.WriteValueSafe(Tag.Float); w.WriteValueSafe(v); break;
                case string v: w.WriteValueSafe(Tag.String); w.WriteValueSafe(v); break;
                case Vector3 v: w.WriteValueSafe(Tag.Vector3); w.WriteValueSafe(v); break;
                case BlockKey v: w.WriteValueSafe(Tag.Key); PutKey(ref w, v); break;
                case Op v: w.WriteValueSafe(Tag.Op); PutOp(ref w, v); break;
                // Each string is written with its own tag, so null entries survive the trip.
                case string[] v:
                    w.WriteValueSafe(Tag.Strings); w.WriteValueSafe(v.Length);
                    foreach (var s in v) Put(ref w, s);
                    break;
                // Both arrays go whole through Netcode's array overloads, and Get reads them with
                // the matching overloads.
                case ulong[] v: w.WriteValueSafe(Tag.ULongs); w.WriteValueSafe(v); break;
                case int[] v: w.WriteValueSafe(Tag.Ints); w.WriteValueSafe(v); break;
                // A list of ops is an int count followed by untagged ops, so the list pays for one
                // tag instead of one per op.
                case List<Op> v:
                    w.WriteValueSafe(Tag.Ops); w.WriteValueSafe(v.Count);
                    foreach (var op in v) PutOp(ref w, op);
                    break;
                // Any other type throws here, while the message is still being packed and before
                // anything is sent.
                default: throw new ArgumentException("BlockNet can't send a " + o.GetType().Name);
            }
        }

        static object Get(ref FastBufferReader r)
        {
            // The tag decides how many bytes follow. Tag.Null, and any tag the switch doesn't
            // handle, give null.
            r.ReadValueSafe(out Tag t);
            switch (t)
            {
                case Tag.Bool: { r.ReadValueSafe(out bool v); return v; }
                case Tag.Byte: { r.ReadValueSafe(out byte v); return v; }
                case Tag.SByte: { r.ReadValueSafe(out sbyte v); return v; }
                case Tag.UShort: { r.ReadValueSafe(out ushort v); return v; }
                case Tag.Int: { r.ReadValueSafe(out int v); return v; }
                case Tag.UInt: { r.ReadValueSafe(out uint v); return v; }
                case Tag.ULong: { r.ReadValueSafe(out ulong v); return v; }
                case Tag.Float: { r.ReadValueSafe(out float v); return v; }
                case Tag.String: { r.ReadValueSafe(out string v); return v; }
                case Tag.Vector3: { r.ReadValueSafe(out Vector3 v); return v; }
                case Tag.Key: return GetKey(ref r);
                case Tag.Op: return GetOp(ref r);
                case Tag.Strings:
                {
                    r.ReadValueSafe(out int n);
                    var a = new string[n];
                    // Entries are read as full tagged values, so a null entry comes back as null.
                    for (int i = 0; i < n; i++) a[i] = (string)Get(ref r);
                    return a;
                }
                case Tag.ULongs: { r.ReadValueSafe(out ulong[] v); return v; }
                case Tag.Ints: { r.ReadValueSafe(out int[] v); return v; }
                case Tag.Ops:
                {
                    r.ReadValueSafe(out int n);
                    // The list is sized from the count read just before it.
                    var ops = new List<Op>(n);
                    for (int i = 0; i < n; i++) ops.Add(GetOp(ref r));
                    return ops;
                }
                default: return null;
            }
        }

        static void PutKey(ref FastBufferWriter w, BlockKey k)
        {
            // Frame, then YOff, then the three position ints. GetKey reads a byte and a short for
            // the first two, so those fields must keep those sizes.
            w.WriteValueSafe(k.Frame); w.WriteValueSafe(k.YOff);
            w.WriteValueSafe(k.Pos.x); w.WriteValueSafe(k.Pos.y); w.WriteValueSafe(k.Pos.z);
        }

        static BlockKey GetKey(ref FastBufferReader r)
        {
            // A key is 15 bytes: 1 + 2 + 3 × 4.
            r.ReadValueSafe(out byte frame); r.ReadValueSafe(out short yOff);
            r.ReadValueSafe(out int x); r.ReadValueSafe(out int y); r.ReadValueSafe(out int z);
            return new BlockKey(frame, yOff, new Vector3Int(x, y, z));
        }

        static void PutOp(ref FastBufferWriter w, Op op)
        {
            // The kind is narrowed to a byte, so Op.Kind values must fit in 0 to 255.
            w.WriteValueSafe((byte)op.What); PutKey(ref w, op.Key);
            // Written in the order GetOp reads them: type as ushort, then facing and state as
            // bytes.
            w.WriteValueSafe(op.Data.Type); w.WriteValueSafe(op.Data.Facing); w.WriteValueSafe(op.Data.State);
            w.WriteValueSafe(op.Fling);
        }

        static Op GetOp(ref FastBufferReader r)
        {
            // Reads in PutOp's order: kind, key, type, facing, state, then the fling flag, 21
            // bytes in all.
            r.ReadValueSafe(out byte what);
            var k = GetKey(ref r);
            r.ReadValueSafe(out ushort type); r.ReadValueSafe(out byte facing); r.ReadValueSafe(out byte state);
            r.ReadValueSafe(out bool fling);
            return new Op { What = (Op.Kind)what, Key = k, Data = new BlockData(type, facing, state), Fling = fling };
        }
    }
}
