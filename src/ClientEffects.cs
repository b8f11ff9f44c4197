using System.Linq;
using UnityEngine;

namespace LethalMinecraft;

/// <summary>
/// The local player's per-frame effects: standing in fire, sticking to honey, stepping up
/// stairs, the carved-pumpkin blur, the chat feed's fading, and the parrots' voice taps.
/// </summary>
public class ClientEffects : MonoBehaviour
{
    void Update()
    {
        McChat.Tick();
        ParrotVoices.Tick();
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null) return;
        Fire.ClientTick();
        HoneyFeet.Tick(p);
        StairsStep.Tick(p);
        var worn = Armor.Local;
        PumpkinBlur.Set(!p.isPlayerDead && worn != null && worn.Any(k => ItemData.Base(k) == "carved_pumpkin"));
    }
}
