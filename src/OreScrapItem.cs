using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Mined ore scrap. Q to throw.
public class OreScrapItem : GrabbableObject
{
    public override void EquipItem()
    {
        base.EquipItem();
        QKey.InHand(this, true);
    }

    public override void PocketItem()
    {
        base.PocketItem();
        QKey.InHand(this, false);
    }

    public override void DiscardItem()
    {
        QKey.InHand(this, false);
        base.DiscardItem();
    }

    public override void ItemInteractLeftRight(bool right)
    {
        base.ItemInteractLeftRight(right);
        if (!right && QKey.CanThrow(this))
            playerHeldBy.DiscardHeldObject();
    }

    private void Awake() => SpawnFix.Clear(gameObject);

    public override void Start()
    {
        base.Start();
        // A value left pending for this object becomes its scrap value; a positive
        // one also counts toward the level's total.
        if (BlockNet.PendingScrap.TryGetValue(NetworkObjectId, out int value))
        {
            // Removed on first read, so each object id takes its pending value once.
            BlockNet.PendingScrap.Remove(NetworkObjectId);
            // The scrap value uses the magnitude and the sign only gates the level total, so -30
            // gives a value of 30 without raising the total.
            SetScrapValue(Mathf.Abs(value));
            // The total is skipped when no round manager exists.
            if (value > 0 && RoundManager.Instance != null)
                RoundManager.Instance.totalScrapValueInLevel += value;
        }
    }
}
