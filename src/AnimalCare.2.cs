/*
 * Handles the player's [E] use of Minecraft-style mobs, leads tied to fence posts, and spawning
 * babies from bred pairs. On the local client, Harmony patches on PlayerControllerB aim a short
 * ray at a living mob, show a cursor tip, and swallow the vanilla interact so the request goes to
 * BlockNet. On the server, ServerUse re-checks the player, the mob and the distance before handing
 * the held object to the mob. ServerFence and FenceTip share the LeashedTo field, where a client
 * id means a player holds the lead and OnPost means the mob is tied to a post. The Born and Tied
 * counters only ever increase.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LethalMinecraft
{
    // Animal care: using mobs with [E], leads on fence posts, and breeding.
    [HarmonyPatch]
    public static class AnimalCare
    {
        public static int Born;

        /// <summary>
        /// Built on first read of LeashMaterial and then reused: an unlit HDRP material in a fixed
        /// brown.
        /// </summary>
        static Material leashMat;
        public static int Tied;

        /// <summary>
        /// Value stored in LeashedTo for a mob tied to a post; ServerFence and FenceTip compare
        /// against it.
        /// </summary>
        const ulong OnPost = ulong.MaxValue - 1;

        public static Material LeashMaterial
        {
            get
            {
                if (leashMat == null)
                {
                    leashMat = new Material(Shader.Find("HDRP/Unlit"));
                    leashMat.SetColor("_UnlitColor", new Color(0.4f, 0.27f, 0.13f));
                }
                return leashMat;
            }
        }

        // The living mob under the crosshair, within reach.
        public static MinecraftMobAI Aimed(PlayerControllerB p)
        {
            // Casts 4 units along the camera, only against layer 19 and ignoring triggers. Hits
            // are sorted nearest first, so the closest living MinecraftMobAI wins and non-mob hits
            // on that layer are skipped rather than blocking the ray.
            Transform cam = p.gameplayCamera.transform;
            foreach (RaycastHit h in Physics.RaycastAll(cam.position, cam.forward, 4f, 1 << 19, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                EnemyAICollisionDetect col = h.collider.GetComponent<EnemyAICollisionDetect>();
                if (col != null && col.mainScript is MinecraftMobAI ai && !ai.isEnemyDead) return ai;
            }
            return null;
        }

        /// <summary>
        /// Yields the ItemKey of a held StackItem, otherwise of a held ToolItem, otherwise null.
        /// </summary>
        static string HeldKey(PlayerControllerB p)
            => (p.currentlyHeldObjectServer as StackItem)?.ItemKey ?? (p.currentlyHeldObjectServer as ToolItem)?.ItemKey;

        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed"), HarmonyPrefix, HarmonyPriority(Priority.Low)]
        static bool OnInteract(PlayerControllerB __instance)
        {
            PlayerControllerB p = __instance;
            // Returning true lets the game's own interact run unchanged for other players, or when
            // the player can't act.
            if (p != GameNetworkManager.Instance?.localPlayerController || !Builder.CanAct(p)) return true;
            MinecraftMobAI ai = Aimed(p);
            // A null tip means the mob offers no use for the held item, so the normal interact
            // runs.
            if (ai == null || ai.UseTip(HeldKey(p)) == null) return true;
            BlockNet.RequestAnimal(ai.NetworkObjectId);
            // Returning false from this prefix skips the vanilla Interact_performed, so [E] only
            // sends the animal request.
            return false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
        static void Tip(PlayerControllerB __instance)
        {
            PlayerControllerB p = __instance;
            // Runs after LateUpdate so the tip written here overwrites whatever the game put in
            // cursorTip that frame.
            if (p != GameNetworkManager.Instance?.localPlayerController || p.cursorTip == null || !Builder.CanAct(p)) return;
            MinecraftMobAI ai = Aimed(p);
            string tip = ai != null ? ai.UseTip(HeldKey(p)) : null;
            if (tip != null) p.cursorTip.text = tip + " : [E]";
        }

        public static void ServerUse(ulong sender, ulong netId)
        {
            PlayerControllerB p = ServerLogic.PlayerFor(sender);
            // Ignores unknown senders and network ids that are no longer spawned.
            if (p == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(netId, out NetworkObject o)) return;
            MinecraftMobAI ai = o.GetComponent<MinecraftMobAI>();
            float dist = ai != null ? Vector3.Distance(p.transform.position, ai.transform.position) : -1f;
            if (Plugin.DevMode.Value)
                Plugin.Log.LogInfo($"[dev] [E] on {(ai != null ? ai.enemyType.enemyName : "?")} from {p.playerUsername} at {dist:F1} m" +
                    $"{(ai == null || ai.isEnemyDead || dist > 5f ? ": refused" : "")}");
            // The server allows up to 5 units, a little more than the 4-unit client ray, and
            // refuses dead mobs or objects without MinecraftMobAI.
            if (ai == null || ai.isEnemyDead || dist > 5f) return;
            ai.ServerUse(p, p.currentlyHeldObjectServer);
        }

        public static void ServerFence(ulong sender, BlockKey fence)
        {
            PlayerControllerB p = ServerLogic.PlayerFor(sender);
            if (p == null) return;
            var mobs = RoundManager.Instance.SpawnedEnemies.OfType<MinecraftMobAI>()
                .Where(m => m != null && !m.isEnemyDead).ToList();
            var mine = mobs.Where(m => m.LeashedTo == sender).ToList();         // mobs on this player's lead
            BlockWorld w = BlockWorld.Instance;
            // Toggle: if the sender leads any mobs, all of them are tied to this post; otherwise
            // every mob tied to this exact post moves onto the sender's lead.
            if (mine.Count > 0)
            {
                foreach (MinecraftMobAI m in mine)
                {
                    m.LeashedTo = OnPost;                                       // reserved: tied to a post, not to a player
                    m.TiedFence = fence;
                    BlockNet.ServerMobState(m.NetworkObjectId, 201, 0);
                }
                Tied += mine.Count;
            }
            else
            {
                foreach (MinecraftMobAI m in mobs.Where(m => m.LeashedTo == OnPost && m.TiedFence.Equals(fence)))
                {
                    m.LeashedTo = sender;                                       // off the post onto this player's lead
                    BlockNet.ServerMobState(m.NetworkObjectId, 200, (byte)p.playerClientId);
                }
            }
            // Played whether or not any mob changed state.
            BlockNet.ServerSound(w.WorldCenter(fence), "lead.tie", 0.7f, 1f);
        }

        // Near a post: your own mob gets "Tie the lead"; a free one in reach gets "Take the lead".
        public static string FenceTip(BlockKey fence)
        {
            if (RoundManager.Instance == null || NetworkManager.Singleton == null) return null;
            ulong me = NetworkManager.Singleton.LocalClientId;
            var mobs = RoundManager.Instance.SpawnedEnemies.OfType<MinecraftMobAI>()
                .Where(m => m != null && !m.isEnemyDead);
            // Checked first, so a player leading a mob is never offered "Take the lead".
            if (mobs.Any(m => m.LeashedTo == me)) return "Tie the lead : [E]";
            BlockWorld w = BlockWorld.Instance;
            // Unlike ServerFence, this matches any post-tied mob within 6 blocks of the fence
            // centre, not by TiedFence.
            if (w != null && mobs.Any(m => m.LeashedTo == OnPost
                && Vector3.Distance(m.transform.position, w.WorldCenter(fence)) < 6f * BlockWorld.S))
                return "Take the lead : [E]";
            return null;
        }

        // ---- baby animals ----

        public static float GrowSeconds = 300f;
        /// <summary>
        /// Maps an adult type to its baby type; ServerBreed uses it, and a type with no entry
        /// cannot breed.
        /// </summary>
        public static readonly Dictionary<EnemyType, EnemyType> BabyOf = new Dictionary<EnemyType, EnemyType>();
        public static readonly Dictionary<EnemyType, EnemyType> AdultOf = new Dictionary<EnemyType, EnemyType>();

        // Server: two partners bring a baby into the world.
        public static void ServerBreed(MinecraftMobAI a, MinecraftMobAI b, PlayerControllerB who)
        {
            // Only a's type is looked up, so the baby follows the first partner.
            if (!BabyOf.TryGetValue(a.enemyType, out EnemyType baby)) return;
            Vector3 at = Vector3.Lerp(a.transform.position, b.transform.position, 0.5f);
            // Opens a one-second window in MobSpawns so this spawn is let through.
            MobSpawns.DevSpawnUntil = Time.time + 1f;           // let this spawn through
            RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, baby);
            BlockNet.ServerSound(at + Vector3.up, "orb", 0.6f, 1.2f);
            // Random.Range with ints excludes the upper bound, so the breeder gets 1 to 7 XP.
            if (who != null) BlockNet.ServerXp(who.actualClientId, Random.Range(1, 8));
            Born++;
        }
    }
}
