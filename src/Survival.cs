/*
 * Tracks the local player's food, saturation, exhaustion and experience in static fields changed
 * through AddExhaustion, Heal, AddXp and SpendLevels. Each frame Update resets them once on death,
 * runs eating, charges sprinting, and every four seconds heals from a full belly or hurts from an
 * empty one. Eating fills EatProgress while use is held and on completion applies the food through
 * Ate before asking BlockNet to consume the item.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// The local player's survival: hunger and saturation worn down by exhaustion, eating, healing
    /// from a full belly and starving on an empty one, and experience. Health is the game's 0..100,
    /// five times the block game's.
    /// </summary>
    public class Survival : MonoBehaviour
    {
        public const int MaxFood = 20;
        public static int Food = MaxFood;
        public static float Saturation = 5f;
        public static float Exhaustion;
        public static int XpTotal;
        public static bool EatingNow;
        public static float EatProgress;

        private StackItem eating;
        private float biteTimer, bodyTimer;
        private Vector3 lastPos;
        private bool wasDead;

        private static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;

        // Each session's runtime starts the player over: a full belly and no experience.
        private void Awake()
        {
            Food = MaxFood; Saturation = 5f; Exhaustion = 0f; XpTotal = 0;
            EatingNow = false; EatProgress = 0f;
        }

        public static void AddExhaustion(float amount)
        {
            Exhaustion += amount;
            // Every 4 exhaustion costs one saturation, or one food once saturation is gone: 9
            // added with saturation 0.5 takes saturation to 0, then one food, leaving 1.
            while (Exhaustion >= 4f)
            {
                Exhaustion -= 4f;
                if (Saturation > 0f) Saturation = Mathf.Max(0f, Saturation - 1f);
                else Food = Mathf.Max(0, Food - 1);
            }
        }

        public static void Heal(PlayerControllerB p, int amount)
        {
            if (p == null || p.isPlayerDead || amount <= 0) return;
            // Health caps at the game's 100; null, dead or a non-positive amount changes nothing.
            p.health = Mathf.Min(100, p.health + amount);
        }

        public static void AddXp(int amount) => XpTotal = Mathf.Max(0, XpTotal + amount);

        /// <summary>The experience it takes to reach a level from nothing.</summary>
        public static int TotalFor(int level)
            => level <= 16 ? level * level + 6 * level
             : level <= 31 ? Mathf.FloorToInt(2.5f * level * level - 40.5f * level + 360f)
             : Mathf.FloorToInt(4.5f * level * level - 162.5f * level + 2220f);

        /// <summary>
        /// Counts up through TotalFor, so under 7 xp is level 0, and 400 xp is level 17 since
        /// TotalFor(17) is 394 and TotalFor(18) is 441.
        /// </summary>
        public static int LevelFor(int xp)
        {
            int level = 0;
            while (TotalFor(level + 1) <= xp) level++;
            return level;
        }

        /// <summary>Spends whole levels, keeping the progress into the current one.</summary>
        public static void SpendLevels(int levels)
        {
            int have = LevelFor(XpTotal);
            float into = (XpTotal - TotalFor(have)) / (float)(TotalFor(have + 1) - TotalFor(have));
            int left = Mathf.Max(0, have - levels);
            // The fraction into the old level is laid onto the new level's width and floored:
            // spending one level from 400 gives 352 + floor(6/47 * 42) = 357.
            XpTotal = TotalFor(left) + Mathf.FloorToInt(into * (TotalFor(left + 1) - TotalFor(left)));
        }

        private void Update()
        {
            var p = Local;
            if (p == null) return;
            if (p.isPlayerDead)
            {
                // Death empties the belly and the experience bar; it all starts over on revival.
                if (!wasDead) { Food = MaxFood; Saturation = 5f; Exhaustion = 0f; XpTotal = 0; }
                wasDead = true;
                EatingNow = false;
                return;
            }
            wasDead = false;
            Eat(p);
            // Creative keeps lastPos current so its movement is not charged on returning to
            // survival; it also stops the heal and starve timer.
            if (GameModes.LocalCreative) { lastPos = p.transform.position; return; }
            float moved = Vector3.Distance(p.transform.position, lastPos) / BlockWorld.S;
            lastPos = p.transform.position;
            // Sprinting costs 0.1 exhaustion per block; a move of 2 blocks or more in one frame is
            // not charged.
            if (p.isSprinting && moved < 2f) AddExhaustion(0.1f * moved);
            if ((bodyTimer += Time.deltaTime) < 4f) return;
            bodyTimer = 0f;
            // Every 4 seconds food 18 or more heals 5 health, one block-game point, for 6
            // exhaustion; empty food deals 5 damage, but never while health is 5 or lower.
            if (Food >= 18 && p.health < 100) { Heal(p, 5); AddExhaustion(6f); }
            else if (Food <= 0 && p.health > 5) p.DamagePlayer(5, true, true, CauseOfDeath.Unknown, 0, false, Vector3.zero);
        }

        // Holding use with food in hand eats it; letting go or changing hands starts over.
        private void Eat(PlayerControllerB p)
        {
            var held = p.isHoldingObject ? p.currentlyHeldObjectServer as StackItem : null;
            bool holding = (Plugin.PlaceWithLeftClick.Value ? DevServer.LmbHeld : Builder.RmbHeld) && Builder.CanAct(p);
            FoodDef def = null;
            // Needs room in the belly unless the food is always edible or golden, or the player is
            // in creative.
            bool can = held != null && held.Count > 0 && holding && ModItems.Foods.TryGetValue(held.ItemKey, out def)
                && (Food < MaxFood || def.AlwaysEdible || def.Golden || GameModes.LocalCreative);
            if (!can) { EatingNow = false; EatProgress = 0f; eating = null; return; }
            if (!ReferenceEquals(eating, held)) { eating = held; EatProgress = 0f; }
            EatingNow = true;
            // Progress reaches 1 after EatSeconds of holding, never faster than 0.1 s; a new stack
            // object starts it over.
            EatProgress += Time.deltaTime / Mathf.Max(0.1f, def.EatSeconds);
            if ((biteTimer -= Time.deltaTime) <= 0f)
            {
                biteTimer = 0.25f;
                Sounds.Play(def.Drink ? "drink" : "eat", p.gameplayCamera.transform.position, 0.5f, Random.Range(0.8f, 1.2f), 12f);
            }
            if (EatProgress < 1f) return;
            EatProgress = 0f;
            eating = null;
            Ate(def);
            if (GameModes.LocalCreative) return;
            // Food is applied locally at once; only outside creative is the item used up and any
            // leftover given.
            BlockNet.RequestEat(held);
            if (def.Leaves != null) Inventory.Give(def.Leaves, 1);
        }

        private static void Ate(FoodDef def)
        {
            Food = Mathf.Min(MaxFood, Food + def.Hunger);
            // Saturation never exceeds the new food: food 15 plus 6 caps at 20, and saturation 3
            // plus 7.2 becomes 10.2.
            Saturation = Mathf.Min(Food, Saturation + def.Saturation);
            if (def.ClearsEffects) Potions.Clear();
            if (def.CuresPoison) Potions.Remove(Potions.Effect.Poison);
            if (def.PoisonSeconds > 0f && Random.value < def.PoisonChance)
                Potions.GiveEffect(Potions.Effect.Poison, def.PoisonLevel, def.PoisonSeconds);
            if (def.HungerSeconds > 0f && Random.value < def.HungerChance)
                Potions.GiveEffect(Potions.Effect.Hunger, def.HungerLevel, def.HungerSeconds);
            if (def.Golden)
            {
                Potions.GiveEffect(Potions.Effect.Regeneration, 2, def.Enchanted ? 20f : 5f);
                if (def.Enchanted)
                {
                    Potions.GiveEffect(Potions.Effect.Resistance, 1, 300f);
                    Potions.GiveEffect(Potions.Effect.FireResistance, 1, 300f);
                }
            }
        }
    }
}
