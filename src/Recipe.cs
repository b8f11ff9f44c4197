using System.Collections.Generic;
using System.Linq;

namespace LethalMinecraft
{
    /// <summary>
    /// One crafting recipe. A shaped one is a pattern of symbols and what each stands for
    /// (Alts lists the other items a symbol accepts); a shapeless one is just its ingredients.
    /// </summary>
    public class Recipe
    {
        public string Category;
        public string Result;
        public int Count;
        public bool Shapeless;
        public string[] Pattern;
        public Dictionary<char, string> Map;
        public Dictionary<char, string[]> Alts;
        public int Width, Height;
        /// <summary>Each ingredient once, with how many of it one craft takes.</summary>
        public (string ingredient, int count)[] Needs;

        public static Recipe Shaped(string category, string result, int count, string[] rows, params (char, string)[] map)
        {
            var r = new Recipe
            {
                Category = category, Result = result, Count = count, Pattern = rows,
                Map = map.ToDictionary(m => m.Item1, m => m.Item2),
                Width = rows.Max(row => row.Length), Height = rows.Length,
            };
            // Every symbol cell of the pattern takes one of its item.
            r.Needs = rows.SelectMany(row => row).Where(c => c != ' ' && r.Map.ContainsKey(c))
                .GroupBy(c => r.Map[c]).Select(g => (g.Key, g.Count())).ToArray();
            return r;
        }

        /// <summary>Shaped, with sym standing for any of the given items (the first is the one shown).</summary>
        public static Recipe ShapedAny(string category, string result, int count, string[] rows, char sym, string[] any, (char, string)[] rest)
        {
            var r = Shaped(category, result, count, rows, new[] { (sym, any[0]) }.Concat(rest).ToArray());
            r.Alts = new Dictionary<char, string[]> { [sym] = any };
            return r;
        }

        public static Recipe ShapelessOf(string category, string result, int count, string[] ingredients) => new Recipe
        {
            Category = category, Result = result, Count = count, Shapeless = true,
            Needs = ingredients.GroupBy(i => i).Select(g => (g.Key, g.Count())).ToArray(),
        };
    }
}
