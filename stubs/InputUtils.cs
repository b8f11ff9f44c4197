// Stand-in for the input-utils library (its Api namespace): mod key bindings.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public string KbmPath { get; }
        public string Name { get; set; }
        public InputActionType ActionType { get; set; } = InputActionType.Button;
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
    }

    // Creates an InputAction for each [InputAction] property of the subclass and enables it.
    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (var prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var attr = prop.GetCustomAttribute<InputActionAttribute>();
                if (attr == null || prop.PropertyType != typeof(InputAction)) continue;
                var action = new InputAction(attr.Name ?? prop.Name, attr.ActionType, attr.KbmPath);
                action.Enable();
                prop.SetValue(this, action);
            }
        }

        public bool Enabled => true;
    }
}
