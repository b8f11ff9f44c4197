using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft;

/// <summary>
/// A boss bar at the top of the screen while the ship is down at the Company building: the
/// Company is the boss, and the bar fills with the quota sold so far.
/// </summary>
public class CompanyBossBar : MonoBehaviour
{
    const int CompanyLevel = 3;
    const float BarW = 182, BarH = 5;

    Canvas canvas;
    RectTransform root, box;
    string drawn;

    void OnDestroy()
    {
        if (canvas != null) Destroy(canvas.gameObject);
    }

    void Update()
    {
        var ship = StartOfRound.Instance;
        var time = TimeOfDay.Instance;
        bool show = ship != null && time != null && ship.currentLevel != null
            && ship.currentLevel.levelID == CompanyLevel && ship.shipHasLanded;
        string state = show ? time.quotaFulfilled + "/" + time.profitQuota + "|" + Screen.width + "x" + Screen.height : null;
        if (state == drawn) return;
        drawn = state;
        if (box != null) Destroy(box.gameObject);
        if (!show) return;
        if (canvas == null) root = McGui.NewCanvas("LMC_CompanyBossBar", 19, out canvas);
        float w = McGui.Width, x = Mathf.Floor((w - BarW) / 2f);
        box = McGui.Box(root, "BossBar", 0, 0, w, 30);
        string title = $"The Company  ${time.quotaFulfilled} / ${time.profitQuota}";
        McGui.Text(box, title, Mathf.Floor((w - McFont.Width(title)) / 2f), 3, Color.white, true);
        var back = McGui.Box(box, "Back", x, 12, BarW, BarH).gameObject.AddComponent<Image>();
        back.color = new Color(.3f, .05f, .3f);
        back.raycastTarget = false;
        float f = time.profitQuota > 0 ? Mathf.Clamp01((float)time.quotaFulfilled / time.profitQuota) : 0f;
        var fill = McGui.Box(box, "Fill", x, 12, BarW * f, BarH).gameObject.AddComponent<Image>();
        fill.color = new Color(.85f, .2f, .85f);
        fill.raycastTarget = false;
    }
}
