/*
 * A trade screen for a wandering trader: Open binds the trader and shows the screen, LayoutContent
 * builds one row per offer (give slot, arrow, get slot), and RefreshContent fills those rows from
 * the trader's offers. Clicking either slot of a row sends a trade request carrying that row's
 * offer index. Changed refreshes only when the open screen shows the same trader, and OnUpdate
 * closes the screen once the trader is gone, dead or too far away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace LethalMinecraft;
public class TradeUI : SlotScreen {
    public static TradeUI Instance;
    private WanderingTraderAI trader;
    /// <summary>
    /// Both slots of a row use this area id with the row index, so a click on either side requests
    /// the same offer.
    /// </summary>
    private const int AreaOffer = 10;
    private readonly List<(View, View)> rows = new();
    protected override void Awake() {
        base.Awake();
        Instance = this;
    }
    protected override void OnDestroy() {
        base.OnDestroy();
        if (Instance == this) {
            Instance = null;
        }
    }
    protected override Vector2 PanelSize => new(176f, 166f);
    protected override string Title => "Wandering Trader";
    protected override int HotbarTop => 141;
    protected override bool WantsStorage => false;
    protected override void LayoutContent() {
        rows.Clear();
        // With no trader bound, no rows are built.
        int n = trader != null ? trader.Offers.Count : 0;
        for (int i = 0; i < n; i++) {
            // Rows step 17 units down from y = -18, so row 2 sits at -52.
            View a = MakeSlot(panel, new Vector2(30f, -(18 + i * 17)), AreaOffer, i, false);
            MakeArrow(new Vector2(62f, -(18 + i * 17)));
            View b = MakeSlot(panel, new Vector2(100f, -(18 + i * 17)), AreaOffer, i, false);
            rows.Add((a, b));
        }
    }
    public static void Open(WanderingTraderAI t) {
        TradeUI ui = Instance;
        // Does nothing if no instance exists yet or CanOpen rejects the local player.
        if (ui == null || t == null || !CanOpen(Local)) {
            return;
        }
        ui.trader = t;
        ui.Show();
    }
    public static void Changed(WanderingTraderAI t) {
        if (Instance != null && Instance.open && Instance.trader == t) {
            Instance.Refresh();
        }
    }
    protected override void ClickContent(int area, int index, bool right, bool shift) {
        if (area != AreaOffer || trader == null || index >= trader.Offers.Count) {
            return;
        }
        BlockNet.RequestTrade(trader.NetworkObjectId, (byte)index);
    }
    protected override int QuickMoveIn(string key, int n) {
        return n;
    }
    protected override void RefreshContent() {
        if (trader == null) {
            return;
        }
        // Bounded by both counts, because the rows come from the last layout and the offer list
        // may have changed since.
        for (int i = 0; i < rows.Count && i < trader.Offers.Count; i++) {
            WanderingTraderAI.Offer o = trader.Offers[i];
            // Offers with no uses left are drawn at 0.35 alpha instead of fully opaque.
            float a = o.Uses > 0 ? 1f : 0.35f;
            Show(rows[i].Item1, IconOf(o.Give), o.GiveN, a, o.Give);
            Show(rows[i].Item2, IconOf(o.Get), o.GetN, a, o.Get);
        }
    }
    protected override string HoverContent(int area, int index) {
        if (area != AreaOffer || trader == null || index >= trader.Offers.Count) {
            return null;
        }
        WanderingTraderAI.Offer o = trader.Offers[index];
        return o.Uses <= 0 ? "Sold out" : $"{o.GiveN} {Crafting.NameOf(o.Give)} for {o.GetN} {Crafting.NameOf(o.Get)} - click to trade";
    }
    protected override void OnUpdate() {
        PlayerControllerB l = Local;
        // With no local player the distance check is skipped, so only a cleared or dead trader
        // closes the screen.
        if (trader == null || trader.isEnemyDead || (l != null && Vector3.Distance(l.transform.position, trader.transform.position) > 7f)) {
            Close();
        }
    }
    protected override int DevArea(string name) {
        return name == "offer" ? AreaOffer : -1;
    }
    protected override string DevContent() {
        return trader == null ? "-" : string.Join(" ; ", trader.Offers.Select((o, i) => $"{i}:{o.GiveN} {o.Give} -> {o.GetN} {o.Get} uses={o.Uses}"));
    }
}
