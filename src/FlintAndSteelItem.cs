using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalMinecraft;

// Flint and steel: a strike plays the ignite sound and, when a block is targeted,
// asks for it to be set on fire.
public class FlintAndSteelItem : ToolItem
{
    /// <summary>
    /// For example, a multiplier of 0.5 gives 32 uses and 0.001 still gives 1. The value is 0 when
    /// tool durability is off.
    /// </summary>
    public override int MaxUses =>
        Balance.ToolDurability ? Mathf.Max(1, Mathf.RoundToInt(64 * Balance.DurabilityMultiplier)) : 0;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public void Strike(BlockKey target, bool hasTarget)
    {
        Sounds.Play("ignite", transform.position, 0.8f, Random.Range(0.9f, 1.1f), 24f);
        // The sound plays even when no block is targeted.
        if (hasTarget) BlockNet.RequestIgnite(target);
    }
}
