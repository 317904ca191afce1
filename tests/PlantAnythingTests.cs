/*
 * Tests Plant Anything's pieces, costs, growth rules and regrowth by running scripts through
 * Host.Once, then calls a few of its helpers directly. Run prepends One, so each click places a
 * single plant. Grow prefixes a Growing setting, and After cuts out what the nth run of a command
 * printed, up to the next prompt. Field loads plants that each stay back for one rule, so a test
 * can loosen the rules and read the status every plant shows.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Plant Anything: its jobs run from the example, then the rules they rest on.</summary>
public class PlantAnythingTests
{
  /// <summary>One plant a click, so that what is seen is the game's own placement.</summary>
  const string One = "set Planting Tools - Grid/Rows=1\nset Planting Tools - Grid/Columns=1\n";
  /// <summary>
  /// Prefix of a set command for a Growing setting; the setting's name and value follow.
  /// </summary>
  const string Grow = "set Plant Anything - Growing/";

  static string Run(string script) => Host.Once(One + script);

  /// <summary>The lines one command printed, up to the next command.</summary>
  static string After(string output, string command, int nth = 0) =>
    output.Split("> " + command + "\n")[nth + 1].Split("> ")[0];

  [Fact]
  public void PA1_WildPiecesArePlacedForTheirCostAndFloraAndDebrisGoAgainLive()
  {
    // Places a raspberry bush for one berry, then turns Flora and Debris off and places a second
    // bush at 8 5 without selecting again.
    var output = Run("pieces\ngive Raspberry 3\nselect RaspberryBush\naim 5 5\nframe\npress Mouse0\nframe\nlist\nshow\n" +
                     "set Plant Anything - Plants/Flora=false\nset Plant Anything - Plants/Debris=false\npieces\n" +
                     "aim 8 5\nframe\npress Mouse0\nframe\nlist 8 5 1");
    var before = After(output, "pieces");
    // The first listing shows each group with its cost and description: a berry bush, flora and
    // debris.
    Assert.Contains("piece: RaspberryBush \"Raspberry bush\": Raspberries x1. Grows back after picking.", before);
    Assert.Contains("piece: Bush01 \"Bush\": Wood x2. For looks.", before);
    Assert.Contains("piece: Pickable_Stone \"Stone\": Stone x1. Picked up, it comes back after a while.", before);
    Assert.Contains("RaspberryBush at (5.00, 0.00, 5.00) by me", output);
    // Three raspberries less the one the bush cost.
    Assert.Contains("bag: Cultivator 1, Raspberries 2", output);
    // With Flora and Debris off, Bush01, the branch and the stone leave the list, while the
    // raspberry bush stays.
    var after = After(output, "pieces", 1);
    Assert.Contains("piece: RaspberryBush ", after);
    Assert.DoesNotContain("Bush01", after);
    Assert.DoesNotContain("Pickable_Branch", after);
    Assert.DoesNotContain("Pickable_Stone", after);
    // The bush made anew stays selected.
    Assert.Contains("RaspberryBush at (8.00, 0.00, 5.00) by me", output);
  }

  [Fact]
  public void PA2_TheAutumnBirchSaplingIsTintedRegisteredAndGrowsIntoItsTree()
  {
    // The preview of the (default) grid draws the sapling's own material.
    var output = Host.Once("pieces\ngive BirchSeeds 2\nselect Autumn_Birch_Sapling\naim 5 5\nframe\nshow\n" +
                           "spawn Autumn_Birch_Sapling 20 0 planted\nwait 40\nlist 20 0 1\nwait 50\nlist 20 0 1");
    Assert.Contains("piece: Autumn_Birch_Sapling \"Autumn birch sapling\": Birch seeds x1. Grows into a tree.", output);
    // The preview draws Birch_Sapling once, in a tint.
    Assert.Contains("drawn: Birch_Sapling x1 color RGBA(1.000, 0.620, 0.280, 1.000)", output);
    // After a wait of 40 the sapling is still a Healthy sapling; after 50 more it has become
    // Birch1_aut on the same spot.
    Assert.Contains("Autumn_Birch_Sapling at (20.00, 0.00, 0.00) by me Healthy", After(output, "list 20 0 1"));
    Assert.Matches(@"^Birch1_aut at \(20\.00, 0\.00, 0\.00\) scale ", After(output, "list 20 0 1", 1));
  }

  [Fact]
  public void PA3_ExtraPlantablesAreAddedWithTheirCostAndBadOnesLeftOutWithAWarning()
  {
    // One good entry and two bad ones: each bad entry gets its own warning naming what it lacks,
    // and the good entry is still added.
    var output = Run("set Plant Anything - Plants/Extra plantables=BigRock:Stone:3, Nothing:Wood, Pickable_Carrot:Gold\n" +
                     "pieces\ngive Stone 5\nselect BigRock\naim 5 5\nframe\npress Mouse0\nframe\nlist\nshow");
    Assert.Contains("[Warning:Plant Anything] Extra plantables: \"Nothing:Wood\" left out (no prefab Nothing).", output);
    Assert.Contains("[Warning:Plant Anything] Extra plantables: \"Pickable_Carrot:Gold\" left out (no item Gold).", output);
    Assert.Contains("piece: BigRock \"BigRock\": Stone x3.", output);
    Assert.DoesNotContain("piece: Pickable_Carrot", output);
    Assert.Contains("BigRock at (5.00, 0.00, 5.00) by me", output);
    // Five stones less the 3 that BigRock costs.
    Assert.Contains("bag: Cultivator 1, Stone 2", output);
  }

  /// <summary>Loaded plants, each kept from growing by one rule, and a carrot with a rock 1.5 m off.</summary>
  const string Field = "cultivate 5 -5 260 5\nspawn sapling_turnip 120 0 planted\nspawn sapling_carrot 170 0 planted\n" +
                       "spawn sapling_carrot 250 0 planted\nspawn sapling_carrot 0 0 planted\nspawn sapling_carrot 10 0 planted\n" +
                       "spawn BigRock 12.5 0\nspawn Birch_Sapling 30 0 planted\nspawn BigRock 33 0\nspawn RaspberryBush 40 0 picked\nwait 0.2\n";

  [Fact]
  public void PA4_GrowthRulesChangeTheCultivatorsAndTheLoadedPlants()
  {
    // Loosens every rule that holds back a Field plant, then plants a carrot on ground that is not
    // cultivated.
    var output = Run(Field + Grow + "Any biome=true\n" + Grow + "Need shelter=false\n" + Grow + "Need cultivated ground=false\n" +
                     Grow + "Crop spacing (m)=3\n" + Grow + "Tree spacing (m)=3\n" + Grow + "Enemies attack=false\n" +
                     "wait 0.2\nlist\npieces\n" +
                     "give CarrotSeeds 1\nselect sapling_carrot\naim 0 20\nframe\npress Mouse0\nframe\nlist 0 20 1");
    var list = After(output, "list");
    // Biome, heat, cold and uncultivated ground no longer hold these plants back.
    Assert.Contains("sapling_turnip at (120.00, 0.00, 0.00) by me Healthy", list);
    Assert.Contains("sapling_carrot at (170.00, 0.00, 0.00) by me Healthy", list);
    Assert.Contains("sapling_carrot at (250.00, 0.00, 0.00) by me Healthy", list);
    Assert.Contains("sapling_carrot at (0.00, 0.00, 0.00) by me Healthy", list);
    // The carrot at 10 and the birch at 30 each have a BigRock near enough to stay NotEnoughSpace
    // with the spacing set to 3.
    Assert.Contains("sapling_carrot at (10.00, 0.00, 0.00) by me NotEnoughSpace", list);
    Assert.Contains("Birch_Sapling at (30.00, 0.00, 0.00) by me NotEnoughSpace", list);
    Assert.DoesNotContain("enemies go for it", list);
    // The piece text ends right after its description, so the changed rules add nothing to it.
    Assert.Contains("piece: sapling_carrot \"Carrot seedling\": Carrot seeds x1. Plant on cultivated ground.\n", output);
    // Not cultivated there: placed all the same.
    Assert.Contains("sapling_carrot at (0.00, 0.00, 20.00) by me", output);
  }

  [Fact]
  public void PA5_PickedBushesMushroomsFlowersAndBranchesComeBackAfterTheirMinutes()
  {
    // The bush starts picked, and the other three are picked with E; Regrow minutes is 30 and
    // Debris regrow minutes is 40.
    var output = Run("spawn RaspberryBush 0 0 picked\nspawn Pickable_Mushroom 3 0\nspawn Pickable_Dandelion 6 0\nspawn Pickable_Branch 9 0\n" +
                     Grow + "Regrow minutes=30\n" + Grow + "Debris regrow minutes=40\n" +
                     "aim 3 0\npress E\nframe\naim 6 0\npress E\nframe\naim 9 0\npress E\nframe\nwait 25\nlist\nwait 10\nlist\nwait 10\nlist");
    // After 25 all four are still hidden.
    Assert.Equal(4, Regex.Matches(After(output, "list"), " picked hidden").Count);
    // At 35 the bush, mushroom and flower are back at full size, but the branch, on the longer
    // debris time, is not; at 45 the branch is back too.
    var half = After(output, "list", 1);
    Assert.Contains("RaspberryBush at (0.00, 0.00, 0.00) shown at 1", half);
    Assert.Contains("Pickable_Mushroom at (3.00, 0.00, 0.00) shown at 1", half);
    Assert.Contains("Pickable_Dandelion at (6.00, 0.00, 0.00) shown at 1", half);
    Assert.Contains("Pickable_Branch at (9.00, 0.00, 0.00) picked hidden", half);
    Assert.Contains("Pickable_Branch at (9.00, 0.00, 0.00)\n", After(output, "list", 2));
  }

  [Fact]
  public void PA6_CropsGrowUnderARoofAndWithoutRoomWhenAllowedAndTreesWithIndoors()
  {
    // A roof 3 up covers the carrot at 0 and the birch at 1, and the carrot at 5 has a rock 1.5 m
    // off. Need sun and Need space are turned off.
    var output = Run("cultivate -10 -10 10 10\nspawn wood_roof 0 0 y=3\nspawn sapling_carrot 0 0 planted\nspawn Birch_Sapling 1 0 planted\n" +
                     "spawn sapling_carrot 5 0 planted\nspawn BigRock 6.5 0\n" + Grow + "Need sun=false\n" + Grow + "Need space=false\n" +
                     "wait 0.2\nlist\n" + Grow + "Indoors=true\nwait 0.2\nlist\nwait 90\nlist");
    var first = After(output, "list");
    Assert.Contains("sapling_carrot at (0.00, 0.00, 0.00) by me Healthy", first);
    Assert.Contains("sapling_carrot at (5.00, 0.00, 0.00) by me Healthy", first);
    // Both crops are Healthy, but the roofed birch stays NoSun until Indoors is on.
    Assert.Contains("Birch_Sapling at (1.00, 0.00, 0.00) by me NoSun", first);
    Assert.Contains("Birch_Sapling at (1.00, 0.00, 0.00) by me Healthy", After(output, "list", 1));
    var grown = After(output, "list", 2);
    Assert.Contains("Pickable_Carrot at (0.00, 0.00, 0.00)", grown);
    Assert.Contains("Pickable_Carrot at (5.00, 0.00, 0.00)", grown);
    // After 90 more all three have grown: two carrots and a Birch1.
    Assert.Contains("Birch1 at (1.00, 0.00, 0.00)", grown);
  }

  [Fact]
  public void PA7_HoverTellsWhenAPlantIsReadyAndAPickedBushIsBack()
  {
    var output = Run("cultivate -1 -1 1 1\n" + Grow + "Crop minutes=10\nspawn sapling_carrot 0 0 planted\nspawn RaspberryBush 5 0 picked\nframe\n" +
                 "aim 0 0\nhover\naim 5 0\nhover");
    // The 10 crop minutes read as 10 or 11, depending on the time that passes before the hover.
    Assert.Matches(@"hover: <color=#9be07a>Ready in 1[01] min</color>\n", output);
    Assert.Contains("hover: Raspberries\nhover: <color=#ffcf70>Back in 5 h 0 min</color>", output);
  }

  [Fact]
  public void PA8_APlantPlacedOnAFloorStaysThereAndTheTreeKeepsTheMark()
  {
    // The first birch on the floor is refused, and with Indoors on the second click places it. The
    // reloads check that the stays mark survives loading before and after the birch grows.
    var output = Run("spawn wood_floor 0 0 y=0.5\ngive BirchSeeds 2\nselect Birch_Sapling\naim 0 0 0.5\nframe\npress Mouse0\nframe\n" +
                     Grow + "Indoors=true\naim 0 0 0.5\nframe\npress Mouse0\nframe\nwait 1\nreload\nlist\nwait 90\nreload\nlist");
    Assert.Contains("message (Center): Invalid placement", output);
    Assert.Contains("Birch_Sapling at (0.00, 0.50, 0.00) by me Healthy stays", After(output, "list"));
    // The grown Birch1 keeps the mark and the floor height of 0.5.
    Assert.Matches(@"Birch1 at \(0\.00, 0\.50, 0\.00\) stays scale", After(output, "list", 1));
  }

  [Fact]
  public void PA9_APickedPlantedFlowerStaysSmallAndPickedDebrisIsHidden()
  {
    // Plants one dandelion, spawns a wild dandelion and a branch, picks all three, and lists
    // before and after a reload.
    var output = Run("give Dandelion 1\nselect Pickable_Dandelion\naim 0 0\nframe\npress Mouse0\nframe\nspawn Pickable_Dandelion 3 0\n" +
                     "spawn Pickable_Branch 6 0\naim 0 0\npress E\nframe\naim 3 0\npress E\nframe\naim 6 0\npress E\nframe\nlist\n" +
                     "reload\nlist\nwait 245\nlist\naim 0 0\npress E\nframe\nset Plant Anything - Display/Picked flowers visible=false\nwait 245\nlist");
    foreach (var list in new[] { After(output, "list"), After(output, "list", 1) })
    {
      // Only the planted flower stays in view when picked, at 0.35 of its size; the wild flower
      // and the branch are hidden.
      Assert.Contains("Pickable_Dandelion at (0.00, 0.00, -0.00) by me picked shown at 0.35", list);
      Assert.Contains("Pickable_Dandelion at (3.00, 0.00, 0.00) picked hidden", list);
      Assert.Contains("Pickable_Branch at (6.00, 0.00, 0.00) picked hidden", list);
    }
    // After 245 more, both the planted flower and the branch are back at full size.
    var back = After(output, "list", 2);
    Assert.Contains("Pickable_Dandelion at (0.00, 0.00, -0.00) by me shown at 1", back);
    Assert.Contains("Pickable_Branch at (6.00, 0.00, 0.00)\n", back);
    // Picked again, shown small; the setting off before it is back: it comes back full size.
    Assert.Contains("Pickable_Dandelion at (0.00, 0.00, -0.00) by me shown at 1", After(output, "list", 3));
  }

  [Fact]
  public void PA10_TheCultivatorRemovesPlantedPlantsButNotWildOnesNorInAnothersWard()
  {
    // Mouse1 is aimed at, in order, the placed bush, a wild bush, a planted bush in another's ward
    // and a planted carrot sapling.
    var output = Run("give Raspberry 5\nselect RaspberryBush\naim 0 0\nframe\npress Mouse0\nframe\nspawn RaspberryBush 3 0\n" +
                     "spawn RaspberryBush 30 0 planted\nspawn guard_stone 32 0 other\nspawn sapling_carrot 6 0 planted\n" +
                     "aim 0 0\npress Mouse1\nframe\naim 3 0\npress Mouse1\nframe\naim 30 0\npress Mouse1\nframe\naim 6 0\npress Mouse1\nframe\nlist\nshow");
    var list = After(output, "list");
    // The placed bush goes and drops one raspberry 0.5 up; the carrot sapling gives its seed back
    // the same way.
    Assert.Contains("Raspberry at (0.00, 0.50, -0.00) x1", list);
    Assert.DoesNotContain("RaspberryBush at (0.00", list);
    // The wild bush stays, and the bush in the ward stays with a Private zone message.
    Assert.Contains("RaspberryBush at (3.00, 0.00, 0.00) shown at 1", list);
    Assert.Contains("message (Center): Private zone", output);
    Assert.Contains("RaspberryBush at (30.00, 0.00, 0.00) by me shown at 1", list);
    Assert.Contains("CarrotSeeds at (6.00, 0.50, 0.00) x1", list);
    Assert.DoesNotContain("sapling_carrot", list);
    // 4 after placing one, and one picked from it before it went.
    Assert.Contains("bag: Cultivator 1, Raspberries 5", output);
  }

  [Fact]
  public void EachGroupCostsWhatItsRuleSaysAndOnlyRecoverableCostsComeBack()
  {
    // With Cost 3, removes a planted Autumn_Birch_Sapling and a Birch_Sapling and lists. Then it
    // turns Seeds back off, removes a planted bush and lists again.
    var output = Run("set Plant Anything - Plants/Cost=3\npieces\nspawn Autumn_Birch_Sapling 0 0 planted\nspawn Birch_Sapling 5 0 planted\n" +
                     "select Birch_Sapling\naim 0 0\npress Mouse1\nframe\naim 5 0\npress Mouse1\nframe\nlist\n" +
                     "set Plant Anything - Plants/Seeds back=false\nspawn RaspberryBush 10 0 planted\naim 10 0\npress Mouse1\nframe\nlist");
    // Berries, mushrooms and flowers: Cost x their own drop; flora, debris and saplings: their own items.
    foreach (var line in new[] { "RaspberryBush \"Raspberry bush\": Raspberries x3", "Pickable_Mushroom \"Mushrooms\": Mushroom x3",
               "Pickable_Dandelion \"Dandelion\": Dandelion x3", "Bush01 \"Bush\": Wood x2", "Pickable_Branch \"Branch\": Wood x5",
               "Autumn_Birch_Sapling \"Autumn birch sapling\": Birch seeds x1" })
      Assert.Contains("piece: " + line + ".", output);
    // A new sapling gives nothing back, the game's own its seeds; nothing comes back with Seeds back off.
    Assert.Equal("BirchSeeds at (5.00, 0.50, 0.00) x1\n", After(output, "list"));
    Assert.Equal(After(output, "list"), After(output, "list", 1));
  }

  [Fact]
  public void ExtraEntriesAreReadWithTheirAmountOrOneAndSkippedWhenIncomplete()
  {
    // Entries are split on both ; and , with spaces around them allowed.
    var output = Run("set Plant Anything - Plants/Extra plantables=BigRock:Stone; Birch1:Wood:-3,Pickable_Turnip:Turnip:many, Bush01, :Wood, Beehive:Honey:2\npieces");
    Assert.Contains("piece: BigRock \"BigRock\": Stone x1.", output);
    // A negative amount and one that is not a number both come out as 1.
    Assert.Contains("piece: Birch1 \"Birch1\": Wood x1.", output);
    Assert.Contains("piece: Pickable_Turnip \"Pickable_Turnip\": Turnip x1.", output);
    // A piece already is taken as it is, without the cost asked for.
    Assert.Contains("piece: Beehive \"Beehive\": .", output);
    // Without an item it is skipped quietly; with an item but no prefab it is left out with a warning.
    Assert.Single(Regex.Matches(output, "Warning"));
    Assert.Contains("Extra plantables: \":Wood\" left out (no prefab ).", output);
  }

  [Fact]
  public void SettingsBackToTheirDefaultsRestoreEveryValueAndQuittingTakesTheAddedPiecesAway()
  {
    // Each value in on is paired with the value at the same index in off.
    var on = new[] { "Any biome=true", "Need shelter=false", "Need cultivated ground=false", "Enemies attack=false", "Indoors=true",
                     "Crop spacing (m)=3", "Tree spacing (m)=3", "Crop minutes=1", "Tree minutes=1", "Regrow minutes=1" };
    var off = new[] { "Any biome=false", "Need shelter=true", "Need cultivated ground=true", "Enemies attack=true", "Indoors=false",
                      "Crop spacing (m)=0", "Tree spacing (m)=0", "Crop minutes=0", "Tree minutes=0", "Regrow minutes=0" };
    string Sets(string[] values) => string.Concat(values.Select(v => Grow + v + "\n"));
    // Sets every rule away from its default, raises Cost and waits. Then it sets all of them back
    // and reads pieces and loaded plants again, to compare with the first read; quit runs before
    // the last pieces.
    var output = Run(Field + "pieces\nlist\n" + Sets(on) + "set Plant Anything - Plants/Cost=2\nwait 0.2\n" + Sets(off) +
                     "set Plant Anything - Plants/Cost=1\nwait 0.2\npieces\nlist\naim 10 0\nhover\naim 40 0\nhover\nquit\npieces");
    Assert.Equal(After(output, "pieces"), After(output, "pieces", 1));
    Assert.Equal(After(output, "list"), After(output, "list", 1));
    foreach (var status in new[] { "(120.00, 0.00, 0.00) by me WrongBiome", "(170.00, 0.00, 0.00) by me TooHot",
               "(250.00, 0.00, 0.00) by me TooCold", "(0.00, 0.00, 0.00) by me NotCultivated", "(10.00, 0.00, 0.00) by me Healthy" })
      Assert.Contains(status, After(output, "list"));
    // Hovers over the Healthy carrot and the picked bush after the reset.
    Assert.Matches(@"Ready in 1 h \d+ min", output);
    Assert.Contains("Back in 5 h 0 min", output);
    // After quit only three pieces are still listed.
    Assert.Equal(3, Regex.Matches(After(output, "pieces", 2), "piece: ").Count);
  }

  [Fact]
  public void DurationsRoundUpToWholeMinutesAndShowHoursPastSixty()
  {
    // Seconds round up to whole minutes: 61 s is 2 min. 3541 s is 59 min and one second, which
    // rounds to 60 and shows as 1 h 0 min.
    Assert.Equal("less than a minute", PlantAnything.Growing.Duration(59));
    Assert.Equal("1 min", PlantAnything.Growing.Duration(60));
    Assert.Equal("2 min", PlantAnything.Growing.Duration(61));
    Assert.Equal("59 min", PlantAnything.Growing.Duration(3540));
    Assert.Equal("1 h 0 min", PlantAnything.Growing.Duration(3541));
    // 3700 s is about 61.7 min, rounded up to 62: 1 h 2 min.
    Assert.Equal("1 h 2 min", PlantAnything.Growing.Duration(3700));
  }

  [Fact]
  public void APlantIsATreeWhenAnyOfWhatItGrowsIntoIsOne()
  {
    static Plant Grows(params GameObject[] grown)
    {
      var plant = new GameObject("plant").AddComponent<Plant>();
      plant.m_grownPrefabs = grown;
      return plant;
    }
    var tree = new GameObject("tree");
    tree.AddComponent<TreeBase>();
    var crop = new GameObject("crop");
    // A null plant and a null entry among the grown prefabs are not trees; one TreeBase among the
    // grown prefabs is enough, whatever comes before it.
    Assert.False(PlantAnything.Plantables.IsTree(null));
    Assert.False(PlantAnything.Plantables.IsTree(Grows(null)));
    Assert.False(PlantAnything.Plantables.IsTree(Grows(crop)));
    Assert.True(PlantAnything.Plantables.IsTree(Grows(null, crop, tree)));
  }
}
