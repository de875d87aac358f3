// Stand-in for the LethalConfig mod, the in-game settings menu: it records the items that plugins
// add to it; nothing is drawn. A button item's handler runs when Press() is called, as a click would.
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        /// <summary>Every item added, in order.</summary>
        public static readonly List<BaseConfigItem> Items = new List<BaseConfigItem>();

        public static void AddConfigItem(BaseConfigItem item) => Items.Add(item);
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public delegate void GenericButtonHandler();
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        /// <summary>The setting shown, or null for a button.</summary>
        public ConfigEntryBase Entry { get; }
        public bool RequiresRestart { get; }
        protected BaseConfigItem(ConfigEntryBase entry, bool requiresRestart)
        {
            Entry = entry;
            RequiresRestart = requiresRestart;
        }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> entry, bool requiresRestart) : base(entry, requiresRestart) { }
    }

    /// <summary>A slider over the entry's AcceptableValueRange.</summary>
    public class IntSliderConfigItem : BaseConfigItem
    {
        public IntSliderConfigItem(ConfigEntry<int> entry, bool requiresRestart) : base(entry, requiresRestart) { }
    }

    public class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> entry, bool requiresRestart) : base(entry, requiresRestart) { }
    }

    public class TextInputFieldConfigItem : BaseConfigItem
    {
        public TextInputFieldConfigItem(ConfigEntry<string> entry, bool requiresRestart) : base(entry, requiresRestart) { }
    }

    public class EnumDropDownConfigItem<T> : BaseConfigItem where T : System.Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> entry, bool requiresRestart) : base(entry, requiresRestart) { }
    }

    public class GenericButtonConfigItem : BaseConfigItem
    {
        public string Section { get; }
        public string Name { get; }
        public string Description { get; }
        public string ButtonText { get; }
        readonly GenericButtonHandler handler;

        public GenericButtonConfigItem(string section, string name, string description, string buttonText, GenericButtonHandler buttonHandler)
            : base(null, false)
        {
            Section = section;
            Name = name;
            Description = description;
            ButtonText = buttonText;
            handler = buttonHandler;
        }

        public void Press() => handler?.Invoke();
    }
}
