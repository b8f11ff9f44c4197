/*
 * Zooms the local player's camera while the spyglass use input is held, for at most UseSeconds per
 * look. Hold must be called every frame the item is held, and a postfix on the player's Update
 * stops the zoom once those calls lapse for more than two frames or the player dies. That postfix
 * also eases the field-of-view multiplier toward Zoom or 1 and draws the scope overlay. Two
 * prefixes on the look-input methods slow turning while scoping, and the overlay canvas is built
 * once, on first use.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LethalMinecraft;

/// <summary>Spyglass: holding use zooms the camera in for up to a minute.</summary>
[HarmonyPatch]
public static class Spyglass
{
    public const string Key = "spyglass";
    /// <summary>
    /// After this much continuous looking, Hold ends the look and blocks a restart for 0.2 seconds.
    /// </summary>
    public const float UseSeconds = 60f;
    /// <summary>
    /// Field-of-view multiplier while scoping, so the view angle shrinks to a tenth.
    /// </summary>
    public const float Zoom = 0.1f;
    public const float LookFactor = 0.125f;

    /// <summary>How many times the spyglass has been looked through this session.</summary>
    public static int Uses;

    public static bool Scoping { get; private set; }

    /// <summary>
    /// Current multiplier, eased toward its target every frame by AfterUpdate; exactly 1 means the
    /// camera is left untouched.
    /// </summary>
    private static float fovMod = 1f;
    private static float usedFor;
    private static float readyAt;
    /// <summary>
    /// Frame of the last Hold call; AfterUpdate treats a gap of more than two frames as the item no
    /// longer being held.
    /// </summary>
    private static int heldFrame = -1;
    /// <summary>
    /// Fraction of the smaller screen side the scope image covers; reset to 0.5 whenever the
    /// overlay hides, so each look grows it again from half size.
    /// </summary>
    private static float scopeScale = 0.5f;
    private static GameObject canvas;
    private static RectTransform scope;
    private static readonly RectTransform[] bars = new RectTransform[4];
    /// <summary>
    /// Set on the first build attempt, so a missing texture is looked up only once; the overlay
    /// then never shows, but the zoom still works.
    /// </summary>
    private static bool tried;

    private static PlayerControllerB Local => GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;

    public static void Hold(PlayerControllerB p, bool useHeld)
    {
        // Recorded first so AfterUpdate sees the item as held even on the frame that stops the
        // scope.
        heldFrame = Time.frameCount;
        // If use is still held after a timeout, a new look starts as soon as readyAt passes, 0.2
        // seconds later.
        if (useHeld && !Scoping && Time.time >= readyAt) Start(p);
        else if (!useHeld && Scoping) Stop(p);
        if (!Scoping) return;
        usedFor += Time.deltaTime;
        // The stop happens before readyAt is set, so the timeout delay applies only to this forced
        // stop and not to a normal release.
        if (usedFor >= UseSeconds) { Stop(p); readyAt = Time.time + 0.2f; }
    }

    public static void Release()
    {
        // The stop sound plays at the local player's camera; if no local player exists, only the
        // state is cleared.
        if (Scoping) Stop(Local);
    }

    private static void Start(PlayerControllerB p)
    {
        Scoping = true;
        usedFor = 0f;
        // Counts looks started, not frames spent scoping.
        Uses++;
        if (p != null)
            Sounds.Play("spyglass.use", p.gameplayCamera.transform.position,
                volume: 0.5f, pitch: new[] { 1.15f, 1.33f, 1.4f, 1.55f }[Random.Range(0, 4)], maxDist: 24f);
    }

    private static void Stop(PlayerControllerB p)
    {
        Scoping = false;
        if (p != null)
            Sounds.Play("spyglass.stop", p.gameplayCamera.transform.position,
                volume: 0.5f, pitch: new[] { 1f, 0.8f, 0.9f }[Random.Range(0, 3)], maxDist: 24f);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "Update")]
    private static void AfterUpdate(PlayerControllerB __instance)
    {
        // Every player controller runs this postfix; only the local player's drives the zoom.
        if (__instance == null || __instance != Local) return;
        if (Scoping && (__instance.isPlayerDead || Time.frameCount - heldFrame > 2)) Stop(__instance);
        float target = Scoping ? Zoom : 1f;
        // Frame-rate independent ease that halves the remaining gap every twentieth of a second:
        // at 60 fps the factor is about 0.794, so zooming in from 1 toward 0.1 gives 0.1 + 0.9 ×
        // 0.794 ≈ 0.81 after one frame.
        fovMod = target + (fovMod - target) * Mathf.Pow(0.5f, Time.deltaTime * 20f);
        // Snaps to exactly 1 so the check below can stop writing the field of view once zoom-out
        // ends.
        if (Mathf.Abs(fovMod - 1f) < 0.002f) fovMod = 1f;
        // Writes the field of view only while this or the potion multiplier differs from 1, and
        // multiplies both so the two effects combine.
        if (fovMod != 1f || Mathf.Abs(Potions.FovMod - 1f) > 0.001f)
            if (__instance.gameplayCamera != null)
                __instance.gameplayCamera.fieldOfView = __instance.targetFOV * fovMod * Potions.FovMod;
        Overlay(Scoping && !__instance.isPlayerDead);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "CalculateNormalLookingInput")]
    private static void SlowLook(PlayerControllerB __instance, ref Vector2 inputVector)
    {
        // With LookFactor 0.125, turning is eight times slower while zoomed.
        if (Scoping && __instance == Local) inputVector *= LookFactor;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "CalculateSmoothLookingInput")]
    private static void SlowSmoothLook(PlayerControllerB __instance, ref Vector2 inputVector)
    {
        if (Scoping && __instance == Local) inputVector *= LookFactor;
    }

    /// False on frames where the scope image isn't drawn.
    public static bool Showing => canvas != null && canvas.activeSelf;

    private class ScopeWatch : MonoBehaviour
    {
        void Update()
        {
            // The canvas survives scene loads, so when no local player or round exists this clears
            // the scoping flag and hides it.
            if (GameNetworkManager.Instance?.localPlayerController == null || StartOfRound.Instance == null)
            { Scoping = false; Overlay(false); }
        }
    }

    /// <summary>
    /// The spyglass overlay: the scope texture, centred on the screen,
    /// with black bars covering everything outside it.
    /// </summary>
    private static void Overlay(bool on)
    {
        if (!on)
        {
            scopeScale = 0.5f;
            if (canvas != null && canvas.activeSelf) canvas.SetActive(false);
            return;
        }
        if (canvas == null)
        {
            if (tried) return;
            tried = true;
            var tex = McAssets.LoadTexture("misc/spyglass_scope");
            if (tex == null) return;
            canvas = new GameObject("LMC_SpyglassScope", typeof(RectTransform));
            Object.DontDestroyOnLoad(canvas);
            var c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 4;
            canvas.AddComponent<ScopeWatch>();
            scope = Child("scope", Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)), Color.white);
            for (int i = 0; i < 4; i++) bars[i] = Child("bar" + i, null, Color.black);
        }
        if (!canvas.activeSelf) canvas.SetActive(true);
        // Grows toward 1.125 of the smaller side; at 60 fps the lerp factor is about 0.167,
        // closing a sixth of the gap each frame.
        scopeScale = Mathf.Lerp(scopeScale, 1.125f, Mathf.Clamp01(0.5f * Time.deltaTime * 20f));
        var CS = ((RectTransform)canvas.transform).rect.size;
        // sd is the side of the square scope and sx, sy centre it. On a 1920×1080 canvas at full
        // scale, sd = 1215, sx = 352.5 and sy = −67.5, so the image overflows the top and bottom
        // edges.
        float sd = Mathf.Floor(Mathf.Min(CS.x, CS.y) * scopeScale), sx = (CS.x - sd) / 2f, sy = (CS.y - sd) / 2f;
        Place(scope, sx, sy, sd, sd);
        // Bars go below and above the scope across the full width, then left and right at the
        // scope's height; Max(0, …) gives zero size where the scope overflows, as with the top and
        // bottom bars in the 1080-high example.
        Place(bars[0], 0, sy + sd, CS.x, Mathf.Max(0, CS.y - sy - sd));
        Place(bars[1], 0, 0, CS.x, Mathf.Max(0, sy));
        Place(bars[2], 0, sy, Mathf.Max(0, sx), sd);
        Place(bars[3], sx + sd, sy, Mathf.Max(0, CS.x - sx - sd), sd);
    }

    private static RectTransform Child(string name, Sprite sprite, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(canvas.transform, false);
        var img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        var rt = (RectTransform)go.transform;
        // Anchor and pivot at the top-left let Place take top-left coordinates with y measured
        // downward.
        rt.anchorMax = rt.anchorMin = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        return rt;
    }

    private static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        // y is negated because anchoredPosition grows upward from the top-left anchor.
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }
}
