/*
 * Handles using the [E] key on mobs the player is looking at, plus leashing mobs to fences and
 * breeding. On the local client, a Harmony prefix on the interact action casts a ray from the
 * camera and asks the nearest live mob or creeper for a tip based on the held item. When a tip
 * exists, it sends the mob's network id to the server and skips the game's own interaction; a
 * LateUpdate postfix shows the same tip. On the server, the sender and object are resolved, range
 * and liveness are checked, and the held object goes to the mob's ServerUse. Leash state lives in
 * each mob's LeashedTo, which holds either a client id or the fence marker.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft
{
    [HarmonyPatch]
    public static class AnimalCare
    {
        /// <summary>
        /// Prefix for a spawn egg's held key, followed by the egg's enemy hash, so mobs' UseTip can
        /// recognise eggs by string like any other item key.
        /// </summary>
        public const string EggPrefix = "spawn_egg:";

        // LeashedTo value of a mob that is tied to a fence instead of a player.
        private const ulong TiedToFence = ulong.MaxValue - 1;
        /// <summary>
        /// Only layer 19 is set, so both aim rays ignore colliders on every other layer.
        /// </summary>
        private const int EnemiesMask = 1 << 19;
        /// <summary>
        /// Server-side limit, a little longer than the 4-unit aim ray, so a request made in range
        /// still passes after a small step before the server checks it.
        /// </summary>
        private const float UseRange = 5f;

        /// <summary>
        /// Counts babies spawned by ServerBreed; Tied below counts mobs tied to fences, one per
        /// mob. Neither is reset here.
        /// </summary>
        public static int Born;
        public static int Tied;
        public static float GrowSeconds = 300f;
        /// <summary>
        /// Maps an adult type to its baby type; ServerBreed spawns nothing when the first parent's
        /// type has no entry.
        /// </summary>
        public static readonly Dictionary<EnemyType, EnemyType> BabyOf = new Dictionary<EnemyType, EnemyType>();
        public static readonly Dictionary<EnemyType, EnemyType> AdultOf = new Dictionary<EnemyType, EnemyType>();

        private static Material leashMat;

        /// <summary>
        /// Brown unlit material built on first read and shared by every caller afterwards.
        /// </summary>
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

        /// <summary>
        /// RaycastAll returns hits in no set order, so they are sorted by distance. The nearest
        /// collider carrying EnemyAICollisionDetect for a live MinecraftMobAI wins. Dead mobs and
        /// other enemies are passed over, so a mob behind them can still be returned. Returns null
        /// when nothing qualifies within 4 units.
        /// </summary>
        public static MinecraftMobAI Aimed(PlayerControllerB p)
        {
            Transform cam = p.gameplayCamera.transform;
            foreach (RaycastHit hit in Physics.RaycastAll(cam.position, cam.forward, 4f, EnemiesMask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                EnemyAICollisionDetect detect = hit.collider.GetComponent<EnemyAICollisionDetect>();
                if (detect != null && detect.mainScript is MinecraftMobAI mob && !mob.isEnemyDead)
                {
                    return mob;
                }
            }
            return null;
        }

        /// <summary>
        /// Same ray and ordering as Aimed, but it accepts only live CreeperAI scripts.
        /// </summary>
        private static CreeperAI AimedCreeper(PlayerControllerB p)
        {
            Transform cam = p.gameplayCamera.transform;
            foreach (RaycastHit hit in Physics.RaycastAll(cam.position, cam.forward, 4f, EnemiesMask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                EnemyAICollisionDetect detect = hit.collider.GetComponent<EnemyAICollisionDetect>();
                if (detect != null && detect.mainScript is CreeperAI creeper && !creeper.isEnemyDead)
                {
                    return creeper;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for empty hands and for a stack whose count is zero or less. A spawn egg
        /// gives EggPrefix plus its hash. Any other item gives its StackItem or ToolItem key, or
        /// null when it is neither.
        /// </summary>
        private static string HeldKey(PlayerControllerB p)
        {
            GrabbableObject held = p.currentlyHeldObjectServer;
            if (held == null || !p.isHoldingObject)
            {
                return null;
            }
            if (held is StackItem empty && empty.Count <= 0)
            {
                return null;
            }
            if (held is SpawnEggItem egg)
            {
                return EggPrefix + egg.EnemyHash.ToString();
            }
            return (held as StackItem)?.ItemKey ?? (held as ToolItem)?.ItemKey;
        }

        /// <summary>
        /// Returning false skips the game's interact handler. Low priority makes this run after
        /// prefixes of normal priority.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool OnInteract(PlayerControllerB __instance)
        {
            PlayerControllerB player = __instance;
            // Only the local player is handled, and only when Builder.CanAct allows it; everyone
            // else falls through to the game.
            if (player != GameNetworkManager.Instance?.localPlayerController || !Builder.CanAct(player))
            {
                return true;
            }
            MinecraftMobAI mob = Aimed(player);
            // A mob that is aimed at but offers no tip for the held key does not block the creeper
            // check below.
            if (mob != null && mob.UseTip(HeldKey(player)) != null)
            {
                BlockNet.RequestAnimal(mob.NetworkObjectId);
                return false;
            }
            CreeperAI creeper = AimedCreeper(player);
            if (creeper != null && creeper.UseTip(HeldKey(player)) != null)
            {
                BlockNet.RequestAnimal(creeper.NetworkObjectId);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after the game's LateUpdate has set cursorTip, so a non-null tip overwrites it;
        /// with no tip, the game's text stays.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        private static void Tip(PlayerControllerB __instance)
        {
            PlayerControllerB player = __instance;
            if (player != GameNetworkManager.Instance?.localPlayerController || player.cursorTip == null || !Builder.CanAct(player))
            {
                return;
            }
            MinecraftMobAI mob = Aimed(player);
            // Unlike OnInteract, the creeper is only asked when no MinecraftMobAI is aimed at all.
            string tip = mob != null ? mob.UseTip(HeldKey(player)) : AimedCreeper(player)?.UseTip(HeldKey(player));
            if (tip != null)
            {
                player.cursorTip.text = tip + " : [E]";
            }
        }

        /// <summary>
        /// Creepers are tried first and return early whether or not they are used. Only the mob
        /// path is dev-logged.
        /// </summary>
        public static void ServerUse(ulong sender, ulong netId)
        {
            PlayerControllerB player = ServerLogic.PlayerFor(sender);
            if (player == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(netId, out NetworkObject obj))
            {
                return;
            }
            CreeperAI creeper = obj.GetComponent<CreeperAI>();
            if (creeper != null)
            {
                if (!creeper.isEnemyDead && Vector3.Distance(player.transform.position, creeper.transform.position) <= UseRange)
                {
                    creeper.ServerUse(player, player.currentlyHeldObjectServer);
                }
                return;
            }
            MinecraftMobAI mob = obj.GetComponent<MinecraftMobAI>();
            // Distance is -1 when the object has no MinecraftMobAI, so the dev log then reads
            // "-1.0 m".
            float distance = mob != null ? Vector3.Distance(player.transform.position, mob.transform.position) : -1f;
            bool refused = mob == null || mob.isEnemyDead || distance > UseRange;
            if (Plugin.DevMode.Value)
            {
                // For example: "[dev] [E] on Cow from Steve at 3.2 m", with ": refused" appended
                // when the use is rejected.
                Plugin.Log.LogInfo(string.Format("[dev] [E] on {0} from {1} at {2:F1} m{3}", mob != null ? mob.enemyType.enemyName : "?", player.playerUsername, distance, refused ? ": refused" : ""));
            }
            if (refused)
            {
                return;
            }
            mob.ServerUse(player, player.currentlyHeldObjectServer);
        }

        /// <summary>
        /// Acts as a toggle. If the sender leads any live mob, all of those mobs are tied to this
        /// fence. Otherwise, every mob tied to exactly this fence is handed back to the sender, and
        /// mobs on other fences are left alone. The tie sound plays even when nothing changed.
        /// </summary>
        public static void ServerFence(ulong sender, BlockKey fence)
        {
            PlayerControllerB player = ServerLogic.PlayerFor(sender);
            if (player == null)
            {
                return;
            }
            // Copied into a list so the LeashedTo writes in the loops below act on a fixed set of
            // mobs.
            List<MinecraftMobAI> alive = RoundManager.Instance.SpawnedEnemies.OfType<MinecraftMobAI>().Where(m => m != null && !m.isEnemyDead).ToList();
            List<MinecraftMobAI> leashed = alive.Where(m => m.LeashedTo == sender).ToList();
            BlockWorld world = BlockWorld.Instance;
            if (leashed.Count > 0)
            {
                foreach (MinecraftMobAI mob in leashed)
                {
                    mob.LeashedTo = TiedToFence;
                    mob.TiedFence = fence;
                    // State 201 announces the tie; state 200 below carries the new leader's
                    // playerClientId as its byte.
                    BlockNet.ServerMobState(mob.NetworkObjectId, 201, 0, null);
                }
                // Adds the number of mobs tied, so tying three at once adds 3.
                Tied += leashed.Count;
            }
            else
            {
                foreach (MinecraftMobAI mob in alive.Where(m => m.LeashedTo == TiedToFence && m.TiedFence.Equals(fence)))
                {
                    mob.LeashedTo = sender;
                    BlockNet.ServerMobState(mob.NetworkObjectId, 200, (byte)player.playerClientId, null);
                }
            }
            BlockNet.ServerSound(world.WorldCenter(fence), "lead.tie", 0.7f, 1f);
        }

        /// <summary>
        /// Client-side text for looking at a fence. "Take" is offered for any fence-tied mob within
        /// 6 blocks of this fence's centre, while ServerFence only releases mobs whose TiedFence
        /// equals this fence.
        /// </summary>
        public static string FenceTip(BlockKey fence)
        {
            if (RoundManager.Instance == null || NetworkManager.Singleton == null)
            {
                return null;
            }
            ulong me = NetworkManager.Singleton.LocalClientId;
            // This lazy query is run again by each Any call below.
            IEnumerable<MinecraftMobAI> alive = RoundManager.Instance.SpawnedEnemies.OfType<MinecraftMobAI>().Where(m => m != null && !m.isEnemyDead);
            if (alive.Any(m => m.LeashedTo == me))
            {
                return "Tie the lead : [E]";
            }
            BlockWorld world = BlockWorld.Instance;
            if (world != null && alive.Any(m => m.LeashedTo == TiedToFence && Vector3.Distance(m.transform.position, world.WorldCenter(fence)) < 6f * BlockWorld.S))
            {
                return "Take the lead : [E]";
            }
            return null;
        }

        /// <summary>
        /// The baby type comes from the first parent alone and spawns halfway between the two.
        /// DevSpawnUntil is pushed one second ahead right before the spawn call, so that spawn
        /// falls inside the window.
        /// </summary>
        public static void ServerBreed(MinecraftMobAI a, MinecraftMobAI b, PlayerControllerB who)
        {
            if (!BabyOf.TryGetValue(a.enemyType, out EnemyType baby))
            {
                return;
            }
            Vector3 at = Vector3.Lerp(a.transform.position, b.transform.position, 0.5f);
            MobSpawns.DevSpawnUntil = Time.time + 1f;
            NetworkObjectReference spawned = RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, baby);

            // Only the first parent's tamed state and owner pass to the baby.
            if (a is PetAI pet && pet.Tamed && spawned.TryGet(out NetworkObject petObj))
            {
                petObj.GetComponent<PetAI>()?.ServerTame(pet.Owner, true);
            }
            // Horses and llamas inherit only when both parents are the same class.
            if (a is HorseAI horseA && b is HorseAI horseB && spawned.TryGet(out NetworkObject horseObj))
            {
                horseObj.GetComponent<HorseAI>()?.ServerInherit(horseA, horseB);
            }
            if (a is LlamaAI llamaA && b is LlamaAI llamaB && spawned.TryGet(out NetworkObject llamaObj))
            {
                llamaObj.GetComponent<LlamaAI>()?.ServerInherit(llamaA, llamaB);
            }
            if (a is SheepAI sheepA && b is SheepAI sheepB && spawned.TryGet(out NetworkObject sheepObj))
            {
                // Passes "0," followed by the colour that SheepAI.OffspringColor derives from both
                // parents.
                sheepObj.GetComponent<SheepAI>()?.LoadState("0," + SheepAI.OffspringColor(sheepA.Color, sheepB.Color).ToString());
            }

            BlockNet.ServerSound(at + Vector3.up, "orb", 0.6f, 1.2f);
            if (who != null)
            {
                // The integer Random.Range excludes its upper bound, so the XP is 1 to 7.
                BlockNet.ServerXp(who.actualClientId, Random.Range(1, 8), at);
            }
            // Counted once per call that passes the baby lookup.
            Born++;
        }
    }
}
