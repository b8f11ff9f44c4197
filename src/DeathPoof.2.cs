using System.Collections.Generic;
using UnityEngine;
namespace LethalMinecraft;
// Removal effect for an item, in the spirit of https://minecraft.wiki/w/Item_despawning:
// a stand-in copy of the item falls onto its side, then bursts into a puff of smoke
// cubes and removes itself. Purely visual; the original model is only hidden.
public class DeathPoof : MonoBehaviour
{
    public const float FallTime = 0.45f;
    public const float PoofAt = 1f;
    public const float PuffLife = 0.8f;
    public static int Played;
    float t;
    bool poofed;
    Quaternion start;
    Vector3 axis;
    // A clone of the item with its colliders stripped so it can't shove the player — the
    // fall is a tween, not physics. The original is only disabled; the clone takes a red
    // tint, and its smoke uses a plain pale copy of the item's first material.
    Material smoke;
    // Every material instance on the clone, so they can be freed when the clone is.
    readonly List<Material> owned = new List<Material>();
    public static void Play(Transform model)
    {
        // Null or inactive models get no effect and don't count in Played.
        if (model == null || !model.gameObject.activeInHierarchy)
            return;
        var clone = Object.Instantiate(model.gameObject, model.position, model.rotation);
        clone.name = "LMC_DeathPoof";
        // The clone is unparented, so the model's world scale becomes its local scale.
        clone.transform.localScale = model.lossyScale;
        foreach (var c in clone.GetComponentsInChildren<Collider>())
            Object.Destroy(c);
        Material proto = null; // the first material, template for the smoke
        var owned = new List<Material>();
        foreach (var r in clone.GetComponentsInChildren<Renderer>())
        {
            // Reading materials gives per-renderer copies, kept so OnDestroy can free them.
            var mats = r.materials;
            foreach (var m in mats)
            {
                proto ??= m;
                if (m.HasProperty("_BaseColor"))
                    m.SetColor("_BaseColor", new Color(1f, 0.3f, 0.3f));
            }
            r.materials = mats;
            owned.AddRange(mats);
        }
        // Hidden only after cloning: an inactive source would give an inactive clone whose Update
        // never runs.
        model.gameObject.SetActive(false);
        var poof = clone.AddComponent<DeathPoof>();
        poof.start = clone.transform.rotation;
        poof.axis = model.forward;
        poof.owned.AddRange(owned);
        if (proto != null)
        {
            // The template is one of the tinted copies, so this copy starts red and is reset to
            // pale grey below.
            poof.smoke = new Material(proto);
            if (poof.smoke.HasProperty("_BaseColorMap"))
                poof.smoke.SetTexture("_BaseColorMap", null);
            if (poof.smoke.HasProperty("_BaseColor"))
                poof.smoke.SetColor("_BaseColor", new Color(0.9f, 0.9f, 0.9f));
            // The smoke carries no glow of its own.
            if (poof.smoke.HasProperty("_EmissiveColor"))
                poof.smoke.SetColor("_EmissiveColor", Color.black);
        }
        Played++;
    }
    void Update()
    {
        t += Time.deltaTime;
        float f = Mathf.Clamp01(t / FallTime);
        // Ease-in tip: at 0.225 s f is 0.5, giving 22.5°; from 0.45 s it rests at 90° until the
        // poof.
        transform.rotation = Quaternion.AngleAxis(90f * f * f, axis) * start;
        if (!poofed && t >= PoofAt)
            Poof();
        // Each piece drifts up on its own velocity and shrinks away.
        for (int i = 0; i < puffs.Count; i++)
        {
            var (tr, vel, size) = puffs[i];
            if (tr == null)
                continue;
            tr.position += vel * Time.deltaTime;
            // Linear shrink from full size at 1 s to zero at 1.8 s; at 1.4 s a piece is half size.
            float f2 = Mathf.Clamp01((t - PoofAt) / PuffLife);
            tr.localScale = Vector3.one * size * (1f - f2);
        }
        if (t >= PoofAt + PuffLife)
            Destroy(gameObject);
    }

    readonly List<(Transform tr, Vector3 vel, float size)> puffs = new();

    void Poof()
    {
        poofed = true;
        // Seeded at the pivot with zero size; with no renderers all pieces start there.
        Bounds b = new(transform.position, Vector3.zero);
        foreach (var r in GetComponentsInChildren<Renderer>())
        {
            b.Encapsulate(r.bounds);
            r.enabled = false;
        }
        // The smoke pieces use the built-in cube mesh.
        var cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
        // A burst of independent pieces instead of one object scaling up: each drifts up
        // and shrinks away, so the smoke reads as smoke and not a balloon. The item's
        // bounds set the area the pieces start in.
        for (int i = 0; i < 16; i++)
        {
            var go = new GameObject("puff");
            // Parented so the pieces are destroyed with the clone; their scale is relative to the
            // clone's.
            go.transform.SetParent(transform, true);
            go.transform.position = b.center + Vector3.Scale(b.extents,
                new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(-1f, 1f)));
            go.transform.rotation = UnityEngine.Random.rotation; // a cube in every orientation
            go.AddComponent<MeshFilter>().sharedMesh = cube;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            if (smoke != null) r.sharedMaterial = smoke;
            float size = UnityEngine.Random.Range(0.2f, 0.34f) * Plugin.S;
            go.transform.localScale = Vector3.one * size;
            puffs.Add((go.transform, new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.4f, 0.9f), UnityEngine.Random.Range(-0.3f, 0.3f)), size));
        }
        Sounds.Play("pop", b.center, 0.5f, UnityEngine.Random.Range(PuffLife, 1f), 12f);
    }

    void OnDestroy()
    {
        // One smoke material is shared by all pieces and freed once here.
        if (smoke != null)
            Destroy(smoke);
        foreach (var m in owned)
            if (m != null)
                Destroy(m);
    }
}
