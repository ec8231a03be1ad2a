// Replacement of BepInEx's ConfigEntryBase and ConfigEntry<T> (working).
using System;
using System.Text;

namespace BepInEx.Configuration;

public abstract partial class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
        catch (Exception e)
        {
            Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
        }
    }

    protected T ClampValue<T>(T value) =>
        Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    internal void WriteDescription(StringBuilder sb)
    {
        if (Description.Description.Length > 0)
            sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
        sb.AppendLine("# Setting type: " + SettingType.Name);
        sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null)
            sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum)
            sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
}

public sealed partial class ConfigEntry<T> : ConfigEntryBase
{
    T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        _value = ClampValue(defaultValue);
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            value = ClampValue(value);
            if (Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => _value;
        set => Value = (T)value;
    }
}
