/*
 * Checks harvesting around, replanting, hover hints and the seed supply. Most tests give Host.Once
 * a script of commands and search what it printed. Parts cuts that output into one piece per run
 * of a command, so an assertion sees a single listing or hover. The last two tests build a scene
 * in process: World resets the shared _root and binds Seeds, and Chest adds stocked containers
 * under it. Both call Seeds.Known after the chests exist and before Seeds.Available or Seeds.Take.
 * Plugin's static fields outlive a test, so the test that sets Running clears it again.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using FentetorCore;
using PlantingTools;
using UnityEngine;
using Xunit;

namespace CraftFromChests
{
  /// <summary>What Seeds looks for of Craft From Chests: whether it runs, and its range.</summary>
  public static class Plugin
  {
    /// <summary>
    /// Static, so a value set by one test is seen by every later one until it is reset.
    /// </summary>
    public static bool Running;
    /// <summary>
    /// Bound once, by the first World call through ??=, so every later test shares that entry and
    /// its default of 30.
    /// </summary>
    public static ConfigEntry<float> Range;
  }
}

namespace Tests
{
  /// <summary>Planting Tools: harvest around, replant, hints and seeds from chests (PT10 to PT13).</summary>
  public class HarvestTests
  {
    /// <summary>
    /// Script prefix that cultivates the square from -20 to 20 around the origin; tests that expect
    /// saplings to be placed start with it.
    /// </summary>
    const string Field = "cultivate -20 -20 20 20\n";
    /// <summary>
    /// Three carrots at (0,0), (1,0) and (0,1), close enough that one harvest around takes them all
    /// and prints Carrot 3.
    /// </summary>
    const string Three = "spawn Pickable_Carrot 0 0\nspawn Pickable_Carrot 1 0\nspawn Pickable_Carrot 0 1\n";

    /// <summary>
    /// Counts the sapling_&lt;crop&gt; lines in a listing; a listing with three replanted carrots
    /// gives 3.
    /// </summary>
    static int Saplings(string output, string crop = "carrot") => Regex.Matches(output, $"sapling_{crop} at").Count;

    /// <summary>What each run of the command printed, up to the next command.</summary>
    static string[] Parts(string output, string command) => output.Split("> " + command).Skip(1)
      .Select(p => string.Join("\n", p.Split('\n').Skip(1).TakeWhile(l => !l.StartsWith('>')))).ToArray();

    [Fact]
    public void HarvestAroundPicksEveryPickableAndFullHiveInTheRadius()
    {
      // The second hive is spawned after the 45 waited, so it is not full when E is pressed; the
      // carrot at z 3.5 lies outside the radius.
      var output = Host.Once(Three + """
        spawn Pickable_Turnip 1 1
        spawn RaspberryBush -1 0
        spawn Pickable_Mushroom -1 1
        spawn Beehive 2 -1
        wait 45
        spawn Beehive -2 1
        spawn Pickable_Carrot 0 3.5
        aim 0 0
        hold LeftShift
        press E
        frame
        show
        list
        """);
      // Honey 2 comes from the first hive alone, and skipping the second hive must not print its
      // empty message.
      foreach (var picked in new[] { "Carrot 3", "Turnip 1", "Raspberries 1", "Mushroom 1", "Honey 2" })
        Assert.Contains(picked, output);
      Assert.DoesNotContain("It's empty", output);
      var left = Parts(output, "list")[0];
      // The first listing after the harvest holds only the far carrot, so it has one Pickable_
      // line in all.
      Assert.Contains("Pickable_Carrot at (0.00, 0.00, 3.50)", left);
      Assert.Equal(1, Regex.Matches(left, "Pickable_").Count);
    }

    [Fact]
    public void SameKindOnlyAndAHeldRepeatWithinAFifthOfASecondPickNoOtherKind()
    {
      // After the first harvest around, E is held with the aim on the carrots at 10 and 11.
      var output = Host.Once(Three + """
        set Planting Tools - Harvest/Same kind only=true
        spawn Pickable_Turnip 1 1
        spawn Pickable_Carrot 10 0
        spawn Pickable_Carrot 11 0
        aim 0 0
        hold LeftShift
        press E
        frame
        aim 10 0
        hold E
        frame
        list
        frame 4
        list
        """);
      // The first listing, one frame into the hold, still shows both carrots; the second, four
      // frames on, shows neither. The turnip is never picked.
      var lists = Parts(output, "list");
      Assert.All(lists, l => Assert.Contains("Pickable_Turnip", l));
      Assert.Contains("Pickable_Carrot at (10.00, 0.00, 0.00)", lists[0]);
      Assert.Contains("Pickable_Carrot at (11.00, 0.00, 0.00)", lists[0]);
      Assert.DoesNotContain("Pickable_Carrot", lists[1]);
    }

    [Fact]
    public void PickedCropsAreReplantedOnTheirSpotsOverTheNextFramesWithSeeds()
    {
      // Five seeds go to three replants, which leaves 2 in the bag beside the 3 picked carrots.
      // With Replant with set to SelectedCrop and the turnip sapling selected, the carrot picked
      // at 10 is replanted as a turnip.
      var output = Host.Once(Field + Three + """
        give CarrotSeeds 5
        aim 0 0
        hold LeftShift
        press E
        frame
        list
        frame 3
        list
        show
        release LeftShift
        set Planting Tools - Harvest/Replant with=SelectedCrop
        give TurnipSeeds 1
        select sapling_turnip
        spawn Pickable_Carrot 10 0
        aim 10 0
        press E
        frame 2
        list 10 0 1
        """);
      var lists = Parts(output, "list");
      // Right after the press nothing is replanted yet; within the next three frames each sapling
      // appears on the spot its carrot was picked from.
      Assert.Equal(0, Saplings(lists[0]));
      foreach (var spot in new[] { "(0.00, 0.00, 0.00)", "(1.00, 0.00, 0.00)", "(0.00, 0.00, 1.00)" })
        Assert.Contains($"sapling_carrot at {spot} by me", lists[1]);
      Assert.Contains("bag: Cultivator 1, Carrot seeds 2, Carrot 3", output);
      Assert.Contains("sapling_turnip at (10.00, 0.00, 0.00) by me", lists[2]);
    }

    [Fact]
    public void HintsShowTheHarvestAndReplantKeysAsSet()
    {
      // Hovers in order: the carrot, the bush and the hive with defaults, then the carrot with
      // Auto replant off, then with Harvest hints off.
      var output = Host.Once("""
        spawn Pickable_Carrot 0 0
        spawn RaspberryBush 10 0
        spawn Beehive 20 0
        aim 0 0
        hover
        aim 10 0
        hover
        aim 20 0
        hover
        aim 0 0
        set Planting Tools - Harvest/Auto replant=false
        hover
        set Planting Tools - Display/Harvest hints=false
        hover
        """);
      var hovers = Parts(output, "hover");
      const string around = "Shift + E</b></color>] Harvest around";
      // Every kind offers harvest around, but only the carrot offers a Ctrl action, and turning
      // Auto replant off changes which Ctrl actions replant.
      Assert.All(hovers[..3], h => Assert.Contains(around, h));
      Assert.Contains("Ctrl + E</b></color>] Harvest around without replanting", hovers[0]);
      Assert.DoesNotContain("Ctrl", hovers[1] + hovers[2]);
      Assert.Contains("Ctrl + E</b></color>] Harvest and replant", hovers[3]);
      Assert.Contains("Ctrl + Shift + E</b></color>] Harvest around and replant", hovers[3]);
      Assert.DoesNotContain("Shift", hovers[4]);
    }

    [Fact]
    public void GridTakesSeedsFromTheBagThenNearestChestsAndClaimsAnotherPeersChest()
    {
      // The first stock comes before its chest exists and only prints an error. The first click
      // plants 4 carrots: 1 seed from the bag, 2 from the own chest at 0 -6 and 1 from the chest
      // at 0 -10.
      var output = Host.Once(Field + """
        give CarrotSeeds 1
        stock 0 -6 CarrotSeeds 2
        spawn piece_chest_wood 0 -6 planted
        stock 0 -6 CarrotSeeds 2
        spawn piece_chest_wood 0 -10 planted
        stock 0 -10 CarrotSeeds 5
        spawn piece_chest_wood 3 -6 other
        stock 3 -6 CarrotSeeds 9
        spawn piece_chest_private 1 -6 other
        stock 1 -6 CarrotSeeds 8
        spawn piece_chest_wood 0 -30 planted
        stock 0 -30 CarrotSeeds 7
        select sapling_carrot
        aim 0 0
        press Mouse0
        frame 4
        list 0 -10 25
        give CarrotSeeds 1
        aim 8 8
        press Mouse0
        frame 4
        list 3 -6 0.1
        set Plant Anything - Plants/Cost=2
        give Raspberry 7
        spawn piece_chest_wood -10 6 other
        stock -10 6 Raspberry 10
        select RaspberryBush
        aim -10 10
        press Mouse0
        frame 4
        show
        """);
      var lists = Parts(output, "list");
      Assert.Contains("error: no chest at 0 -6", output);
      // Only the bush grid prints a shortfall; both carrot grids were covered in full.
      Assert.Single(Regex.Matches(output, "Seeds for"));
      Assert.Equal(4, Saplings(lists[0]));
      Assert.DoesNotContain("(0.00, 0.00, -6.00) by me holds: Carrot", lists[0]);
      foreach (var chest in new[] { "(0.00, 0.00, -10.00) by me holds: Carrot seeds 4",
                 "(3.00, 0.00, -6.00) by other holds: Carrot seeds 9", "(1.00, 0.00, -6.00) by other holds: Carrot seeds 8",
                 "(0.00, 0.00, -30.00) by me holds: Carrot seeds 7" })
        Assert.Contains(chest, lists[0]);
      // On the second click the other peer's wood chest gives 3 of its 9 seeds, which with the
      // bag's 1 make the next 4 plants.
      Assert.Contains("holds: Carrot seeds 6", lists[1]);
      // Only the bushes are short. A bush costs 2; the claimed chest gives nothing, and the seed left over from the bag's 5 goes back.
      Assert.Contains("Seeds for 3 of 4 plants", output);
      Assert.Contains("bag: Cultivator 1, Raspberries 1", output);
    }

    [Fact]
    public void ShortSeedsReplantWhatTheyCoverAndSayHowMany()
    {
      // Two seeds cover two of the three carrots, and the turnip gets its own message. The later
      // Ctrl press, with Auto replant off and the bag empty, ends in Missing requirements.
      var output = Host.Once(Field + Three + """
        give CarrotSeeds 2
        spawn Pickable_Turnip 1 1
        aim 0 0
        hold LeftShift
        press E
        frame 3
        list
        release LeftShift
        set Planting Tools - Harvest/Auto replant=false
        spawn Pickable_Carrot 10 0
        aim 10 0
        hold LeftControl
        press E
        frame 2
        """);
      Assert.Contains("message (Center): Seeds to replant 2 of 3", output);
      Assert.Contains("message (TopLeft): No seeds to replant Turnip seedling", output);
      Assert.Equal(2, Saplings(output));
      Assert.Equal(0, Saplings(output, "turnip"));
      Assert.Contains("message (Center): Missing requirements", output);
    }

    [Fact]
    public void ReplantKeyClearsWithAutoOnAndReplantsWithAutoOff()
    {
      // Spawns carrots at x and x + 1, then holds the given keys over the carrot at x for one
      // press of E and three frames. It releases the keys and lists within 2 m of x.
      static string Pick(int x, string keys) =>
        $"spawn Pickable_Carrot {x} 0\nspawn Pickable_Carrot {x + 1} 0\naim {x} 0\n" +
        string.Concat(keys.Split(' ').Select(k => $"hold {k}\n")) + "press E\nframe 3\n" +
        string.Concat(keys.Split(' ').Select(k => $"release {k}\n")) + $"list {x} 0 2\n";
      var output = Host.Once(Field + "give CarrotSeeds 10\n" + Pick(0, "LeftControl") +
        "set Planting Tools - Harvest/Auto replant=false\n" +
        Pick(5, "LeftShift") + Pick(10, "LeftControl") + Pick(15, "LeftControl LeftShift"));
      var lists = Parts(output, "list");
      // With Auto replant on, Ctrl+E clears without replanting; with it off, Shift+E clears around
      // without replanting. Both listings are therefore empty.
      Assert.Equal("", lists[0] + lists[1]);
      // With Auto replant off, Ctrl+E replants only the aimed carrot, while Ctrl+Shift+E replants
      // both.
      Assert.Contains("sapling_carrot at (10.00", lists[2]);
      Assert.Contains("Pickable_Carrot at (11.00", lists[2]);
      Assert.Equal(2, Saplings(lists[3]));
    }

    // In-process: the chests the example's prefabs cannot show, and the order seeds are taken in.
    static Transform _root;

    /// <summary>
    /// Builds a fresh scene under a new _root: a Game and a ZNetScene at the origin, and the seed
    /// item named $item_carrotseeds. Seeds is bound to a config in a new temp directory, and a
    /// player is placed at (x, 0) carrying 2 seeds.
    /// </summary>
    static Player World(float x)
    {
      _root = new GameObject("root").transform;
      Put(new GameObject("game", typeof(Game), typeof(ZNetScene)), 0, 0);
      Seed.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_carrotseeds";
      var config = new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory().FullName, "pt.cfg"), false, null);
      Seeds.Bind(new ModuleConfig(config, "Planting Tools"));
      CraftFromChests.Plugin.Range ??= config.Bind("Craft From Chests", "Range", 30f);
      var player = Put(new GameObject("player", typeof(Player)), x, 0).GetComponent<Player>();
      player.GetInventory().AddItem(Seed, 2);
      return player;
    }

    /// <summary>
    /// Shared seed prefab that is never put under _root, so it outlives the scene each test
    /// destroys.
    /// </summary>
    static readonly GameObject Seed = new("CarrotSeeds", typeof(ItemDrop));

    static GameObject Put(GameObject go, float x, float z)
    {
      go.transform.SetParent(_root, false);
      go.transform.position = new Vector3(x, 0f, z);
      return go;
    }

    /// <summary>
    /// A chest whose piece is credited to creator, 12345 unless another is given, holding the given
    /// number of seeds.
    /// </summary>
    static Container Chest(float x, float z, int seeds, long creator = 12345)
    {
      var chest = Put(new GameObject("chest", typeof(ZNetView), typeof(Piece), typeof(Container)), x, z).GetComponent<Container>();
      chest.m_piece.SetCreator(creator, default);
      chest.GetInventory().AddItem(Seed, seeds);
      return chest;
    }

    [Fact]
    public void OnlyChestsInRangeThatTheGameLetsYouTakeFromCount()
    {
      // The player stands at 1000 with 2 seeds, and each chest holds a distinct power of two, so
      // the sum shows which chests counted.
      var player = World(1000f);
      Chest(1001, 0, 1);
      Chest(1002, 0, 4).m_privacy = Container.PrivacySetting.Private;
      Chest(1003, 0, 8).m_nview.GetZDO().SetOwner(ZNet.LocalSession + 1);
      Chest(1004, 0, 16, 67890).m_privacy = Container.PrivacySetting.Private;
      Chest(1005, 0, 32).m_privacy = Container.PrivacySetting.Group;
      Chest(1006, 0, 64).m_inUse = true;
      Chest(1007, 0, 128).m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
      Chest(1008, 0, 256).transform.SetParent(Put(new GameObject("ship", typeof(Ship)), 1008, 0).transform, true);
      Chest(1009, 0, 512).m_wagon = Put(new GameObject("cart", typeof(Vagon)), 1009, 0).GetComponent<Vagon>();
      Chest(1010, 0, 1024).gameObject.AddComponent<TombStone>();
      Chest(1025, 0, 2048);
      Seeds.Known();
      try
      {
        // Counted are the bag and the chests at 1001, 1002 (private, same creator) and 1003 (owned
        // by another session). Left out are a chest private to another creator, a group chest,
        // chests in use by flag or by ZDO, and chests on a ship, on a cart or with a tombstone.
        // The chest 25 m away is left out too.
        Assert.Equal(2 + 1 + 4 + 8, Seeds.Available(player, "$item_carrotseeds"));
        CraftFromChests.Plugin.Running = true;
        // With Running set, the chest 25 m away counts as well, since it lies within the Range of
        // 30.
        Assert.Equal(2 + 1 + 4 + 8 + 2048, Seeds.Available(player, "$item_carrotseeds"));
      }
      finally
      {
        // Reset in finally, so a failed assertion cannot leave Running on for later tests.
        CraftFromChests.Plugin.Running = false;
        Object.Destroy(_root.gameObject);
      }
    }

    [Fact]
    public void SeedsAreTakenFromTheBagThenTheNearestChestAndAClaimedChestGivesNextTime()
    {
      var player = World(2000f);
      var near = Chest(2003, 0, 3);
      var far = Chest(2006, 0, 5);
      var others = Chest(2002, 0, 5);
      others.m_nview.GetZDO().SetOwner(ZNet.LocalSession + 1);
      Seeds.Known();
      // Seeds are taken by distance: the bag's 2, the near chest's 3, then 2 of far's 5. The chest
      // 2 m away, held by another session, is skipped this time.
      Assert.Equal(7, Seeds.Take(player, "$item_carrotseeds", 7));
      Assert.Equal(new[] { 0, 0, 3, 5 }, new[] { player.GetInventory(), near.GetInventory(), far.GetInventory(), others.GetInventory() }
        .Select(i => i.CountItems("$item_carrotseeds")));
      // On the next take the claimed chest, the nearest one, gives its 5 and far gives 1, which
      // leaves far with 2.
      Assert.Equal(6, Seeds.Take(player, "$item_carrotseeds", 6));
      Assert.Equal(2, far.GetInventory().CountItems("$item_carrotseeds"));
      Object.Destroy(_root.gameObject);
    }
  }
}
