using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft;

// Equipped pumpkin head puts the pumpkin blur texture over the screen. A
// ScreenSpace Overlay canvas shows the sprite while it is on; off, it's a
// single bool check per call.
public static class PumpkinBlur
{
    static Image img;
    static bool tried;

    public static bool Showing => img != null && img.enabled;

    public static void Set(bool on)
    {
        if (!on)
        {
            if (img != null && img.enabled) img.enabled = false;
            return;
        }
        if (img == null)
        {
            // Set before loading, so a missing texture is tried only once. img then stays null and
            // Showing stays false.
            if (tried) return; // blur missing/unreadable: stop retrying every frame
            tried = true;
            var tex = McAssets.LoadTexture("misc/pumpkinblur");
            if (tex == null) return;
            var go = new GameObject("LMC_PumpkinBlur", typeof(RectTransform));
            // Survives scene loads, so the canvas is built only once.
            Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 4;
            var child = new GameObject("blur", typeof(RectTransform));
            child.transform.SetParent(go.transform, false);
            var rt = (RectTransform)child.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Stretches the image over the whole screen.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            img = child.AddComponent<Image>();
            img.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            // Lets clicks pass through to UI underneath.
            img.raycastTarget = false;
        }
        if (!img.enabled) img.enabled = true;
    }
}
