/*
 * Keeps a table of potion definitions and brewing recipes, tracks timed potion effects on the
 * local player and applies them each frame. The static constructor registers every potion and
 * recipe, then copies each one into a splash variant. Apply and Give write effect levels and end
 * times into the active and hidden dictionaries. Level and SecondsLeft read them back for the
 * Update loop, which handles hold-to-drink, ticks damage and healing, changes jump and field of
 * view, and moves a hidden effect forward once the stronger one has run out. Harmony prefixes on
 * the player's Update and DamagePlayer read the same levels, and each one acts only on the local
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using PlayerControllerB = GameNetcodeStuff.PlayerControllerB;
using Type = System.Type;

namespace LethalMinecraft;

[HarmonyPatch]
public class Potions : MonoBehaviour
{
    /// <summary>
    /// The values are numbered explicitly, so they stay the same if members are reordered.
    /// InstantHealth and InstantDamage have no EffectColor entry, so they add nothing to
    /// SwirlColor.
    /// </summary>
    public enum Effect : byte
    {
        None = 0, Swiftness = 1, Strength = 2, FireResistance = 3, NightVision = 4,
        Slowness = 5, Poison = 6, Weakness = 7, Regeneration = 8, Hunger = 9,
        JumpBoost = 10, SlowFalling = 11, BadOmen = 12, Resistance = 13,
        WaterBreathing = 14, Invisibility = 15, Wither = 16, InstantHealth = 17, InstantDamage = 18,
    }

    /// <summary>
    /// One brewable item. Key is its item type. Level starts at 1 for the base strength. Seconds is
    /// 0 for instant effects. Splash marks the thrown copies built in the static constructor.
    /// </summary>
    public class Def
    {
        public string Key;
        public string Name;
        public Color32 Color;
        public Effect Effect;
        public int Level;
        public float Seconds;
        public bool Splash;
    }

    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque Color32, and each byte cast keeps only the low eight bits.
    /// For example, 0x123456 becomes (0x12, 0x34, 0x56, 255). Registering a key a second time
    /// overwrites the earlier Def.
    /// </summary>
    internal static void Register(string key, string name, uint rgb, Effect e = Effect.None, int level = 0, float secs = 0f)
    {
        Defs[key] = new Def { Key = key, Name = name, Color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255), Effect = e, Level = level, Seconds = secs };
    }

    public static readonly ItemData.TypeMap<Def> Defs = new();
    /// <summary>
    /// Maps (base potion type, ingredient type) to the key of the resulting potion.
    /// </summary>
    public static readonly Dictionary<(string, string), string> Brews = new();
    // Vanilla's potion colours
    public static readonly Dictionary<Effect, uint> EffectColor = new()
    {
        { Effect.Swiftness, 0x33EBFF }, { Effect.Strength, 0xFFC700 }, { Effect.FireResistance, 0xFF9900 }, { Effect.NightVision, 0xC2FF66 },
        { Effect.Slowness, 0x8BAFE0 }, { Effect.Poison, 0x87A363 }, { Effect.Weakness, 0x484D48 }, { Effect.Regeneration, 0xCD5CAB },
        { Effect.Hunger, 0x587653 }, { Effect.JumpBoost, 0xFDFF84 }, { Effect.SlowFalling, 0xF3CFB9 }, { Effect.BadOmen, 0x0B6138 },
        { Effect.Resistance, 0x9146F0 }, { Effect.WaterBreathing, 0x98DAC0 }, { Effect.Invisibility, 0xF6F6F6 }, { Effect.Wither, 0x736156 },
    };

    /// <summary>
    /// Holds each effect's level and its end time in Time.time seconds. Expired entries are not
    /// removed here; readers treat an entry as live only while until is later than Time.time.
    /// </summary>
    static readonly Dictionary<Effect, (int level, float until)> active = new();
    /// <summary>
    /// Records when each effect was last set, which is what Active sorts by, newest first.
    /// </summary>
    static readonly Dictionary<Effect, float> started = new();

    // Effects that were hidden behind a stronger one coming off
    static readonly Dictionary<Effect, (int level, float until)> hidden = new();

    /// <summary>
    /// The order of steps matters: the splash loops copy whatever Defs and Brews hold at that
    /// point. A potion or recipe added after them gets no splash version.
    /// </summary>
    static Potions()
    {
        Register("potion_water", "Water Bottle", 0x385DC6);
        Register("potion_awkward", "Awkward Potion", 0x385DC6);
        // Potions marked strong also get a level 2 variant that lasts half the base 180 seconds.
        foreach (var (id, name, rgb, e, strong) in new[]
        {
            ("swiftness", "Swiftness", 0x33EBFFu, Effect.Swiftness, true),
            ("strength", "Strength", 0xFFC700u, Effect.Strength, true),
            ("fire_resistance", "Fire Resistance", 0xFF9900u, Effect.FireResistance, false),
            ("night_vision", "Night Vision", 0xC2FF66u, Effect.NightVision, false),
        })
        {
            Register("potion_" + id, "Potion of " + name, rgb, e, 1, 180f);
            Register("potion_" + id + "_long", "Potion of " + name + " (8:00)", rgb, e, 1, 480f);
            Brews[("potion_" + id, "redstone_dust")] = "potion_" + id + "_long";
            if (strong)
            {
                Register("potion_" + id + "_strong", "Potion of " + name + " II", rgb, e, 2, 90f);
                Brews[("potion_" + id, "glowstone_dust")] = "potion_" + id + "_strong";
            }
        }
        Brews[("potion_water", "nether_wart")] = "potion_awkward";
        Brews[("potion_awkward", "sugar")] = "potion_swiftness";
        Brews[("potion_awkward", "blaze_powder")] = "potion_strength";
        Brews[("potion_awkward", "magma_cream")] = "potion_fire_resistance";
        Brews[("potion_awkward", "golden_carrot")] = "potion_night_vision";

        // These two get shorter durations than the group above, and both get all three variants.
        foreach (var (id, name, rgb, e) in new[]
        {
            ("poison", "Poison", 0x87A363u, Effect.Poison),
            ("regeneration", "Regeneration", 0xCD5CABu, Effect.Regeneration),
        })
        {
            Register("potion_" + id, "Potion of " + name, rgb, e, 1, 45f);
            Register("potion_" + id + "_long", "Potion of " + name + " (1:30)", rgb, e, 1, 90f);
            Register("potion_" + id + "_strong", "Potion of " + name + " II", rgb, e, 2, 22f);
            Brews[("potion_" + id, "redstone_dust")] = "potion_" + id + "_long";
            Brews[("potion_" + id, "glowstone_dust")] = "potion_" + id + "_strong";
        }
        Brews[("potion_awkward", "spider_eye")] = "potion_poison";

        Register("potion_leaping", "Potion of Leaping", 0xFDFF84, Effect.JumpBoost, 1, 180f);
        Register("potion_leaping_long", "Potion of Leaping (8:00)", 0xFDFF84, Effect.JumpBoost, 1, 480f);
        Register("potion_leaping_strong", "Potion of Leaping II", 0xFDFF84, Effect.JumpBoost, 2, 90f);
        Brews[("potion_leaping", "redstone_dust")] = "potion_leaping_long";
        Brews[("potion_leaping", "glowstone_dust")] = "potion_leaping_strong";
        Brews[("potion_awkward", "rabbit_foot")] = "potion_leaping";

        Register("potion_slow_falling", "Potion of Slow Falling", 0xF3CFB9, Effect.SlowFalling, 1, 90f);
        Register("potion_slow_falling_long", "Potion of Slow Falling (4:00)", 0xF3CFB9, Effect.SlowFalling, 1, 240f);
        Brews[("potion_slow_falling", "redstone_dust")] = "potion_slow_falling_long";
        Brews[("potion_awkward", "phantom_membrane")] = "potion_slow_falling";
        Brews[("potion_awkward", "ghast_tear")] = "potion_regeneration";

        // Mundane and thick potions carry Effect.None at level 0, so Apply passes them to Give,
        // and Give returns without doing anything.
        Register("potion_mundane", "Mundane Potion", 0x385DC6);
        Register("potion_thick", "Thick Potion", 0x385DC6);
        Brews[("potion_water", "glowstone_dust")] = "potion_thick";
        Brews[("potion_water", "redstone_dust")] = "potion_mundane";
        foreach (string ingredient in new[] { "sugar", "blaze_powder", "magma_cream", "rabbit_foot", "ghast_tear", "spider_eye", "glistering_melon_slice" })
            Brews[("potion_water", ingredient)] = "potion_mundane";

        Register("potion_water_breathing", "Potion of Water Breathing", 0x98DAC0, Effect.WaterBreathing, 1, 180f);
        Register("potion_water_breathing_long", "Potion of Water Breathing (8:00)", 0x98DAC0, Effect.WaterBreathing, 1, 480f);
        Brews[("potion_awkward", "pufferfish")] = "potion_water_breathing";
        Brews[("potion_water_breathing", "redstone_dust")] = "potion_water_breathing_long";

        Register("potion_invisibility", "Potion of Invisibility", 0xF6F6F6, Effect.Invisibility, 1, 180f);
        Register("potion_invisibility_long", "Potion of Invisibility (8:00)", 0xF6F6F6, Effect.Invisibility, 1, 480f);
        Brews[("potion_night_vision", "fermented_spider_eye")] = "potion_invisibility";
        Brews[("potion_night_vision_long", "fermented_spider_eye")] = "potion_invisibility_long";
        Brews[("potion_invisibility", "redstone_dust")] = "potion_invisibility_long";

        Register("potion_slowness", "Potion of Slowness", 0x8BAFE0, Effect.Slowness, 1, 90f);
        Register("potion_slowness_long", "Potion of Slowness (4:00)", 0x8BAFE0, Effect.Slowness, 1, 240f);
        // The strong Slowness is level 4 for 20 seconds, rather than level 2.
        Register("potion_slowness_strong", "Potion of Slowness IV", 0x8BAFE0, Effect.Slowness, 4, 20f);
        foreach (string from in new[] { "potion_leaping", "potion_swiftness" })
        {
            Brews[(from, "fermented_spider_eye")] = "potion_slowness";
            Brews[(from + "_long", "fermented_spider_eye")] = "potion_slowness_long";
        }
        Brews[("potion_slowness", "redstone_dust")] = "potion_slowness_long";
        Brews[("potion_slowness", "glowstone_dust")] = "potion_slowness_strong";

        Register("potion_weakness", "Potion of Weakness", 0x484D48, Effect.Weakness, 1, 90f);
        Register("potion_weakness_long", "Potion of Weakness (4:00)", 0x484D48, Effect.Weakness, 1, 240f);
        Brews[("potion_water", "fermented_spider_eye")] = "potion_weakness";
        Brews[("potion_weakness", "redstone_dust")] = "potion_weakness_long";

        // Instant potions have 0 seconds because Apply handles them before any timer is involved.
        Register("potion_healing", "Potion of Healing", 0xF82423, Effect.InstantHealth, 1, 0f);
        Register("potion_healing_strong", "Potion of Healing II", 0xF82423, Effect.InstantHealth, 2, 0f);
        Register("potion_harming", "Potion of Harming", 0xA9656A, Effect.InstantDamage, 1, 0f);
        Register("potion_harming_strong", "Potion of Harming II", 0xA9656A, Effect.InstantDamage, 2, 0f);
        Brews[("potion_awkward", "glistering_melon_slice")] = "potion_healing";
        Brews[("potion_healing", "glowstone_dust")] = "potion_healing_strong";
        Brews[("potion_healing", "fermented_spider_eye")] = "potion_harming";
        Brews[("potion_healing_strong", "fermented_spider_eye")] = "potion_harming_strong";
        Brews[("potion_harming", "glowstone_dust")] = "potion_harming_strong";
        Brews[("potion_poison", "fermented_spider_eye")] = "potion_harming";
        Brews[("potion_poison_long", "fermented_spider_eye")] = "potion_harming";
        Brews[("potion_poison_strong", "fermented_spider_eye")] = "potion_harming_strong";

        // Every potion gets a splash version, brewed with gunpowder
        foreach (var p in Defs.Values.ToList())
        {
            string key = "splash_" + p.Key;
            string name = p.Name.StartsWith("Potion of ") ? "Splash " + p.Name
                : p.Name == "Water Bottle" ? "Splash Water Bottle"
                : p.Name.Replace(" Potion", " Splash Potion");
            Defs[key] = new Def { Key = key, Name = name, Color = p.Color, Effect = p.Effect, Level = p.Level, Seconds = p.Seconds, Splash = true };
            Brews[(p.Key, "gunpowder")] = key;
        }
        // Splash potions brew the same way as the ones they came from
        foreach (var b in Brews.ToList())
            if (!b.Key.Item1.StartsWith("splash_") && b.Key.Item2 != "gunpowder")
                Brews[("splash_" + b.Key.Item1, b.Key.Item2)] = "splash_" + b.Value;
    }

    /// <summary>
    /// share is the fraction of a full dose. Healing gives 20 × 2^(Level−1) × share, so level 2 at
    /// share 0.5 heals 20. Harming gives 30 × 2^(Level−1) × share and is skipped when it rounds to
    /// 0. A partial dose of a timed effect scales its duration, for example 180 × 0.25 = 45
    /// seconds, and GiveEffect drops any result of 0.5 seconds or less.
    /// </summary>
    public static void Apply(Def d, float share = 1f)
    {
        var lp = Local;
        if (d == null || lp == null || share <= 0f) return;
        if (d.Effect == Effect.InstantHealth)
        {
            Survival.Heal(lp, Mathf.RoundToInt(20 * (1 << (d.Level - 1)) * share));
            return;
        }
        if (d.Effect == Effect.InstantDamage)
        {
            int dmg = Mathf.RoundToInt(30 * (1 << (d.Level - 1)) * share);
            if (dmg > 0) lp.DamagePlayer(dmg);
            return;
        }
        if (share >= 1f) { Give(d); return; }
        GiveEffect(d.Effect, d.Level, d.Seconds * share);
    }
    public static bool IsHarmful(Effect e) => e == Effect.Slowness || e == Effect.Poison || e == Effect.Weakness || e == Effect.Hunger || e == Effect.Wither || e == Effect.BadOmen || e == Effect.InstantDamage;

    // Vanilla weights each potion's colour by (amplifier + 1) over the total
    public static uint SwirlColor(IEnumerable<(Effect e, int lvl)> effects)
    {
        float r = 0, g = 0, b = 0, n = 0;
        foreach (var (e, lvl) in effects)
            if (EffectColor.TryGetValue(e, out uint c) && lvl > 0)
            {
                r += ((c >> 16) & 255) * lvl; g += ((c >> 8) & 255) * lvl; b += (c & 255) * lvl; n += lvl;
            }
        if (n <= 0f) return 0;
        return (uint)(r / n) << 16 | (uint)(g / n) << 8 | (uint)(b / n) | 0x01000000;
    }

    /// <summary>
    /// Uses the item's type from ItemData.TypeOf, and needs both the splash_ prefix and a
    /// registered Def. IsPotion, by contrast, looks up the key as given.
    /// </summary>
    public static bool IsSplash(string key) => ItemData.TypeOf(key) is { } t && t.StartsWith("splash_") && Defs.ContainsKey(t);

    public static bool IsPotion(string key) => Defs.ContainsKey(key);

    /// <summary>
    /// Scans every recipe key on each call.
    /// </summary>
    public static bool IsIngredient(string key) => ItemData.TypeOf(key) is { } k && Brews.Keys.Any(b => b.Item2 == k);

    /// <summary>
    /// Returns null if either key is null or no recipe matches the pair.
    /// </summary>
    public static string BrewOf(string potion, string ingredient) =>
        potion != null && ingredient != null && Brews.TryGetValue((ItemData.TypeOf(potion), ItemData.TypeOf(ingredient)), out string to) ? to : null;

    /// <summary>
    /// Returns 0 both when the effect was never given and when its end time has passed.
    /// </summary>
    public static int Level(Effect e) => active.TryGetValue(e, out var a) && a.until > Time.time ? a.level : 0;
    public static float SecondsLeft(Effect e) => active.TryGetValue(e, out var a) ? Mathf.Max(0f, a.until - Time.time) : 0f;
    public static void Give(Def d)
    {
        if (d == null || d.Effect == Effect.None) return;
        float until = Time.time + d.Seconds;
        if (active.TryGetValue(d.Effect, out var cur) && cur.until > Time.time && cur.level > d.Level)
        {
            // The stronger one improves the hidden one rather than replacing it
            if (until > cur.until && (!hidden.TryGetValue(d.Effect, out var h) || h.until < until)) hidden[d.Effect] = (d.Level, until);
            return;
        }
        // A stronger dose that ends sooner than the weaker running one saves the weaker one as
        // hidden, so it can resume later.
        if (active.TryGetValue(d.Effect, out var now0) && now0.until > Time.time && now0.level < d.Level && now0.until > until) hidden[d.Effect] = now0;
        // At the same level, a shorter dose never cuts the remaining time; it only resets started.
        if (active.TryGetValue(d.Effect, out var now) && now.level == d.Level && now.until > until) until = now.until;
        active[d.Effect] = (d.Level, until);
        started[d.Effect] = Time.time;
    }
    /// <summary>
    /// Wraps a bare effect in a throwaway Def for Give. Durations of 0.5 seconds or less are
    /// ignored.
    /// </summary>
    public static void GiveEffect(Effect e, int level, float seconds) { if (seconds > 0.5f) Give(new Def { Key = "splash", Name = e.ToString(), Effect = e, Level = level, Seconds = seconds }); }
    public static void Remove(Effect e) { active.Remove(e); hidden.Remove(e); }
    public static void Clear() { active.Clear(); hidden.Clear(); }
    /// <summary>
    /// Clears only these four effects. Wither and Bad Omen stay in place.
    /// </summary>
    public static void ClearHarmful()
    {
        foreach (var e in new[] { Effect.Slowness, Effect.Poison, Effect.Weakness, Effect.Hunger })
        {
            active.Remove(e);
            hidden.Remove(e);
        }
    }
    /// <summary>
    /// Lists unexpired effects, most recently started first, with the time left computed at the
    /// moment of the call.
    /// </summary>
    public static IEnumerable<(Effect effect, int level, float secondsLeft)> Active() =>
        active.Where(a => a.Value.until > Time.time)
              .OrderByDescending(a => started.TryGetValue(a.Key, out float t) ? t : 0f)
              .Select(a => (a.Key, a.Value.level, a.Value.until - Time.time));

    static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    // Drinking speed and sounds
    public const float DrinkSeconds = 1.6f;
    /// <summary>
    /// Runs from 0 to 1 over DrinkSeconds. It is static, so it can be read without an instance, for
    /// example through Drinking.
    /// </summary>
    public static float DrinkProgress;
    /// <summary>
    /// The stack being drunk, compared by reference, so switching to another stack starts the drink
    /// over.
    /// </summary>
    static StackItem drinking;
    float sipTimer;
    public static bool Drinking => DrinkProgress > 0f;

    public static float FovMod = 1f;
    /// <summary>
    /// The invisibility and swirl state last sent through BlockNet.RequestShown, and when it was
    /// sent.
    /// </summary>
    uint toldSwirl;
    float toldAt;
    bool toldInvisible;
    float witherTick = 2f;
    float regenTick = 2.5f;
    /// <summary>
    /// -1 means the player's jump force has not been read yet.
    /// </summary>
    float baseJump = -1f;
    float poisonTick = 1.25f;

    /// <summary>
    /// Runs in this order: death reset, drinking, per-effect ticks, hidden-effect promotion,
    /// broadcasting the shown state, then easing the field of view.
    /// </summary>
    private void Update()
    {
        var p = Local;
        if (p == null) return;
        // Death wipes all effects and any drink in progress.
        if (p.isPlayerDead)
        {
            Clear();
            DrinkProgress = 0f;
            drinking = null;
            return;
        }

        var held = p.isHoldingObject ? p.currentlyHeldObjectServer as StackItem : null;
        // Which mouse button drinks depends on the PlaceWithLeftClick setting.
        bool holding = (Plugin.PlaceWithLeftClick.Value ? DevServer.LmbHeld : Builder.RmbHeld) && Builder.CanAct(p);
        // Drinking stops and resets unless a non-splash potion or an ominous bottle is in hand,
        // the button is held, the player can act, and the stack is not empty.
        if (held == null || !(IsPotion(held.ItemKey) || OminousBottle.LevelOf(held.ItemKey) > 0) || IsSplash(held.ItemKey) || !holding || held.Count <= 0)
        {
            DrinkProgress = 0f;
            drinking = null;
        }
        else
        {
            if (!ReferenceEquals(drinking, held)) { drinking = held; DrinkProgress = 0f; sipTimer = 0f; }
            DrinkProgress += Time.deltaTime / DrinkSeconds;
            sipTimer -= Time.deltaTime;
            // Plays a sip sound every 0.4 seconds while drinking.
            if (sipTimer <= 0f) { sipTimer = 0.4f; Sounds.Play("drink", p.gameplayCamera.transform.position, 0.5f, UnityEngine.Random.Range(0.9f, 1.1f), 12f); }
            if (DrinkProgress >= 1f)
            {
                DrinkProgress = 0f;
                drinking = null;
                bool omen = OminousBottle.LevelOf(held.ItemKey) > 0;
                // The Defs lookup succeeds here because the item passed IsPotion, unless it is an
                // ominous bottle.
                if (omen) OminousBottle.Drunk(held.ItemKey); else Apply(Defs[held.ItemKey]); // thick/awkward/mundane give nothing
                // In creative mode the potion is not used up and no empty bottle is returned.
                if (!GameModes.LocalCreative)
                {
                    BlockNet.RequestEat(held);
                    if (!omen) Inventory.Give("glass_bottle", 1);
                }
            }
        }

        ApplyNightVision(p);
        // The base jump force is read once, and every frame multiplies from it, so the boost never
        // compounds. Level 2 gives 1.5 times the base. Honey underfoot still holds the jump down.
        if (baseJump < 0f) baseJump = p.jumpForce;
        p.jumpForce = baseJump * (1f + 0.25f * Level(Effect.JumpBoost)) * (HoneyFeet.On ? HoneyFeet.JumpFactor : 1f);
        // Poison deals damage every 1.25 / level seconds but never takes health below 5. For
        // example, at 8 health it deals 3, and at 5 or less it deals nothing.
        if (Level(Effect.Poison) > 0)
        {
            poisonTick -= Time.deltaTime;
            if (poisonTick <= 0f) { poisonTick = 1.25f / Level(Effect.Poison); if (p.health > 5) p.DamagePlayer(Mathf.Min(5, p.health - 5)); }
        }
        else poisonTick = 1.25f;
        // Adds 0.1 exhaustion per second for each Hunger level.
        if (Level(Effect.Hunger) > 0) Survival.AddExhaustion(0.1f * Level(Effect.Hunger) * Time.deltaTime);
        // Heals 5 every 2.5 / level seconds, so level 2 heals every 1.25 seconds.
        if (Level(Effect.Regeneration) > 0)
        {
            regenTick -= Time.deltaTime;
            if (regenTick <= 0f) { regenTick = 2.5f / Level(Effect.Regeneration); Survival.Heal(p, 5); }
        }
        else regenTick = 2.5f;
        // Resets the drowning timer every frame, so it never runs down.
        if (Level(Effect.WaterBreathing) > 0 && StartOfRound.Instance != null) StartOfRound.Instance.drowningTimer = 1f;
        // Deals 5 damage every 2 / level seconds. Unlike poison, it has no health floor.
        if (Level(Effect.Wither) > 0)
        {
            witherTick -= Time.deltaTime;
            if (witherTick <= 0f) { witherTick = 2f / Level(Effect.Wither); p.DamagePlayer(5); }
        }
        else witherTick = 2f;

        // A hidden effect comes forward once the stronger one has run out
        foreach (var h in hidden.ToList())
        {
            if (h.Value.until <= Time.time) { hidden.Remove(h.Key); continue; }
            if (Level(h.Key) > 0) continue;
            active[h.Key] = h.Value;
            started[h.Key] = Time.time;
            hidden.Remove(h.Key);
        }

        bool invisible = Level(Effect.Invisibility) > 0;
        uint swirl = SwirlColor(Active().Select(a => (a.effect, a.level)));
        // Only when the local view changes, and again after a while so a
        // late arrival still picks it up
        if (invisible != toldInvisible || swirl != toldSwirl || ((invisible || swirl != 0) && Time.time > toldAt + 5f))
        {
            // Repeats every 5 seconds while the player is invisible or has a swirl, even if
            // nothing has changed.
            toldInvisible = invisible; toldSwirl = swirl; toldAt = Time.time;
            BlockNet.RequestShown(invisible, swirl);
        }
        Swirls.Ensure();
        // Swiftness adds 0.2 per level and Slowness takes off 15% per level, floored at 0, and
        // then the change is halved. Swiftness II gives 1.4, then 1.2. Slowness IV gives 0.4, then
        // 0.7.
        float target = 1f + 0.2f * Level(Effect.Swiftness);
        target *= Mathf.Max(0f, 1f - 0.15f * Level(Effect.Slowness));
        target = target / 2f + 0.5f;
        // Halves the gap to the target every eighth of a second, whatever the frame rate, and
        // snaps to the target once it is within 0.001.
        FovMod = target + (FovMod - target) * Mathf.Pow(0.5f, Time.deltaTime * 8f);
        if (Mathf.Abs(FovMod - target) < 0.001f) FovMod = target;
    }

    void LateUpdate() => Invisibility.UpdateBodies();

    /// <summary>
    /// Runs for every player, but only changes the local one. Slow Falling caps downward fall speed
    /// at -3. On the ground, s = Swiftness − 0.75 × Slowness. Swiftness II gives 0.4 times the walk
    /// vector. Slowness IV gives s = -3, and the -1 lower limit applies to the 0.2 × s factor, so
    /// that case gives max(-1, -0.6) = -0.6.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPrefix]
    static void Swift(PlayerControllerB __instance)
    {
        if (__instance == Local && Level(Effect.SlowFalling) > 0 && __instance.fallValue < -3f)
        {
            __instance.fallValue = -3f;
            __instance.fallValueUncapped = Mathf.Max(__instance.fallValueUncapped, -3f);
        }
        float s = Level(Effect.Swiftness) - Level(Effect.Slowness) * 0.75f;
        if (s == 0f || __instance != Local || !__instance.thisController.isGrounded) return;
        __instance.externalForces += Bow.WalkOf(__instance) * Mathf.Max(-1f, 0.2f * s);
    }

    /// <summary>
    /// Returning false skips DamagePlayer altogether, so burning does no damage at all while Fire
    /// Resistance lasts.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    [HarmonyPrefix]
    [HarmonyPriority(600)]
    static bool FireProof(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        => __instance != Local || causeOfDeath != CauseOfDeath.Burning || Level(Effect.FireResistance) <= 0;

    /// <summary>
    /// Priority 300 makes this run after the priority 600 prefixes, so it works on damage that
    /// Resistance has already reduced. Each Jump Boost level takes 5 off fall damage, and the hit
    /// is cancelled if nothing is left. For example, level 2 against 8 damage gives -2, and no
    /// damage is taken.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    [HarmonyPrefix]
    [HarmonyPriority(300)]
    static bool JumpBoostFall(PlayerControllerB __instance, ref int damageNumber, bool fallDamage, CauseOfDeath causeOfDeath)
    {
        int lvl = __instance == Local && (fallDamage || causeOfDeath == CauseOfDeath.Gravity) ? Level(Effect.JumpBoost) : 0;
        if (lvl <= 0) return true;
        damageNumber -= 5 * lvl;
        return damageNumber > 0;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    [HarmonyPrefix]
    [HarmonyPriority(600)]
    static void Resist(PlayerControllerB __instance, ref int damageNumber)
    {
        int lvl = __instance == Local ? Level(Effect.Resistance) : 0;
        if (lvl > 0 && damageNumber > 0) damageNumber = Mathf.Max(0, Mathf.RoundToInt(damageNumber * Mathf.Max(0f, 1f - 0.2f * lvl)));
    }

    public static float StrengthBonus => Level(Effect.Strength) * 0.6f - Level(Effect.Weakness) * 0.8f;

    /// <summary>
    /// Saves the light's own intensity and range the first time the effect is seen, with -1 meaning
    /// nothing is saved. Intensity is raised up to 6 times the saved value and range to at least
    /// 40. In the last 10 seconds, flick swings between 0.4 and 1 with a period of 0.5 seconds, so
    /// at 0.4 the light is at 3 times its base. When the effect ends, the saved values are restored
    /// and the light stays on only inside the factory.
    /// </summary>
    static void ApplyNightVision(PlayerControllerB p)
    {
        var nv = p.nightVision;
        if (nv == null) return;
        if (Level(Effect.NightVision) > 0)
        {
            if (nvIntensity < 0f) { nvIntensity = nv.intensity; nvRange = nv.range; }
            nv.enabled = true;
            // Flickers when it is about to run out
            float left = SecondsLeft(Effect.NightVision);
            float flick = left > 10f ? 1f : 0.7f + 0.3f * Mathf.Sin(left * 20f * Mathf.PI * 0.2f);
            nv.intensity = Mathf.Lerp(nvIntensity, nvIntensity * 6f, flick);
            nv.range = Mathf.Max(nvRange, 40f);
        }
        else if (nvIntensity >= 0f)
        {
            nv.intensity = nvIntensity; nv.range = nvRange; nvIntensity = -1f;
            nv.enabled = p.isInsideFactory;
        }
    }
    static float nvIntensity = -1f, nvRange;

    /// <summary>
    /// Produces text such as "Swiftness2:87s" for each unexpired effect, or "none" when there are
    /// none.
    /// </summary>
    public static string Describe()
    {
        string s = string.Join(" ", active.Where(a => a.Value.until > Time.time).Select(a => $"{a.Key}{a.Value.level}:{a.Value.until - Time.time:F0}s"));
        return s.Length > 0 ? s : "none";
    }
}
