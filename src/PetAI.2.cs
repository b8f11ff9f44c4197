using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// Sit-follow-me pets in the Minecraft way: tame with food, sit with E.
    /// </summary>
    [HarmonyPatch]
    public abstract class PetAI : MinecraftMobAI
    {
        /// <summary>
        /// Sentinel for an unowned pet. OwnerPlayer returns null for it, and golems carried on the
        /// ship are stored with it.
        /// </summary>
        public const ulong NoOwner = ulong.MaxValue;

        /// <summary>The host changes these through ServerTame and ServerInteract; clients get them in Receive.</summary>
        public bool Tamed;
        public ulong Owner = NoOwner;
        public bool Sitting;

        /// <summary>List a pet's Food accepts — its item keys, e.g. "minecraft:gold_ingot".</summary>
        protected abstract string[] Food { get; }

        // Pets don't gnaw blocks and aren't bothered by light.
        public override bool GnawsBlocks => false;
        protected override bool HatesLight => false;
        protected virtual float FollowSpeed => 5.2f;

        /// <summary>The owner's player while they're in this game, or null.</summary>
        public PlayerControllerB OwnerPlayer =>
            (Owner != NoOwner)
                ? StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p =>
                    p != null && p.isPlayerControlled && p.actualClientId == Owner)
                : null;

        /// <summary>
        /// Whether the "Model" child tilts while sitting.
        /// </summary>
        protected virtual bool TiltToSit => true;

        private Transform modelT;

        public override void Start()
        {
            base.Start();
            // May be null when there is no "Model" child, and Update checks for that.
            modelT = transform.Find("Model");
        }

        public override void Update()
        {
            base.Update();
            // Eases toward an 18-degree tilt while sitting, at a rate of 6 per second.
            if (modelT != null && TiltToSit)
                modelT.localRotation = Quaternion.Slerp(modelT.localRotation,
                    Quaternion.Euler(Sitting ? -18f : 0f, 0f, 0f), Time.deltaTime * 6f);
        }

        protected override bool BusyAI()
        {
            if (!Tamed) return false;
            // A tamed pet never keeps searching. Following replaces it.
            if (currentSearch.inProgress) StopSearch(currentSearch);

            PlayerControllerB owner = OwnerPlayer;
            // Sitting, ownerless or owner dead: it stands still. Like every tamed path here, it
            // still returns true.
            if (Sitting || owner == null || owner.isPlayerDead)
            {
                if (agent.hasPath) agent.ResetPath();
                return true;
            }
            if (TamedAI(owner)) return true;

            float dist = Vector3.Distance(transform.position, owner.transform.position);
            // True when both are inside or both are outside.
            bool sameLevel = owner.isInsideFactory == !isOutside;
            if (dist > 24f || !sameLevel)
            {
                // Too far, or inside while the owner is outside (or the other way round): come over.
                if (NavMesh.SamplePosition(owner.transform.position - owner.transform.forward * 1.5f,
                        out NavMeshHit hit, 3f, agent.areaMask))
                {
                    // Lands about 1.5 units behind the owner, sampled within 3 units. If no
                    // navmesh point is found, the pet stays put this tick.
                    agent.Warp(hit.position);
                    if (!sameLevel)
                    {
                        isOutside = !owner.isInsideFactory;
                        // Switches to the other side's AI nodes, so later movement uses the
                        // owner's level.
                        allAINodes = isOutside
                            ? RoundManager.Instance.outsideAINodes
                            : RoundManager.Instance.insideAINodes;
                    }
                }
                return true;
            }

            // Beyond 10 units it runs 1.4 times faster, e.g. 5.2 becomes 7.28.
            agent.speed = dist > 10f ? FollowSpeed * 1.4f : FollowSpeed;
            // Between 2.5 and 3.5 units the current path is neither renewed nor dropped. This
            // keeps it from stuttering at the edge.
            if (dist > 3.5f) SetDestinationToPosition(owner.transform.position);
            else if (agent.hasPath && dist < 2.5f) agent.ResetPath();
            return true;
        }

        /// <summary>Tamed extras (wolf fetch); the base does nothing.</summary>
        protected virtual bool TamedAI(PlayerControllerB owner) => false;

        /// <summary>Pets don't engage anyone untamed.</summary>
        protected override bool Wants(PlayerControllerB p) => !Tamed && base.Wants(p);

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The owner's hits still land, but aren't attributed to them.
            if (Tamed && playerWhoHit != null && playerWhoHit.actualClientId == Owner)
            {
                base.HitEnemy(force, null, playHitSFX, hitID);
                return;
            }
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }

        /// <summary>
        /// Server: E on the pet. On an untamed one, food is eaten and tames on a one-in-three roll;
        /// on a tamed one, only the owner's E toggles sitting — anyone else is told whose it is.
        /// </summary>
        public void ServerInteract(ulong sender)
        {
            PlayerControllerB p = ServerLogic.PlayerFor(sender);
            if (p == null || isEnemyDead) return;
            // The server allows 5 units of reach, a little more than the 4-unit ray on the client.
            if (Vector3.Distance(p.transform.position, transform.position) > 5f) return;

            StackItem held = p.currentlyHeldObjectServer as StackItem;
            if (Tamed)
            {
                if (Owner != sender)
                {
                    BlockNet.ServerToast(sender, "It's " + (OwnerPlayer != null ? OwnerPlayer.playerUsername : "someone") + "'s.");
                    return;
                }
                Sitting = !Sitting;
                BlockNet.ServerPet(this);
                return;
            }

            // With no accepted food in hand, nothing is used and nothing is said.
            if (held == null || !Food.Contains(held.ItemKey)) return;
            // The food is used up before the roll, so a failed try still costs it.
            held.ServerUseUp(p);
            BlockNet.ServerSound(transform.position + Vector3.up, Sound + ".eat");
            // Range(0, 3) gives 0, 1 or 2, so each feeding tames one time in three.
            if (UnityEngine.Random.Range(0, 3) == 0)
                ServerTame(sender);
            else
                BlockNet.ServerToast(sender, "Not yet...");
        }

        public void ServerTame(ulong owner, bool quiet = false)
        {
            Tamed = true;
            Owner = owner;
            Sitting = false;
            // Taming drops any chase and returns to state 0.
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            if (currentBehaviourStateIndex != 0) SwitchToBehaviourState(0);
            if (!quiet)
            {
                BlockNet.ServerToast(owner, "The " + enemyType.enemyName.ToLowerInvariant() + " is tamed.");
                // Taming is the proof you get along.
                Advancements.ServerGrant(owner, "bff");
            }
            BlockNet.ServerPet(this);
        }

        public virtual void Receive(bool tamed, ulong owner, bool sitting)
        {
            bool wasTamed = Tamed;
            Tamed = tamed;
            Owner = owner;
            Sitting = sitting;
            // The sound plays only when the pet turns tamed. Repeated syncs of an already tamed
            // pet stay silent.
            if (tamed && !wasTamed)
                Sounds.Play(Sound + ".tamed", transform.position + Vector3.up);
        }

        /// <summary>Late joiners get every tamed pet.</summary>
        public static void ServerSyncAll(ulong client)
        {
            if (RoundManager.Instance == null) return;
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e is PetAI p && !p.isEnemyDead && p.Tamed) BlockNet.ServerPet(p, client);
            }
        }

        // E on a pet is handled before anything else, so the owner can sit or stand it and food
        // can tame an untamed one.
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed"), HarmonyPrefix]
        private static bool OnInteract(PlayerControllerB __instance)
        {
            PlayerControllerB p = __instance;
            // Only the local player's own input counts. Returning true lets the normal interact
            // run.
            if (p != GameNetworkManager.Instance?.localPlayerController || !Builder.CanAct(p) || Riding.Horse != null) return true;
            PetAI pet = Aimed(p);
            if (pet == null) return true;
            string held = (p.currentlyHeldObjectServer as StackItem)?.ItemKey;
            // Owner sits or stands it; food can tame an untamed one; anything else falls through.
            if (!(pet.Tamed && pet.Owner == p.actualClientId))
            {
                // A stranger's tamed pet, or one without its food in hand, falls through.
                if (pet.Tamed || held == null || !pet.Food.Contains(held)) return true;
            }
            BlockNet.RequestPet(pet);
            // False skips the game's own interact for this press.
            return false;
        }

        /// <summary>The pet whose hitbox is in their reach, or null.</summary>
        public static PetAI Aimed(PlayerControllerB p)
        {
            Transform cam = p.gameplayCamera.transform;
            // 524288 is 1 << 19. Triggers are included because hitboxes may be triggers.
            RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 4f,
                524288, QueryTriggerInteraction.Collide);  // bit 19: enemy hitboxes
            // RaycastAll returns hits in no set order, so the nearest pet wins.
            foreach (RaycastHit h in hits.OrderBy(h => h.distance))
            {
                EnemyAICollisionDetect col = h.collider.GetComponent<EnemyAICollisionDetect>();
                if (col != null && col.mainScript is PetAI pet && !pet.isEnemyDead)
                    return pet;
            }
            return null;
        }

        /// <summary>Prompt text only; the request in OnInteract does the work.</summary>
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
        private static void Tip(PlayerControllerB __instance)
        {
            PlayerControllerB p = __instance;
            if (p != GameNetworkManager.Instance?.localPlayerController || p.cursorTip == null || Riding.Horse != null || !Builder.CanAct(p)) return;
            PetAI pet = Aimed(p);
            if (pet == null) return;
            string held = (p.currentlyHeldObjectServer as StackItem)?.ItemKey;
            if (pet.Tamed && pet.Owner == p.actualClientId)
                p.cursorTip.text = (pet.Sitting ? "Stand up" : "Sit") + " : [E]";
            else if (!pet.Tamed && held != null && pet.Food.Contains(held))
                p.cursorTip.text = "Tame : [E]";
        }

        private struct Passenger { public EnemyType Type; public ulong Owner; public bool Sitting; }
        private static readonly List<Passenger> aboard = new List<Passenger>();

        /// <summary>Tamed pets and golems in the ship as it leaves are remembered for the next landing.</summary>
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave"), HarmonyPrefix]
        private static void Board()
        {
            if (!BlockNet.IsServer || RoundManager.Instance == null) return;
            // Only pets aboard at this departure are kept. Earlier lists are dropped.
            aboard.Clear();
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e is PetAI p && p.Tamed && !p.isEnemyDead && BlockWorld.InShip(p.transform.position))
                {
                    aboard.Add(new Passenger { Type = p.enemyType, Owner = p.Owner, Sitting = p.Sitting });
                }
                else if (e is GolemAI g && !g.isEnemyDead && BlockWorld.InShip(g.transform.position))
                {
                    // Golems have no owner. Sitting stays at its default of false.
                    aboard.Add(new Passenger { Type = g.enemyType, Owner = NoOwner });
                }
            }
            if (aboard.Count > 0)
                Plugin.Log.LogInfo("[pets] " + aboard.Count + " aboard as the ship leaves");
        }

        /// <summary>Once the ship lands again they step out, as tamed and sitting as they left.</summary>
        public static void Tick()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (!BlockNet.IsServer || sor == null) return;
            bool landed = !sor.inShipPhase && sor.shipHasLanded;
            // Runs only on the tick where landing becomes true. landedSeen stops it repeating
            // while the ship stays down.
            if (landed && !landedSeen && aboard.Count > 0)
            {
                // Copy, then clear, so nothing raised during the spawns is respawned on a later
                // tick.
                List<Passenger> who = aboard.ToList();
                aboard.Clear();
                foreach (Passenger r in who)
                {
                    // An entry with no type cannot be spawned, so it is skipped.
                    if (r.Type == null) continue;
                    Vector3 pos = sor.shipInnerRoomBounds != null
                        ? sor.shipInnerRoomBounds.bounds.center : sor.elevatorTransform.position;
                    // Scatters each one up to 3 units along x and 1.5 along z, so they don't spawn
                    // inside each other.
                    pos += new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f));
                    // Snaps to the navmesh within 4 units. If nothing is found, the raw point is
                    // used.
                    if (NavMesh.SamplePosition(pos, out NavMeshHit nav, 4f, -1)) pos = nav.position;
                    MobSpawns.DevSpawnUntil = Time.time + 1f;
                    NetworkObjectReference obj = RoundManager.Instance.SpawnEnemyGameObject(
                        pos, UnityEngine.Random.Range(0f, 360f), -1, r.Type);
                    if (obj.TryGet(out NetworkObject no) && no.GetComponent<PetAI>() is PetAI pet)
                    {
                        // Quiet, so a pet coming back off the ship gives no toast and no second
                        // advancement. ServerTame always sets Sitting to false and sends that, so
                        // the saved posture is put back and sent again.
                        pet.ServerTame(r.Owner, true);
                        pet.Sitting = r.Sitting;
                        BlockNet.ServerPet(pet);
                    }
                }
                Plugin.Log.LogInfo("[pets] " + who.Count + " back with the ship");
            }
            // Updated every tick, so lifting off re-arms it for the next landing.
            landedSeen = landed;
        }

        private static bool landedSeen;

        /// <summary>New game, no passengers from the last one.</summary>
        public static void ResetSession()
        {
            // Also clears landedSeen, so the first landing of a new game is noticed.
            aboard.Clear();
            landedSeen = false;
        }
    }
}
