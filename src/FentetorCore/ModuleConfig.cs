using BepInEx.Configuration;

namespace FentetorCore;

/// <summary>A plugin's settings file, with every section named after the plugin: "Planting Tools - General".</summary>
public class ModuleConfig
{
  readonly string _name;

  public ModuleConfig(ConfigFile file, string name)
  {
    File = file;
    _name = name;
  }

  public ConfigFile File { get; }

  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
    File.Bind(_name + " - " + section, key, defaultValue, description);

  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) =>
    File.Bind(_name + " - " + section, key, defaultValue, description);
}
