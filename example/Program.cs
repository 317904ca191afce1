/*
 * Drives the plug-ins through a session of commands. Main sets the invariant culture, points the
 * BepInEx config folder at the working directory and loads every plugin class onto one manager
 * object. It then runs a frame, builds the world, runs another frame and reads commands one line
 * at a time. Run dispatches each command on its first word. Key and wheel input is written into
 * ZInput, and Frame clears the one-frame parts after each engine frame. Bad numbers, missing words
 * and unknown names surface as FormatException, IndexOutOfRangeException or ArgumentException.
 * These are printed as errors without ending the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// The host's part for the plug-ins, as the game with BepInEx would do it: loads the plugins, builds a small world,
/// runs frames, and takes commands, one a line, from the file named on the command line or from standard input,
/// printing what happens. With --plant-easily, the stand-in Plant Easily plugin is loaded beside them.
/// </summary>
static class Program
{
  const float FrameSeconds = 0.05f;
  static GameObject _manager;

  static int Main(string[] args)
  {
    // The invariant culture on every thread makes float parsing and printed numbers use '.'
    // whatever the machine's locale.
    CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    // The first argument that doesn't start with "--" names the command file; when there is none,
    // commands come from standard input.
    var script = args.FirstOrDefault(a => !a.StartsWith("--"));
    Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    Directory.CreateDirectory(Paths.ConfigPath);
    MessageHud.Shown += (type, text) => Print($"message ({type}): {text}");
    // Loading comes before World.Build, so the plugin components exist before any prefab, database
    // or player does.
    Load(args.Contains("--plant-easily"));
    Engine.Frame(FrameSeconds);
    World.Build();
    Engine.Frame(FrameSeconds);
    using var input = script != null ? new StreamReader(script) : System.Console.In;
    for (var line = input.ReadLine(); line != null; line = input.ReadLine())
    {
      // A '#' starts a remark, so "give Wood 3 # note" runs as "give Wood 3", and a line holding
      // only a remark is skipped.
      var command = line.Split('#')[0].Trim();
      if (command.Length == 0)
        continue;
      Print("> " + command);
      // Only the three exception types in the filter become an error line; any other exception
      // ends the program.
      try
      {
        Run(command);
      }
      catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
      {
        Print($"error: {e.Message}");
      }
    }
    return 0;
  }

  internal static void Print(string text) => System.Console.WriteLine(text);

  /// <summary>As BepInEx does: every class with [BepInPlugin] in the plugin assemblies, on one object.</summary>
  static void Load(bool plantEasily)
  {
    // The assembly that defines BepInPlugin is scanned too with --plant-easily, which brings the
    // Plant Easily plugin class into the search.
    var assemblies = new List<Assembly> { Assembly.Load("PlantingTools"), Assembly.Load("PlantAnything") };
    if (plantEasily)
      assemblies.Add(typeof(BepInPlugin).Assembly);
    _manager = new GameObject("BepInEx_Manager");
    // Sorting by GUID with ordinal comparison fixes the order in which plugins are logged and
    // added, whatever order reflection returns the types in.
    foreach (var type in assemblies.SelectMany(a => a.GetTypes())
               .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
               .OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.Ordinal))
    {
      var metadata = type.GetCustomAttribute<BepInPlugin>();
      Print($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
      // The entry is registered before the component is added; Set later searches these entries
      // and skips any whose Instance is null.
      Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
      _manager.AddComponent(type);
    }
  }

  static void Run(string command)
  {
    // Empty entries are dropped, so extra spaces between arguments do no harm; a missing word
    // throws IndexOutOfRangeException, which Main prints as an error.
    var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    // Count falls back to 1 when the word is absent, so "give Wood" gives one and "frame" runs one
    // frame.
    int Count(int i) => words.Length > i ? int.Parse(words[i]) : 1;
    var player = World.Player;
    switch (words[0])
    {
      case "give":
        player.GetInventory().AddItem(ItemPrefab(words[1]), Count(2));
        break;
      case "spawn":
        Spawn(words[1], F(2), F(3), words.Skip(4).ToArray());
        break;
      case "stock":
        // The container nearest to x,z on the ground plane is taken, however far away it is; the
        // error only comes when no container exists at all.
        var chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
          .OrderBy(c => Utils.DistanceXZ(c.transform.position, new Vector3(F(1), 0f, F(2)))).FirstOrDefault()
          ?? throw new ArgumentException($"no chest at {words[1]} {words[2]}");
        chest.GetInventory().AddItem(ItemPrefab(words[3]), Count(4));
        break;
      case "cultivate":
        World.Ground.Cultivate(new Vector3(F(1), 0f, F(2)), new Vector3(F(3), 0f, F(4)));
        break;
      case "set":
        // The text after "set " is passed on unsplit, so a value may contain spaces, as in "set
        // Plants/Extra plantables=Bush01:Wood:2".
        Set(command[4..]);
        break;
      case "select":
        var cultivator = World.Cultivator;
        // The cultivator is equipped only when it is not already in the right hand. After the
        // piece is selected by name, the placement ghost is set up again for the new selection.
        if (player.GetRightItem() != cultivator)
          player.EquipItem(cultivator);
        if (!player.m_buildPieces.SetSelected(words[1]))
          Print("error: the cultivator has no piece " + words[1]);
        player.SetupPlacementGhost();
        break;
      case "aim":
        // The arguments are x z [y]. "aim 5 10" looks at ground level at x 5, z 10, and "aim 5 10
        // 1" looks 1 m above it.
        Aim(new Vector3(F(1), words.Length > 3 ? F(3) : 0f, F(2)));
        break;
      case "press":
        // A pressed key sits in ZInput.Down, which Frame clears after one frame; a held key stays
        // in ZInput.Held until "release".
        ZInput.Down.Add(Enum.Parse<KeyCode>(words[1]));
        break;
      case "hold":
        ZInput.Held.Add(Enum.Parse<KeyCode>(words[1]));
        break;
      case "release":
        ZInput.Held.Remove(Enum.Parse<KeyCode>(words[1]));
        break;
      case "wheel":
        ZInput.Wheel = F(1);
        break;
      case "frame":
        for (var n = Count(1); n > 0; n--)
          Frame(FrameSeconds);
        break;
      case "wait":
        // The argument is in minutes: "wait 2" advances one 120 s frame, then one normal 0.05 s
        // frame.
        Frame(F(1) * 60f);
        Frame(FrameSeconds);
        break;
      case "reload":
        ZNetScene.instance.Reload();
        Frame(FrameSeconds);
        break;
      case "show":
        Show.State();
        break;
      case "list":
        // The list command takes no numbers or all three of x z r; with fewer, as in "list 5 5",
        // every object is listed.
        Show.Objects(words.Length > 3 ? new Vector3(F(1), 0f, F(2)) : null, words.Length > 3 ? F(3) : 0f);
        break;
      case "hover":
        var hovered = player.FindHoverObject()?.GetComponentInParent<Hoverable>();
        // Each line of a multi-line hover text gets its own "hover: " prefix.
        Print("hover: " + (hovered?.GetHoverText() ?? "nothing").Replace("\n", "\nhover: "));
        break;
      case "pieces":
        Show.Pieces();
        break;
      case "quit":
        // Quitting destroys the object that holds every plugin component, but the loop goes on
        // reading the commands that follow.
        Game.instance.Shutdown();
        Object.Destroy(_manager);
        Print("the game has shut down");
        break;
      default:
        Print("error: no command " + words[0]);
        break;
    }
  }

  /// <summary>One frame; a pressed key and the wheel last for this frame only.</summary>
  static void Frame(float seconds)
  {
    Engine.Frame(seconds);
    // These are cleared only after the engine frame, so a key pressed by one command is seen by
    // exactly one frame.
    ZInput.Down.Clear();
    ZInput.Wheel = 0f;
  }

  static GameObject ItemPrefab(string name) =>
    ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("no item " + name);

  static void Spawn(string name, float x, float z, string[] flags)
  {
    var prefab = ZNetScene.instance.GetPrefab(name) ?? throw new ArgumentException("no prefab " + name);
    // A "y=1.5" flag sets the height; without one, FirstOrDefault gives y 0.
    var y = flags.Where(f => f.StartsWith("y=")).Select(f => float.Parse(f[2..], CultureInfo.InvariantCulture)).FirstOrDefault();
    var go = Object.Instantiate(prefab, new Vector3(x, y, z), Quaternion.identity);
    var zdo = go.GetComponent<ZNetView>().GetZDO();
    // "other" writes the fixed World.OtherPlayer id as creator and "planted" writes the local
    // player's id; with neither, the creator stays 0 and nothing is written. A Piece takes its
    // creator through SetCreator, and any other object gets it straight in its ZDO.
    var creator = flags.Contains("other") ? World.OtherPlayer : flags.Contains("planted") ? World.Player.GetPlayerID() : 0L;
    if (creator != 0L && go.GetComponent<Piece>() is { } piece)
      piece.SetCreator(creator, default);
    else if (creator != 0L)
      zdo.Set(ZDOVars.s_creator, creator);
    if (flags.Contains("other"))
      zdo.SetOwner(ZNet.LocalSession + 1);
    if (flags.Contains("picked") && go.GetComponent<Pickable>() is { } pickable)
    {
      // The picked time is stored as the current game time's ticks before SetPicked, so the object
      // counts as picked at the moment it is spawned.
      zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
      pickable.SetPicked(true);
    }
  }

  /// <summary>A setting changed while playing, as from the settings manager: "section/key=value".</summary>
  static void Set(string text)
  {
    // The section ends at the first '/' and the key at the first '=' after it, so the value may
    // itself hold '/' or '='. With no '/' or '=', IndexOf gives -1 and the slice throws
    // ArgumentOutOfRangeException, which prints as an error.
    var slash = text.IndexOf('/');
    var eq = text.IndexOf('=', slash + 1);
    var section = text[..slash].Trim();
    var key = text[(slash + 1)..eq].Trim();
    var entry = Chainloader.PluginInfos.Values.Where(p => p.Instance != null)
      .SelectMany(p => p.Instance.Config).FirstOrDefault(e => e.Key.Section == section && e.Key.Key == key).Value;
    if (entry == null)
      throw new ArgumentException($"no setting {section}/{key}");
    // Text that doesn't parse as the setting's type leaves the value as it was, so the printed
    // line then shows the old value.
    entry.SetSerializedValue(text[(eq + 1)..]);
    Print($"{section}/{key} = {entry.GetSerializedValue()}");
  }

  /// <summary>The player stands 2 m south of the point and looks at it.</summary>
  static void Aim(Vector3 point)
  {
    var player = World.Player;
    // The player is put at ground height 2 m toward -z of the point. The camera is then placed at
    // the eye, which is a child of the player.
    player.transform.position = new Vector3(point.x, 0f, point.z - 2f);
    var eye = player.m_eye.position;
    var look = point - eye;
    var flat = MathF.Sqrt(look.x * look.x + look.z * look.z);
    var camera = GameCamera.instance.transform;
    camera.position = eye;
    // Pitch is minus atan2(rise, ground distance) and yaw is atan2(dx, dz), so yaw 0 looks along
    // +z. Aiming at (0,0,0) puts the eye at (0,1.6,-2), so look is (0,-1.6,2) and pitch is about
    // +38.7°, tilted down.
    camera.rotation = Quaternion.Euler(-MathF.Atan2(look.y, flat) * Mathf.Rad2Deg, MathF.Atan2(look.x, look.z) * Mathf.Rad2Deg, 0f);
  }
}
