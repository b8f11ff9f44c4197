/*
 * Shows a wandering trader's offers as rows, each with a give slot, an arrow and a get slot, and
 * turns a click on an offer into a local payment followed by a trade request to the server. Open
 * binds the single screen instance to a trader. LayoutContent builds one row per offer, and
 * RefreshContent fills the counts and fades sold-out rows. Changed redraws only while the screen
 * is open on that same trader. OnUpdate closes the screen once the trader is gone or dead, or the
 * player is more than 7 units away.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// Trading with the wandering trader, Java-style: each offer shows
/// what you give, an arrow, and what you get. Clicking an offer takes
/// what it wants from your slots and asks the server for the trade.
/// </summary>
public class TradeUI : SlotScreen
{
    public static TradeUI Instance;

    /// <summary>
    /// This is the single area id used by both slots of every row. The slot index is the offer
    /// index.
    /// </summary>
    private const int AreaOffer = 10;

    private WanderingTraderAI trader;
    private readonly List<(View give, View get)> rows = new List<(View, View)>();

    protected override void Awake()
    {
        base.Awake();
        Instance = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (Instance == this) Instance = null;
    }

    private int OfferCount => trader != null ? trader.Offers.Count : 0;
    protected override Vector2 PanelSize => new Vector2(176, HotbarTop + 25);
    protected override string Title => "Wandering Trader";
    /// <summary>
    /// Each offer row is 17 units tall below an 18-unit top margin, with 18 more below it. For
    /// example, 6 offers give 36 + 102 = 138, which is raised to the minimum of 141, while 7 offers
    /// give 155.
    /// </summary>
    protected override int HotbarTop => Mathf.Max(141, 18 + OfferCount * 17 + 18);
    protected override bool WantsStorage => false;

    protected override void LayoutContent()
    {
        rows.Clear();
        int n = trader != null ? trader.Offers.Count : 0;
        for (int i = 0; i < n; i++)
        {
            var give = MakeSlot(panel, new Vector2(30, -(18 + i * 17)), AreaOffer, i);
            MakeArrow(new Vector2(62, -(18 + i * 17)));
            // The give slot and the get slot share the offer index, so clicking either slot makes
            // the same trade.
            var get = MakeSlot(panel, new Vector2(100, -(18 + i * 17)), AreaOffer, i);
            rows.Add((give, get));
        }
    }

    public static void Open(WanderingTraderAI t)
    {
        var ui = Instance;
        if (ui == null || t == null) return;
        // If CanOpen refuses the local player, the screen stays bound to its previous trader.
        if (!CanOpen(Local)) return;
        ui.trader = t;
        ui.Show();
    }

    public static void Changed(WanderingTraderAI t)
    {
        if (Instance != null && Instance.open && Instance.trader == t) Instance.Refresh();
    }

    protected override void ClickContent(int area, int index, bool right, bool shift)
    {
        if (area != AreaOffer || trader == null || index >= trader.Offers.Count) return;
        var o = trader.Offers[index];
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null || o.Uses <= 0) return;
        // Slots are matched by item type and not by exact key, so any item that ItemData.Is counts
        // as that type can pay.
        string want = ItemData.TypeOf(o.Give);
        var slots = Enumerable.Range(0, p.ItemSlots.Length)
            .Where(i => p.ItemSlots[i] != null && ItemData.Is(Crafting.KeyOf(p.ItemSlots[i]), want))
            .ToList();
        // The total across all matching slots must cover the price before anything is taken, so a
        // short player loses nothing.
        if (slots.Sum(i => Inventory.CountIn(p, i)) < o.GiveN)
        {
            McHud.Toast($"It wants {o.GiveN} {Crafting.NameOf(o.Give)}.");
            return;
        }
        // Payment drains the matching slots in slot order until GiveN items are removed. The
        // server is asked for the trade only after that.
        int left = o.GiveN;
        foreach (int i in slots)
        {
            if (left <= 0) break;
            int n = Mathf.Min(left, Inventory.CountIn(p, i));
            if (n > 0 && Inventory.Take(p, i, n) != null) left -= n;
        }
        BlockNet.RequestTrade(trader.NetworkObjectId, (byte)index);
    }

    protected override int QuickMoveIn(string key, int n) => n;

    protected override void RefreshContent()
    {
        if (trader == null) return;
        for (int i = 0; i < rows.Count && i < trader.Offers.Count; i++)
        {
            var o = trader.Offers[i];
            // A sold-out offer stays visible but is drawn at 35% strength.
            float fade = o.Uses > 0 ? 1f : 0.35f;
            Show(rows[i].give, IconOf(o.Give), o.GiveN, fade, o.Give);
            Show(rows[i].get, IconOf(o.Get), o.GetN, fade, o.Get);
        }
    }

    protected override string HoverContent(int area, int index)
    {
        if (area != AreaOffer || trader == null || index >= trader.Offers.Count) return null;
        var o = trader.Offers[index];
        if (o.Uses <= 0) return "Sold out";
        return $"{o.GiveN} {Crafting.NameOf(o.Give)} for {o.GetN} {Crafting.NameOf(o.Get)} - click to trade";
    }

    protected override void OnUpdate()
    {
        var local = Local;
        // A null local player skips only the distance check. A missing or dead trader still closes
        // the screen.
        if (trader == null || trader.isEnemyDead
            || (local != null && Vector3.Distance(local.transform.position, trader.transform.position) > 7))
            Close();
    }

    protected override int DevArea(string name) => name == "offer" ? AreaOffer : -1;
    /// <summary>
    /// Lists each offer as, for example, "0:5 emerald -&gt; 1 x uses=3", joined by " ; ".
    /// </summary>
    protected override string DevContent() =>
        trader == null ? "-"
            : string.Join(" ; ", trader.Offers.Select((o, i) =>
                $"{i}:{o.GiveN} {o.Give} -> {o.GetN} {o.Get} uses={o.Uses}"));
}
