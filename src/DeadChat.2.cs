/*
 * Each HUD update, while the local player is dead and either typing or within five seconds of last
 * typing, copies the last three lines of the HUD chat text, plus the line being typed, into a
 * separate overlay text. In any other case the overlay is hidden. The overlay is built on first
 * need, and its static reference is reused across scene loads.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft
{
    /// <summary>
    /// A dead player's chat, drawn in a bare text of its own, bottom-left:
    /// the last few lines, and the line being typed with a cursor. It hides
    /// five seconds after the player stops typing.
    /// </summary>
    [HarmonyPatch]
    public static class DeadChat
    {
        private static TextMeshProUGUI text;
        private static float showUntil;

        public static bool Showing => text != null && text.enabled;

        [HarmonyPatch(typeof(HUDManager), "Update"), HarmonyPostfix]
        private static void Tick(HUDManager __instance)
        {
            PlayerControllerB me = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            bool dead = me != null && me.isPlayerDead;
            // Because this refreshes on every frame spent typing, the five seconds count from the
            // last such frame.
            if (dead && me.isTypingChat) showUntil = Time.time + 5f;

            // When dead is true, me is non-null, so reading me.isTypingChat here is guarded.
            if (!dead || (!me.isTypingChat && Time.time >= showUntil) || __instance.chatText == null)
            {
                if (text != null && text.enabled) text.enabled = false;
                return;
            }

            if (text == null)
            {
                GameObject go = new GameObject("LMC_DeadChat", typeof(RectTransform));
                // Kept across scene loads so it is built only once.
                Object.DontDestroyOnLoad(go);
                Canvas canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 6;
                GameObject t = new GameObject("text", typeof(RectTransform));
                t.transform.SetParent(go.transform, false);
                RectTransform rt = (RectTransform)t.transform;
                rt.anchorMin = new Vector2(0.02f, 0.06f);
                rt.anchorMax = new Vector2(0.5f, 0.32f);
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                text = t.AddComponent<TextMeshProUGUI>();
                // Borrows the HUD chat font; the null check above guarantees chatText exists.
                text.font = __instance.chatText.font;
                text.fontSize = 22;
                text.alignment = TextAlignmentOptions.BottomLeft;
                text.enableWordWrapping = true;
                text.raycastTarget = false;
            }

            string[] lines = (__instance.chatText.text ?? "").Split('\n');
            int start = Mathf.Max(0, lines.Length - 3);
            string log = string.Join("\n", lines, start, lines.Length - start);
            // The trailing underscore acts as the cursor; the typed line is added only while
            // typing.
            text.text = log + (me.isTypingChat
                ? "\n<color=#ffffff>> " + (__instance.chatTextField != null ? __instance.chatTextField.text : "") + "_</color>"
                : "");
            text.enabled = true;
        }
    }
}
