using UnityEngine;

namespace LethalMinecraft;

/// A placed banner block: facing 1 = the standing banner model (pole + swaying cloth),
/// any other facing = the wall model (bar + cloth hanging down its -z), built with the
/// block's render spec.
public class BannerBlock : MonoBehaviour
{
    private bool standing;
    private string spec;
    private GameObject model;

    /// Swap the banner as the block changes: floor <-> wall geometry, and a changed
    /// spec just rebuilds the model with the right spec.
    public static void Attach(BlockInstance bi)
    {
        var go = bi?.Go;
        if (go == null) return;
        // Floor placement always stores facing 1, so every floor banner is a standing model.
        bool st = bi.Data.Facing == 1;   // every floor banner is a standing model
        string spec = BannerDesigns.SpecAt(bi);
        var existing = go.GetComponent<BannerBlock>();
        // If the shape and spec are unchanged, nothing is rebuilt.
        if (existing != null && existing.standing == st && existing.spec == spec) return;
        // The old model is destroyed before the new one is built, so only one is ever shown.
        if (existing != null) Destroy(existing.model);
        // The existing component is reused, so a block never carries two.
        var b = existing ?? go.AddComponent<BannerBlock>();
        b.standing = st;
        b.spec = spec;
        // Pivot 0.5 below the block center.
        var holder = new GameObject("LMC_BannerAt") { layer = go.layer }.transform;
        holder.SetParent(go.transform, false);
        holder.localPosition = new Vector3(0f, -0.5f, 0f);
        // At 1/24 m per pixel, the 44px-tall standing model is about 1.83 m tall.
        Banners.Build(holder, st, 1f / 24f, "LMC_Banner", spec);
        b.model = holder.gameObject;
    }
    /// <summary>
    /// The model goes away with the component.
    /// </summary>
    private void OnDestroy() { if (model != null) Destroy(model); }
}
