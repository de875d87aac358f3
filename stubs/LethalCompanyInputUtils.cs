// Stand-in for the LethalCompanyInputUtils mod: a subclass of LcInputActions declares InputAction
// properties with an [InputAction] attribute, and the base constructor fills each one with an
// action bound to the attribute's keyboard path.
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
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = p.GetCustomAttribute<InputActionAttribute>();
                if (a != null && p.PropertyType == typeof(InputAction))
                    p.SetValue(this, new InputAction(a.Name ?? p.Name, a.KbmPath));
            }
        }
    }
}
