using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace FentetorCore;

/// <summary>The base of every Fentetor plugin: its settings, first-time steps, patches, and the plugins it replaces.</summary>
public abstract class FentetorModule : BaseUnityPlugin
{
  ModuleConfig _config;
  Harmony _harmony;

  /// <summary>The plugin's settings, each section named "&lt;plugin name&gt; - &lt;section&gt;".</summary>
  public new ModuleConfig Config => _config ??= new ModuleConfig(base.Config, Info.Metadata.Name);

  /// <summary>
  /// True the first time this module asks with <paramref name="what"/>, false ever after: the keys asked are kept,
  /// one a line, in a file beside the module's settings.
  /// </summary>
  protected bool FirstTime(string what)
  {
    var path = Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".firsttime");
    if (File.Exists(path) && File.ReadLines(path).Contains(what))
      return false;
    File.AppendAllLines(path, [what]);
    return true;
  }

  /// <summary>Switches off a loaded plugin that this one replaces: its component goes and its patches are taken off.</summary>
  protected void SwitchOffReplaced(string guid, string name)
  {
    if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null)
      return;
    Destroy(info.Instance);
    new Harmony(guid).UnpatchAll(guid);
    Logger.LogWarning($"{name} is switched off: {Info.Metadata.Name} does what it did.");
  }

  /// <summary>Applies the Harmony patches of one class, under this module's GUID.</summary>
  protected void PatchModule(System.Type type)
  {
    _harmony ??= new Harmony(Info.Metadata.GUID);
    _harmony.CreateClassProcessor(type).Patch();
  }
}
