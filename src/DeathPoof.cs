/*
 * Death effect run on a clone of the mob's model. Play copies the model, strips its colliders,
 * tints its materials red and hides the original. Update tips the clone 90° about the model's
 * forward with ease-in over FallTime. At PoofAt, Poof hides the body and spawns 16 grey cubes
 * inside its bounds, which drift and shrink to nothing over PuffLife. The clone is then destroyed,
 * and OnDestroy frees the smoke material and the material instances made in Play.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>Death FX: mob falls flat over FallTime then 16 cube puffs scatter over 0.8s with a pop sound.</summary>
    public class DeathPoof : MonoBehaviour
    {
        public const float FallTime = 0.45f;
        public const float PoofAt = 1f;
        public const float PuffLife = 0.8f;
        public static int Played;
        /// <summary>
        /// Seconds since the clone was created; all phases are timed from it.
        /// </summary>
        private float t;
        private bool poofed;
        private Quaternion start;
        private Vector3 axis;
        private Material smoke;
        private readonly List<Material> owned = new List<Material>();
        private readonly List<(Transform t, Vector3 vel, float size)> puffs = new List<(Transform, Vector3, float)>();

        /// <summary>Clone the dying model and turn it loose; the body rests where it died.</summary>
        public static void Play(Transform model)
        {
            if (model == null || !model.gameObject.activeInHierarchy) return;
            var go = Instantiate(model.gameObject, model.position, model.rotation);
            go.name = "LMC_DeathPoof";
            // The clone has no parent, so it takes the model's world scale.
            go.transform.localScale = model.lossyScale;
            foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c); // no ghost body bumping things
            Material template = null;
            var owned = new List<Material>();
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                // The copies returned here belong to the clone and are freed in OnDestroy.
                var mats = r.materials; // instances are ours to free
                foreach (var m in mats)
                {
                    if (template == null) template = m;
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(1, 0.3f, 0.3f));
                }
                r.materials = mats;
                owned.AddRange(mats);
            }
            // Hide the original.
            model.gameObject.SetActive(false);
            var p = go.AddComponent<DeathPoof>();
            p.start = go.transform.rotation;
            // The tipping axis is the model's forward taken at death.
            p.axis = model.forward;
            p.owned.AddRange(owned);
            if (template != null)
            {
                // Smoke is a copy of the first material with its texture removed, grey color and
                // no emission. With no renderers it stays null and the puffs keep the default
                // material.
                p.smoke = new Material(template);
                if (p.smoke.HasProperty("_BaseColorMap")) p.smoke.SetTexture("_BaseColorMap", null);
                if (p.smoke.HasProperty("_BaseColor")) p.smoke.SetColor("_BaseColor", new Color(.9f, .9f, .9f));
                if (p.smoke.HasProperty("_EmissiveColor")) p.smoke.SetColor("_EmissiveColor", Color.black);
            }
            Played++;
        }

        private void Update()
        {
            t += Time.deltaTime;
            float a = Mathf.Clamp01(t / FallTime);
            // Eased fall: a=0.5 gives 22.5°, a=1 gives 90°.
            transform.rotation = Quaternion.AngleAxis(90f * a * a, axis) * start;
            if (!poofed && t >= PoofAt) Poof();
            for (int i = 0; i < puffs.Count; i++)
            {
                var (tt, vel, size) = puffs[i];
                if (tt == null) continue;
                tt.position += vel * Time.deltaTime;
                // Shrink factor: at t=1.4, k=0.5, so each puff is at half size.
                float k = Mathf.Clamp01((t - PoofAt) / PuffLife);
                tt.localScale = Vector3.one * size * (1 - k);
            }
            // The clone and its puffs go at 1.8 s.
            if (t >= PoofAt + PuffLife) Destroy(gameObject);
        }

        private void Poof()
        {
            poofed = true;
            // The bounds start as a point at the clone so Encapsulate can grow them over every
            // renderer.
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                b.Encapsulate(r.bounds);
                r.enabled = false;
            }
            var mesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            for (int i = 0; i < 16; i++)
            {
                var o = new GameObject("puff");
                // Parented so they are destroyed with the clone.
                o.transform.SetParent(transform, true);
                // Puffs fill the full horizontal extents but only 60% of the vertical one.
                o.transform.position = b.center + Vector3.Scale(b.extents, new Vector3(Random.Range(-1f, 1f), Random.Range(-.6f, .6f), Random.Range(-1f, 1f)));
                o.transform.rotation = Random.rotation;
                o.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = o.AddComponent<MeshRenderer>();
                if (smoke != null) mr.sharedMaterial = smoke;
                float size = Random.Range(.2f, .34f) * Plugin.S;
                o.transform.localScale = Vector3.one * size;
                // Each puff drifts mostly upward, 0.4 to 0.9 per second.
                puffs.Add((o.transform, new Vector3(Random.Range(-.3f, .3f), Random.Range(.4f, .9f), Random.Range(-.3f, .3f)), size));
            }
            Sounds.Play("pop", b.center, 0.5f, Random.Range(0.8f, 1f));
        }

        private void OnDestroy()
        {
            if (smoke != null) Destroy(smoke);
            foreach (var m in owned) if (m != null) Destroy(m);
        }
    }
}
