/*
 * Builds a table of potion definitions and a brewing table once in the static constructor, then
 * tracks timed status effects for the local player and applies them every frame. In Update,
 * holding the use button on a potion stack fills DrinkProgress over DrinkSeconds. When it is full,
 * Give records the effect, the item is consumed through BlockNet.RequestEat, and an empty bottle
 * is handed back. Effects live in the static active map, which holds each effect's level and
 * expiry time; Level, Active and Describe read that map. Update and two Harmony prefixes on
 * PlayerControllerB turn those levels into jump force, damage over time, healing, a movement push,
 * a fall cap and immunity to burning.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft;

[HarmonyPatch]
public class Potions : MonoBehaviour
{
    public class Def
    {
        /// <summary>
        /// Water and awkward bottles keep the uw defaults: Effect None, Level 0 and Seconds 0, so
        /// Give ignores them.
        /// </summary>
        public string Key, Name; public Color32 Color; public Effect Effect; public int Level; public float Seconds;
    }
    /// <summary>
    /// No Def built here carries Slowness, Weakness or Hunger; GiveEffect can still set them.
    /// </summary>
    public enum Effect : byte
    {
        None, Swiftness, Strength, FireResistance, NightVision,
        Slowness, Poison, Weakness, Regeneration, Hunger, JumpBoost, SlowFalling
    }
    /// <summary>
    /// IsPotion only checks membership here, so water and awkward bottles also count as drinkable.
    /// </summary>
    public static readonly Dictionary<string, Def> Defs = new();
    // brewing: (used potion key, ingredient key) -> result potion key
    public static readonly Dictionary<(string, string), string> Brews = new();
    /// <summary>
    /// Expired entries are never pruned; every reader compares until against Time.time instead.
    /// </summary>
    private static readonly Dictionary<Effect, (int level, float until)> active = new();
    /// <summary>
    /// Holds the time of each effect's last Give and is read only to sort Active, newest first.
    /// </summary>
    private static readonly Dictionary<Effect, float> started = new();

    // drinking state, and the night-vision light's original values
    public const float DrinkSeconds = 1.6f;
    /// <summary>
    /// Stays in the range 0 to 1 and resets to 0 whenever drinking stops or completes.
    /// </summary>
    public static float DrinkProgress;
    private static StackItem drinking;
    private float sipTimer;
    /// <summary>
    /// nvIntensity below 0 means the stock light values have not been captured yet.
    /// </summary>
    private static float nvIntensity = -1f, nvRange;

    static Potions()
    {
        uw("potion_water", "Water Bottle", 0x385DC6);
        uw("potion_awkward", "Awkward Potion", 0x385DC6);
        (string key, string name, uint rgb, Effect e, bool strong)[] table =
        {
            ("swiftness", "Swiftness", 0x33EBFF, Effect.Swiftness, true),
            ("strength", "Strength", 0xFFC700, Effect.Strength, true),
            ("fire_resistance", "Fire Resistance", 0xFF9900, Effect.FireResistance, false),
            ("night_vision", "Night Vision", 0xC2FF66, Effect.NightVision, false),
        };
        // For example, "swiftness" yields potion_swiftness (level 1, 180 s) and
        // potion_swiftness_long (480 s). Because strong is true, it also yields
        // potion_swiftness_strong (level 2, 90 s), plus the redstone and glowstone brews.
        foreach (var (key, name, rgb, e, strong) in table)
        {
            uw("potion_" + key, "Potion of " + name, rgb, e, 1, 180);
            uw("potion_" + key + "_long", "Potion of " + name + " (8:00)", rgb, e, 1, 480);
            Brews[("potion_" + key, "redstone_dust")] = "potion_" + key + "_long";
            if (strong)
            {
                uw("potion_" + key + "_strong", "Potion of " + name + " II", rgb, e, 2, 90);
                Brews[("potion_" + key, "glowstone")] = "potion_" + key + "_strong";
            }
        }
        // Brewing chains water plus nether_wart into awkward, and awkward plus an ingredient into
        // a base potion.
        Brews[("potion_water", "nether_wart")] = "potion_awkward";
        Brews[("potion_awkward", "sugar")] = "potion_swiftness";
        Brews[("potion_awkward", "blaze_powder")] = "potion_strength";
        Brews[("potion_awkward", "magma_cream")] = "potion_fire_resistance";
        Brews[("potion_awkward", "golden_carrot")] = "potion_night_vision";
        // durations: 0:45, long 1:30, II 0:22
        (string key, string name, uint rgb, Effect e)[] harm =
        {
            ("poison", "Poison", 0x87A363, Effect.Poison),
            ("regeneration", "Regeneration", 0xCD5CAB, Effect.Regeneration),
        };
        // Unlike the table above, every entry here gets all three variants.
        foreach (var (key, name, rgb, e) in harm)
        {
            uw("potion_" + key, "Potion of " + name, rgb, e, 1, 45);
            uw("potion_" + key + "_long", "Potion of " + name + " (1:30)", rgb, e, 1, 90);
            uw("potion_" + key + "_strong", "Potion of " + name + " II", rgb, e, 2, 22);
            Brews[("potion_" + key, "redstone_dust")] = "potion_" + key + "_long";
            Brews[("potion_" + key, "glowstone")] = "potion_" + key + "_strong";
        }
        Brews[("potion_awkward", "spider_eye")] = "potion_poison";
        uw("potion_leaping", "Potion of Leaping", 0x22FF4C, Effect.JumpBoost, 1, 180);
        uw("potion_leaping_long", "Potion of Leaping (8:00)", 0x22FF4C, Effect.JumpBoost, 1, 480);
        uw("potion_leaping_strong", "Potion of Leaping II", 0x22FF4C, Effect.JumpBoost, 2, 90);
        Brews[("potion_leaping", "redstone_dust")] = "potion_leaping_long";
        Brews[("potion_leaping", "glowstone")] = "potion_leaping_strong";
        Brews[("potion_awkward", "rabbit_foot")] = "potion_leaping";
        uw("potion_slow_falling", "Potion of Slow Falling", 0xF3CFB9, Effect.SlowFalling, 1, 90);
        uw("potion_slow_falling_long", "Potion of Slow Falling (4:00)", 0xF3CFB9, Effect.SlowFalling, 1, 240);
        Brews[("potion_slow_falling", "redstone_dust")] = "potion_slow_falling_long";
        Brews[("potion_awkward", "phantom_membrane")] = "potion_slow_falling";
        Brews[("potion_awkward", "ghast_tear")] = "potion_regeneration";
    }
    public static bool IsPotion(string key) => key != null && Defs.ContainsKey(key);
    /// <summary>
    /// Scans every brew key on each call, so the cost grows with the size of the recipe table.
    /// </summary>
    public static bool IsIngredient(string key) => key != null && Brews.Keys.Any(b => b.Item2 == key);
    /// <summary>
    /// Returns null if either key is null or no recipe matches the pair.
    /// </summary>
    public static string BrewOf(string potion, string ingredient) =>
        potion != null && ingredient != null && Brews.TryGetValue((potion, ingredient), out var r) ? r : null;

    /// <summary>
    /// Returns 0 when the effect is absent or its expiry time has passed.
    /// </summary>
    public static int Level(Effect e) => active.TryGetValue(e, out var a) && a.until > Time.time ? a.level : 0;
    public static float SecondsLeft(Effect e) => active.TryGetValue(e, out var a) ? Mathf.Max(0, a.until - Time.time) : 0;
    public static void Give(Def d)
    {
        if (d == null || d.Effect == Effect.None) return;
        if (active.TryGetValue(d.Effect, out var cur) && cur.until > Time.time && cur.level > d.Level) return;
        var until = Time.time + d.Seconds;
        // At equal level the later expiry wins; for example, 300 s left plus a 180 s drink keeps
        // 300 s. A higher level replaces the entry with its own duration, even a shorter one.
        if (active.TryGetValue(d.Effect, out cur) && cur.level == d.Level && cur.until > until) until = cur.until; // refresh only extends
        active[d.Effect] = (d.Level, until);
        // Updated even when the old expiry was kept, so a refresh moves the effect to the front of
        // Active.
        started[d.Effect] = Time.time;
    }
    public static void GiveEffect(Effect e, int level, float seconds) // thrown splash potions
    {
        // Durations of 0.5 s or less are dropped, and the temporary Def exists only to reuse
        // Give's stacking rules.
        if (seconds <= .5f) return;
        Give(new Def { Key = "splash", Name = e.ToString(), Effect = e, Level = level, Seconds = seconds });
    }
    public static void Clear() => active.Clear();
    public static void ClearHarmful()
    {
        // Regeneration, Strength and the other helpful effects stay in place.
        foreach (var e in new[] { Effect.Slowness, Effect.Poison, Effect.Weakness, Effect.Hunger })
            active.Remove(e);
    }
    public static IEnumerable<(Effect e, int level, float secondsLeft)> Active() =>
        active.Where(a => a.Value.until > Time.time)
              .OrderByDescending(a => started.TryGetValue(a.Key, out var s) ? s : 0f) // most recent first
              .Select(a => (a.Key, a.Value.level, a.Value.until - Time.time));

    private static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
    private float regenTick = 2.5f;
    private float baseJump = -1f;
    private float poisonTick = 1.25f;

    // drink while holding the use button (sustained-drink pattern like eating)
    private void Update()
    {
        var p = Local;
        if (p == null) return;
        // Dying clears all effects and cancels any drink in progress.
        if (p.isPlayerDead) { Clear(); DrinkProgress = 0; drinking = null; return; } // death clears all effects
        var hold = p.isHoldingObject ? p.currentlyHeldObjectServer as StackItem : null;
        // The button that drinks follows the PlaceWithLeftClick setting, and Builder.CanAct must
        // also allow acting.
        var RMB = (Plugin.PlaceWithLeftClick.Value ? DevServer.LmbHeld : Builder.RmbHeld) && Builder.CanAct(p);
        if (hold == null || !IsPotion(hold.ItemKey) || !RMB || hold.Count <= 0)
        { DrinkProgress = 0; drinking = null; }
        else
        {
            // Switching to another stack restarts the drink from zero.
            if (drinking != hold) { drinking = hold; DrinkProgress = 0; sipTimer = 0f; }
            DrinkProgress += Time.deltaTime / DrinkSeconds;
            sipTimer -= Time.deltaTime;
            // Because sipTimer starts at 0, the first sip sound plays immediately and then repeats
            // every 0.4 s.
            if (sipTimer <= 0f) { sipTimer = .4f; Sounds.Play("drink", p.gameplayCamera.transform.position, 0.5f, Random.Range(0.9f, 1.1f), 12f); }
            // The Def is looked up by ItemKey before RequestEat consumes the item.
            if (DrinkProgress >= 1f) { DrinkProgress = 0; drinking = null; Give(Defs[hold.ItemKey]); BlockNet.RequestEat(hold); Inventory.Give("glass_bottle", 1); } // an empty bottle comes back
        }
        ApplyNightVision(p);
        if (baseJump < 0) baseJump = p.jumpForce; // remember the stock jump force
        // Recomputed every frame from the captured base force: level 1 gives ×1.25, level 2 gives
        // ×1.5, and level 0 restores the base.
        p.jumpForce = baseJump * (1f + 0.25f * Level(Effect.JumpBoost));
        if (Level(Effect.Poison) > 0)
        {
            poisonTick -= Time.deltaTime;
            // Ticks every 1.25 s at level 1 and every 0.625 s at level 2. Damage is capped at
            // health minus 5; for example, health 8 takes 3 and stops at 5.
            if (poisonTick <= 0f) { poisonTick = 1.25f / Level(Effect.Poison); if (p.health > 5) p.DamagePlayer(Mathf.Min(5, p.health - 5), true, true); } // poison never kills
        }
        else poisonTick = 1.25f;
        if (Level(Effect.Hunger) > 0) Survival.AddExhaustion(0.1f * Level(Effect.Hunger) * Time.deltaTime);
        if (Level(Effect.Regeneration) > 0)
        {
            regenTick -= Time.deltaTime;
            // Heals 5 every 2.5 s at level 1 and every 1.25 s at level 2.
            if (regenTick <= 0f) { regenTick = 2.5f / Level(Effect.Regeneration); Survival.Heal(p, 5); }
        }
        else regenTick = 2.5f;
    }

    // Swiftness/Slowness push the grounded local player along the input direction,
    // scaled like the base speed with the sprint multiplier.
    // Slow Falling caps the fall rate before stock fall damage is computed.
    [HarmonyPatch(typeof(PlayerControllerB), "Update"), HarmonyPrefix]
    private static void Swift(PlayerControllerB __instance)
    {
        // Runs before the mul check, so Slow Falling applies even with no speed effect.
        if (__instance == Local && Level(Effect.SlowFalling) > 0 && __instance.fallValue < -3f)
        { __instance.fallValue = -3f; __instance.fallValueUncapped = Mathf.Max(__instance.fallValueUncapped, -3f); }
        var mul = Level(Effect.Swiftness) - Level(Effect.Slowness) * 0.75f;
        if (mul == 0f || __instance != Local || !__instance.thisController.isGrounded) return;
        if (__instance.moveInputVector.sqrMagnitude < .01f) return;
        var p = __instance;
        var v = p.moveInputVector;
        // Maps the 2D input onto the player's facing and flattens it so the push stays horizontal.
        var dir = p.transform.right * v.x + p.transform.forward * v.y;
        dir.y = 0;
        var sprint = p.isSprinting ? 2.25f : 1f;
        p.externalForces += Vector3.ClampMagnitude(dir, 1f) * p.movementSpeed * sprint * 0.2f * mul;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPrefix, HarmonyPriority(600)]
    private static bool FireProof(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
    {
        // Only the local player's burning damage is skipped; returning false stops the stock
        // DamagePlayer from running.
        if (__instance != Local || causeOfDeath != CauseOfDeath.Burning || Level(Effect.FireResistance) <= 0) return true;
        return false;
    }
    public static float StrengthBonus => Level(Effect.Strength) * 0.6f - Level(Effect.Weakness) * 0.8f;

    // night vision = the stock helmet light, brightened and widened
    private static void ApplyNightVision(PlayerControllerB p)
    {
        var l = p.nightVision;
        if (l == null) return;
        if (Level(Effect.NightVision) > 0)
        {
            // Captures the stock light values on the first frame of the effect so they can be
            // restored later.
            if (nvIntensity < 0f) { nvIntensity = l.intensity; nvRange = l.range; }
            l.enabled = true; l.intensity = nvIntensity * 6f; l.range = Mathf.Max(nvRange, 40f);
        }
        else if (nvIntensity >= 0f) // just ended: restore once
        { l.intensity = nvIntensity; l.range = nvRange; nvIntensity = -1f; l.enabled = p.isInsideFactory; }
    }

    public static string Describe()
    {
        // Produces entries such as "Strength1:120s", and the method returns "none" when nothing is
        // active.
        var s = string.Join(" ", active.Where(a => a.Value.until > Time.time)
                                       .Select(a => $"{a.Key}{a.Value.level}:{a.Value.until - Time.time:F0}s"));
        return string.IsNullOrEmpty(s) ? "none" : s;
    }

    /// <summary>
    /// Splits the colour into bytes; for example, 0xFFC700 becomes (255, 199, 0), with alpha always
    /// 255.
    /// </summary>
    internal static void uw(string key, string name, uint rgb, Effect e = Effect.None, int level = 0, float secs = 0) =>
        Defs[key] = new Def { Key = key, Name = name, Color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255), Effect = e, Level = level, Seconds = secs };
}
