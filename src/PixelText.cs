using UnityEngine;

namespace LethalMinecraft;

/// <summary>A line of text in the block game's font, at scale 1 inside a scaled panel.
/// Set redraws the glyphs only when the text or colour changed.</summary>
public class PixelText
{
    readonly RectTransform rt;
    readonly bool shadow;
    Color color;

    public string Value { get; private set; }

    public PixelText(RectTransform rt, Color color, bool shadow)
    {
        this.rt = rt;
        this.color = color;
        this.shadow = shadow;
    }

    public void Set(string text, Color col)
    {
        if (text == Value && col == color) return;
        Value = text;
        color = col;
        McGui.Clear(rt);
        if (!string.IsNullOrEmpty(text)) McFont.Draw(rt, text, col, 1f, 0, 0, shadow: shadow);
    }
}
