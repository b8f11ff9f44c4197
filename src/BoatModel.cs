namespace LethalMinecraft;

using System.Collections.Generic;
using UnityEngine;

/// <summary>Builds the Minecraft boat model from boxes, with two paddles and an optional chest.</summary>
public static class BoatModel
{
    /// <summary>Materials by texture path.</summary>
    private static readonly Dictionary<string, Material> mats = new();

    public static void Build(Transform parent, string wood, bool chest)
    {
        // One Minecraft model pixel, 1/16 of a block.
        float k = 0.0625f * BlockWorld.S; // MC model unit
        string tex = (chest ? "entity/chest_boat/" : "entity/boat/") + wood;
        // One material per texture, shared by every boat of that wood and style.
        if (!mats.TryGetValue(tex, out var mat))
            mat = mats[tex] = EntityModels.Material("LMC_" + tex.Replace('/', '_'), tex, new Color(0.55f, 0.4f, 0.25f), false);
        var model = new GameObject("Mc") { layer = parent.gameObject.layer }.transform;
        model.SetParent(parent, false);
        // Lifted 6 pixels, 0.375 of a block.
        model.localPosition = new Vector3(0f, 0.375f * BlockWorld.S, 0f);
        // The whole MC model as a chain: boat folder (yaw pi, +pi about Z, +pi/2 about Y); OUR frame is MC's Z-negated.
        model.localRotation = Quaternion.AngleAxis(180f, Vector3.up) * Quaternion.AngleAxis(180f, Vector3.forward) * Quaternion.AngleAxis(90f, Vector3.up);

        // Hull: bottom and four sides.
        AddBox("bottom", new Vector3(0f, 3f, 1f), new Vector3(Mathf.PI / 2, 0, 0), new Vector3(-14, -9, -3), new Vector3(28, 16, 3), 0, 0);
        AddBox("back", new Vector3(-15f, 4f, 4f), new Vector3(0f, 3f * Mathf.PI / 2, 0f), new Vector3(-13f, -7f, -1f), new Vector3(18f, 6f, 2f), 0, 19);
        AddBox("front", new Vector3(15f, 4f, 0f), new Vector3(0f, Mathf.PI / 2, 0f), new Vector3(-8f, -7f, -1f), new Vector3(16f, 6f, 2f), 0, 27);
        AddBox("right", new Vector3(0f, 4f, -9f), new Vector3(0f, Mathf.PI, 0f), new Vector3(-14f, -7f, -1f), new Vector3(28f, 6f, 2f), 0, 35);
        AddBox("left", new Vector3(0f, 4f, 9f), new Vector3(0f, 0f, 0f), new Vector3(-14f, -7f, -1f), new Vector3(28f, 6f, 2f), 0, 43);

        // Paddles: a 2x2x18 shaft at (3,-5,±9) plus the 1x6x7 blade, whose offset is mirrored per side.
        foreach (var (name, z, u, v, tilt, off) in new[] { ("left_paddle", 9f, 62, 0, 0f, -1.001f), ("right_paddle", -9f, 62, 20, Mathf.PI, 0.001f) })
        {
            var pad = new GameObject(name) { layer = model.gameObject.layer }.transform;
            pad.SetParent(model, false);
            pad.localPosition = new Vector3(3f, -5f, z) * k;
            // The right paddle is turned by π, and its blade offset mirrors the left one (-1.001
            // against 0.001).
            pad.localRotation = McRotation(0f, tilt, Mathf.PI / 16) * ToOurs;
            EntityModels.Part(pad, "Shaft", new Vector3(0, -1, -4), new Vector3(2, 2, 18), u, v, k, mat, model.gameObject.layer);
            EntityModels.Part(pad, "Blade", new Vector3(off + 0.5f, 0, -11.5f), new Vector3(1, 6, 7), u, v, k, mat, model.gameObject.layer);
        }

        // chest_bottom (12,8,12) y=-5, chest_lid (12,4,12) y=-9, chest_lock (2,4,1) z=-1; rot (0,-pi/2,0).
        if (chest)
        {
            AddBox("chest_bottom", new Vector3(-2f, -5f, -6f), new Vector3(0f, -Mathf.PI / 2, 0f), Vector3.zero, new Vector3(12, 8, 12), 0, 76);
            AddBox("chest_lid", new Vector3(-2f, -9f, -6f), new Vector3(0f, -Mathf.PI / 2, 0f), Vector3.zero, new Vector3(12, 4, 12), 0, 59);
            AddBox("chest_lock", new Vector3(-1f, -6f, -1f), new Vector3(0f, -Mathf.PI / 2, 0f), Vector3.zero, new Vector3(2, 4, 1), 0, 59);
        }

        void AddBox(string name, Vector3 offset, Vector3 rot, Vector3 min, Vector3 size, int u, int v)
        {
            var t = new GameObject(name) { layer = model.gameObject.layer }.transform;
            t.SetParent(model, false);
            t.localPosition = offset * k;
            t.localRotation = McRotation(rot.x, rot.y, rot.z) * ToOurs;
            // Box centre from min and size. The bottom (-14,-9,-3) + (28,16,3)/2 gives
            // (0,-1,-1.5), which becomes (0,1,1.5) after the Y and Z flip.
            Vector3 c = min + size / 2f;
            EntityModels.Part(t, "Box", new Vector3(c.x, -c.y, -c.z), size, u, v, k, mat, model.gameObject.layer);
        }
    }

    /// <summary>
    /// A half turn about X, which negates Y and Z.
    /// </summary>
    public readonly static Quaternion ToOurs = Quaternion.AngleAxis(180f, Vector3.right);

    // Minecraft's element rotation in radians, applied as Z, then Y, then X.
    public static Quaternion McRotation(float x, float y, float z)
    {
        return Quaternion.AngleAxis(z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(x * Mathf.Rad2Deg, Vector3.right);
    }
}
