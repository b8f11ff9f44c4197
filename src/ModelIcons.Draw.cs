/*
 * Renders an item's 3D model into a sprite icon. A coroutine builds a temporary stage at Spot
 * holding the held model, a directional light and an orthographic camera. The camera draws into a
 * temporary render texture, which is read back on three separate frames. The three captures are
 * merged pixel by pixel, and the stage is destroyed once the sprite is made. The sprite goes to
 * the callback. If the camera disappears mid-capture, everything is cleaned up and the callback is
 * never called.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LethalMinecraft {

    // Items of models get an icon of the model itself instead of the pack flat, rendered once out of sight on a stage of its own
    // and cached.
    public partial class ModelIcons : MonoBehaviour {
        IEnumerator Draw(Item it, System.Action<Sprite> done) {
            GameObject stage = new GameObject("LMC_IconStage_" + it.itemName);
            stage.transform.position = Spot;
            ItemModels.MakeHeld(it.spawnPrefab, stage.transform);
            yield return null;
            ItemModels.Frame(stage, 0.85f);
            // Renderers on the stage cast no shadows into the icon.
            foreach (var r in stage.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var light = new GameObject("L").AddComponent<Light>();
            light.transform.SetParent(stage.transform, false);
            light.transform.localPosition = new Vector3(-0.7f, 0.8f, -1.3f);
            light.type = LightType.Directional;
            light.color = new Color(1, 1, 0.92f);
            light.intensity = LightCandela;
            HDAdditionalLightData hd = light.gameObject.AddComponent<HDAdditionalLightData>();
            hd.EnableShadows(false);
            hd.affectsVolumetric = false;
            HDAdditionalLightData anchor = Object.FindObjectOfType<HDAdditionalLightData>();
            // The icon light takes the layer of an HD light found in the scene. If none is found,
            // it stays on the default layer.
            if (anchor != null) light.gameObject.layer = anchor.gameObject.layer;

            var cam = new GameObject("C");
            cam.transform.SetParent(stage.transform, false);
            cam.transform.localPosition = ViewFrom;
            // The camera sits at ViewFrom and faces back toward the stage origin.
            cam.transform.localRotation = Quaternion.LookRotation(-ViewFrom, Vector3.up);
            Camera c = cam.AddComponent<Camera>();
            c.orthographic = true;
            // An orthographic size of 0.6 shows 1.2 units from top to bottom, whatever the
            // distance.
            c.orthographicSize = 0.6f;
            c.clearFlags = CameraClearFlags.SolidColor;
            // Clearing to transparent black makes empty background read as alpha 0, which the
            // merge below relies on.
            c.backgroundColor = new Color(0, 0, 0, 0);
            c.allowHDR = false;
            c.renderingPath = RenderingPath.Forward;
            // Only objects on these three layers appear in the icon.
            c.cullingMask = UnityEngine.LayerMask.GetMask("ScanNode", "MapHazards", "SpawnedItemsDoNotClear");
            c.nearClipPlane = 0.1f;
            c.farClipPlane = 10;
            HDAdditionalCameraData hc = cam.AddComponent<HDAdditionalCameraData>();
            // A zero mask lets no volume affect this camera.
            hc.volumeLayerMask = 0;
            hc.volumeAnchorOverride = null;
            hc.hasPersistentHistory = true;

            // This texture is returned on both exit paths below.
            var rt = RenderTexture.GetTemporary(Size, Size, 16, RenderTextureFormat.ARGB32);
            rt.filterMode = FilterMode.Bilinear;
            c.targetTexture = rt;
            // Eight frames pass before the first read.
            for (int i = 0; i < 8; i++) {
                yield return null;
            }

            Color[][] read = new Color[3][];
            for (int k = 0; k < read.Length; k++) {
                // Each read waits for the end of a frame, so the three captures come from three
                // rendered frames. If the camera is gone, the loop stops and the remaining slots
                // stay null.
                yield return new WaitForEndOfFrame();
                if (c == null) break;
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                var grab = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                grab.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                grab.Apply();
                RenderTexture.active = prev;
                read[k] = grab.GetPixels();
                Destroy(grab);
            }
            // A missing capture aborts the icon: the texture is released, the stage destroyed, and
            // done is not called.
            foreach (Color[] shot in read) if (shot == null) {
                RenderTexture.ReleaseTemporary(rt);
                Destroy(stage);
                yield break;
            }
            RenderTexture.ReleaseTemporary(rt);
            var pixels = new Color[Size * Size];
            for (int i = 0; i < pixels.Length; i++) {
                // How much red varies across the three frames decides each pixel's kind.
                float lo = Mathf.Min(read[0][i].r, read[1][i].r, read[2][i].r), hi = Mathf.Max(read[0][i].r, read[1][i].r, read[2][i].r);
                Color px;
                // A red spread above 0.12 (say 0.3, 0.5, 0.4, a spread of 0.2) gives a white pixel
                // with the average alpha, capped at 1.
                if (hi - lo > 0.12f) px = new Color(1, 1, 1, Mathf.Min(1, (read[0][i].a + read[1][i].a + read[2][i].a) / 3));
                else if (read[0][i].a < 1) { float a = Mathf.Max(read[0][i].a, Mathf.Max(read[1][i].a, read[2][i].a)); px = a > 0.2f ? new Color(0.85f, 0.85f, 0.85f, a) : new Color(0, 0, 0, 0); }
                else px = new Color(Mathf.Min(1, read[0][i].r * 1.2f), Mathf.Min(1, read[0][i].g * 1.2f), Mathf.Min(1, read[0][i].b * 1.2f), 1);
                pixels[i] = px;
            }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels(pixels);
            tex.Apply();
            var s = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            // If it.name is null, itemName names the sprite.
            s.name = it.name ?? it.itemName;
            // Destroying the stage also removes its model, light and camera children.
            Destroy(stage);
            done(s);
        }
    }
}
