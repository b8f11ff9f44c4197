/*
 * Builds a percentage slider under a parent RectTransform and keeps its value, knob position and
 * label in step. Make lays out the track, a knob child that takes no raycasts and an empty text
 * child, but it draws no label and places no knob; the first SetValue does both, so callers must
 * call it before the slider is shown. Pointer down and drag turn the pointer's x into a 0..1 value
 * through SetValue with notify on, which redraws the text and calls onChange. Hover swaps to the
 * highlighted sprites when they loaded.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LethalMinecraft;

// Minecraft's slider widget (slider / slider_handle sprites and their
// highlighted states) with a label: "Name: NN%" (OFF at 0, like Minecraft's
// volume sliders). The track is 9-sliced to the widget's width with a
// border of 1, the handle is 8 wide.

public class McSlider : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerEnterHandler, IPointerExitHandler
{
    RectTransform rt, handle, textRoot;
    Image track, knob;
    float value;
    string label;
    Action<float> onChange;
    /// <summary>
    /// The screen-pixel size of one widget unit; sizeDelta is stored in pixels, so SetValue divides
    /// by this to get back to widget units.
    /// </summary>
    float s;
    bool hover;
    Sprite trackN, trackH, knobN, knobH;

    public static McSlider Make(RectTransform parent, float x, float y, float w, float s,
        string label, Action<float> onChange)
    {
        var go = new GameObject("slider " + label, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x * s, -y * s);
        rt.sizeDelta = new Vector2(w * s, 20f * s);

        var sl = go.AddComponent<McSlider>();
        sl.rt = rt;
        sl.s = s;
        sl.label = label;
        sl.onChange = onChange;

        int wi = Mathf.RoundToInt(w), si = Mathf.RoundToInt(s);
        sl.trackN = McWidget.Sprite("gui/sprites/widget/slider", 1, wi, 20, si);
        sl.trackH = McWidget.Sprite("gui/sprites/widget/slider_highlighted", 1, wi, 20, si);
        sl.knobN = McWidget.Sprite("gui/sprites/widget/slider_handle", 1, 8, 20, si);
        sl.knobH = McWidget.Sprite("gui/sprites/widget/slider_handle_highlighted", 1, 8, 20, si);

        sl.track = go.AddComponent<Image>();
        sl.track.sprite = sl.trackN;   // null when the Minecraft art is missing (dark fill it is)
        if (sl.trackN == null) sl.track.color = new Color(0.1f, 0.1f, 0.1f);

        var hgo = new GameObject("handle", typeof(RectTransform));
        hgo.transform.SetParent(rt, false);
        sl.handle = (RectTransform)hgo.transform;
        sl.handle.anchorMin = sl.handle.anchorMax = new Vector2(0f, 1f);
        sl.handle.pivot = new Vector2(0f, 1f);
        sl.handle.sizeDelta = new Vector2(8f * s, 20f * s);
        sl.knob = hgo.AddComponent<Image>();
        sl.knob.sprite = sl.knobN;
        // The knob takes no raycasts, so presses and drags on it reach this object's track
        // handlers instead.
        sl.knob.raycastTarget = false;
        if (sl.knobN == null) sl.knob.color = new Color(0.75f, 0.75f, 0.75f);

        var tgo = new GameObject("text", typeof(RectTransform));
        tgo.transform.SetParent(rt, false);
        sl.textRoot = (RectTransform)tgo.transform;
        sl.textRoot.anchorMin = sl.textRoot.anchorMax = new Vector2(0f, 1f);
        sl.textRoot.pivot = new Vector2(0f, 1f);

        return sl;
    }

    public void SetValue(float v, bool notify)
    {
        value = Mathf.Clamp01(v);
        float w = rt.sizeDelta.x / s;
        // The knob's left edge moves over 0..w-8 units: w 150, s 2 and value 0.5 put it at
        // 0.5*142*2 = 142 pixels.
        handle.anchoredPosition = new Vector2(value * (w - 8f) * s, 0f);
        // The old label glyphs are removed before redrawing, so repeated calls don't stack text.
        foreach (Transform c in textRoot) Destroy(c.gameObject);
        int pct = Mathf.RoundToInt(value * 100f);
        string txt = label + ": " + (pct == 0 ? "OFF" : pct + "%");
        McFont.Draw(textRoot, txt, Color.white, s, (w - McFont.Width(txt)) / 2f, 6f);
        if (notify) onChange?.Invoke(value);
    }

    void FromPointer(PointerEventData e)
    {
        // A null camera is what a screen-space-overlay canvas takes; with the top-left pivot, lp.x
        // counts from the left edge.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, null, out var lp)) return;
        float w = rt.sizeDelta.x;   // render size (pixels); the knob keeps its screen size
        // With a 300-pixel track at s 2, a pointer at 150 gives (150-8)/284 = 0.5; points past
        // either end are clamped by SetValue to 0 (OFF) or 1.
        SetValue((lp.x - 4f * s) / (w - 8f * s), true);   // knob width 8: the center travels its own range
    }

    public void OnPointerDown(PointerEventData e) { FromPointer(e); Sounds.Play2D("click", 0.25f, 1f); }
    public void OnDrag(PointerEventData e) { FromPointer(e); }
    public void OnPointerEnter(PointerEventData e) { hover = true; Paint(); }
    public void OnPointerExit(PointerEventData e) { hover = false; Paint(); }

    void Paint()
    {
        // Without highlighted art, the normal sprite or the plain fill is left as it is.
        if (trackH != null) track.sprite = hover ? trackH : trackN;
        if (knobH != null) knob.sprite = hover ? knobH : knobN;
    }
}
