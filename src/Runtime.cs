/*
 * Builds and tears down the per-session runtime and handles hotbar keys. RuntimeWatch calls
 * Patches.EnsureRuntime every frame. Runtime's Awake attaches the gameplay and UI components to
 * its own object and resets the static state of many systems, so each instance starts clean. Start
 * registers networking: the server then loads ship persistence, a client waits a second and asks
 * for sync, and both report their parrot voice opt-out. HotbarInput turns nine slot keys into slot
 * switches using the same server RPC sequence as vanilla scrolling.
 */
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using LethalLib.Modules;
using Random = UnityEngine.Random;

namespace LethalMinecraft
{
    public class RuntimeWatch : MonoBehaviour
    {
        private void Update()
        {
            Patches.EnsureRuntime();
        }
    }

    public class Runtime : MonoBehaviour
    {
        /// <summary>
        /// Cleared only by the same instance, so a newer Runtime's reference survives an older one
        /// being destroyed.
        /// </summary>
        public static Runtime Instance;

        private void Awake()
        {
            Instance = this;
            gameObject.AddComponent<BlockWorld>();
            gameObject.AddComponent<Builder>();
            gameObject.AddComponent<Survival>();
            gameObject.AddComponent<McHud>();
            gameObject.AddComponent<CompanyBossBar>();
            gameObject.AddComponent<ClientEffects>();
            gameObject.AddComponent<HotbarInput>();
            gameObject.AddComponent<CraftingUI>();
            gameObject.AddComponent<ChestUI>();
            gameObject.AddComponent<FurnaceUI>();
            gameObject.AddComponent<BrewingUI>();
            gameObject.AddComponent<EnchantUI>();
            gameObject.AddComponent<SmithingUI>();
            gameObject.AddComponent<AnvilUI>();
            gameObject.AddComponent<LoomUI>();
            gameObject.AddComponent<TradeUI>();
            gameObject.AddComponent<BookUI>();
            gameObject.AddComponent<SignUI>();
            gameObject.AddComponent<CreativeUI>();
            gameObject.AddComponent<CreativeFlight>();
            gameObject.AddComponent<Elytra>();
            gameObject.AddComponent<NetherTravel>();
            gameObject.AddComponent<Potions>();
            gameObject.AddComponent<NameLabels>();
            gameObject.AddComponent<Unwedge>();
            gameObject.AddComponent<Inventory>();
            GameModes.Reset();
            Spectator.Reset();
            Advancements.ResetSession();
            Advancements.ResetServer();
            PetAI.ResetSession();
            Fishing.ResetAll();
            Potions.Clear();
            gameObject.AddComponent<EnderPearls>();
            Redstone.Reset();
            Crafting.Reset();
            Brewing.Reset();
            Fire.Reset();
            EnemyBlockBreaking.Reset();
            MoonNav.Reset();
            Farming.Reset();
            Armor.Reset();
            Storage.Reset();
            Books.Reset();
            Honeycomb.Reset();
            Hardcore.Reset();
            McHud.Revealed = false;
            McHud.ServerRevealed = false;
        }

        private IEnumerator Start()
        {
            BlockNet.Register();
            // Waits one frame after registering before sending or loading anything.
            yield return null;
            if (BlockNet.IsServer) ShipPersistence.Load();
            else { yield return new WaitForSeconds(1f); BlockNet.RequestSync(); }
            // Every player, the host too, tells the host whether parrots may repeat its voice.
            BlockNet.RequestParrotOptOut(Plugin.ParrotVoiceOptOut.Value);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            BlockNet.Unregister();
            Redstone.Reset();
        }
    }

    // hotbar slot switching, interaction gated like everything else
    public class HotbarInput : MonoBehaviour
    {
        /// <summary>
        /// -1 means no request; input callbacks only record the slot, and Update applies it in the
        /// frame loop.
        /// </summary>
        private int pending = -1;
        /// <summary>
        /// The delegates are kept so OnDestroy can unsubscribe the exact same instances.
        /// </summary>
        private readonly System.Action<InputAction.CallbackContext>[] handlers = new System.Action<InputAction.CallbackContext>[9];

        private void Awake()
        {
            for (int i = 0; i < 9; i++)
            {
                // The copy gives each lambda its own index; capturing i would give every handler
                // the loop's final value.
                int idx = i;
                // Ignored while CreativeUI.Searching, so typing digits does not switch slots.
                handlers[i] = _ => { if (!CreativeUI.Searching) pending = idx; };
                if (ModKeys.Hotbar[i] != null) ModKeys.Hotbar[i].performed += handlers[i];
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < 9; i++) if (ModKeys.Hotbar[i] != null) ModKeys.Hotbar[i].performed -= handlers[i];
        }

        private void Update()
        {
            if (pending < 0) return;
            // The request is consumed even when the checks below reject it.
            int slot = pending;
            pending = -1;
            PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
            Keyboard kb = Keyboard.current;
            if (p == null || !Builder.CanAct(p) || (kb != null && kb.shiftKey.isPressed) || p.twoHanded || p.activatingItem || p.throwingObject) return;
            if (slot >= p.ItemSlots.Length) return;
            SelectSlot(p, slot);
        }

        // vanilla slot switch flow: selection hands off through the server rpc and an animation
        // state cycle. changing currentItemSlot directly skips the rpc, so the switch never renders
        public static void SelectSlot(PlayerControllerB p, int target)
        {
            // Skips if the target is already selected or the last switch was under 0.05 s ago.
            if (p.currentItemSlot == target || p.timeSinceSwitchingSlots < 0.05f) return;
            int n = p.ItemSlots.Length;
            // The belt slot is counted as slot 0 for the first distance estimate.
            int cur = p.currentItemSlot == SlotSync.BeltSlot ? 0 : p.currentItemSlot;
            // Picks the shorter wrap-around direction, with ties going right. With n = 4, cur = 0
            // and target = 3: down = 3, up = 1, so it takes one step left.
            int down = ((target - cur) % n + n) % n;
            int up = n - down;
            bool right = down <= up;
            int steps = right ? down : up;
            if (p.currentItemSlot == SlotSync.BeltSlot) steps = 0;
            ShipBuildModeManager.Instance?.CancelBuildMode(true);
            p.playerBodyAnimator.SetBool("GrabValidated", false);
            // From the belt slot, one step right is taken first, then the route is recomputed from
            // the real slot.
            if (p.currentItemSlot == SlotSync.BeltSlot)
            {
                p.SwitchToItemSlot(p.NextItemSlot(true));
                p.SwitchItemSlotsServerRpc(true);
                cur = p.currentItemSlot;
                down = ((target - cur) % n + n) % n;
                up = n - down;
                right = down <= up;
                steps = right ? down : up;
            }
            for (int i = 0; i < steps; i++)
            {
                p.SwitchToItemSlot(p.NextItemSlot(right));
                // Each local step is paired with a server RPC so other clients follow the same
                // sequence.
                p.SwitchItemSlotsServerRpc(right);
            }
            if (p.currentlyHeldObjectServer != null)
                p.currentlyHeldObjectServer.gameObject.GetComponent<AudioSource>()?.PlayOneShot(p.currentlyHeldObjectServer.itemProperties.grabSFX, 0.6f);
            // Restarts the cooldown checked at the top.
            p.timeSinceSwitchingSlots = 0f;
        }
    }
}
