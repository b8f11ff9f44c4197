/*
 * Holds stateless terrain rules: judging from a set of hit samples whether a spot counts as solid,
 * choosing a surface layer from depth and top-material flags, a position-hashed roll, and an ore
 * lookup passed to GroundVeins.
 */
namespace LethalMinecraft
{
    public static class GroundRules
    {
        public enum Hit : byte { None, Front, Back }

        /// <summary>
        /// Reads hits[0] as the top sample and hits[1] as the center, so the array needs at least
        /// two entries; an empty center means not solid.
        /// </summary>
        public static bool IsSolid(Hit[] hits)
        {
            if (hits[1] == Hit.None) return false;
            int front = 0, back = 0;
            foreach (var h in hits)
            {
                if (h == Hit.Front) front++;
                else if (h == Hit.Back) back++;
            }
            bool topIsFront = hits[0] == Hit.Front, centerIsFront = hits[1] == Hit.Front;
            // Mostly-front patterns are not solid. With [Front, Front, Front, Front, Back], front
            // is 4, back is 1, 4 > 2 and the center is Front, so it returns false.
            if (hits[0] != Hit.Back && front >= 4 && front > back * 2)
                if (hits[1] == Hit.Front || (front >= 5 && back == 1)) return false;
            if (centerIsFront && topIsFront && back == 0) return false;
            return true;
        }

        public enum Layer : int { Top, Soil, Snow, Stone, Planks }

        public static Layer LayerFor(bool partial, float depth, bool stonyTop, bool snowTop, bool planksTop)
        {
            // Checks go shallow to deep: depth 2.0 gives Soil unless the top is stony or planks,
            // and otherwise Stone, because Planks applies only below 1.5.
            if (partial || depth < 0.5f) return Layer.Top;
            if (depth < 2.5f && !stonyTop && !planksTop) return Layer.Soil;
            if (depth < 1.5f) return planksTop ? Layer.Planks : Layer.Stone;
            return Layer.Stone;
        }

        //矿石分布
        public enum Ore : int
        {
            None,
            //煤矿
            Coal, 
            //铁矿
            Iron, 
            //金矿
            Gold, 
            //钻石
            Diamond, 
            //绿宝石
            Emerald, 
            //红石
            Redstone, 
            //岩浆
            Lava, 
            //青金石
            Lapis, 
            //沙砾
            Gravel, 
            //花岗岩
            Granite, 
            //闪长岩
            Diorite, 
            //安山岩
            Andesite, 
            //铜矿
            Copper
        }
        
        public static float Roll(int x, int y, int z)
        {
            int h = x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ unchecked((int)0x9E3779B9);
            h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0x5BD1E995);
            // Maps the mixed hash to [0, 1) in steps of 0.00001.
            return ((uint)(h ^ (int)((uint)h >> 15)) % 100000) / 100000f;
        }

        //算这个方块属于什么矿物
        public static Ore OreFor(int x, int y, int z) => GroundVeins.OreAt(x, y, z);
    }
}
