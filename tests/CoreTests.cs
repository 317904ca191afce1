using Xunit;

namespace Tests;

/// <summary>FentetorCore: each plugin's settings file.</summary>
public class CoreTests
{
  [Fact]
  public void SettingsAreWrittenBySectionAndReadBackClampedOnTheNextStart()
  {
    var host = new Host();
    host.Run("");
    var file = host.Read("fentetor.valheim.plantingtools.cfg");
    Assert.Contains("[Planting Tools - Grid]", file);
    Assert.Contains("Rows = 2", file);
    Assert.Contains("[Plant Anything - Growing]", host.Read("fentetor.valheim.plantanything.cfg"));

    host.Put("fentetor.valheim.plantingtools.cfg", file.Replace("Rows = 2", "Rows = 3").Replace("Columns = 2", "Columns = 0"));
    var output = host.Run("cultivate -5 -5 15 15\nselect sapling_carrot\naim 5 5\nframe\nshow");
    Assert.Contains("count: 3 x 1: ", output);
    Assert.Contains("Columns = 1", host.Read("fentetor.valheim.plantingtools.cfg"));
  }
}
