/*
 * Shows one book on a lazily built canvas, for reading, for writing (typed text, a new page past
 * the last, signing with a title), or from a lectern, where each page turn is sent to the host.
 * Open and OpenLectern set the book id, the writable flag, the lectern key and the starting page,
 * and then Show loads a copy of the pages and frees the cursor. Update hooks keyboard text input
 * once, closes the screen when escape is pressed, the player dies or the book is gone, and calls
 * Draw. Draw rebuilds the whole view only when a state string changes. Close sends edited pages to
 * the host only when saving a book being written.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LethalMinecraft
{
    // The book screen: reading a written book, writing in a book and quill (typed text, a new
    // page past the last, signing with a title), or reading the book on a lectern, where
    // turning a page turns it for everyone.
    public class BookUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still refers to this object.
        /// </summary>
        public static BookUI Instance;
        /// <summary>
        /// The canvas is created on the first Show, so this stays false until a book has been
        /// opened once.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.canvas != null && Instance.canvas.gameObject.activeSelf;

        /// <summary>
        /// TextW is the wrap width used both by OnText's line limit and by Draw's layout, so
        /// accepted text never wraps into more lines than a page holds.
        /// </summary>
        const float PageW = 192, TextW = 114;
        const int LinesPerPage = 14;

        Canvas canvas;
        RectTransform root, view;
        /// <summary>
        /// id is passed to Books.Of and to the host requests; page is a zero-based index into
        /// pages.
        /// </summary>
        int id, page;
        /// <summary>
        /// edited is set only by typing or by adding a page, and it decides whether Close sends
        /// anything; textHooked keeps onTextInput subscribed only once.
        /// </summary>
        bool writable, signing, edited, textHooked;
        /// <summary>
        /// A value here means the book is read from that lectern block, and page turns go to the
        /// host.
        /// </summary>
        BlockKey? lectern;
        /// <summary>
        /// Load keeps at least one entry, so pages[page] always exists once page has been clamped.
        /// </summary>
        List<string> pages = new List<string> { "" };
        /// <summary>
        /// The last state string that Draw rendered; setting it to null forces the next Draw to
        /// rebuild.
        /// </summary>
        string title = "", drawn;

        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Unsubscribes so that the keyboard stops calling OnText on a destroyed object.
            if (textHooked && Keyboard.current != null) Keyboard.current.onTextInput -= OnText;
            if (canvas != null) Destroy(canvas.gameObject);
        }

        static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;

        /// <summary>The host's copy of a book changed; a book being read shows it.</summary>
        public static void Changed(int bookId)
        {
            var ui = Instance;
            // Only read-only views reload, so a book being written keeps its unsaved local text.
            if (!IsOpen || ui.id != bookId || ui.writable) return;
            ui.Load();
            // The host's copy may have fewer pages: with page 5 and 3 pages, this gives page 2.
            ui.page = Mathf.Min(ui.page, ui.pages.Count - 1);
            ui.drawn = null;
        }

        public static void Open(BookItem book)
        {
            var ui = Instance;
            if (ui == null || book == null || !SlotScreen.CanOpen(Local)) return;
            ui.id = book.BookId;
            // A book that is not yet written opens for writing.
            ui.writable = !book.IsWritten;
            ui.lectern = null;
            ui.page = 0;
            ui.Show();
        }

        public static void OpenLectern(BlockKey k)
        {
            var ui = Instance;
            var key = Lecterns.BookOn(k);
            var b = BlockWorld.Instance?.Get(k);
            if (ui == null || key == null || b == null || !SlotScreen.CanOpen(Local)) return;
            ui.id = ItemData.Of(key);
            ui.writable = false;
            ui.lectern = k;
            // The lectern's block state holds the page in bits 1 to 7 (0 to 127): state 11 gives
            // 11 >> 1 = 5, and 5 & 127 = 5, the sixth page; Show clamps it to the book's length.
            ui.page = (b.Data.State >> 1) & 127;
            ui.Show();
        }

        void Load()
        {
            var b = Books.Of(id);
            // Edits go into this copy, and the host receives them only through
            // BlockNet.RequestBook.
            pages = b != null ? new List<string>(b.Pages) : new List<string>();
            if (pages.Count == 0) pages.Add("");
        }

        void Show()
        {
            if (canvas == null)
            {
                root = McGui.NewCanvas("LMC_BookUI", 120, out canvas);
                McGui.Dim(root);
            }
            Load();
            page = Mathf.Clamp(page, 0, pages.Count - 1);
            // Every open starts outside signing mode and unedited, so opening and then closing
            // sends nothing.
            signing = edited = false;
            title = "";
            drawn = null;
            canvas.gameObject.SetActive(true);
            var p = Local;
            // inSpecialMenu and the unlocked, visible cursor let the player click the buttons;
            // Close reverses all three.
            if (p != null) p.inSpecialMenu = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Sounds.Play2D("page", 0.6f);
        }

        public void Close(bool save)
        {
            if (!IsOpen) return;
            // Writing and closing uses false with no title; Sign sends the same pages with true
            // and the title.
            if (save && writable && edited) BlockNet.RequestBook(id, pages, false, null);
            canvas.gameObject.SetActive(false);
            var p = Local;
            if (p != null) p.inSpecialMenu = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            SlotScreen.LastClosed = Time.time;
        }

        void Turn(int to)
        {
            if (to < 0) return;
            // Turning past the end only adds a page in a writable book below Books.MaxPages: on
            // page index 2 of 3, Turn(3) appends a blank page and marks the book edited.
            if (to >= pages.Count)
            {
                // Writing past the last page starts a new one.
                if (!writable || pages.Count >= Books.MaxPages) return;
                pages.Add("");
                edited = true;
            }
            page = to;
            // Action 1 with the new page sends the turn to the host for the lectern; Draw's Take
            // Book sends action 2.
            if (lectern.HasValue) BlockNet.RequestLectern(lectern.Value, 1, page, null);
            Sounds.Play2D("page", 0.6f);
        }

        void Sign()
        {
            // A blank or whitespace-only title does nothing, so the signing screen stays open.
            if (title.Trim().Length == 0) return;
            // The book and quill goes first: on the host the written book comes at once, into the hand.
            var p = Local;
            // One held book and quill is taken from the current slot before the signed book is
            // requested.
            if (p != null && p.currentlyHeldObjectServer is BookItem) Inventory.Take(p, p.currentItemSlot, 1);
            // The host gives a written book for the signed one.
            BlockNet.RequestBook(id, pages, true, title);
            edited = false;
            Close(false);
        }

        void OnText(char c)
        {
            // The keyboard calls this for every typed character, so input is ignored unless a
            // writable book is open.
            if (!IsOpen || !writable) return;
            if (signing)
            {
                if (c == '\b') { if (title.Length > 0) title = title.Substring(0, title.Length - 1); }
                else if (!char.IsControl(c) && title.Length < 32) title += c;
                return;
            }
            string t = pages[page];
            if (c == '\b') { if (t.Length > 0) t = t.Substring(0, t.Length - 1); }
            else
            {
                // Enter arrives as a carriage return and is stored as a newline; every other
                // control character is dropped.
                if (c == '\r') c = '\n';
                if (c != '\n' && char.IsControl(c)) return;
                string next = t + c;
                // A page holds so many characters and so many wrapped lines.
                if (next.Length > Books.PageChars || McGui.Wrap(next, TextW).Count > LinesPerPage) return;
                t = next;
            }
            pages[page] = t;
            edited = true;
        }

        void Update()
        {
            // Keyboard.current can be null, so subscribing is retried every frame until a keyboard
            // exists.
            if (!textHooked && Keyboard.current != null)
            {
                Keyboard.current.onTextInput += OnText;
                textHooked = true;
            }
            if (!IsOpen) return;
            var p = Local;
            var kb = Keyboard.current;
            // Escape, death and losing the book all close with save set to true, which sends only
            // when a book being written was edited.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { Close(true); return; }
            if (p == null || p.isPlayerDead) { Close(true); return; }
            // At a lectern, the screen closes once the book on the block is gone; otherwise it
            // closes once the player is no longer holding a BookItem.
            if (lectern.HasValue ? Lecterns.BookOn(lectern.Value) == null : !(p.currentlyHeldObjectServer is BookItem)) { Close(true); return; }
            Draw();
        }

        void Draw()
        {
            // The caret's blink state is part of the key, so the view is rebuilt as the caret
            // blinks.
            bool caret = McGui.CursorOn(0f);
            // The screen size is included, so a resize also rebuilds the layout.
            string state = page + "|" + pages.Count + "|" + pages[page] + "|" + signing + "|" + title + "|" + caret + "|" + Screen.width + "x" + Screen.height;
            if (state == drawn) return;
            drawn = state;
            // The whole view is destroyed and rebuilt; button callbacks clear drawn so that their
            // change shows on the next frame.
            if (view != null) Destroy(view.gameObject);
            float w = McGui.Width, x = Mathf.Floor((w - PageW) / 2f);
            view = McGui.Box(root, "Book", 0, 0, w, McGui.Height);
            var sheet = McGui.Box(view, "Page", x, 2, PageW, 192).gameObject.AddComponent<Image>();
            sheet.color = new Color(.96f, .92f, .8f);
            sheet.raycastTarget = false;
            var ink = new Color(0, 0, 0);
            if (signing)
            {
                // Centred in the text area that starts at x + 36: a label 80 wide within TextW 114
                // is drawn at x + 36 + 17.
                McGui.Text(view, "Enter Book Title:", x + 36 + (TextW - McFont.Width("Enter Book Title:")) / 2f, 34, ink, false);
                string t = title + (caret ? "_" : "");
                McGui.Text(view, t, x + 36 + (TextW - McFont.Width(t)) / 2f, 50, ink, false);
                McGui.Button(view, "Sign and Close", w / 2f - 100, 196, 98, 20, Sign);
                McGui.Button(view, "Cancel", w / 2f + 2, 196, 98, 20, () => { signing = false; drawn = null; });
                return;
            }
            string ind = $"Page {page + 1} of {pages.Count}";
            // Right-aligned so the indicator ends 44 units inside the sheet's right edge.
            McGui.Text(view, ind, x + PageW - 44 - McFont.Width(ind), 18, ink, false);
            string text = pages[page] + (writable && caret ? "_" : "");
            var lines = McGui.Wrap(text, TextW);
            // One line more than LinesPerPage is allowed, because the caret added to a full page
            // can wrap onto a line of its own.
            for (int i = 0; i < lines.Count && i < LinesPerPage + 1; i++)
                McGui.Text(view, text.Substring(lines[i].start, lines[i].len), x + 36, 32 + i * 9, ink, false);
            if (page > 0) McGui.Button(view, "<", x + 43, 157, 23, 13, () => { Turn(page - 1); drawn = null; });
            // On the last page, ">" appears only in a writable book, where it adds a new page.
            if (page < pages.Count - 1 || writable) McGui.Button(view, ">", x + 116, 157, 23, 13, () => { Turn(page + 1); drawn = null; });
            if (writable)
            {
                McGui.Button(view, "Sign", w / 2f - 100, 196, 98, 20, () => { signing = true; drawn = null; });
                McGui.Button(view, "Done", w / 2f + 2, 196, 98, 20, () => Close(true));
            }
            else if (lectern.HasValue)
            {
                McGui.Button(view, "Done", w / 2f - 100, 196, 98, 20, () => Close(false));
                // Action 2 asks the host to take the book from the lectern; the screen closes
                // without saving.
                McGui.Button(view, "Take Book", w / 2f + 2, 196, 98, 20, () => { BlockNet.RequestLectern(lectern.Value, 2, 0, null); Close(false); });
            }
            else McGui.Button(view, "Done", w / 2f - 100, 196, 200, 20, () => Close(false));
        }

        // ---------------- dev tools ----------------

        public static string DevState() => IsOpen
            ? $"open id={Instance.id} page={Instance.page + 1}/{Instance.pages.Count} writable={Instance.writable} signing={Instance.signing} text='{Instance.pages[Instance.page]}'"
            : "closed";

        /// <summary>Types text into the open book (or its title while signing).</summary>
        public static void DevType(string s)
        {
            if (!IsOpen) return;
            // Each character goes through OnText, so the same length, line and title limits apply
            // as for typing.
            foreach (char c in s) Instance.OnText(c);
        }
    }
}
