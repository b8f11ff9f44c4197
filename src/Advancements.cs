/*
 * Tracks one-time achievements for each player. Once a second, the local player's held items, worn
 * armor, current place and the ship's landing state become string ids, and each id is sent to the
 * host once per session through BlockNet. The host loads everyone's progress lazily from the
 * current save file and records each new id. It also awards any definition whose Needs ids are all
 * held, then broadcasts every real advancement earned. The receiving client queues a sliding card
 * only when the award is its own. The HUD Update postfix drives both detection and the card
 * animation every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft
{
    /// <summary>
    /// Minecraft-style advancements. Each one is earned once, saved with their save file, and works by
    /// WATCHING something that already happens: an item appears in a hand, a level is landed on, somebody
    /// gets hurt.
    ///
    /// The host alone keeps the progress, which is simple and survives everyone else leaving.
    /// </summary>
    [HarmonyPatch]
    public static class Advancements
    {
        /// <summary>
        /// When Needs is non-null, the player never reports this advancement directly; the host
        /// grants it once the player holds every listed progress id.
        /// </summary>
        public class Def { public string Id, Title, Description, Icon; public string[] Needs; }

        /// <summary>
        /// Order here sets the order of Describe's output and of the host's composite check. Ids
        /// must be unique, because byId is built with ToDictionary, which throws on a duplicate key
        /// when the type initialises.
        /// </summary>
        public static readonly List<Def> All = new List<Def>
        {
            new Def{Id="stone_age",     Title="Stone Age",            Description="Mine stone with your new pickaxe",          Icon="cobblestone"},
            new Def{Id="upgrade",       Title="Getting an Upgrade",   Description="Make a better pickaxe",                      Icon="item_stone_pickaxe"},
            new Def{Id="hardware",      Title="Acquire Hardware",     Description="Smelt an iron ingot",                        Icon="item_iron_ingot"},
            new Def{Id="suit_up",       Title="Suit Up",              Description="Protect yourself with a piece of iron armor", Icon="item_iron_chestplate"},
            new Def{Id="iron_pick",     Title="Isn't It Iron Pick",   Description="Upgrade your pickaxe",                       Icon="item_iron_pickaxe"},
            new Def{Id="diamonds",      Title="Diamonds!",            Description="Acquire diamonds",                           Icon="item_diamond"},
            new Def{Id="diamond_armor", Title="Cover Me with Diamonds", Description="Diamond armor saves lives",                 Icon="item_diamond_chestplate"},
            new Def{Id="hot_stuff",     Title="Hot Stuff",            Description="Fill a bucket with lava",                    Icon="item_lava_bucket"},
            new Def{Id="obsidian",      Title="Ice Bucket Challenge", Description="Obtain a block of obsidian",                 Icon="obsidian"},
            new Def{Id="nether",        Title="We Need to Go Deeper", Description="Build, light and enter a Nether Portal",       Icon="obsidian"},
            new Def{Id="fortress",      Title="A Terrible Fortress",  Description="Break your way into a Nether Fortress",       Icon="nether_bricks"},
            new Def{Id="bastion",       Title="Those Were the Days",  Description="Enter a Bastion Remnant",                     Icon="polished_blackstone_bricks"},
            new Def{Id="nether_tour",   Title="Hot Tourist Destinations", Description="Explore every kind of Nether",
                                                                       Icon="netherrack",
                                                                       Needs=new[]{"kind:Fortress","kind:Bastion","kind:Valley","kind:Crimson","kind:Warped","kind:Delta"}},
            new Def{Id="return_to_sender", Title="Return to Sender",  Description="Destroy a Ghast with a fireball",          Icon="item_fire_charge"},
            new Def{Id="blaze_rod",        Title="Into Fire",         Description="Relieve a Blaze of its rod",               Icon="item_blaze_rod"},
            new Def{Id="brewery",          Title="Local Brewery",     Description="Brew a potion",                            Icon="item_potion"},
            new Def{Id="enchanter",        Title="Enchanter",         Description="Enchant an item at an Enchanting Table",   Icon="enchanting_table"},
            new Def{Id="monster_hunter",   Title="Monster Hunter",    Description="Kill a Minecraft monster",                 Icon="item_iron_sword"},
            new Def{Id="bff",              Title="Best Friends Forever", Description="Tame an animal",                        Icon="item_bone"},
            new Def{Id="oh_shiny",         Title="Oh Shiny",          Description="Distract Piglins with gold",               Icon="item_gold_ingot"},
            new Def{Id="elytra",           Title="Sky's the Limit",   Description="Glide with an elytra",                     Icon="item_elytra"},
            new Def{Id="postmortal",       Title="Postmortal",        Description="Use a Totem of Undying to cheat death",     Icon="item_totem_of_undying"},
            new Def{Id="pumpkin",          Title="Who's Looking?",    Description="Wear a carved pumpkin",                     Icon="carved_pumpkin"},
            new Def{Id="interiors",        Title="Interior Designer", Description="Go inside every kind of facility: the factory, the mansion and the mineshaft",
                                                                       Icon="stone_bricks",
                                                                       Needs=new[]{"interior:Level1Flow","interior:Level2Flow","interior:Level3Flow"}},
            new Def{Id="moons",            Title="Tourist",           Description="Land on every moon",                        Icon="grass",
                                                                       Needs=new[]{"moon:0","moon:1","moon:2","moon:4","moon:5","moon:6","moon:7","moon:8","moon:9","moon:10","moon:12"}},
            new Def{Id="company",          Title="Company Visit",     Description="Land at the Company building",             Icon="gold_block"},
            new Def{Id="home",             Title="Made It Home",      Description="Be in the ship, alive, when it leaves a moon", Icon="oak_door"},
        };

        /// <summary>
        /// Lets Get resolve ids and lets ServerGrant tell real advancements apart from bare
        /// progress ids such as "moon:5".
        /// </summary>
        static readonly Dictionary<string, Def> byId = All.ToDictionary(d => d.Id);
        /// <summary>
        /// Client-side memory of ids already requested this session, so the once-a-second Tick does
        /// not resend them.
        /// </summary>
        static readonly HashSet<string> sent = new HashSet<string>();

        /// <summary>
        /// Returns null for a null or unknown id, which Announce treats as nothing to show.
        /// </summary>
        public static Def Get(string id) => id != null && byId.TryGetValue(id, out var d) ? d : null;

        // ---------------------------------------------------------------------
        // Detecting - cheap sights that already exist, checked once a second
        // ---------------------------------------------------------------------

        static float nextLook;
        /// <summary>
        /// Remembers being on a moon past the moment shipHasLanded turns false, so the leaving
        /// phase can still award "home".
        /// </summary>
        static bool wasLanded;

        /// <summary>Anyone can ask the host: the thing just happened to them.</summary>
        public static void Grant(string id)
        {
            // HashSet.Add returns false for a repeat, so each id reaches the host at most once
            // until ResetSession or DevForget clears it; the host also ignores repeats.
            if (string.IsNullOrEmpty(id) || !sent.Add(id)) return;        // already asked (or already ours)
            BlockNet.RequestAdvancement(id);
        }

        /// <summary>Forget what was already asked for, so a new session asks again.</summary>
        public static void ResetSession()
        {
            // Without this, ids sent in an earlier session would never be requested again.
            sent.Clear();
            wasLanded = false;
        }

        /// <summary>
        /// Detection for the local player, throttled to one pass per second; the early returns
        /// decide which checks run.
        /// </summary>
        public static void Tick(PlayerControllerB p)
        {
            if (p == null || Time.time < nextLook) return;
            // Sets the next allowed pass one second ahead; the HUD postfix pushes it to ten
            // seconds after an exception.
            nextLook = Time.time + 1f;
            var ship = StartOfRound.Instance;
            if (ship == null) return;
            bool landed = ship.shipHasLanded;
            // Granted only on a tick where the ship was landed or leaving on the previous pass, is
            // now leaving, and the player is alive inside the ship room.
            if (wasLanded && ship.shipIsLeaving && !p.isPlayerDead && p.isInHangarShipRoom)
                Grant("home");
            // Trace: while landed this is true; when leaving starts, shipHasLanded becomes false
            // but shipIsLeaving keeps it true; once leaving ends, both are false and it resets. It
            // sits above the dead/uncontrolled return so it stays current every pass.
            wasLanded = landed || (wasLanded && ship.shipIsLeaving);

            // The checks below need a live, controlled player; the landing bookkeeping above has
            // already run.
            if (p.isPlayerDead || !p.isPlayerControlled) return;

            // things in the hand
            foreach (var g in p.ItemSlots)
            {
                // Slots whose base id is null are skipped.
                var id = ItemData.Base(Crafting.KeyOf(g));            //scrap counts, too
                if (id == null) continue;
                // An else-if chain, so one item grants at most one advancement; the potion test
                // runs only when no exact id matched.
                if      (id == "cobblestone")
                    Grant("stone_age");
                else if (id == "stone_pickaxe")
                    Grant("upgrade");
                else if (id == "iron_ingot")
                    Grant("hardware");
                else if (id == "iron_pickaxe")
                    Grant("iron_pick");
                else if (id == "diamond" || id == "scrap_diamond_ore")
                    Grant("diamonds");
                else if (id == "lava_bucket")
                    Grant("hot_stuff");
                else if (id == "obsidian")
                    Grant("obsidian");
                else if (id == "blaze_rod")
                    Grant("blaze_rod");
                else if (Potions.IsPotion(id))
                    Grant("brewery");
            }
            // things on
            foreach (var id in Armor.Local)
            {
                // Worn pieces are matched by base id, like the held items.
                var b = ItemData.Base(id);
                if (b == null) continue;
                // A prefix test, so any iron piece counts; only "iron_" and "diamond_" prefixes
                // and the pumpkin are checked.
                if      (b.StartsWith("iron_"))    Grant("suit_up");
                else if (b.StartsWith("diamond_")) Grant("diamond_armor");
                else if (b == "carved_pumpkin")    Grant("pumpkin");
            }
            // Sampled only on these one-second passes, so a glide shorter than the interval can be
            // missed.
            if (Elytra.Gliding) Grant("elytra");

            // places
            if (NetherFortress.Root != null && NetherFortress.Contains(p.transform.position))
            {
                Grant("nether");                                      //you cannot get here without lighting the frame
                // The enum name gives ids such as "kind:Fortress", which must match the strings in
                // nether_tour's Needs.
                Grant("kind:" + NetherFortress.Kind);                 //every kind of Nether
                // Fortress and Bastion grant their own advancement as well as counting toward the
                // tour.
                if (NetherFortress.Kind == NetherFortress.NetherKind.Fortress) Grant("fortress");
                if (NetherFortress.Kind == NetherFortress.NetherKind.Bastion)  Grant("bastion");
            }
            else if (p.isInsideFactory && RoundManager.Instance != null)
            {
                // The bounds check keeps a negative or too-large currentDungeonType from indexing
                // outside dungeonFlowTypes.
                var rm = RoundManager.Instance;
                // The flow's object name yields ids like "interior:Level1Flow", which must match
                // the interiors Needs list exactly.
                if (rm.currentDungeonType >= 0 && rm.currentDungeonType < rm.dungeonFlowTypes.Length
                    && rm.dungeonFlowTypes[rm.currentDungeonType].dungeonFlow != null)
                    Grant("interior:" + rm.dungeonFlowTypes[rm.currentDungeonType].dungeonFlow.name);
            }
            // Runs every pass while landed outside the ship phase; repeats are cut off by Grant.
            if (landed && !ship.inShipPhase && ship.currentLevel != null)
            {
                // Level id 3 grants "company" and so never becomes "moon:3". Any other id becomes
                // "moon:N"; ids outside the moons Needs list are stored but count toward nothing.
                if (ship.currentLevel.levelID == 3) Grant("company");
                else Grant("moon:" + ship.currentLevel.levelID);
            }
        }

        // ---------------------------------------------------------------------
        // The save file - the host's
        // ---------------------------------------------------------------------

        static Dictionary<string, HashSet<string>> done;
        /// <summary>
        /// Each line holds a person key, a tab, then comma-separated ids, for example
        /// "key\tstone_age,moon:0".
        /// </summary>
        const string SaveKey = "LMC_Advancements_v1";            //tab-separated lines, simple and version tolerant

        /// <summary>
        /// Loaded the first time it is read and kept until ResetServer. Every host-side method
        /// reaches it through Of.
        /// </summary>
        static Dictionary<string, HashSet<string>> Done
        {
            get
            {
                if (done != null) return done;
                // Assigned before reading, so a failed load leaves an empty dictionary that is
                // used from then on, not null.
                done = new Dictionary<string, HashSet<string>>();
                try
                {
                    var file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
                    // With no current save file name, or no saved key yet, progress starts empty.
                    if (file != null && ES3.KeyExists(SaveKey, file))
                        foreach (var line in ES3.Load<string>(SaveKey, file).Split('\n'))
                        {
                            // Lines without a tab, or with one in position 0 (an empty key), are
                            // skipped.
                            int tab = line.IndexOf('\t');
                            if (tab <= 0) continue;
                            // A later line with the same key replaces an earlier one; empty
                            // entries from trailing or doubled commas are dropped.
                            done[line.Substring(0, tab)] = new HashSet<string>(line.Substring(tab + 1).Split(',').Where(x => x.Length > 0));
                        }
                }
                catch (Exception e) { Plugin.Log.LogWarning("advancements load: " + e.Message); }
                return done;
            }
        }

        /// <summary>Throw away what is loaded so the next save file is read - like every other small save.</summary>
        public static void ResetServer() => done = null;

        /// <summary>
        /// Removes only this id from the player's host-side set and from this process's request
        /// memory; composite advancements already earned stay.
        /// </summary>
        public static void DevForget(PlayerControllerB p, string id) { Of(p).Remove(id); sent.Remove(id); }

        /// <summary>
        /// Writes nothing if progress was never loaded this session. Otherwise it rewrites the
        /// whole map under the one key.
        /// </summary>
        public static void Save(string file)
        {
            if (done == null) return;
            ES3.Save(SaveKey,
                string.Join("\n", done.Select(kv => kv.Key + "\t" + string.Join(",", kv.Value))), file);
        }

        /// <summary>
        /// The key comes from Armor.IdentityOf. A player's first lookup creates an empty set, which
        /// is then saved too.
        /// </summary>
        static HashSet<string> Of(PlayerControllerB p)
        {
            var id = Armor.IdentityOf(p);                             //progress follows the person, like the armor
            if (!Done.TryGetValue(id, out var s)) Done[id] = s = new HashSet<string>();
            return s;
        }

        /// <summary>Host: a client says they did something.</summary>
        public static void ServerGrant(ulong sender, string id)
        {
            // Requests from a sender with no player, or with an empty id or one longer than 64
            // characters, are dropped, which keeps stored strings bounded.
            var who = ServerLogic.PlayerFor(sender);
            if (who == null || string.IsNullOrEmpty(id) || id.Length > 64) return;
            var set = Of(who);
            // Anything already held ends here, so repeated requests cause no new broadcasts.
            if (!set.Add(id)) return;                                 //already had it
            var got = new List<string>();
            // Progress ids are stored but never announced; only real advancements join the list.
            if (byId.ContainsKey(id)) got.Add(id);
            // anything that is completely made of what is now held (the nether tour, the tourist)
            foreach (var d in All)
                if (d.Needs != null && !set.Contains(d.Id) && d.Needs.All(set.Contains))
                {
                    // Adding it to the set keeps later requests from granting it again.
                    set.Add(d.Id);
                    got.Add(d.Id);
                }
            foreach (var g in got)
            {
                Plugin.Log.LogInfo("[advancement] " + who.playerUsername + ": " + g);
                // The client id is sent as an int; Announce uses it as an index into
                // allPlayerScripts.
                BlockNet.ServerAdvancement((int)who.playerClientId, g);
            }
        }

        /// <summary>Host-side chat command: what this player has done, and what is left.</summary>
        public static string Describe(PlayerControllerB p)
        {
            // Goes through Of, so asking about a player with no progress creates and later saves
            // their empty entry.
            var set = Of(p);
            var done = All.Where(d => set.Contains(d.Id)).ToList();
            // Unfinished composites show their progress, for example "Tourist (4/11)"; finished
            // ones and plain advancements show only the title.
            string Title(Def d) => d.Title + (d.Needs != null && !set.Contains(d.Id)
                ? $" ({d.Needs.Count(set.Contains)}/{d.Needs.Length})" : "");
            return $"{p.playerUsername}: {done.Count}/{All.Count} advancements. " +
                   $"Made: {(done.Count > 0 ? string.Join(", ", done.Select(d => d.Title)) : "none yet")}. " +
                   $"To go: {string.Join(", ", All.Where(d => !set.Contains(d.Id)).Select(Title))}";
        }

        // ---------------------------------------------------------------------
        // Telling them
        // ---------------------------------------------------------------------

        /// <summary>
        /// Show one advancement card. A Minecraft-style card sits top right and announces it - slid out
        /// and back in again.
        /// </summary>
        public static class Toast
        {
            /// <summary>
            /// Seconds: 0.6 in, 5 held, 0.6 out, so each card lasts 6.2 seconds.
            /// </summary>
            const float Slide = 0.6f, Stay = 5.0f;
            static GameObject root;
            static RectTransform box;
            static TextMeshProUGUI title, text;
            static Image icon;
            /// <summary>
            /// Cards wait here and play one at a time.
            /// </summary>
            static readonly Queue<Def> queue = new Queue<Def>();
            static float shownAt = -1;
            static bool leaving;

            /// <summary>
            /// Counts every Show call, not cards actually displayed.
            /// </summary>
            public static int Shown;                                  //how many cards have been queued - for tests
            /// <summary>How far on screen (0..1) the card is right now - tests need to prove it arrived.</summary>
            public static float Visible { get; private set; }

            /// <summary>
            /// Only queues the card; Toast.Tick shows it on a later frame once no card is active.
            /// </summary>
            public static void Show(Def d) { queue.Enqueue(d); Shown++; }

            /// <summary>Called from the HUD Postfix - builds when the HUD does, plays queued cards.</summary>
            public static void Tick()
            {
                if (root != null && root.activeSelf)
                {
                    // Uses unscaled time, so a changed timeScale neither speeds nor stalls the
                    // card.
                    float age = Time.unscaledTime - shownAt;
                    // Example: at age 0.3, vis is 0.5; after squaring it is 0.25, so the box sits
                    // 0.75 of its width off to the right.
                    float vis = age < Slide ? age / Slide                               //slide in
                              : age < Slide + Stay ? 1f                                 //hold
                              : 1f - (age - Slide - Stay) / Slide;                      //slide out
                    // The leaving flag makes the exit sound play once per card.
                    if (!leaving && age >= Slide + Stay) { leaving = true; Sounds.Play2D("toast.out", 0.5f); }
                    vis = Mathf.Clamp01(vis);
                    vis *= vis;                                                         //Minecraft's extra ease
                    Visible = vis;
                    // The box is anchored and pivoted top-right, so an x of 0 is fully on screen
                    // and its full width is fully off the right edge.
                    box.anchoredPosition = new Vector2((1f - vis) * box.sizeDelta.x, 0);
                    // After 6.2 seconds the card hides, which frees the slot checked below.
                    if (age >= Slide + Stay + Slide)
                    {
                        root.SetActive(false);
                        Visible = 0f;
                    }
                }
                // A new card starts only when something is queued and no card is on screen.
                if (queue.Count == 0 || (root != null && root.activeSelf)) return;

                var d = queue.Dequeue();
                // Build does nothing if the objects exist already or no HUD exists yet; in that
                // second case root stays null.
                Build();
                if (root == null) return;
                // Layout runs for every card, so the scale follows the current screen height.
                Layout();
                title.text = "Advancement Made!";
                text.text  = d.Title;
                // Falls back to the "item_" prefixed icon name, and hides the image when neither
                // lookup finds a sprite.
                icon.sprite = Atlas.IconFor(d.Icon) ?? Atlas.IconFor("item_" + d.Icon);
                icon.enabled = icon.sprite != null;
                root.SetActive(true);
                shownAt = Time.unscaledTime;
                leaving = false;
                Sounds.Play2D("toast.challenge", 0.5f);
            }

            /// <summary>
            /// Places a child from the box's top-left corner in unscaled 160x32 card units. y grows
            /// downward, hence the negation.
            /// </summary>
            static RectTransform At(GameObject g, float x, float y, float w, float h, float s)
            {
                var r = (RectTransform)g.transform;
                r.anchorMax = r.anchorMin = new Vector2(0, 1);
                r.pivot = new Vector2(0, 1);
                r.anchoredPosition = new Vector2(x * s, -y * s);
                r.sizeDelta = new Vector2(w * s, h * s);
                return r;
            }

            static void Layout()
            {
                // Example: 1080 pixels high gives s = 3 and a 480x96 box; 500 high gives 1.39,
                // which rounds to 1; the Max keeps s at least 1.
                float s = Mathf.Max(1f, Mathf.Round(Screen.height / 360f));      //crisp, whole pixel scale
                box.anchorMin = box.anchorMax = new Vector2(1, 1);
                box.pivot = new Vector2(1, 1);
                box.sizeDelta = new Vector2(160 * s, 32 * s);
                // A 16-unit icon with an 8-unit margin, with the two text lines to its right.
                At(icon.gameObject, 8, 8, 16, 16, s);
                At(title.gameObject, 30, 6, 128, 10, s); title.fontSize = 8f * s;
                At(text.gameObject, 30, 17, 128, 10, s); text.fontSize = 8f * s;
            }

            static void Build()
            {
                // Builds once, and only after the HUD exists, because the text lines borrow the
                // chat font from it.
                if (root != null || HUDManager.Instance == null) return;

                root = new GameObject("LMC_AdvancementToast", typeof(RectTransform));
                // The objects survive scene loads, so Build never has to run again.
                UnityEngine.Object.DontDestroyOnLoad(root);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 7;

                var bg = new GameObject("box", typeof(RectTransform));
                bg.transform.SetParent(root.transform, false);
                box = (RectTransform)bg.transform;
                var img = bg.AddComponent<Image>();
                img.raycastTarget = false;
                // Without the texture, the box falls back to a dark, mostly opaque color.
                var tex = McAssets.Available ? McAssets.LoadTexture("gui/sprites/toast/advancement") : null;
                if (tex != null)
                {
                    // Point filtering keeps the scaled-up pixel art sharp.
                    tex.filterMode = FilterMode.Point;
                    img.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
                else img.color = new Color(0.13f, 0.13f, 0.13f, 0.92f);

                var ico = new GameObject("icon", typeof(RectTransform));
                ico.transform.SetParent(box, false);
                icon = ico.AddComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;

                // Builds one unwrapped top-left text line inside the box, in the given color.
                TextMeshProUGUI Line(string name, Color col)
                {
                    var go = new GameObject(name, typeof(RectTransform));
                    go.transform.SetParent(box, false);
                    var t = go.AddComponent<TextMeshProUGUI>();
                    t.font = HUDManager.Instance.chatText.font;
                    t.color = col;
                    t.raycastTarget = false;
                    t.alignment = TextAlignmentOptions.TopLeft;
                    t.enableWordWrapping = false;
                    t.overflowMode = TextOverflowModes.Overflow;
                    return t;
                }
                title = Line("title", new Color(1f, 1f, 0f));
                text = Line("text", Color.white);
                // Starts hidden; Toast.Tick shows it when a card is dequeued.
                root.SetActive(false);
            }
        }

        /// <summary>Local player only - somebody else made something is not worth a pop.</summary>
        public static void Announce(int playerIdx, string id)
        {
            var d = Get(id);
            var ship = StartOfRound.Instance;
            // Unknown ids, a missing StartOfRound or an out-of-range index are ignored.
            if (d == null || ship == null || playerIdx < 0 || playerIdx >= ship.allPlayerScripts.Length) return;
            // Compares against the local controller, so other players' awards show no card here.
            if (ship.allPlayerScripts[playerIdx] == GameNetworkManager.Instance?.localPlayerController)
                Toast.Show(d);                                            //his card, visible on his screen only
        }

        // HUD only shows this to the local player, which is exactly who should see it.
        [HarmonyPatch(typeof(HUDManager), "Update")]
        [HarmonyPostfix]
        static void HudTick()
        {
            // A null player is fine here; Tick returns at once while the toast still animates.
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // An exception skips the rest of that frame's work and delays the next detection pass
            // by ten seconds.
            try { Tick(p); Toast.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("advancements: " + e.Message); nextLook = Time.time + 10f; }
        }
    }
}
