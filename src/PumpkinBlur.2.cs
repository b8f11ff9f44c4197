/*
 * Shows or hides a full-screen pumpkin overlay image, building its overlay canvas the first time
 * it is asked to show. The image and a one-shot flag are static, so every call shares one overlay,
 * and a failed texture load is never retried.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft
{
    /// <summary>Full-screen pumpkin-overlay blur.</summary>
    public static class PumpkinBlur
    {
        private static Image img;
        /// <summary>
        /// Set before the texture loads, so if it is missing, later Set(true) calls return at once.
        /// </summary>
        private static bool tried;

        public static bool Showing => img != null && img.enabled;

        public static void Set(bool on)
        {
            if (!on)
            {
                // Hiding only disables the image and keeps the object for the next show.
                if (img != null && img.enabled) img.enabled = false;
                return;
            }
            if (img == null)
            {
                if (tried) return;
                tried = true;
                Texture2D tex = McAssets.LoadTexture("misc/pumpkinblur");
                if (tex == null) return;
                GameObject root = new GameObject("LMC_PumpkinBlur", typeof(RectTransform));
                // Keeps the overlay alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(root);
                Canvas c = root.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 4;
                GameObject io = new GameObject("blur", typeof(RectTransform));
                io.transform.SetParent(root.transform, false);
                RectTransform rt = (RectTransform)io.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                // The stretched anchors with zero offsets make the image fill the whole canvas.
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                img = io.AddComponent<Image>();
                img.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                // Lets clicks pass through to the UI beneath.
                img.raycastTarget = false;
            }
            if (!img.enabled) img.enabled = true;
        }
    }
}
