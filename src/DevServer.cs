using UnityEngine.InputSystem;

namespace LethalMinecraft
{
    public static class DevServer
    {
        /// <summary>The left mouse button is held down.</summary>
        public static bool LmbHeld => Mouse.current != null && Mouse.current.leftButton.isPressed;
    }
}
