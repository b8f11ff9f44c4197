/*
 * Harmony postfix on HUDManager.Update that shows chat to the local player while dead. The overlay
 * appears only while typing and for 5 seconds after the last typing frame. It shows the last three
 * lines of the vanilla chat text, plus the line being typed with a caret. The canvas and text are
 * built on first use and kept across scene loads.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft
{
    /// <summary>Shows the chat HUD (chatText + chat field) to dead players; vanilla only surfaces it while alive.</summary>
    [HarmonyPatch(typeof(HUDManager), "Update")]
    public static class DeadChat
    {
        private static TextMeshProUGUI text;
        private static float showUntil;

        public static bool Showing => text != null && text.enabled;

        [HarmonyPostfix]
        private static void Tick(HUDManager __instance)
        {
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool show = me != null && me.isPlayerDead;
            bool typing = show && me.isTypingChat;
            // The deadline is moved forward every frame while typing, so the overlay stays up 5 s
            // after typing stops.
            if (typing) showUntil = Time.time + 5f;
            // Hidden when alive, after the deadline, or when there is no chat text to copy.
            if (!show || (!typing && Time.time >= showUntil) || __instance.chatText == null)
            {
                if (text != null && text.enabled) text.enabled = false;
                return;
            }
            if (text == null)
            {
                // Own overlay canvas, anchored bottom-left.
                var root = new GameObject("LMC_DeadChat", typeof(RectTransform));
                // Survives scene loads; the null check on text means it is built only once.
                Object.DontDestroyOnLoad(root);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 6;
                var go = new GameObject("text", typeof(RectTransform));
                go.transform.SetParent(root.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = new Vector2(0.02f, 0.06f);
                rt.anchorMax = new Vector2(0.5f, 0.32f);
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                text = go.AddComponent<TextMeshProUGUI>();
                text.font = __instance.chatText.font;
                text.fontSize = 22;
                text.alignment = TextAlignmentOptions.BottomLeft;
                text.enableWordWrapping = true;
                text.raycastTarget = false;
            }
            var lines = (__instance.chatText.text ?? "").Split('\n');
            // Keeps at most three lines: with 5 lines, from is 2.
            int from = Mathf.Max(0, lines.Length - 3);
            var body = string.Join("\n", lines, from, lines.Length - from);
            // The line being typed is appended in white with a trailing underscore as the caret.
            text.text = body + (typing ? "\n<color=#ffffff>> " + (__instance.chatTextField != null ? __instance.chatTextField.text : "") + "_</color>" : "");
            text.enabled = true;
        }
    }
}
