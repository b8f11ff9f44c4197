/*
 * Holds a fixed table from alternative item names to the item identifiers they stand for, so an
 * alternative name can be swapped for its target with one dictionary lookup.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft;
public static class CreativeAliases
{
    /// <summary>
    /// Keys use the default case-sensitive comparer. One lookup of "porkchop" gives
    /// "cooked_porkchop", while "raw_porkchop" gives "porkchop".
    /// </summary>
    public static readonly Dictionary<string, string> Map = new()
    {
        ["grass"]           = "grass_block",
        ["leaves"]          = "oak_leaves",
        ["slime"]           = "slime_block",
        ["dark_planks"]     = "dark_oak_planks",
        ["button"]          = "stone_button",
        ["pressure_plate"]  = "stone_pressure_plate",
        ["redstone_dust"]   = "redstone",
        ["magma"]           = "magma_block",
        ["cut_sandstone_slab"] = "sandstone_slab",
        ["water"]           = "water_bucket",
        ["lava"]            = "lava_bucket",
        ["steak"]           = "cooked_beef",
        ["raw_beef"]        = "beef",
        ["raw_porkchop"]    = "porkchop",
        ["porkchop"]        = "cooked_porkchop",
        ["raw_chicken"]     = "chicken",
        ["raw_mutton"]      = "mutton",
        ["raw_rabbit"]      = "rabbit",
        ["raw_cod"]         = "cod",
        ["raw_salmon"]      = "salmon",
        ["pickaxe"]         = "diamond_pickaxe",
        ["firework_rocket"] = "@fireworksalldurations",
        ["written_book"]    = "writable_book"
    };
}
