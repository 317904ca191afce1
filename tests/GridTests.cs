/*
 * Each test passes a script of host commands to Host and checks the text the run prints: count
 * lines from show, centred messages, stamina and bag lines, and each listed plant with its
 * position. The commands give items, cultivate ground, select a plant, aim, press or hold keys,
 * change settings and run frames. The helpers turn that output into ordered lists, so one
 * assertion can follow the count from show to show. One test keeps its Host to read the config
 * file afterwards, and the last drives Planter directly.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PlantingTools;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Planting Tools' grid: planting, keys, lining up, fill, spot checks, preview, count, bush spacing, quitting.</summary>
public class GridTests
{
  /// <summary>
  /// This is the shared start: ground cultivated from -20 to 20 on both axes, so a default grid
  /// aimed near the origin lands on cultivated ground.
  /// </summary>
  const string Carrots = "give CarrotSeeds 100\ncultivate -20 -20 20 20\nselect sapling_carrot\n";
  const string Click = "press Mouse0\nframe 3\n";

  /// <summary>
  /// The part is escaped so the dots and parentheses of a position match literally, and each listed
  /// plant counts once.
  /// </summary>
  static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

  /// <summary>The count line of each show, in order.</summary>
  static string[] Counts(string output) => output.Split('\n').Where(l => l.StartsWith("count: ")).Select(l => l[7..].Trim()).ToArray();

  /// <summary>
  /// Key toggles print at TopLeft and are not picked up here. 18 is the length of the prefix.
  /// </summary>
  static string[] Messages(string output) => output.Split('\n').Where(l => l.StartsWith("message (Center): ")).Select(l => l[18..].Trim()).ToArray();

  [Fact]
  public void ClickPlantsTwoByTwoPayingForEachPlant()
  {
    var output = Host.Once(Carrots + "aim 5 5\nframe\n" + Click + "show\nlist 5 5 2");
    // One plant costs 5 stamina, 1 durability and one seed. From 100, four plants leave 80 and 96,
    // and the three in SeedsArePaidPerPlant leave 85 and 97.
    Assert.Contains("stamina 80, durability 96", output);
    Assert.Contains("bag: Cultivator 1, Carrot seeds 96", output);
    Assert.Contains("builds 4, farming raised 4", output);
    foreach (var at in new[] { "(5.00, 0.00, 5.00)", "(5.00, 0.00, 6.00)", "(6.00, 0.00, 5.00)", "(6.00, 0.00, 6.00)" })
      Assert.Contains($"sapling_carrot at {at} by me Healthy", output);
    Assert.Equal(4, Count(output, "sapling_carrot at"));
  }

  [Fact]
  public void KeysSwitchResizeAndSpaceKeepingTheTurn()
  {
    var output = Host.Once(Carrots + "aim 0 0\nframe\npress F8\nframe\npress F8\nframe\npress F10\nframe\npress F7\nframe\npress F7\nframe\n" +
      "hold LeftControl\npress RightArrow\nframe\npress UpArrow\nframe\nwheel 1\nframe 2\nshow\nrelease LeftControl\n" +
      "hold LeftAlt\nwheel 1\nframe 2\nshow\nrelease LeftAlt\n" + Click + "list 0 0 1.2");
    foreach (var message in new[] { "Planting grid off", "Planting grid on", "Line up with fields off", "Fill field on", "Fill field off" })
      Assert.Contains("message (TopLeft): " + message + "\n", output);
    // Control with the arrows and a wheel step grew the default grid to 4 x 4. Alt with one wheel
    // step then changed only the spacing, from 1.0 to 1.1 m, so both shows count 16.
    Assert.Equal(["4 x 4: 16 to plant", "4 x 4, 1.1 m apart: 16 to plant"], Counts(output));
    // Two wheel steps would have turned the grid 45 degrees; it stays along the world's axes.
    Assert.Contains("sapling_carrot at (0.00, 0.00, 1.10)", output);
    Assert.Contains("sapling_carrot at (1.10, 0.00,", output);
  }

  [Fact]
  public void GridLinesUpBesideCarrotsGrowingAwayFromThem()
  {
    var output = Host.Once(Carrots + "spawn sapling_carrot 5 5 planted\nspawn sapling_carrot 6 5 planted\n" +
      "aim 5.2 6.3\nframe\nshow\n" + Click + "aim 5.1 3.9\nframe\n" + Click + "list 5.5 5 3");
    Assert.Equal("2 x 2, lined up: 4 to plant", Counts(output)[0]);
    foreach (var z in new[] { 3, 4, 5, 6, 7 })
      Assert.Contains($"sapling_carrot at (6.00, 0.00, {z}.00)", output);
    // The two spawned carrots plus four from each click make five on each of x 5 and 6, z 3 to 7.
    // The first click grows up from z 6 and the second down from z 4, away from the existing row.
    Assert.Equal(10, Count(output, "sapling_carrot at (5.00") + Count(output, "sapling_carrot at (6.00"));
  }

  [Fact]
  public void FillPlantsTheWholePatch()
  {
    var output = Host.Once("give CarrotSeeds 100\ncultivate 0 0 3.4 2.4\nselect sapling_carrot\nset Planting Tools - General/Fill field=true\n" +
      "aim 1 1\nframe\nshow\n" + Click + "show\nlist 1.5 1 5");
    // The patch holds the 1 m lattice at x 0 to 3 and z 0 to 2. That is 4 times 3, or 12 plants,
    // which use 12 of the 100 seeds.
    Assert.Equal("Fill field: 12 to plant", Counts(output)[0]);
    Assert.Contains("bag: Cultivator 1, Carrot seeds 88", output);
    Assert.Equal(12, Count(output, "sapling_carrot at"));
    Assert.Contains("sapling_carrot at (3.00, 0.00, 2.00)", output);
  }

  [Fact]
  public void SpotsAreCountedByReasonAndBadClicksRefused()
  {
    var output = Host.Once("give CarrotSeeds 100\ngive TurnipSeeds 9\ncultivate -20 -20 300 20\nselect sapling_carrot\n" +
      "set Planting Tools - Grid/Rows=1\nset Planting Tools - Grid/Columns=6\n" +
      "aim -23 0\nframe\nshow\nselect sapling_turnip\naim 97 0\nframe\nshow\nselect sapling_carrot\naim 147 0\nframe\nshow\n" +
      "spawn BigRock 2 0\naim 0 0\nframe 11\nshow\nspawn wood_roof 12 0 y=3\naim 10 0\nframe 11\nshow\n" +
      "spawn guard_stone 30 0 other\naim 20 0\nframe 11\nshow\nspawn StartTemple 70 0\naim 60 0\nframe 11\nshow\n" +
      "aim 12 0\npress Mouse0\nframe\nset Planting Tools - Planting/All or nothing=true\naim -2 0\n" + Click +
      "set Planting Tools - Planting/All or nothing=false\nset Planting Tools - Planting/Only where it can grow=false\n" + Click + "list 0 0 4");
    // Each show uses six spots in a row from the aim. At -23 they run from -23 to -18, while the
    // ground is cultivated only from -20, so three are refused as not cultivated.
    Assert.Equal(["1 x 6: 3 to plant  3 not cultivated", "1 x 6: 3 to plant  3 wrong biome", "1 x 6: 3 to plant  3 too hot or cold",
      "1 x 6: 3 to plant  3 no room", "1 x 6: 1 to plant  5 no sun", "1 x 6: 1 to plant  5 blocked", "1 x 6: 1 to plant  5 blocked"], Counts(output));
    // Only where it can grow refuses a first spot under the roof; All or nothing the rock on the fourth spot.
    Assert.Equal(["No sun", "No space"], Messages(output));
    // With both off, the spots by the rock are planted too.
    Assert.Equal(6, Count(output, "sapling_carrot at"));
    Assert.Contains("sapling_carrot at (2.00, 0.00,", output);
  }

  [Fact]
  public void PreviewDrawsEachSpotByItsLook()
  {
    var output = Host.Once("give CarrotSeeds 3\ncultivate -20 -20 20 20\nselect sapling_carrot\nset Planting Tools - Grid/Columns=3\n" +
      "aim 0 0\nframe\nshow\npress Mouse0\nframe\nshow\naim 19 0\nframe\nshow");
    // The three shows see the 2 x 3 grid with seeds for only three, the same grid after the click,
    // and the grid at 19, whose column at x 21 is past the cultivated edge at 20. Each drawn line
    // counts the spots that share one look.
    const string drawn = "drawn: sapling_carrot x";
    Assert.Contains(drawn + "2 color RGBA(1.000, 1.000, 1.000, 1.000) glow RGBA(0.080, 0.300, 0.080", output);
    Assert.Contains(drawn + "3 color RGBA(1.000, 0.800, 0.200, 1.000)", output);
    Assert.Contains(drawn + "2 color RGBA(0.450, 0.450, 0.450, 1.000)", output);
    Assert.Contains(drawn + "2 color RGBA(1.000, 0.000, 0.000, 1.000)", output);
  }

  /// <summary>Layout: rows of columns, cut at the most per click; the count line and when it hides.</summary>
  [Fact]
  public void CountLineShowsTheGridAndHides()
  {
    var output = Host.Once(Carrots + "set Planting Tools - Grid/Columns=3\nset Planting Tools - Grid/Most plants per click=5\naim 0 0\nframe\nshow\n" +
      "press Mouse0\nframe\nshow\nframe 2\nlist 1 0 3\nset Planting Tools - Display/Show the count=false\nframe\nshow\n" +
      "set Planting Tools - Display/Show the count=true\naim 0 0 20\nframe\nshow");
    // Two rows of three make 6 spots, cut to 5 by the most per click, and the second show still
    // has four queued. The count then reads (none) while it is turned off, and again at the aim
    // with a third value of 20.
    Assert.Equal(["2 x 3: 5 to plant", "2 x 3: 5 to plant / planting: 4 left", "(none)", "(none)"], Counts(output));
    foreach (var at in new[] { "(0.00, 0.00, 1.00)", "(1.00, 0.00, 1.00)", "(2.00, 0.00," })
      Assert.Contains("sapling_carrot at " + at, output);
    Assert.Equal(5, Count(output, "sapling_carrot at"));
  }

  [Fact]
  public void BushesGetTheirOwnSpacing()
  {
    var host = new Host();
    var output = host.Run("give Raspberry 9\ngive Mushroom 9\nselect RaspberryBush\naim 0 0\nframe\n" + Click +
      "select Pickable_Mushroom\naim 10 0\nframe\nhold LeftAlt\nwheel 1\nframe\nrelease LeftAlt\n" + Click + "list");
    // The bush uses its own 1.5 m from the Bush spacing section, so its second row and column sit
    // at 1.5.
    Assert.Contains("RaspberryBush at (1.50, 0.00, 1.50)", output);
    Assert.Contains("Pickable_Mushroom at (10.60, 0.00, 0.60)", output);
    var file = host.Read("fentetor.valheim.plantingtools.cfg");
    Assert.Contains("[Planting Tools - Bush spacing]", file);
    // Line endings are normalised so the check holds for CRLF and LF files alike.
    foreach (var line in new[] { "RaspberryBush = 1.5", "BlueberryBush = 1.5", "Pickable_Mushroom = 0.6", "Pickable_Dandelion = 0.75", "Pickable_Branch = 1" })
      Assert.Contains(line + "\n", file.ReplaceLineEndings("\n"));
  }

  /// <summary>Queued plants are lined up with, count as being planted, and are all planted on quit.</summary>
  [Fact]
  public void QueuedPlantsAreFoundAndPlantedOnQuit()
  {
    var output = Host.Once(Carrots + "cultivate -20 -20 40 40\ngive CarrotSeeds 900\nset Planting Tools - Planting/Planting time per frame (ms)=0.5\n" +
      "set Planting Tools - Grid/Rows=30\nset Planting Tools - Grid/Columns=30\naim -10 -10\nframe\npress Mouse0\nframe 2\n" +
      "set Planting Tools - Grid/Rows=2\nset Planting Tools - Grid/Columns=2\naim 20.1 18.8\nframe\nshow\npress F10\naim 15 15\nframe\nshow\nquit\nlist");
    // 900 plants at 0.5 ms of planting per frame are still queued after two frames. How many are
    // left depends on timing, hence the \d+.
    var counts = Counts(output);
    Assert.Matches(@"^2 x 2, lined up: 4 to plant / planting: \d+ left$", counts[0]);
    // With lining up turned off by F10, the 2 x 2 at (15, 15) falls on queued spots, which count
    // as being planted rather than free.
    Assert.Matches(@"^2 x 2: 0 to plant  4 being planted / planting: \d+ left$", counts[1]);
    Assert.Equal(900, Count(output, "sapling_carrot at"));
  }

  [Fact]
  public void SnapTakesTheFieldsDirectionAndTheSpotNearestTheAim()
  {
    var output = Host.Once(Carrots + "spawn sapling_carrot 0 0 planted\nspawn sapling_carrot 0.924 0.383 planted\naim 0.2 1.1\nframe\n" + Click + "list");
    // The spawned pair sets the row direction (0.924, 0.383), turned about 22.5 degrees. In that
    // frame the aim is about 0.61 along and 0.94 across, so the grid starts at lattice point (1,
    // 1), which is (0.54, 1.31), and steps by (0.92, 0.38) and (-0.38, 0.92).
    foreach (var at in new[] { "(0.54, 0.00, 1.31)", "(1.46, 0.00, 1.69)", "(0.16, 0.00, 2.23)", "(1.08, 0.00, 2.61)" })
      Assert.Contains("sapling_carrot at " + at, output);
  }

  [Fact]
  public void SpacingFollowsTheKind()
  {
    var output = Host.Once("hold LeftAlt\nselect sapling_carrot\naim 0 0\nframe\nshow\nset Planting Tools - Grid/Tighter spacing=true\nframe\nshow\n" +
      "set Planting Tools - Grid/Extra crop spacing (m)=0.2\nframe\nshow\nselect Birch_Sapling\nframe\nshow");
    // Crops: twice the grow radius, or 1.1 times it and the stem's width, plus the extra; saplings 2.2 times it.
    Assert.Equal(["1.0", "0.65", "0.85", "3.3"], Counts(output).Select(c => Regex.Match(c, @", ([\d.]+) m apart").Groups[1].Value));
  }

  /// <summary>A first spot with several faults is refused for the first of ward, biome, ground, heat, cold, roof, room.</summary>
  [Fact]
  public void SpotChecksGoInOrder()
  {
    var output = Host.Once("give CarrotSeeds 9\ngive TurnipSeeds 9\ncultivate 40 -10 60 10\ncultivate 190 -10 210 10\n" +
      "spawn guard_stone 30 0 other\nspawn wood_roof 198 0 y=3\nspawn wood_roof 50 0 y=3\nspawn BigRock 51.2 0\n" +
      "select sapling_turnip\naim 30 0\nframe\npress Mouse0\nframe\naim 120 0\nframe\npress Mouse0\nframe\nselect sapling_carrot\n" +
      "aim 160 0\nframe\npress Mouse0\nframe\naim 198 0\nframe\npress Mouse0\nframe\naim 205 0\nframe\npress Mouse0\nframe\naim 50 0\nframe 11\npress Mouse0\nframe");
    // The turnip at 30 is both in the ward and uncultivated, so the ward is reported. The carrot
    // at 198 is under a roof yet reported too hot, and at 50 the roof is reported ahead of the
    // rock at 51.2.
    Assert.Equal(["Private zone", "Wrong biome", "Not cultivated", "Too hot", "Too cold", "No sun"], Messages(output));
  }

  [Fact]
  public void SeedsArePaidPerPlantAndShortSeedsPlantFewer()
  {
    var output = Host.Once("give CarrotSeeds 3\ncultivate -20 -20 20 20\nselect sapling_carrot\nset Planting Tools - Grid/Columns=3\n" +
      "set Planting Tools - Planting/All or nothing=true\naim 0 0\nframe\nshow\n" + Click +
      "set Planting Tools - Planting/All or nothing=false\n" + Click + "show\nlist");
    Assert.Equal("2 x 3: 3 to plant  3 no seeds", Counts(output)[0]);
    Assert.Equal(["Missing requirements", "Seeds for 3 of 6 plants"], Messages(output));
    // Three plants take 15 stamina, 3 durability and all three seeds, so only the cultivator is
    // left in the bag.
    Assert.Contains("stamina 85, durability 97\nbag: Cultivator 1\nbuilds 3, farming raised 3", output);
    Assert.Equal(3, Count(output, "sapling_carrot at"));
  }

  [Fact]
  public void FillStopsAtTheReachAndTheMost()
  {
    var output = Host.Once(Carrots + "set Planting Tools - General/Fill field=true\nset Planting Tools - General/Fill reach (m)=5\naim 0 0\nframe\nshow\n" +
      "set Planting Tools - Grid/Most plants per click=5\nframe\nshow\n");
    // Every spot of the 1 m lattice within 5 m of the aim: 81.
    Assert.Equal(["Fill field: 81 to plant", "Fill field: 5 to plant  more than the most plants per click"], Counts(output));
  }

  /// <summary>Queued plants are found again by their square, on either side of 0.</summary>
  [Fact]
  public void PlanterFindsQueuedPlantsAtNegativeCoordinates()
  {
    Planter.Add(null, new Vector3(-0.5f, 0f, -0.5f), Quaternion.identity);
    Planter.Add(null, new Vector3(2.2f, 0f, -1.2f), Quaternion.identity);
    Planter.Add(null, new Vector3(-3.5f, 0f, 4.5f), Quaternion.identity);
    // Each true probe lies within 0.3 m of a queued plant, at 0.28, 0.2 and 0.22 m. Each false one
    // is 2.4 or 1.0 m from the nearest.
    Assert.True(Planter.Near(new Vector3(-0.3f, 0f, -0.7f), 0.3f));
    Assert.True(Planter.Near(new Vector3(2.2f, 0f, -1.0f), 0.3f));
    Assert.True(Planter.Near(new Vector3(-3.3f, 0f, 4.6f), 0.3f));
    Assert.False(Planter.Near(new Vector3(2.2f, 0f, 1.2f), 0.3f));
    Assert.False(Planter.Near(new Vector3(-0.5f, 0f, 0.5f), 0.3f));
    Assert.True(Planter.Nearest(new Vector3(-1f, 0f, -1f), 1f, null, new Vector3(-1f, 0f, -1f), false, out var found, out _));
    Assert.Equal(new Vector3(-0.5f, 0f, -0.5f), found);
    Planter.Finish();
  }
}
