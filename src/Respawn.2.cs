using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalMinecraft
{
    /// <summary>
    /// Puts a dead player back on their feet in the ship while the round goes on. Their bodies are
    /// dropped and removed, and their state, camera and HUD are reset to a living player's.
    /// </summary>
    public static class Respawn
    {
        /// <summary>
        /// Count of revives applied in this session, across all rounds.
        /// </summary>
        public static int Revived;

        /// <summary>
        /// Server side, for the command: the response when <paramref name="t"/> can't be put back on
        /// their feet, or null once the respawn has been sent.
        /// </summary>
        public static string ServerRespawn(PlayerControllerB t)
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null || t == null) return "No such player.";
            if (!t.isPlayerDead) return t.playerUsername + " is alive.";
            // In orbit everyone's back regardless.
            if (s.inShipPhase || !s.shipHasLanded) return "In orbit everyone's back anyway.";
            if (s.shipIsLeaving) return "The ship is leaving.";

            // The server only validates here; the actual reset runs in Apply on each peer when
            // this message arrives.
            BlockNet.ServerRespawn((int)t.playerClientId);
            return null;
        }

        /// <summary>
        /// Runs on every peer for player index i; out-of-range or null indices are ignored.
        /// </summary>
        public static void Apply(int i)
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null || i < 0 || i >= s.allPlayerScripts.Length) return;
            PlayerControllerB p = s.allPlayerScripts[i];
            // Only a dead player is put back on their feet, so that a message sent for a player whose death
            // hasn't arrived yet or one sent twice can't set a living one back to the start.
            if (p == null || !p.isPlayerDead) return;

            // Their ragdolled bodies to be dealt with: a carried one is let go of, the rest are put away.
            foreach (RagdollGrabbableObject r in Object.FindObjectsOfType<RagdollGrabbableObject>())
            {
                // Only bodies belonging to this player index are handled.
                if (r == null || r.ragdoll == null || r.ragdoll.playerObjectId != i) continue;
                if (r.isHeld && r.playerHeldBy != null)
                    r.playerHeldBy.DropAllHeldItems();
                // Only the server may despawn network objects; clients leave that to replication.
                if (s.IsServer && r.NetworkObject != null && r.NetworkObject.IsSpawned)
                    r.NetworkObject.Despawn();
            }
            // Any leftover body objects of theirs go too.
            foreach (DeadBodyInfo d in Object.FindObjectsOfType<DeadBodyInfo>(true))
                if (d != null && d.playerObjectId == i) Object.Destroy(d.gameObject);

            // Back on their feet slate: no body, not dead.
            p.deadBody = null;
            p.ResetPlayerBloodObjects();
            p.isClimbingLadder = false;
            p.clampLooking = false;
            p.inVehicleAnimation = false;
            p.overridePoisonValue = false;
            p.disableMoveInput = false;
            p.ResetZAndXRotation();
            p.thisController.enabled = true;
            p.health = 100;
            p.hasBeenCriticallyInjured = false;
            p.disableLookInput = false;
            p.disableInteract = false;
            p.nightVisionRadar.enabled = false;
            p.isPlayerDead = false;
            p.enemyWaitingForBodyRagdoll = null;
            p.isPlayerControlled = true;
            p.isInElevator = true;
            p.isInHangarShipRoom = true;
            p.isInsideFactory = false;
            p.parentedToElevatorLastFrame = false;
            p.overrideGameOverSpectatePivot = null;
            // Teleport goes to the player's ship spawn point, matching the isInElevator and
            // isInHangarShipRoom flags set just above.
            p.TeleportPlayer(s.GetPlayerSpawnPosition(i, false));
            p.setPositionOfDeadPlayer = false;
            // The model is turned back on for this player's object; the ordering puts it after the
            // teleport so it appears in the ship.
            p.DisablePlayerModel(s.allPlayerObjects[i], true, true);
            p.helmetLight.enabled = false;
            p.Crouch(false);
            p.criticallyInjured = false;
            if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", false);
            p.bleedingHeavily = false;
            p.activatingItem = false;
            p.twoHanded = false;
            p.inShockingMinigame = false;
            p.inSpecialInteractAnimation = false;
            p.freeRotationInInteractAnimation = false;
            p.disableSyncInAnimation = false;
            p.inAnimationWithEnemy = null;
            p.holdingWalkieTalkie = false;
            p.speakingToWalkieTalkie = false;
            p.isSinking = false;
            p.isUnderwater = false;
            p.sinkingValue = 0;
            p.statusEffectAudio.Stop();
            p.DisableJetpackControlsLocally();
            p.mapRadarDotAnimator.SetBool("dead", false);
            p.externalForceAutoFade = Vector3.zero;
            // Carry weight 1 is the empty-handed baseline, in step with the dropped items.
            p.carryWeight = 1f;
            p.voiceMuffledByEnemy = false;
            // Normal pitch for their voice again.
            if (SoundManager.Instance != null)
            {
                SoundManager.Instance.playerVoicePitchTargets[i] = 1f;
                SoundManager.Instance.SetPlayerPitch(1f, i);
            }
            // Count them among the living again.
            s.livingPlayers++;
            s.allPlayersDead = false;
            // Camera, audio listener and HUD are local, so only the revived player's own client
            // resets them.
            if (p.IsOwner)
            {
                HUDManager h = HUDManager.Instance;
                // 100 here is full health, which hides the visor cracks.
                h.SetCracksOnVisor(100f);
                h.gasHelmetAnimator.SetBool("gasEmitting", false);
                p.hasBegunSpectating = false;
                // The spectate and end-game-early UI is cleared by hand.
                h.RemoveSpectateUI();
                h.spectatingPlayerText.text = "";
                h.holdButtonToEndGameEarlyText.text = "";
                h.holdButtonToEndGameEarlyVotesText.text = "";
                h.holdButtonToEndGameEarlyMeter.gameObject.SetActive(false);
                p.hinderedMultiplier = 1f;
                p.isMovementHindered = 0;
                p.sourcesCausingSinking = 0;
                p.reverbPreset = s.shipReverb;
                p.spectatedPlayerScript = null;
                h.audioListenerLowPass.enabled = false;
                h.cadaverFilter = 0f;
                // The spectate camera leaves game-over mode before the camera switch, so the
                // gameplay camera takes over cleanly.
                s.SetSpectateCameraToGameOverMode(false, p);
                s.SwitchCamera(p.gameplayCamera);
                p.ChangeAudioListenerToObject(p.gameplayCamera.gameObject);
                h.HideHUD(false);
                h.UpdateHealthUI(100, false);
            }
            Revived++;
            HUDManager.Instance?.AddChatMessage(p.playerUsername + " is back in the ship.");
            Plugin.Log.LogInfo($"[respawn] {p.playerUsername} revived (living {s.livingPlayers})");
        }
    }
}
