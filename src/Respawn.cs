using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalMinecraft;

/// <summary>Dead players come back at the ship, during the day, without returning to orbit
/// for a new body.</summary>
public static class Respawn
{
    public static int Revived;

    /// <summary>Null on success, otherwise the reason the player cannot be brought back.</summary>
    public static string ServerRespawn(GameNetcodeStuff.PlayerControllerB t)
    {
        var round = StartOfRound.Instance;
        if (round == null || t == null) return "No such player.";
        if (!t.isPlayerDead) return t.playerUsername + " is alive.";
        if (round.inShipPhase || !round.shipHasLanded) return "In orbit everyone's back anyway.";
        if (round.shipIsLeaving) return "The ship is leaving.";
        // Apply later uses this id as an index into allPlayerScripts.
        BlockNet.ServerRespawn((int)t.playerClientId);
        return null;
    }

    public static void Apply(int i)
    {
        var round = StartOfRound.Instance;
        if (round == null || i < 0 || i >= round.allPlayerScripts.Length) return;
        var p = round.allPlayerScripts[i];
        // A second Apply for the same player does nothing, because isPlayerDead is cleared below;
        // livingPlayers therefore rises only once.
        if (p == null || !p.isPlayerDead) return;

        // Whatever became of their body, a ragdoll standing in for a player who is already back
        // goes: whoever holds it drops it, and the server despawns it.
        foreach (var rag in Object.FindObjectsOfType<RagdollGrabbableObject>())
        {
            if (rag == null || rag.ragdoll == null || rag.ragdoll.playerObjectId != i) continue;
            // The ragdoll is dropped first, so no holder is left carrying an object that is
            // despawned.
            if (rag.isHeld && rag.playerHeldBy != null)
                DropOnly(rag.playerHeldBy, rag);
            // Only the server despawns network objects; clients just let go.
            if (round.IsServer && rag.NetworkObject != null && rag.NetworkObject.IsSpawned) rag.NetworkObject.Despawn();
        }
        // Inactive bodies are included, so a hidden one is removed too.
        foreach (var bag in Object.FindObjectsOfType<DeadBodyInfo>(true))
            if (bag != null && bag.playerObjectId == i) Object.Destroy(bag.gameObject);
        p.deadBody = null;

        // Undo the state dying left behind: capsule, model, movement and interaction.
        p.ResetPlayerBloodObjects(true);
        p.isClimbingLadder = false;
        p.clampLooking = false;
        p.inVehicleAnimation = false;
        p.overridePoisonValue = false;
        p.disableMoveInput = false;
        p.ResetZAndXRotation();
        p.thisController.enabled = true;

        // Back to life, with nothing which happened on the way down carried over.
        p.health = 100;
        p.hasBeenCriticallyInjured = false;
        p.disableLookInput = p.disableInteract = false;
        p.nightVisionRadar.enabled = false;
        p.isPlayerDead = false;
        p.enemyWaitingForBodyRagdoll = null;
        p.isPlayerControlled = true;
        // The spawn position is inside the ship, so these flags match where the player ends up.
        p.isInElevator = true;
        p.isInHangarShipRoom = true;
        p.isInsideFactory = false;
        p.parentedToElevatorLastFrame = false;
        p.overrideGameOverSpectatePivot = null;
        // Back at their spawn spot in the ship.
        p.TeleportPlayer(round.GetPlayerSpawnPosition(i));
        p.setPositionOfDeadPlayer = false;
        p.DisablePlayerModel(round.allPlayerObjects[i], enable: true, disableLocalArms: true);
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
        p.isSinking = p.isUnderwater = false;
        p.sinkingValue = 0f;
        p.statusEffectAudio.Stop();
        p.DisableJetpackControlsLocally();
        p.mapRadarDotAnimator.SetBool("dead", false);
        p.externalForceAutoFade = Vector3.zero;
        p.carryWeight = 1f;
        p.voiceMuffledByEnemy = false;
        if (SoundManager.Instance != null)
        {
            // Death lowers the pitch over time; without this they'd keep the deep voice.
            SoundManager.Instance.playerVoicePitchTargets[i] = 1f;
            SoundManager.Instance.SetPlayerPitch(1f, i);
        }
        // Counting the player as living again keeps the all-dead end of round from firing.
        round.livingPlayers++;
        round.allPlayersDead = false;
        if (p.IsOwner) // this client's own local controller: spectate UI off, camera and HUD back
        {
            var hud = HUDManager.Instance;
            hud.SetCracksOnVisor(100f);
            hud.gasHelmetAnimator.SetBool("gasEmitting", false);
            p.hasBegunSpectating = false;
            hud.RemoveSpectateUI();
            hud.spectatingPlayerText.text = "";
            hud.holdButtonToEndGameEarlyText.text = "";
            hud.holdButtonToEndGameEarlyVotesText.text = "";
            hud.holdButtonToEndGameEarlyMeter.gameObject.SetActive(false);
            p.hinderedMultiplier = 1f;
            p.isMovementHindered = 0;
            p.sourcesCausingSinking = 0;
            p.reverbPreset = round.shipReverb;
            p.spectatedPlayerScript = null;
            hud.audioListenerLowPass.enabled = false;
            hud.cadaverFilter = 0f;
            round.SetSpectateCameraToGameOverMode(false, p);
            round.SwitchCamera(p.gameplayCamera);
            p.ChangeAudioListenerToObject(p.gameplayCamera.gameObject);
            hud.HideHUD(false);
            hud.UpdateHealthUI(100, false);
        }

        Revived++;
        // Every client that runs Apply posts this line in its own chat.
        HUDManager.Instance?.AddChatMessage(p.playerUsername + " is back in the ship.", "");
        Plugin.Log.LogInfo($"[respawn] {p.playerUsername} revived (living {round.livingPlayers})");
    }

    /// <summary>The holder lets go of this one item locally; the rest of their inventory stays.</summary>
    private static void DropOnly(GameNetcodeStuff.PlayerControllerB holder, GrabbableObject item)
    {
        for (int s = 0; s < holder.ItemSlots.Length; s++)
        {
            if (holder.ItemSlots[s] != item) continue;
            holder.ItemSlots[s] = null;
            if (holder.IsOwner && HUDManager.Instance != null) HUDManager.Instance.itemSlotIcons[s].enabled = false;
        }
        if (holder.currentlyHeldObjectServer == item)
        {
            holder.currentlyHeldObjectServer = null;
            holder.currentlyHeldObject = null;
            holder.isHoldingObject = false;
            holder.twoHanded = false;
            holder.twoHandedAnimation = false;
            if (holder.IsOwner && HUDManager.Instance != null) HUDManager.Instance.holdingTwoHandedItem.enabled = false;
        }
        holder.carryWeight = Mathf.Clamp(holder.carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
        item.parentObject = null;
        item.heldByPlayerOnServer = false;
        item.EnablePhysics(true);
        item.DiscardItem();
        item.playerHeldBy = null;
        item.isHeld = false;
        item.isPocketed = false;
    }

}
