using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

/// <summary>FentetorCore: each plugin's settings file; Planting Tools' copies of older settings files and Plant Easily switched off.</summary>
public class CoreTests
{
  const string Ours = "fentetor.valheim.plantingtools.cfg";
  const string PlantEasily = "advize.PlantEasily.cfg";
  const string World = "fentetor.valheim.world.cfg";
  const string Header = "## Settings file was created by plugin PlantEasily v2.0.0\n## Plugin GUID: advize.PlantEasily\n";

  /// <summary>The value of a setting in Planting Tools' file.</summary>
  static string Value(Host host, string key) =>
    Regex.Match(host.Read(Ours), "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline).Groups[1].Value;

  [Fact]
  public void SettingsAreWrittenBySectionAndReadBackClampedOnTheNextStart()
  {
    var host = new Host();
    host.Run("");
    var file = host.Read(Ours);
    Assert.Contains("[Planting Tools - Grid]", file);
    Assert.Contains("Rows = 2", file);
    Assert.Contains("[Plant Anything - Growing]", host.Read("fentetor.valheim.plantanything.cfg"));

    host.Put(Ours, file.Replace("Rows = 2", "Rows = 3").Replace("Columns = 2", "Columns = 0"));
    var output = host.Run("cultivate -5 -5 15 15\nselect sapling_carrot\naim 5 5\nframe\nshow");
    Assert.Contains("count: 3 x 1: ", output);
    Assert.Contains("Columns = 1", host.Read(Ours));
  }

  [Fact]
  public void PlantEasilysSettingsAreCopiedOnTheFirstStartOnly()
  {
    var host = new Host();
    host.Put(PlantEasily, Header + "\n[General]\n\n## Rows of the grid.\n# Setting type: Int32\n# Default value: 2\nRows = 5\n\nColumns = 3\n"
      + "EnableScatter = true\nPositionScatterRadius = 0.03\nRotationScatterAngle = 2\n\n[Harvesting]\nHarvestRadius = 6\n");
    var first = host.Run("set Planting Tools - Grid/Rows=4");
    Assert.Contains("Copied Plant Easily's settings (grid 5 x 3).", first);
    Assert.Equal(["4", "3", "0.03", "2", "6"], new[] { "Rows", "Columns", "Scatter (m)", "Tilt (degrees)", "Harvest radius (m)" }.Select(k => Value(host, k)));

    var next = host.Run("cultivate -5 -5 15 15\nselect sapling_carrot\naim 5 5\nframe\nshow");
    Assert.DoesNotContain("Copied", next);
    Assert.Contains("count: 4 x 3: ", next);
  }

  [Fact]
  public void PlantEasilysLinesAreReadBySectionAndValuesCopiedOnlyWhenTheyFit()
  {
    var host = new Host();
    host.Put(PlantEasily, Header + "\n[Controls]\n# EnableModKey = F6\nEnableModKey = F9\nEnableSnappingKey = F11 + LeftShift\n"
      + "IncreaseXKey = None\nDecreaseXKey=Keypad4\nKeyboardModifierKey = RightShift\nKeyboardHarvestModifierKey = LeftAlt\n"
      + "\n[General]\nRows = 4\nRows = 6\nColumns = three\nthis line has no value\n= 7\nModActive = false\nSnapActive = maybe\n"
      + "EnableScatter = false\nPositionScatterRadius = 0.3\n\n[Difficulty]\nUseStamina = false\nRows = 9\n"
      + "\n[Harvesting]\nHarvestStyle = LikeResources\nReplantStyle = SelectedCrop\n"
      + "\n[Pickables]\nDefaultGridSpacing = 2\nRaspberryBush GridSpacing = 3\n");
    Assert.Contains("Copied Plant Easily's settings (grid 6 x 2).", host.Run(""));
    var expected = new Dictionary<string, string>
    {
      // Comments skipped, '=' without spaces taken, key combinations and None not copied.
      ["Toggle key"] = "F9", ["Snap key"] = "F10", ["More columns"] = "RightArrow", ["Fewer columns"] = "Keypad4",
      // Modifiers by their ending, the harvest key through Harvest.Copy.
      ["Size keys modifier"] = "Shift", ["Harvest key"] = "Alt", ["Same kind only"] = "true", ["Replant with"] = "SelectedCrop",
      // The last of a repeated key, a key of another section not taken, bad values leave the setting as it was.
      ["Rows"] = "6", ["Columns"] = "2", ["Grid on"] = "false", ["Line up with fields"] = "true", ["Use stamina"] = "false",
      // Scatter off: scatter not copied; the default bush spacing and a bush's own spacing.
      ["Scatter (m)"] = "0", ["Bush spacing (m)"] = "2", ["RaspberryBush"] = "3",
    };
    foreach (var (key, value) in expected)
      Assert.True(Value(host, key) == value, $"{key} = {Value(host, key)}, expected {value}");
  }

  [Fact]
  public void WorldAndPerformancesSettingsAreCopiedOnTheFirstStartOnly()
  {
    var host = new Host();
    host.Put(World, "[Planting Tools - Grid]\n\n## Rows of plants (away from you).\n# Setting type: Int32\nRows = 6\n\n[Planting Tools - Harvest]\nHarvest key = LeftControl\n");
    var first = host.Run("set Planting Tools - Grid/Rows=4");
    Assert.Contains("Copied 2 setting(s) from World and Performance.", first);
    Assert.Equal("Ctrl", Value(host, "Harvest key"));

    var next = host.Run("");
    Assert.DoesNotContain("Copied", next);
    Assert.Equal("4", Value(host, "Rows"));
  }

  [Fact]
  public void WorldAndPerformancesLinesAreMatchedBySectionAndName()
  {
    var host = new Host();
    host.Put(World, "## Plugin GUID: fentetor.valheim.world\n\n[Planting Tools - Grid]\n# Rows = 9\nRows = 6\nColumns=9\nTighter spacing = true\n"
      + "\n[Planting Tools - Harvest]\nReplant key = Alt\nHarvest key = RightAlt\nHarvest radius (m) = 50\n"
      + "\n[Planting Tools - Keys]\nSize keys modifier = LeftShift\nMouse wheel modifier = Space\n\n[World - General]\nColumns = 8\n"
      + "\n[Planting Tools - Bush spacing]\nRaspberryBush = 3\n");
    // Rows, Tighter spacing, Harvest key, Harvest radius, Size keys modifier, a bush's spacing not bound yet.
    Assert.Contains("Copied 6 setting(s) from World and Performance.", host.Run(""));
    var expected = new Dictionary<string, string>
    {
      // Comments skipped; only " = " splits, so "Columns=9" is not taken, nor another section's Columns.
      ["Rows"] = "6", ["Columns"] = "2", ["Tighter spacing"] = "true",
      // The replant key not copied, modifiers by their ending, an unknown one skipped, a value out of range clamped.
      ["Replant key"] = "Ctrl", ["Harvest key"] = "Alt", ["Size keys modifier"] = "Shift", ["Mouse wheel modifier"] = "Ctrl",
      ["Harvest radius (m)"] = "20", ["RaspberryBush"] = "3",
    };
    foreach (var (key, value) in expected)
      Assert.True(Value(host, key) == value, $"{key} = {Value(host, key)}, expected {value}");
  }

  [Fact]
  public void PlantEasilyLoadedBesideIsSwitchedOffAtStart()
  {
    var output = Host.Once("give CarrotSeeds 10\ncultivate -5 -5 15 15\nselect sapling_carrot\naim 5 5\nframe\npress Mouse0\nframe 3\nshow", "--plant-easily");
    Assert.Contains("Loading [PlantEasily 2.0.0]", output);
    Assert.Contains("[Warning:Planting Tools] Plant Easily is switched off: Planting Tools does what it did.", output);
    Assert.Contains("builds 4", output);
    Assert.DoesNotContain("Plant Easily: planting its own grid", output);
  }
}
