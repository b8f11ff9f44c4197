/*
 * Decides whether a crafting grid matches a recipe by item type rather than by exact item key.
 * Match and Matches convert the grid with TypesOf, and MatchesTypes then counts ingredients for
 * shapeless recipes or passes the filled area's corner to Fits, which tries the pattern as written
 * and mirrored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalMinecraft;

// Shaped & shapeless crafting matching. A recipe horizontal mirror is tried too.
public static class RecipeBook
{
    /// <summary>
    /// Returns the first matching recipe in enumeration order, or null when none match.
    /// </summary>
    public static Recipe? Match(IEnumerable<Recipe> recipes, string[] grid, int size)
    {
        var types = TypesOf(grid);
        foreach (var r in recipes) if (MatchesTypes(r, types, size)) return r;
        return null;
    }
    public static bool Matches(Recipe r, string[] grid, int size) => MatchesTypes(r, TypesOf(grid), size);

    // Item keys → item types, so any variant of a type crafts the same.
    static string?[] TypesOf(string[] grid) =>
        grid.Select(k => string.IsNullOrEmpty(k) ? null : ItemData.TypeOf(k)).ToArray();

    static bool MatchesTypes(Recipe r, string?[] grid, int size)
    {
        // The box starts inverted; filling cells (0,1) and (1,2) of a 3x3 grid gives rows 0..1 and
        // columns 1..2, a 2x2 shape.
        int r0 = size, r1 = -1, c0 = size, c1 = -1;
        for (int row = 0; row < size; row++)
            for (int col = 0; col < size; col++)
                if (!string.IsNullOrEmpty(grid[row * size + col]))
                { r0 = Math.Min(r0, row); r1 = Math.Max(r1, row); c0 = Math.Min(c0, col); c1 = Math.Max(c1, col); }
        // If r1 is still -1 the grid is empty, and an empty grid matches no recipe.
        if (r1 < 0) return false;

        if (r.Shapeless)
        {
            var have = new Dictionary<string, int>();
            foreach (var k in grid) if (!string.IsNullOrEmpty(k)) have[k] = have.TryGetValue(k, out int c) ? c + 1 : 1;
            // Counts must match exactly, and an extra type in the grid raises have.Count, so
            // leftover items fail the match.
            return have.Count == r.Needs.Length && r.Needs.All(n => have.TryGetValue(n.ingredient, out int c) && c == n.count);
        }

        int rows = r1 - r0 + 1, cols = c1 - c0 + 1;
        if (rows != r.Height || cols != r.Width) return false;
        return Fits(r, grid, size, r0, c0, false) || Fits(r, grid, size, r0, c0, true);
    }

    static bool Fits(Recipe r, string?[] grid, int size, int r0, int c0, bool mirror)
    {
        int W = r.Width;
        for (int row = 0; row < r.Height; row++)
            for (int col = 0; col < W; col++)
            {
                string p = r.Pattern[row];
                // A mirrored check reads the pattern right to left, so with W = 3 grid column 0 is
                // compared with pattern column 2.
                int rc = mirror ? W - 1 - col : col;
                // Pattern rows shorter than the width count as blank on the right.
                char ch = rc < p.Length ? p[rc] : ' ';
                string? want = ch == ' ' ? null : r.Map[ch];
                string? got = grid[(r0 + row) * size + c0 + col];
                if (string.IsNullOrEmpty(got)) got = null;
                if (want != got)
                {
                    // A mismatch is allowed only when the cell is filled and the Alts entry for
                    // the pattern character lists that item type.
                    if (got == null || r.Alts == null || !r.Alts.TryGetValue(ch, out var al) || !al.Contains(got)) return false;
                }
            }
        return true;
    }
}
