using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LethalMinecraft;

// Minecraft's button widget at the given position (widget units from the
// parent's top-left), the label centered on it. Click plays the click sound.

public class McButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    Image img;
    Action onClick;
    Sprite sp, hi;

    public static McButton Make(RectTransform parent, float x, float y, float w, float s,
        string label, Action onClick)
    {
        // the button sprite 9-sliced to the widget's width with a border of 3
        int wi = Mathf.RoundToInt(w), si = Mathf.RoundToInt(s);
        // Border 3 keeps the button's corner pixels unstretched at any width.
        var sp = McWidget.Sprite("gui/sprites/widget/button", 3, wi, 20, si);
        var hi = McWidget.Sprite("gui/sprites/widget/button_highlighted", 3, wi, 20, si);

        var go = new GameObject("button " + label, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x * s, -y * s);
        rt.sizeDelta = new Vector2(w * s, 20f * s);

        var b = go.AddComponent<McButton>();
        b.onClick = onClick;
        b.sp = sp; b.hi = hi;
        b.img = go.AddComponent<Image>();
        b.img.sprite = sp;
        // Flat gray when the button art is missing.
        if (sp == null) b.img.color = new Color(0.4f, 0.4f, 0.4f);

        // Label x is in widget units, centred on the width. y 6 puts it on the middle line of the
        // 20-unit widget.
        McFont.Draw(rt, label, Color.white, s, (w - McFont.Width(label)) / 2f, 6f);
        return b;
    }

    /// <summary>
    /// The click sound plays before the callback, so it still plays when the callback closes the
    /// screen.
    /// </summary>
    public void OnPointerClick(PointerEventData e) { Sounds.Play2D("click", 0.25f, 1f); onClick?.Invoke(); }
    public void OnPointerEnter(PointerEventData e) { if (hi != null) img.sprite = hi; }
    public void OnPointerExit(PointerEventData e) { if (sp != null) img.sprite = sp; }
}
