/*
 * Shows potion swirls and mob fire on the client, from packed color values keyed by player client
 * id and by mob network id. Ensure creates a single host object. Its Update animates existing
 * flames every frame, and every 0.15 s it spawns colored puffs around other players and flagged
 * mobs and adds or removes fire meshes depending on the 0x2000000 bit. Flames are tracked per
 * enemy in fires and destroyed once their enemy is gone or dead.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalMinecraft;

// Client-side potion swirls: packed swirl colors (0xRRGGBB plus flag bits) per player client id and per mob network id.
// Mobs flagged as burning get a fire block mesh that follows them.
public class Swirls : MonoBehaviour
{
    public static readonly Dictionary<ulong, uint> Players = new Dictionary<ulong, uint>();
    public static readonly Dictionary<ulong, uint> Mobs = new Dictionary<ulong, uint>();
    private static readonly Dictionary<EnemyAI, MeshFilter> fires = new Dictionary<EnemyAI, MeshFilter>();
    private static Swirls instance; private float next;
    public static int Puffs, FireShown;
    private const float FireTall = 1.42f;
    private static int fireFrame;
    public static void Ensure() { if (instance == null) instance = new GameObject("LMC_Swirls").AddComponent<Swirls>(); }

    void Update()
    {
        if (fires.Count > 0)
        {
            // Fire animates at 20 frames per second; a new mesh is built only when the frame index
            // changes, and every flame then shares it.
            int frame = Atlas.FireFrames > 0 ? (int)(Time.time * 20f) % Atlas.FireFrames : 0;
            Mesh burst = frame != fireFrame ? MeshBuilder.For(Blocks.Fire, 0, frame) : null;
            fireFrame = frame;
            // Loops over a copy so that entries can be removed during the loop.
            foreach (KeyValuePair<EnemyAI, MeshFilter> f in fires.ToList())
            {
                // Entries whose flame object no longer exists are dropped; on living mobs the
                // flame sits 0.71 × BlockWorld.S up, half of FireTall, so it is centered on the
                // mob.
                if (f.Value == null) fires.Remove(f.Key);
                else if (f.Key == null || f.Key.isEnemyDead) { UnityEngine.Object.Destroy(f.Value.gameObject); fires.Remove(f.Key); }
                else { f.Value.transform.position = f.Key.transform.position + Vector3.up * (0.71f * BlockWorld.S); if (burst != null) f.Value.sharedMesh = burst; }
            }
        }
        // Everything below runs at most once every 0.15 seconds.
        if ((next -= Time.deltaTime) > 0f) return; next = 0.15f;
        StartOfRound sor = StartOfRound.Instance; PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        if (sor == null) return;
        // The local player gets no puffs, and a zero value means no swirl.
        foreach (PlayerControllerB pl in sor.allPlayerScripts)
            if (pl != null && pl != local && pl.isPlayerControlled && !pl.isPlayerDead && Players.TryGetValue(pl.actualClientId, out uint s) && s != 0)
                Puff(pl.transform.position + Vector3.up * UnityEngine.Random.Range(0.2f, 1.8f), s);
        if (RoundManager.Instance == null) return;
        // Mobs also need the 0x1000000 bit set to puff.
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            if (e != null && !e.isEnemyDead && Mobs.TryGetValue(e.NetworkObjectId, out uint s) && s != 0 && (s & 0x1000000u) != 0)
                Puff(e.transform.position + Vector3.up * UnityEngine.Random.Range(0.2f, 1.5f), s);
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
        {
            if (e == null) continue; bool want = !e.isEnemyDead && Mobs.TryGetValue(e.NetworkObjectId, out uint s) && (s & 0x2000000u) != 0;
            fires.TryGetValue(e, out MeshFilter flame);
            if (want && flame == null)
            {
                // New flames start at the current animation frame, so they match flames that
                // already exist.
                GameObject bonfire = new GameObject("LMC_MobFire") { transform = { position = e.transform.position, localScale = new Vector3(0.7f, FireTall, 0.7f) * BlockWorld.S } };
                MeshFilter mf = bonfire.AddComponent<MeshFilter>(); mf.sharedMesh = MeshBuilder.For(Blocks.Fire, 0, fireFrame); fires[e] = mf;
                MeshRenderer mr = bonfire.AddComponent<MeshRenderer>(); mr.sharedMaterials = new Material[] { Atlas.Cutout, Atlas.CutoutEmissive };
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; FireShown++;
            }
            else if (!want && flame != null) { UnityEngine.Object.Destroy(flame.gameObject); fires.Remove(e); }
        }
    }
    /// <summary>
    /// Only the low 24 bits become the color, and the flag bits are ignored; each puff is shifted
    /// up to 0.4 at random on both horizontal axes.
    /// </summary>
    private static void Puff(Vector3 at, uint rgb)
    { Puffs++; Color c = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, ((rgb) & 255) / 255f); at += new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), 0f, UnityEngine.Random.Range(-0.4f, 0.4f)); Totem.SwirlSpark(at, c, new Vector3(0f, 0.6f, 0f), 0.06f, 1f);
    }
}
