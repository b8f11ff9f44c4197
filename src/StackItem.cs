using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalMinecraft
{
    /// <summary>
    /// A stack of one item type: one object with a count. The count is the item's save data and
    /// travels to clients the same way; the type is fixed by the prefab.
    /// </summary>
    public class StackItem : GrabbableObject
    {
        /// <summary>Every stack alive in the world, for the merging scan.</summary>
        public static readonly HashSet<StackItem> Live = new HashSet<StackItem>();

        public string ItemKey;
        public int MaxStack = 64;
        public int Count;
        /// <summary>Set once the stack is emptied and on its way out.</summary>
        public bool Despawning;
        public float SpawnTime;
        /// <summary>Time before which this stack neither merges nor is picked up off the ground.</summary>
        public float NoMergeUntil;

        private void Awake() => SpawnFix.Clear(gameObject);

        public override void Start()
        {
            base.Start();
            SpawnTime = Time.time;
            Live.Add(this);
        }

        public override void OnDestroy()
        {
            Live.Remove(this);
            base.OnDestroy();
        }

        public override int GetItemDataToSave() => Count;

        public override void LoadItemSaveData(int saveData) => Count = saveData;

        /// <summary>Server: the new count, sent to everyone. An empty stack is removed when forceModel
        /// is set; otherwise it stays as an empty stack.</summary>
        public void ServerSetCount(int n, bool forceModel = false)
        {
            Count = Mathf.Max(0, n);
            if (Count == 0 && forceModel) { ServerDespawn(playerHeldBy); return; }
            BlockNet.ServerItemData(this);
            if (forceModel) Fireworks.ApplyModel(this);
        }

        /// <summary>Server: a player spends n of this stack.</summary>
        public void ServerUseUp(PlayerControllerB p, int n = 1)
        {
            if (Count - n > 0) { ServerSetCount(Count - n); return; }
            Count = 0;
            ServerDespawn(playerHeldBy ?? p);
        }

        private void ServerDespawn(PlayerControllerB holder)
        {
            if (Despawning) return;
            Despawning = true;
            Live.Remove(this);
            // A stack in someone's hands leaves through their slots; a loose one just goes.
            if (holder != null) BlockNet.ServerTakeHeld(this);
            else if (NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
            else Destroy(gameObject);
        }
    }
}
