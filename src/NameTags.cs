/*
 * Samples water depth, lets players name mobs with name tags, reacts to certain names and draws a
 * floating nameplate over the aimed mob. A local player who presses interact while holding a named
 * tag and aiming at a mob sends a request, and the server rechecks distance and the held tag,
 * stores the name through ShipMobs and uses up one tag. Each frame NameLabels runs NameJokes.Tick,
 * which tracks named or previously named mobs to flip their model, relook rabbits or toggle Jeb on
 * sheep. It then draws the aimed mob's name on a textured quad above its tallest renderer.
 * MoonWater caches the water trigger colliders and reports how deep a point sits inside them.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalMinecraft
{
    public static class MoonWater
    {
        /// <summary>
        /// Time.time at which the cached collider list is next rebuilt.
        /// </summary>
        private static float nextLook;
        private static readonly List<Collider> volumes = new List<Collider>();

        public static float Depth(Vector3 p)
        {
            // The scene search runs at most once every 5 seconds, and calls in between reuse the
            // cached colliders.
            if (Time.time >= nextLook)
            {
                nextLook = Time.time + 5f;
                volumes.Clear();
                foreach (QuicksandTrigger q in Object.FindObjectsOfType<QuicksandTrigger>())
                {
                    Collider c = q.GetComponent<Collider>();
                    if (q.isWater && c != null)
                    {
                        volumes.Add(c);
                    }
                }
            }

            float depth = 0f;
            foreach (Collider c in volumes)
            {
                // The bounding-box test is cheap and runs first. Destroyed or disabled colliders
                // are skipped.
                if (c == null || !c.enabled || !c.bounds.Contains(p))
                {
                    continue;
                }
                // ClosestPoint returns the point itself only when it lies inside the collider
                Vector3 nearest = (c.ClosestPoint(p) - p);
                if (nearest.sqrMagnitude > 1e-4f)
                {
                    continue;
                }
                // Depth is the top of the box minus the point's height, and overlapping volumes
                // keep the deepest. Example: box top 12, point at 10.5 → 1.5.
                depth = Mathf.Max(depth, c.bounds.max.y - p.y);
            }
            // You can still stand on a WATER cell below the voxel ceiling.
            if (depth <= 0f && WaterSwim.WaterCellAt(p + Vector3.up * 0.2f * BlockWorld.S, out BlockInstance _))
            {
                depth = 0.5f * BlockWorld.S;
            }
            return depth;
        }

        /// <summary>
        /// Wet means deeper than 0.3. A point 0.2 below a water top counts as dry.
        /// </summary>
        public static bool Wet(Vector3 p)
        {
            return Depth(p) > .3f;
        }
    }

    // ---------------------------------------------------------- name tags

    [HarmonyPatch]
    public static class NameTags
    {
        public const string Key = "name_tag";
        /// <summary>
        /// Counts successful server-side namings; it only ever increases.
        /// </summary>
        public static int Named;

        /// <summary>
        /// Returns true for any held name tag, including one without a name. Callers treat nameId
        /// &lt;= 0 as a tag not yet named at an anvil.
        /// </summary>
        private static bool HoldingNamed(PlayerControllerB p, out int nameId)
        {
            nameId = 0;
            StackItem s = p != null ? p.currentlyHeldObjectServer as StackItem : null;
            if (s == null || s.ItemKey != Key)
            {
                return false;
            }
            nameId = ItemNames.IdOf(s);
            return true;
        }

        /// <summary>
        /// Collects every hit along the camera ray on the given layer mask, triggers included,
        /// sorted nearest first, and returns the first live enemy. Walls outside the mask do not
        /// stop it, so NameLabels runs its own line-of-sight test.
        /// </summary>
        public static EnemyAI Aimed(PlayerControllerB p, float range = 4f)
        {
            Transform cam = p.gameplayCamera.transform;
            foreach (RaycastHit h in Physics.RaycastAll(
                cam.position, cam.forward, range, 1 << 19, QueryTriggerInteraction.Collide).OrderBy(hit => hit.distance))
            {
                EnemyAICollisionDetect e = h.collider.GetComponent<EnemyAICollisionDetect>();
                if (e != null && e.mainScript != null && !e.mainScript.isEnemyDead)
                {
                    return e.mainScript;
                }
            }
            return null;
        }

        // E on a mob with a named tag held names it
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed"), HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static bool OnInteract(PlayerControllerB __instance)
        {
            PlayerControllerB p = __instance;
            if (p != GameNetworkManager.Instance?.localPlayerController || !Builder.CanAct(p)
                || !HoldingNamed(p, out int nameId))
            {
                return true;
            }
            EnemyAI target = Aimed(p);
            if (target == null)
            {
                return true;
            }
            if (nameId <= 0)
            {
                McHud.Toast("Name the tag at an anvil first.");
                return false;
            }
            // The client only asks; ServerName makes the change.
            BlockNet.RequestNameMob(target.NetworkObjectId);
            return false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix, HarmonyPriority(Priority.Low)]
        private static void Tip(PlayerControllerB __instance)
        {
            PlayerControllerB p = __instance;
            if (p != GameNetworkManager.Instance?.localPlayerController || p.cursorTip == null
                || !Builder.CanAct(p) || !HoldingNamed(p, out int nameId))
            {
                return;
            }
            if (Aimed(p) != null)
            {
                p.cursorTip.text = nameId > 0
                    ? "Name it \"" + ItemNames.Text(nameId) + "\" : [E]"
                    : "Name the tag at an anvil first";
            }
        }

        /// <summary>
        /// Rechecks everything on the server using the sender's player. The allowed distance is 6
        /// units, a little more than the client's 4-unit aim range. Any failed check returns
        /// without notice and without using up the tag.
        /// </summary>
        public static void ServerName(ulong sender, ulong mobId)
        {
            PlayerControllerB p = ServerLogic.PlayerFor(sender);
            NetworkObject obj;
            if (p == null
                || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(mobId, out obj))
            {
                return;
            }
            EnemyAI e = obj.GetComponent<EnemyAI>();
            if (e == null || e.isEnemyDead
                || Vector3.Distance(p.transform.position, e.transform.position) > 6f)
            {
                return;
            }
            if (!HoldingNamed(p, out int nameId) || nameId <= 0)
            {
                return;
            }
            string newName = ItemNames.Text(nameId);
            // Giving a mob the name it already has changes nothing and consumes no tag.
            if (newName == null || ShipMobs.NameOf(e) == newName)
            {
                return;
            }
            ShipMobs.ServerSetName(e, newName);
            // In creative mode the tag is kept.
            if (!GameModes.IsCreative(p))
            {
                ((StackItem)p.currentlyHeldObjectServer).ServerUseUp(p, 1);
            }
            Named++;
            Plugin.Log.LogInfo($"[names] {p.playerUsername} named a {e.enemyType.enemyName} \"{newName}\"");
        }

        // One round in three seeds a name tag at a scrap spot
        public static void ServerSpawnLoot()
        {
            try
            {
                RandomScrapSpawn[] spots = Object.FindObjectsOfType<RandomScrapSpawn>();
                if (spots.Length == 0 || !ModItems.ByKey.TryGetValue(Key, out Item tag))
                {
                    return;
                }
                // Seeded from the map seed plus a fixed offset, so the same seed always gives the
                // same decision and the same spot.
                System.Random rng = new System.Random(StartOfRound.Instance.randomMapSeed + 228);
                // Next(3) returns 0, 1 or 2, and only 0 goes on to spawn.
                if (rng.Next(3) != 0)
                {
                    return;
                }
                ModItems.ServerSpawnStack(
                    tag, 1, spots[rng.Next(spots.Length)].transform.position + Vector3.up * 0.3f);
            }
            catch (System.Exception e)
            {
                // Errors are logged and stop here, so a loot failure does not reach the caller.
                Plugin.Log.LogError("name tag loot: " + e);
            }
        }
    }

    // ------------------------------------------------------------ name jokes

    public static class NameJokes
    {
        /// <summary>
        /// Per-mob state for mobs that are named or were once named. Entries are dropped once the
        /// mob dies or is destroyed.
        /// </summary>
        private static readonly Dictionary<EnemyAI, Seen> seen = new Dictionary<EnemyAI, Seen>();
        /// <summary>
        /// Number of models that are flipped after the most recent Tick.
        /// </summary>
        public static int Flipped;

        /// <summary>
        /// Exact, case-sensitive match against two names; a null name gives false.
        /// </summary>
        public static bool UpsideDown(string name)
        {
            return name == "Flipsy" || name == "Tumbler";
        }

        public static void Tick()
        {
            // Nothing to do when no mob has a name and none is still being tracked.
            if (ShipMobs.Names.Count == 0 && seen.Count == 0)
            {
                return;
            }
            // Dead entries are gathered first and removed afterwards, because a Dictionary cannot
            // be changed while it is enumerated.
            List<EnemyAI> gone = new List<EnemyAI>();
            foreach (KeyValuePair<EnemyAI, Seen> kv in seen)
            {
                if (kv.Key == null || kv.Key.isEnemyDead)
                {
                    gone.Add(kv.Key);
                }
            }
            foreach (EnemyAI e in gone)
            {
                seen.Remove(e);
            }
            if (RoundManager.Instance == null)
            {
                return;
            }
            int flipped = 0;
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead)
                {
                    continue;
                }
                string n = ShipMobs.NameOf(e);
                seen.TryGetValue(e, out Seen s);
                // Mobs never named are skipped. A tracked mob stays tracked after losing its name,
                // so its flip can still be undone.
                if (n == null && s == null)
                {
                    continue;
                }
                if (s == null)
                {
                    seen[e] = s = new Seen();
                }
                // On first sight of a named mob the stored name is null, so it counts as a change.
                bool changed = s.Name != n;
                s.Name = n;
                if (changed)
                {
                    if (e is RabbitAI r)
                    {
                        r.Relook();
                    }
                    // Any name change away from "prism_" switches Jeb off, while the "prism_"
                    // branch below reasserts it on every tick.
                    if (e is SheepAI shp && n != "prism_")
                    {
                        shp.Jeb(false);
                    }
                }
                if (e is SheepAI jeb && n == "prism_")
                {
                    jeb.Jeb(true);
                }
                // Flip runs every tick, even with the joke off, so a renamed mob gets restored.
                if (Flip(e, s, UpsideDown(n)))
                {
                    flipped++;
                }
            }
            Flipped = flipped;
        }

        // Turning the model over lifts it by its own height (top of its
        // renderers above the mob) so it still stands on the ground.
        private static bool Flip(EnemyAI e, Seen s, bool on)
        {
            Transform t = e.transform.Find("Model");
            if (t == null)
            {
                return false;
            }
            // If the model still sits exactly where Flip last put it, the base pose is recovered
            // by removing the lift and the half-turn. If anything else has moved it, its current
            // pose becomes the new base.
            Vector3 basePos = t.localPosition == s.SetPos && s.Flipped ? s.SetPos - s.Offset : t.localPosition;
            Quaternion baseRot = t.localRotation == s.SetRot && s.Flipped
                ? s.SetRot * Quaternion.Euler(0f, 0f, -180f) : t.localRotation;
            if (!on)
            {
                if (s.Flipped)
                {
                    t.localPosition = basePos;
                    t.localRotation = baseRot;
                    s.Flipped = false;
                }
                return false;
            }
            // The lift is measured once when a flip starts, or again if the stored offset is zero.
            if (!s.Flipped || s.Offset == Vector3.zero)
            {
                float height = 0f;
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.enabled)
                    {
                        // height ends up as the highest renderer top above the mob's root. It
                        // never drops below 0.
                        height = Mathf.Max(height, r.bounds.max.y - e.transform.position.y);
                    }
                }
                // The world-space lift plus a margin of 0.1 × BlockWorld.S is divided by the
                // parent's world Y scale to get a local offset, with a floor of 0.001 to avoid
                // dividing by zero. Example: a lift of 1.5 under a parent scaled 0.5 gives a local
                // offset of 3.
                s.Offset = Vector3.up * ((height + .1f * BlockWorld.S)
                    / Mathf.Max(.001f, t.parent != null ? t.parent.lossyScale.y : 1f));
            }
            t.localPosition = basePos + s.Offset;
            t.localRotation = baseRot * Quaternion.Euler(0f, 0f, 180f);
            // The pose written here is stored so the next call can tell whether something else has
            // moved the model since.
            s.SetPos = t.localPosition;
            s.SetRot = t.localRotation;
            s.Flipped = true;
            return true;
        }

        /// <summary>
        /// Name is the last name seen, SetPos and SetRot are the pose Flip last wrote, and Offset
        /// is the lift in parent-local units.
        /// </summary>
        private class Seen
        {
            public string Name;
            public Vector3 SetPos;
            public Vector3 Offset;
            public Quaternion SetRot;
            public bool Flipped;
        }
    }

    // ------------------------------------------------------------ nameplates

    public class NameLabels : MonoBehaviour
    {
        /// <summary>
        /// World units per texel, so a 40-texel-wide label is one unit wide.
        /// </summary>
        private const float Px = 0.025f;
        private GameObject label;
        private Texture2D tex;
        private Material mat;
        private string shownText;
        /// <summary>
        /// The mob whose renderers are cached in the renderers list.
        /// </summary>
        private EnemyAI topOf;
        private readonly List<Renderer> renderers = new List<Renderer>();

        /// <summary>
        /// Also drives NameJokes.Tick every frame. The label shows only when the local player is
        /// alive, at least one name exists, the font is ready, a named mob is aimed at within 16
        /// units and no wall is in between.
        /// </summary>
        private void LateUpdate()
        {
            NameJokes.Tick();
            PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
            EnemyAI mob = null;
            string text = null;
            if (p != null && !p.isPlayerDead && ShipMobs.Names.Count > 0 && McFont.Ready)
            {
                mob = NameTags.Aimed(p, 16f);
                text = ShipMobs.NameOf(mob);
                if (text != null)
                {
                    Transform cam = p.gameplayCamera.transform;
                    float dist = Vector3.Distance(cam.position, mob.transform.position);
                    // The ray toward the mob counts only world geometry and solid blocks. A hit
                    // hides the label when it is not part of an enemy and lies more than 1 unit
                    // short of the mob. Example: mob 10 away and a wall at 9.5 → label shown; wall
                    // at 8 → hidden.
                    if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, dist,
                            ServerLogic.WorldGeometryMask | 1 << BlockWorld.SolidLayer, QueryTriggerInteraction.Ignore)
                        && hit.collider.GetComponentInParent<EnemyAI>() == null && hit.distance < dist - 1f)
                    {
                        text = null;
                    }
                }
            }
            if (text == null)
            {
                if (label != null)
                {
                    label.SetActive(false);
                }
                return;
            }
            if (label == null)
            {
                Build();
            }
            if (text != shownText)
            {
                Draw(text);
            }
            // Renderers are collected only when the aimed mob changes, not every frame.
            if (mob != topOf)
            {
                topOf = mob;
                mob.GetComponentsInChildren(renderers);
            }
            // The label sits 0.3 above the higher of root + 1 and the tallest enabled non-particle
            // renderer.
            float top = mob.transform.position.y + 1f;
            foreach (Renderer r in renderers)
            {
                if (r != null && r.enabled && !(r is ParticleSystemRenderer))
                {
                    top = Mathf.Max(top, r.bounds.max.y);
                }
            }
            label.transform.position = new Vector3(mob.transform.position.x, top + 0.3f, mob.transform.position.z);
            Transform eye = p.gameplayCamera.transform;
            // The rotation points away from the camera. Build gives the quad both windings, so it
            // shows from either side.
            label.transform.rotation = Quaternion.LookRotation(label.transform.position - eye.position, Vector3.up);
            label.layer = p.gameObject.layer == 0 ? 0 : label.layer;
            label.SetActive(true);
        }

        /// <summary>
        /// Builds the label once and keeps it across scene loads. It is a unit quad centred on its
        /// origin, with each triangle listed in both windings, and it casts no shadows.
        /// </summary>
        private void Build()
        {
            label = new GameObject("LMC_NameLabel");
            DontDestroyOnLoad(label);
            Mesh quad = new Mesh();
            quad.vertices = new[]
            {
                new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f),
                new Vector3(-.5f, .5f, 0f), new Vector3(.5f, .5f, 0f)
            };
            quad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            quad.triangles = new[] { 0, 2, 1, 2, 3, 1, 0, 1, 2, 2, 1, 3 };
            quad.RecalculateNormals();
            quad.RecalculateBounds();
            label.AddComponent<MeshFilter>().sharedMesh = quad;
            Renderer r = label.AddComponent<MeshRenderer>();
            Atlas.NoDecals(r);
            r.shadowCastingMode = ShadowCastingMode.Off;
            mat = Atlas.MakeLit("LMC_NameLabel", true, true, true);
            r.sharedMaterial = mat;
        }

        private void Draw(string text)
        {
            shownText = text;
            // Width is the text width plus a 2-texel margin on each side, matching the blit at (2,
            // 2), with a minimum of 4. Example: 40-wide text → 44 × 12 texels.
            int w = Mathf.Max(4, Mathf.RoundToInt(McFont.Width(text)) + 4);
            int h = 12;
            // The texture is reused while the width stays the same; otherwise the old one is
            // destroyed before a new one is made.
            if (tex == null || tex.width != w)
            {
                if (tex != null)
                {
                    Destroy(tex);
                }
                tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
            }
            Color32[] px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                px[i] = new Color32(24, 24, 24, 255);
            }
            McFont.Blit(px, w, h, text, 2, 2, new Color32(255, 255, 255, 255));
            tex.SetPixels32(px);
            tex.Apply();
            // The same texture is set on the base colour, the main texture and, if present, the
            // emissive map, so whichever of these the material reads shows the text.
            mat.SetTexture("_BaseColorMap", tex);
            mat.mainTexture = tex;
            if (mat.HasProperty("_EmissiveColorMap"))
            {
                mat.SetTexture("_EmissiveColorMap", tex);
            }
            // The quad scale follows the texel size, so 44 × 12 texels gives 1.1 × 0.3 world
            // units.
            label.transform.localScale = new Vector3(w * Px, h * Px, 1f);
        }
    }
}
