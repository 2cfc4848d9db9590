// Stand-in for the BepInEx 6 IL2CPP loader, written for this project: one config setting.
using System;
using System.Globalization;

namespace BepInEx.Configuration;

/// <summary>The untyped part of a setting: where it lives and how it reads and writes as text.</summary>
public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
    {
        ConfigFile = configFile;
        Section = section;
        Key = key;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public string Section { get; }
    public string Key { get; }
    public string Description { get; }
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; }

    /// <summary>The value as it is written in the file.</summary>
    public string GetSerializedValue() => ToText(BoxedValue);

    internal static bool IsSupported(Type type) =>
        type == typeof(int) || type == typeof(float) || type == typeof(bool) || type == typeof(string) || type.IsEnum;

    internal static string ToText(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        int i => i.ToString(CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>Parses a stored value; false when it does not read as the type.</summary>
    internal static bool TryParse(Type type, string text, out object value)
    {
        value = null;
        text = text?.Trim() ?? "";
        if (type == typeof(string)) { value = text; return true; }
        if (type == typeof(bool) && bool.TryParse(text, out bool b)) { value = b; return true; }
        if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) { value = i; return true; }
        if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) { value = f; return true; }
        if (type.IsEnum && text.Length > 0 && Enum.TryParse(type, text, true, out object e)) { value = e; return true; }
        return false;
    }
}

/// <summary>A typed setting. Setting Value saves the whole file at once.</summary>
public class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, T value, string description)
        : base(configFile, section, key, description)
    {
        DefaultValue = defaultValue;
        this.value = value;
    }

    public T DefaultValue { get; }

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            ConfigFile.Save();
        }
    }

    public override Type SettingType => typeof(T);
    public override object BoxedValue => value;

    public override string ToString() => $"{Section}.{Key} = {GetSerializedValue()}";
}
