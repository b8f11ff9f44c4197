using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalMinecraft
{
    /// <summary>
    /// Gliding on elytra worn in the chest slot: jump while falling to open them, land to fold
    /// them. Each second of flight costs a use; broken elytra don't open.
    /// </summary>
    public class Elytra : MonoBehaviour
    {
        public static bool Gliding;

        public static int MaxUses => Balance.ToolDurability ? Mathf.Max(1, Mathf.RoundToInt(432 * Balance.DurabilityMultiplier)) : 0;

        private const float Sink = 2.5f, Speed = 9f;
        private float worn;

        private void Update()
        {
            PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
            string key = p != null ? Armor.Of(p.actualClientId)[1] : null;
            bool intact = ItemData.Is(key, "elytra") && (MaxUses == 0 || Enchants.UsesOf(ItemData.Of(key)) < MaxUses - 1);
            if (p == null || p.isPlayerDead || !intact || p.thisController.isGrounded) { Gliding = false; return; }
            if (!Gliding)
            {
                var kb = Keyboard.current;
                if (p.fallValue < -Sink && kb != null && kb.spaceKey.wasPressedThisFrame) Gliding = true;
                return;
            }
            // Looking down dives faster; the fall is held to a slow sink.
            Vector3 look = p.gameplayCamera.transform.forward;
            p.fallValue = Mathf.Max(p.fallValue, -Sink + look.y * Speed * 0.5f);
            p.fallValueUncapped = p.fallValue;
            p.thisController.Move(new Vector3(look.x, 0f, look.z) * (Speed * Time.deltaTime));
            if ((worn += Time.deltaTime) < 1f || MaxUses == 0) return;
            worn = 0f;
            var next = (string[])Armor.Of(p.actualClientId).Clone();
            int d = ItemData.Of(key);
            next[1] = ItemData.With(key, Enchants.Data(Enchants.UsesOf(d) + 1, Enchants.EnchOf(d)));
            Armor.SetOwn(p, next);
        }
    }
}
