using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace LethalMinecraft
{
    /// <summary>
    /// The mod's own key bindings, rebindable in the game's controls menu through the input-utils
    /// library.
    /// </summary>
    public class ModKeys : LcInputActions
    {
        [InputAction("<Keyboard>/1", Name = "Hotbar 1")] public InputAction Hotbar1 { get; set; }
        [InputAction("<Keyboard>/2", Name = "Hotbar 2")] public InputAction Hotbar2 { get; set; }
        [InputAction("<Keyboard>/3", Name = "Hotbar 3")] public InputAction Hotbar3 { get; set; }
        [InputAction("<Keyboard>/4", Name = "Hotbar 4")] public InputAction Hotbar4 { get; set; }
        [InputAction("<Keyboard>/5", Name = "Hotbar 5")] public InputAction Hotbar5 { get; set; }
        [InputAction("<Keyboard>/6", Name = "Hotbar 6")] public InputAction Hotbar6 { get; set; }
        [InputAction("<Keyboard>/7", Name = "Hotbar 7")] public InputAction Hotbar7 { get; set; }
        [InputAction("<Keyboard>/8", Name = "Hotbar 8")] public InputAction Hotbar8 { get; set; }
        [InputAction("<Keyboard>/9", Name = "Hotbar 9")] public InputAction Hotbar9 { get; set; }
        [InputAction("<Keyboard>/tab", Name = "Inventory")] public InputAction InventoryKey { get; set; }

        static ModKeys keys;
        static InputAction[] hotbar;

        // The bindings are made on first use.
        static ModKeys Keys => keys ??= new ModKeys();

        /// <summary>Hotbar slots 1-9.</summary>
        public static InputAction[] Hotbar => hotbar ??= new[] { Keys.Hotbar1, Keys.Hotbar2, Keys.Hotbar3, Keys.Hotbar4, Keys.Hotbar5, Keys.Hotbar6, Keys.Hotbar7, Keys.Hotbar8, Keys.Hotbar9 };

        /// <summary>Opens the player's own screen: the 2x2 crafting grid, or the creative tabs.</summary>
        public static InputAction Inventory => Keys.InventoryKey;
    }
}
