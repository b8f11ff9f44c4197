using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// The block game's HUD text over the game's own: a toast line above the hotbar that fades
/// after three seconds, and, once revealed, the experience level.
/// </summary>
public class McHud : MonoBehaviour
{
    public static McHud Instance;
    /// <summary>Whether this client shows the block game's parts of the HUD.</summary>
    public static bool Revealed;
    /// <summary>The host's record of the reveal, handed to clients that join.</summary>
    public static bool ServerRevealed;
    /// <summary>The toast on screen, null when none.</summary>
    public static string Current { get; private set; }

    const float ToastSeconds = 3f;

    static float shownAt;
    Canvas canvas;
    RectTransform root, box;
    string drawn;

    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (canvas != null) Destroy(canvas.gameObject);
    }

    public static void Toast(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        Current = text;
        shownAt = Time.time;
    }

    void Update()
    {
        if (Current != null && Time.time - shownAt > ToastSeconds) Current = null;
        int level = Revealed ? Survival.LevelFor(Survival.XpTotal) : 0;
        string lv = level > 0 ? level.ToString() : null;
        string state = Current + "|" + lv + "|" + Screen.width + "x" + Screen.height;
        if (state == drawn) return;
        drawn = state;
        if (canvas == null) root = McGui.NewCanvas("LMC_McHud", 20, out canvas);
        if (box != null) Destroy(box.gameObject);
        float w = McGui.Width, h = McGui.Height;
        box = McGui.Box(root, "Hud", 0, 0, w, h);
        if (Current != null) McGui.Text(box, Current, Mathf.Floor((w - McFont.Width(Current)) / 2f), h - 68, Color.white, true);
        if (lv != null) McGui.Text(box, lv, Mathf.Floor((w - McFont.Width(lv)) / 2f), h - 40, new Color(.5f, 1f, .13f), true);
    }
}
