using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// A tool with durability: its kind and tier, its uses spent and its packed enchantments, both
    /// kept in the one save integer.
    /// </summary>
    [HarmonyPatch]
    public class ToolItem : GrabbableObject
    {
        public string ItemKey;
        public ToolKind Kind;
        /// <summary>1 wood, 2 stone, 3 iron, 4 diamond, 5 netherite.</summary>
        public int Tier;
        /// <summary>Uses at a durability multiplier of 1; 0 for a tool that never wears.</summary>
        public int BaseUses;
        public int Used;
        public int Ench;

        public virtual int MaxUses =>
            Balance.ToolDurability && BaseUses > 0 ? Mathf.Max(1, Mathf.RoundToInt(BaseUses * Balance.DurabilityMultiplier)) : 0;

        private void Awake() => SpawnFix.Clear(gameObject);

        public override int GetItemDataToSave() => Enchants.Data(Used, Ench);

        public override void LoadItemSaveData(int saveData)
        {
            Used = Enchants.UsesOf(saveData);
            Ench = Enchants.EnchOf(saveData);
            Glint.ApplyModel(this);
        }

        /// <summary>The holder's swing at the live mob it aims at (on the enemy layer) nearer than max: a
        /// press hits it as the game's own melee weapons do. False when it aims at none.</summary>
        public bool Swing(PlayerControllerB p, bool press, float max)
        {
            var cam = p.gameplayCamera.transform;
            var mob = Physics.RaycastAll(cam.position, cam.forward, max, 1 << 19, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)
                .Select(h => h.collider.GetComponent<EnemyAICollisionDetect>()).FirstOrDefault(c => c != null && c.mainScript != null && !c.mainScript.isEnemyDead);
            if (mob != null && press) ((IHittable)mob).Hit(1, cam.forward, p, true, 1);
            return mob != null;
        }

        // Server: a sword wears a use for each hit its holder's swing deals (the swing's hit id).
        [HarmonyPatch(typeof(EnemyAI), "HitEnemy"), HarmonyPostfix]
        static void Hit(int force, PlayerControllerB playerWhoHit, int hitID)
        {
            if (BlockNet.IsServer && force > 0 && hitID == 1 && playerWhoHit != null && !GameModes.IsCreative(playerWhoHit)
                && playerWhoHit.currentlyHeldObjectServer is ToolItem { Kind: ToolKind.Sword } t) t.ServerUse();
        }

        /// <summary>Server: the tool is used n times. Unbreaking spares each use by chance; at its
        /// last use it breaks.</summary>
        public void ServerUse(int n = 1)
        {
            int max = MaxUses;
            if (max <= 0 || n <= 0) return;
            float chance = Enchants.WearChance(Enchants.Level(Ench, EnchKind.Unbreaking));
            int worn = 0;
            for (int i = 0; i < n; i++) if (Random.value < chance) worn++;
            if (worn == 0) return;
            Used += worn;
            if (Used < max) { BlockNet.ServerItemData(this); return; }
            var holder = playerHeldBy;
            Durability.Broke(this);
            // The host only destroys its own player's tool there; anyone else's goes from here.
            if (holder != null && holder != GameNetworkManager.Instance?.localPlayerController) BlockNet.ServerTakeHeld(this);
            else if (holder == null && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
        }
    }
}
