/*
 * Holds one food's settings as public fields with no methods; PoisonChance, PoisonLevel and
 * HungerLevel start at 1 and EatSeconds at 1.6, while every other field starts at its type's
 * default until set.
 */
using System.Collections.Generic;

namespace LethalMinecraft
{
    public class FoodDef
    {
        public string Key;
        public string Name;
        public string Tile;
        public int Hunger;
        public float Saturation;
        public int Price;
        public int Stack;
        public bool Golden;
        public float PoisonSeconds;
        public float PoisonChance = 1f;
        public int PoisonLevel = 1;
        public float HungerChance;
        public float HungerSeconds;
        public int HungerLevel = 1;
        public string Leaves;
        public float EatSeconds = 1.6f;
        public bool Drink;
        public bool AlwaysEdible;
        public bool ClearsEffects;
        public bool CuresPoison;
        public bool Enchanted;
        public string Description;
    }
}
