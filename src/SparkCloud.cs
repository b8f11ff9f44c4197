/*
 * Simulates firework sparks and draws them all as one dynamic mesh of camera-facing quads. Burst
 * queues an explosion; Update runs fixed 0.05 s ticks, spawns sparks from explosions whose due
 * tick has passed, then moves, fades and ages every spark. Each spark's color and fade color form
 * one row of a small palette texture, and fade progress picks the column, so the mesh only needs
 * UVs. The object destroys itself once it has no sparks, no pending bursts and no pending twinkle
 * sound, and OnDestroy frees the mesh, texture and material it made.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using LethalLib.Modules;
using System.Linq;

namespace LethalMinecraft;

public class SparkCloud : MonoBehaviour
{
    /// <summary>
    /// Pos is in world space. Vel is in blocks per tick and is scaled by BlockWorld.S when applied.
    /// Age and Life count ticks, Pal is the palette row, Fade is the raw fade color or -1, and
    /// Steps is the fade column.
    /// </summary>
    struct Spark
    {
        public Vector3 Pos, Vel;
        public int Age, Life, Pal, Fade, Steps;
        public bool Trail, Twinkle;
    }
    public int Count => sparks.Count;
    /// <summary>
    /// Gives 7 palette columns; the last one is the pure fade color.
    /// </summary>
    const int FadeSteps = 6;

    readonly List<Spark> sparks = new();
    /// <summary>
    /// The index of each distinct pair is its palette row.
    /// </summary>
    readonly List<(int color, int fade)> pairs = new();
    /// <summary>
    /// due is the tick at which the burst goes off.
    /// </summary>
    readonly List<(int at, int due, Fireworks.Explosion e, Vector3 vel)> pending = new();
    /// <summary>
    /// Countdown in seconds. At zero or below, no sound is pending.
    /// </summary>
    public float TwinkleSoundIn = -1f;

    Mesh mesh;
    MeshRenderer mr;
    Material mat;
    Texture2D pal;
    bool palDirty, released;
    /// <summary>
    /// Frame time not yet spent on ticks.
    /// </summary>
    float acc;
    int tick;
    Vector3 origin;
    readonly List<Vector3> verts = new();
    readonly List<Vector2> uvs = new();
    readonly List<int> tris = new();

    public static SparkCloud Make(Vector3 at)
    {
        var go = new GameObject("LMC_Sparks");
        // Vertices are written in world coordinates, so the object stays at the world origin.
        go.transform.position = Vector3.zero; // positions absolute
        var s = go.AddComponent<SparkCloud>();
        s.mesh = new Mesh { name = "LMC_Sparks" };
        s.mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = s.mesh;
        s.mr = go.AddComponent<MeshRenderer>();
        s.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        Atlas.NoDecals(s.mr);
        // All sparks start here, and the twinkle sound plays here.
        s.origin = at;
        return s;
    }

    public void Release() => released = true;

    // --------------- particles ---------------
    int PairIndex(int color, int fade)
    {
        // Equal pairs reuse a row. A new one marks the palette for a rebuild.
        var i = pairs.IndexOf((color, fade));
        if (i >= 0) return i;
        pairs.Add((color, fade)); palDirty = true; return pairs.Count - 1;
    }

    public void Add(Vector3 pos, Vector3 velBlocks, int color, int fade, bool trail, bool twinkle,
                    int life = -1)
        => sparks.Add(new Spark { Pos = pos, Vel = velBlocks, Age = 0,
            Life = life > 0 ? life : 48 + UnityEngine.Random.Range(0, 12),
            Pal = PairIndex(color, fade), Fade = fade, Trail = trail, Twinkle = twinkle });

    public void Burst(Fireworks.Explosion e, Vector3 rocketVel, int delay)
        => pending.Add((tick, tick + delay, e, rocketVel));

    void Emit(Vector3 v, Fireworks.Explosion e)
    {
        // A color is chosen at random per spark: white if the list is empty, and no fade (-1) if
        // there are no fades.
        int color = e.Colors.Count > 0 ? e.Colors[UnityEngine.Random.Range(0, e.Colors.Count)] : 0xFFFFFF;
        int fade = e.Fades.Count > 0 ? e.Fades[UnityEngine.Random.Range(0, e.Fades.Count)] : -1;
        Add(origin, v, color, fade, e.Trail, e.Twinkle);
    }

    void Explode(Fireworks.Explosion e, Vector3 rv)
    {
        switch (e.Shape)
        {
            case Fireworks.Shape.SmallBall: Ball(0.25f, 2, e); break;
            case Fireworks.Shape.LargeBall: Ball(0.5f, 4, e); break;
            case Fireworks.Shape.Star: Shape(0.5f, Fireworks.StarCoords, e, false); break;
            case Fireworks.Shape.Creeper: Shape(0.5f, Fireworks.CreeperCoords, e, true); break;
            // Default burst: 70 sparks that carry half the rocket's velocity, with a random upward
            // push and a shared random sideways offset.
            default:
                float shiftX = Gauss() * 0.05f, shiftZ = Gauss() * 0.05f;
                for (int i = 0; i < 70; i++)
                    Emit(new(
                        rv.x * 0.5f + Gauss() * 0.15f + shiftX,
                        rv.y * 0.5f + UnityEngine.Random.value * 0.5f,
                        rv.z * 0.5f + Gauss() * 0.15f + shiftZ), e);
                break;
        }
    }

    /// <summary>
    /// Walks a cube lattice from −size to size on each axis but keeps only its shell. On interior
    /// columns z jumps from −size to size: for size 2, z = −2 becomes 1, and the loop's ++ makes 2.
    /// That gives 125 − 27 = 98 sparks. Dividing by n makes each velocity about speed long, with
    /// Gaussian jitter.
    /// </summary>
    void Ball(float speed, int size, Fireworks.Explosion e)
    {
        for (int x = -size; x <= size; x++)
            for (int y = -size; y <= size; y++)
                for (int z = -size; z <= size; z++)
                {
                    float dx = y + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.5f;
                    float dy = x + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.5f;
                    float dz = z + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.5f;
                    float n = Mathf.Sqrt(dx * dx + dy * dy + dz * dz) / speed + Gauss() * 0.05f;
                    Emit(new(dx / n, dy / n, dz / n), e);
                    if (x != -size && x != size && y != -size && y != size) z += size * 2 - 1;
                }
    }

    /// <summary>
    /// Emits the first point once. Then for three arms, each turned about the vertical axis by ang0
    /// + arm·π·off, it splits every segment into quarters and mirrors each point to both sides.
    /// That makes 1 + 24·(points − 1) sparks. With flat set, the arms differ by only 0.034π, so the
    /// shape stays almost planar.
    /// </summary>
    void Shape(float speed, float[][] coords, Fireworks.Explosion e, bool flat)
    {
        float x0 = coords[0][0], y0 = coords[0][1];
        Emit(new(x0 * speed, y0 * speed, 0), e);
        float ang0 = UnityEngine.Random.value * Mathf.PI;
        float off = flat ? 0.034f : 0.34f;
        for (int arm = 0; arm < 3; arm++)
        {
            float ang = ang0 + arm * Mathf.PI * off;
            float ox = x0, oy = y0;
            for (int p = 1; p < coords.Length; p++)
            {
                float nx = coords[p][0], ny = coords[p][1];
                for (float f = 0.25f; f <= 1f; f += 0.25f)
                {
                    float fx = Mathf.Lerp(ox, nx, f) * speed;
                    float fy = Mathf.Lerp(oy, ny, f) * speed;
                    float fz = fx * Mathf.Sin(ang);
                    fx *= Mathf.Cos(ang);
                    for (float side = -1f; side <= 1f; side += 2f)
                        Emit(new(fx * side, fy, fz * side), e);
                }
                ox = nx; oy = ny;
            }
        }
    }

    /// <summary>
    /// Box–Muller sample from a standard normal distribution.
    /// </summary>
    static float Gauss()
    {
        float u = 1f - UnityEngine.Random.value, v = UnityEngine.Random.value;
        return Mathf.Sqrt(-2f * Mathf.Log(u)) * Mathf.Sin(2 * Mathf.PI * v);
    }

    void Update()
    {
        acc += Time.deltaTime;
        float bs = BlockWorld.S;
        // Runs as many 0.05 s ticks as the frame time covers, so the motion doesn't depend on
        // frame rate.
        while (acc >= 0.05f)
        {
            acc -= 0.05f;
            tick++;
            // Going backwards lets RemoveAt work without skipping entries.
            for (int i = pending.Count - 1; i >= 0; i--)
                if (tick >= pending[i].due) { Explode(pending[i].e, pending[i].vel); pending.RemoveAt(i); }
            // Backwards also keeps trail sparks added at the end out of this tick's pass.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                var s = sparks[i];
                if (++s.Age >= s.Life) { sparks.RemoveAt(i); continue; }
                s.Vel.y -= 0.004f;          // gravity
                s.Pos += s.Vel * bs;
                s.Vel *= 0.91f;             // drag
                // In the second half of its life a fading spark moves one palette column per tick,
                // up to FadeSteps.
                if (s.Age > s.Life / 2 && s.Fade >= 0 && s.Steps < FadeSteps) s.Steps++;
                // On every other tick of the first half, this leaves a still copy. The copy starts
                // at half age, so it lives Life/2 ticks, and with no trail of its own it leaves no
                // copies.
                if (s.Trail && s.Age < s.Life / 2 && (s.Age + s.Life) % 2 == 0)
                    sparks.Add(new Spark { Pos = s.Pos, Vel = Vector3.zero, Age = s.Life / 2,
                        Life = s.Life, Pal = s.Pal, Fade = s.Fade, Steps = s.Steps, Trail = false, Twinkle = s.Twinkle });
                // Spark is a struct, so the changed copy has to be written back.
                sparks[i] = s;
            }
        }
        // Plays once when the countdown crosses zero. The far variant is used beyond 16 blocks
        // from the camera.
        if (TwinkleSoundIn > 0f && (TwinkleSoundIn -= Time.deltaTime) <= 0)
        {
            var cam = Camera.main ? Camera.main.transform.position : origin;
            Sounds.Play(Vector3.Distance(cam, origin) > 16 * bs ? "firework.twinkle_far" : "firework.twinkle",
                origin, 1f, 0.9f + UnityEngine.Random.value * 0.15f, 160f);
        }
        // Even without Release, an empty cloud removes itself after 6 ticks.
        if (sparks.Count == 0 && pending.Count == 0 && (released || tick > 5) && TwinkleSoundIn <= 0f)
        { Destroy(gameObject); return; }

        DrawSparks();
    }

    void OnDestroy()
    {
        if (mesh) Destroy(mesh);
        if (pal) Destroy(pal);
        if (mat) Destroy(mat);
    }

    // --------------- rendering ---------------
    void DrawSparks()
    {
        // The palette is rebuilt when new pairs appear or on the first draw.
        if (palDirty || !mat) Palette();
        var cam = Camera.main ? Camera.main.transform : null;
        var lp = GameNetworkManager.Instance?.localPlayerController;
        // The local player's active gameplay camera is used before Camera.main.
        if (lp && lp.gameplayCamera && lp.gameplayCamera.isActiveAndEnabled) cam = lp.gameplayCamera.transform;
        if (cam == null) return;
        var right = cam.right; var up = cam.up;
        verts.Clear(); uvs.Clear(); tris.Clear();
        float bs = BlockWorld.S;
        foreach (var s in sparks)
        {
            // After a third of its life, a twinkling spark is hidden on alternating 3-tick spans.
            if (s.Twinkle && s.Age >= s.Life / 3 && (s.Age + s.Life) / 3 % 2 != 0) continue;
            // size goes from 0 to 6, so a quad shrinks to 1 − 6/9 = 1/3 of its starting size.
            int size = s.Age * 7 / Mathf.Max(1, s.Life);
            float box = 0.075f * bs * (1 - size / 9f) * Fireworks.DevSize;
            int b = verts.Count;
            verts.Add(s.Pos - right * box - up * box);
            verts.Add(s.Pos + right * box - up * box);
            verts.Add(s.Pos + right * box + up * box);
            verts.Add(s.Pos - right * box + up * box);
            // UVs hit the center of the texel for this column (Steps) and row (Pal).
            float u = (s.Steps + 0.5f) / (FadeSteps + 1);
            float v = (s.Pal + 0.5f) / Mathf.Max(1, pal.height);
            for (int i = 0; i < 4; i++) uvs.Add(new(u, v));
            // Both windings are emitted so the quad shows from either side.
            tris.Add(b); tris.Add(b + 2); tris.Add(b + 1); tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
            tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b); tris.Add(b + 2); tris.Add(b + 3); // back
        }
        mesh.Clear();
        // 32-bit indices are needed past the 16-bit vertex limit.
        mesh.indexFormat = verts.Count > 60000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Column s uses the weight k = 0.8^(2s) toward the base color, so s = 1 gives 0.64 and s = 5
    /// gives about 0.107. The last column is pure fade. Without a fade, f equals c and the row is
    /// flat.
    /// </summary>
    void Palette()
    {
        if (pal) Destroy(pal);
        int rows = Mathf.Max(1, pairs.Count);
        pal = new Texture2D(FadeSteps + 1, rows, TextureFormat.RGBA32, false)
              { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        for (int r = 0; r < rows; r++)
        {
            var (color, fade) = r < pairs.Count ? pairs[r] : (0xFFFFFF, -1);
            // Unpacks 0xRRGGBB into 0–1 channels.
            var c = new Color(((color >> 16) & 255) / 255f, ((color >> 8) & 255) / 255f, (color & 255) / 255f);
            var f = fade >= 0 ? new Color(((fade >> 16) & 255) / 255f, ((fade >> 8) & 255) / 255f, (fade & 255) / 255f) : c;
            for (int s = 0; s <= FadeSteps; s++)
            {
                var k = s == FadeSteps ? 0f : Mathf.Pow(1 - 0.2f, s * 2);
                pal.SetPixel(s, r, Color.Lerp(f, c, k));
            }
        }
        pal.Apply();
        if (!mat)
        {
            // The HDRP unlit material is made once and reused for later rebuilds.
            mat = new Material(Shader.Find("HDRP/Unlit")) { name = "LMC_Sparks" };
            UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(mat);
            mr.sharedMaterial = mat;
        }
        mat.SetColor("_UnlitColor", Color.white * Fireworks.DevGlow);
        mat.SetTexture("_UnlitColorMap", pal); mat.mainTexture = pal;
        UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(mat);
        palDirty = false;
    }
}
