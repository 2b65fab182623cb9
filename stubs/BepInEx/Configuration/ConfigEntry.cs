// Stand-in for BepInEx's ConfigEntryBase / ConfigEntry<T>: one bound setting, clamped to its acceptable values;
// a change raises the entry's and the file's SettingChanged (and the file saves itself when SaveOnConfigSet).
using System;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            if (!TomlTypeConverter.CanConvert(settingType))
            {
                throw new ArgumentException("Type " + settingType + " is not supported by the config system");
            }
            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != settingType)
            {
                throw new ArgumentException("The acceptable values of " + definition + " are for "
                    + configDescription.AcceptableValues.ValueType + ", not " + settingType);
            }
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
            {
                return (T)Description.AcceptableValues.Clamp(value);
            }
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>Writes the comment lines that BepInEx puts above the "Key = Value" line.</summary>
        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                {
                    writer.WriteLine("## " + line);
                }
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                {
                    // The example uses the enum's first two names, while BepInEx always prints the
                    // same fixed example, Debug, Warning.
                    string[] two = Enum.GetNames(SettingType).Take(2).ToArray();
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. "
                        + string.Join(", ", two) + ")");
                }
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                // The entry's own event fires first, with EventArgs.Empty, while BepInEx raises it
                // from the file's SettingChanged and passes SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override string ToString()
        {
            return Definition + " = " + GetSerializedValue();
        }
    }
}
