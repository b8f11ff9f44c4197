/*
 * The sign text editor. Open stores the block key and side, then Show builds the canvas on first
 * use, loads the side's current text into hidden input fields, lays out the screen, freezes the
 * local player and focuses the first line. While the editor is open, Update handles Escape and the
 * arrow keys. It closes the editor when the block is lost, changed or too far away, trims each
 * line to the sign's width and lays the screen out again after a resize. Draw then renders the
 * lines and caret itself. Close can send the text on through BlockNet.RequestSign, and it gives
 * the player back movement and a locked cursor.
 */
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalMinecraft
{
    // The text editor that opens for a sign, shown over a dimmed screen. Done
    // saves the text and closes the editor.
    public class SignUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object; Open and
        /// the dev helpers reach the editor through it.
        /// </summary>
        public static SignUI Instance;
        /// <summary>
        /// True only once Build has made the canvas and Show has made it active; Build leaves it
        /// inactive.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.canvas != null && Instance.canvas.gameObject.activeSelf;

        Canvas canvas;
        RectTransform root, view, text;
        readonly TMPro.TMP_InputField[] lines = new TMPro.TMP_InputField[Signs.Lines];
        BlockKey key;
        bool   front, hanging;
        /// <summary>
        /// line is -1 while no field is focused; shownW and shownH hold the screen size the last
        /// Layout was built for.
        /// </summary>
        int    line = -1, shownW, shownH;
        /// <summary>
        /// openedAt uses scaled Time.time for the missing-block grace period in Update; blinkFrom
        /// uses unscaled time and is where the caret blink restarts from.
        /// </summary>
        float  openedAt, blinkFrom;
        /// <summary>
        /// Set by Go so that Update moves the caret to the end of the line once the new field is
        /// focused.
        /// </summary>
        bool   toEnd;
        /// <summary>
        /// The state string behind the last Draw; null forces the next Draw to redraw.
        /// </summary>
        string drawn;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        public static void Open(BlockKey k, bool frontSide)
        {
            var ui = Instance;
            // Does nothing if the editor is already open or a slot screen or book is showing.
            if (ui == null || IsOpen || SlotScreen.AnyOpen || BookUI.IsOpen)
            {
                return;
            }
            ui.key = k;
            ui.front = frontSide;
            ui.openedAt = Time.time;
            ui.Show();
        }

        void Build()
        {
            root = McGui.NewCanvas("LMC_SignUI", 120, out canvas);
            McGui.Dim(root);

            // Copies of the chat field act as hidden input fields, one per
            // line. The text itself is drawn separately in Draw.
            for (int i = 0; i < Signs.Lines; i++)
            {
                var it = Object.Instantiate(HUDManager.Instance.chatTextField.gameObject, root)
                                .GetComponent<TMPro.TMP_InputField>();
                it.name = "Line" + i;
                // Listeners added from code are dropped, so the only one left is the submit
                // handler added below.
                it.onSubmit.RemoveAllListeners();
                it.onEndEdit.RemoveAllListeners();
                it.onValueChanged.RemoveAllListeners();
                var t = it.transform as RectTransform;
                t.anchorMin = t.anchorMax = new Vector2(0, 1);
                // Moved far off to the left, so the field can't be seen but still takes keyboard
                // input.
                t.anchoredPosition = new Vector2(-4000, 0);
                t.sizeDelta = new Vector2(400, 40);
                it.lineType = TMPro.TMP_InputField.LineType.SingleLine;
                // This only caps how many characters can be typed; the width trim in Update is
                // what actually keeps the text on the board.
                it.characterLimit = 50;
                it.onFocusSelectAll = false;

                if (it.placeholder != null)
                {
                    it.placeholder.gameObject.SetActive(false);
                }
                // Hide the field's own text, caret, selection and backing.
                if (it.textComponent != null)
                {
                    it.textComponent.color = new Color(0, 0, 0, 0);
                }
                it.customCaretColor = true;
                it.caretColor = new Color(0, 0, 0, 0);
                it.selectionColor = new Color(0, 0, 0, 0);
                foreach (var graphic in it.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
                {
                    if (graphic is UnityEngine.UI.Image)
                    {
                        graphic.color = new Color(0, 0, 0, 0);
                    }
                }
                // Reads the field line when Enter is pressed, not i, so Enter moves on from the
                // current line, and wraps to the top from the last.
                it.onSubmit.AddListener(_ => Go(line + 1));
                lines[i] = it;
            }
            canvas.gameObject.SetActive(false);
        }

        void Layout()
        {
            if (view != null)
            {
                Object.Destroy(view.gameObject);
            }
            // The old view is destroyed and built again, so Show and a screen resize both end up
            // with one fresh set of widgets.
            view = McGui.Box(root, "View", 0, 0, McGui.Width, McGui.Height);
            int w = McGui.Width, h = McGui.Height;
            // Remembered so Update can tell when the screen size changes.
            shownW = Screen.width;
            shownH = Screen.height;
            var bi = BlockWorld.Instance?.Get(key);
            // Worked out again on each layout; Draw uses it to pick the line height, scale and top
            // offset.
            hanging = bi != null && Signs.IsHanging(bi.Data.Def);
            string prompt = hanging ? "Edit Hanging Sign Message" : "Edit Sign Message";
            McGui.Text(view, prompt, Mathf.Floor(w / 2f - McFont.Width(prompt) / 2f), 40,
                Color.white, true);

            // A picture of the sign's wood above the text.
            var wood = bi == null ? "oak" : bi.Data.Def.Key.Replace("_hanging_sign", "").Replace("_sign", "");
            if (hanging)
            {
                var tex = Tex("gui/hanging_signs/" + wood);
                // A 16 by 16 source drawn at 72 pixels, which is 4.5 times, centred by subtracting
                // half of 72.
                McGui.Blit(view, tex, w / 2f - 36, 76, 72, 72, 0, 0, 16, 16, 16, 16);
            }
            else
            {
                // Wall signs show only the board, without the post.
                int boardRows = bi != null && bi.Data.Facing != 1 ? 12 : 26;
                var tex = Tex("gui/signs/" + wood);
                McGui.Blit(view, tex, w / 2f - 46.800003f, 66.3f, 93.600006f, boardRows * 3.9f, 0, 0, 24, boardRows, 24, 26);
            }

            text = McGui.Box(view, "Text", 0, 0, w, h);
            McGui.Button(view, "Done", w / 2f - 100, h/4 + 144, 200, 20, () => Close(true));
            // The text box is new, so the cached state is cleared to make Draw fill it.
            drawn = null;
        }

        // The texture for the wood if present, else oak's.
        static Texture2D Tex(string path) => McAssets.Available
            ? McAssets.LoadTexture(path) ?? McAssets.LoadTexture(path[..(path.LastIndexOf('/') + 1)] + "oak")
            : null;

        void Show()
        {
            if (canvas == null)
            {
                Build();
            }

            // Starts from whatever the chosen side already says.
            var existing = Signs.Of(key);
            // With no stored text every field is cleared; stored lines must have at least
            // Signs.Lines entries, since each one is indexed.
            var sideLines = existing == null ? null : (front ? existing.Front : existing.Back);
            for (int i = 0; i < Signs.Lines; i++)
            {
                lines[i].text = sideLines != null ? sideLines[i] : "";
            }

            canvas.gameObject.SetActive(true);
            // Runs after the canvas is active and after key is set, because it looks up the block
            // to choose the prompt and wood picture.
            Layout();

            var p = GameNetworkManager.Instance.localPlayerController;
            // These flags keep the player from moving and mark chat typing while the editor has
            // the keyboard; Close clears them.
            p.inSpecialMenu = true;
            p.disableMoveInput = true;
            p.isTypingChat = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            line = -1;
            Go(0);
        }

        // Wraps round: stepping up from the top line goes to the bottom one,
        // and down from the bottom goes to the top.
        void Go(int to)
        {
            to &= 3;
            if (line != to)
            {
                line = to;
                lines[to].ActivateInputField();
                toEnd = true;
            }
            // Any move, even onto the same line, restarts the blink so the caret shows at once.
            blinkFrom = Time.unscaledTime;
        }

        public void Close(bool save)
        {
            // Returns early when already closed, so Escape, the distance check and DevType can all
            // call Close without harm.
            if (canvas == null || !canvas.gameObject.activeSelf)
            {
                return;
            }
            if (save)
            {
                // All field texts are sent for the chosen side, with 0 for the front and 1 for the
                // back.
                BlockNet.RequestSign(key, 0, (byte)(front ? 0 : 1), lines.Select(l => l.text).ToArray());
            }
            canvas.gameObject.SetActive(false);
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p != null)
            {
                p.inSpecialMenu = false;
                p.disableMoveInput = false;
                p.isTypingChat = false;
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            SlotScreen.LastClosed = Time.time;
        }

        void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                // Escape keeps the edit rather than throwing it away.
                Close(true);
                return;
            }
            if (kb != null && kb.upArrowKey.wasPressedThisFrame)   Go(line - 1);
            if (kb != null && kb.downArrowKey.wasPressedThisFrame) Go(line + 1);

            // The block being broken, or replaced by some other block, closes
            // the editor.
            var b = BlockWorld.Instance?.Get(key);
            // A sign that has become another block closes the editor at once without saving. A
            // missing block only does so after 2 seconds, so a block that is not yet known just
            // after opening doesn't close it.
            if (b == null || !Signs.IsSign(b.Data.Def))
            {
                if (b != null || Time.time - openedAt > 2f)
                {
                    Close(false);
                }
                return;
            }

            // Lines are cut to the sign's width as soon as they are written,
            // since pasted text can get past the character limit.
            int maxWidth = Signs.MaxWidth(b.Data.Def);
            foreach (var l in lines)
            {
                string fit = Signs.Fit(l.text, maxWidth);
                // Assigned only when Fit shortened the text, so an unchanged line is not reset
                // every frame.
                if (fit != l.text)
                {
                    l.text = fit;
                }
            }

            // Takes focus back whenever something else steals it.
            if (line >= 0 && !lines[line].isFocused)
            {
                lines[line].ActivateInputField();
            }
            else if (toEnd && line >= 0)
            {
                // Runs on a frame when the field already reports focus, so the caret goes to the
                // end of the text that Show loaded.
                lines[line].MoveTextEnd(false);
                toEnd = false;
            }

            var p = GameNetworkManager.Instance?.localPlayerController;
            // Walking more than 8 units from the block's centre saves and closes, the same as
            // Escape.
            if (p != null && Vector3.Distance(p.transform.position, BlockWorld.Instance.WorldCenter(key)) > 8f)
            {
                Close(true);
                return;
            }
            if (Screen.width != shownW || Screen.height != shownH)
            {
                Layout();
            }
            Draw();
        }

        // Redraws the four lines and the caret, but only when something has
        // changed. Editing restarts the caret blink.
        void Draw()
        {
            // Clamped because the field's caret index can run past the text after a trim.
            int pos = line >= 0 ? Mathf.Clamp(lines[line].stringPosition, 0, lines[line].text.Length) : 0;
            bool on = McGui.CursorOn(blinkFrom);
            // Joins the texts, the focused line, the caret index and the blink phase; if none of
            // them changed, nothing is redrawn.
            string state = string.Join("\n", lines.Select(l => l.text)) + "|" + line + "|" + pos + "|" + on;
            if (state == drawn)
            {
                return;
            }
            // Only a change in the text itself restarts the blink, so the caret stays lit while
            // typing but blinks when the caret only moves.
            if (drawn != null && !drawn.StartsWith(string.Join("\n", lines.Select(l => l.text)) + "|"))
            {
                blinkFrom = Time.unscaledTime;
            }
            drawn = state;

            McGui.Clear(text);
            var sign = Signs.Of(key);
            // The colour comes from the stored sign side, not the editor, and is colour 0 when no
            // text is stored.
            var col = Signs.TextColor(sign == null ? (byte)0 : (front ? sign.FrontColor : sign.BackColor));
            float hw = McGui.Width / 2f;
            float top = hanging ? 125 : 90;
            float glyphScale = hanging ? 1f : 0.9765628f;
            int cell = hanging ? 9 : 10;
            // Half the block height, so the lines are centred on top. With four 10-pixel lines it
            // is 20, and the lines sit at -20, -10, 0 and 10.
            int firstY = Signs.Lines * cell / 2;
            for (int i = 0; i < Signs.Lines; i++)
            {
                string l = lines[i].text;
                // Left edge of the centred line: text 31 wide gives -15.
                float x0 = -Mathf.Floor(McFont.Width(l) / 2f);
                float y = i * cell - firstY;
                if (l.Length > 0)
                {
                    McGui.Text(text, l, hw + x0 * glyphScale, top + y * glyphScale, col, false, glyphScale);
                }
                if (i == line && McGui.CursorOn(blinkFrom))
                {
                    // Width of the text before the caret, which puts the caret after those
                    // letters.
                    float ox = McFont.Width(l[..pos]);
                    if (pos >= l.Length)
                    {
                        McGui.Text(text, "_", hw + (x0 + ox) * glyphScale, top + y * glyphScale, col, false, glyphScale);
                    }
                    else
                    {
                        // A bar in front of the next letter, like a text caret.
                        McGui.Bar(text, hw + (x0 + ox - 1) * glyphScale, top + y * glyphScale, cell, col, glyphScale);
                    }
                }
            }
        }

        // Fills the open editor's lines and saves them.
        public static void DevType(params string[] text)
        {
            if (!IsOpen)
            {
                return;
            }
            // Missing entries clear their lines and extra entries are ignored; Close(true) then
            // saves them through the normal path.
            for (int i = 0; i < Signs.Lines; i++)
            {
                Instance.lines[i].text = i < text.Length ? text[i] : "";
            }
            Instance.Close(true);
        }

        /// <summary>
        /// A one-line summary of the focused line, the sign kind and the texts, or "closed".
        /// </summary>
        public static string DevState() => IsOpen
            ? $"open line={Instance.line} hanging={Instance.hanging} text=[{string.Join("|", Instance.lines.Select(l => l.text))}]"
            : "closed";
    }
}
