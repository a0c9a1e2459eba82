// Stand-in for LethalCompany InputUtils: its plugin entry, and an action for each [InputAction] property, built from its default binding.
using System;
using System.Reflection;
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompany InputUtils", "0.7.0")]
    public class LethalCompanyInputUtilsPlugin : BaseUnityPlugin { }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute(string kbmPath) : Attribute
    {
        public string KbmPath { get; } = kbmPath;
        public string Name { get; set; }
    }

    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            var map = new InputActionMap(GetType().Name);
            // Only the keyboard-and-mouse path becomes a binding in this stub, while the real
            // InputUtils also reads a gamepad path from the attribute.
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (p.GetCustomAttribute<InputActionAttribute>() is { } a)
                    p.SetValue(this, map.AddAction(a.Name ?? p.Name, InputActionType.Button, a.KbmPath));
        }
    }
}
