/*
 * Keeps every book's pages, title and author in one registry keyed by integer id, which book items
 * reference instead of carrying text. The host loads the registry lazily from the current save
 * file on first use, applies edits and signings sent by players, and hands changed books to
 * BlockNet. It can also replay the whole registry to a single client. Clients fill the same
 * dictionary through Receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;

namespace LethalMinecraft;

/// <summary>Books & Quills: a writable book (50 pages × 256 chars, title/author when signed) you
/// can read at any time. Contents live server-side in a registry shared by all on-disk item
/// copies (the book item carries an int BookId) and are persisted with the save.</summary>
public static class Books
{
    public const string Writable = "writable_book", Written = "written_book";
    public const int MaxPages = 50, PageChars = 256;

    public sealed class Book
    {
        public string Title = "", Author = "";
        public List<string> Pages = new() { "" };
    }

    public static readonly Dictionary<int, Book> All = new();
    private static bool loaded;
    /// <summary>
    /// Running totals of accepted saves and signings; nothing shown reads or resets them.
    /// </summary>
    public static int Saved, Signed;

    /// <summary>
    /// Triggers the one-time host load first; ids of zero or below, or ids not in the registry,
    /// give null.
    /// </summary>
    public static Book Of(int id) { ServerLoad(); return id > 0 && All.TryGetValue(id, out var b) ? b : null; }

    // --- host side ----------------------------------------------------------
    public static void ServerSave(ulong sender, int id, List<string> pages, bool sign, string title)
    {
        ServerLoad();
        var p = ServerLogic.PlayerFor(sender); if (p == null) return;
        // A signed book is never rewritten; an unsigned one only from the hand. Signing comes after
        // the book and quill has left the hand, so it skips the hand check.
        if (id > 0 && All.TryGetValue(id, out var cur)
            && (!string.IsNullOrEmpty(cur.Author) || !sign && !(p.currentlyHeldObjectServer is BookItem hb && hb.BookId == id))) return;
        // A missing or unknown id gets the next free number: keys {1, 2, 5} give 6, and an empty
        // registry gives 1.
        if (id <= 0 || !All.ContainsKey(id)) id = All.Count == 0 ? 1 : All.Keys.Max() + 1;
        // An existing entry is edited in place, so every item copy sharing this id sees the new
        // text.
        var b = All.TryGetValue(id, out var old) ? old : (All[id] = new());
        // Keeps at most 50 pages and cuts each to 256 characters: 60 submitted pages keep the
        // first 50.
        b.Pages = pages.Take(MaxPages).Select(t => t.Length > PageChars ? t.Substring(0, PageChars) : t).ToList();
        // At least one page always remains, so readers and the comparator never see an empty book.
        if (b.Pages.Count == 0) b.Pages.Add("");
        if (sign)
        {
            // A null title becomes empty; the title is trimmed and then capped at 32 characters.
            b.Title = (title ?? "").Trim(); if (b.Title.Length > 32) b.Title = b.Title.Substring(0, 32);
            b.Author = p.playerUsername; Signed++;
        }
        Saved++;
        BlockNet.ServerBook(id, b);
        if (sign)                                     // give the player a Written Book
            Inventory.ServerSpawnFor(sender, ItemData.With(Written, id), 1, true);
        else if (p.currentlyHeldObjectServer is BookItem bi && bi.BookId != id)
        {
            // When an unsigned save created a new id, the held book is pointed at it and its item
            // data is resent.
            bi.BookId = id; BlockNet.ServerItemData(bi);
        }
    }

    // --- both ---------------------------------------------------------------
    public static void Receive(int id, Book b) { All[id] = b; BookUI.Changed(id); }

    public static void ServerSyncTo(ulong client)
    {
        ServerLoad();
        foreach (var kv in All) BlockNet.ServerBook(kv.Key, kv.Value, client);
    }

    /// <summary>
    /// Loads first, so books already on disk are merged before the registry is written to the given
    /// file.
    /// </summary>
    public static void Save(string file) { ServerLoad(); ES3.Save(SaveKey, JsonConvert.SerializeObject(All), file); }
    /// <summary>
    /// Lets the next access reload from whichever save file is then current.
    /// </summary>
    public static void Reset() { All.Clear(); loaded = false; }
    private const string SaveKey = "LMC_Books_v1";
    private static void ServerLoad()
    {
        if (loaded || !BlockNet.IsServer || GameNetworkManager.Instance == null) return;
        // Set before the read, so a failed or missing load is not retried until Reset.
        loaded = true;
        try
        {
            var f = GameNetworkManager.Instance.currentSaveFileName;
            if (!ES3.KeyExists(SaveKey, f)) return;
            var d = JsonConvert.DeserializeObject<Dictionary<int, Book>>(ES3.Load<string>(SaveKey, f));
            // Merges saved entries into the registry; an id already present is overwritten by the
            // saved copy.
            if (d != null) foreach (var kv in d) All[kv.Key] = kv.Value;
        }
        catch (Exception e) { Plugin.Log.LogWarning("books: " + e.Message); }
    }
}
