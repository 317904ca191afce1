/*
 * Drives grid planting for the cultivator. Awake binds every setting and may copy values once from
 * other mods' config files. Start patches the game and sets _running, after which Update handles
 * the keys and works the planting queue, and LateUpdate plants the rest of a click, hides the grid
 * and draws the preview and count line. Harmony hooks on ghost setup, ghost movement, placement
 * input and TryPlacePiece let the game plant the first spot itself and keep the remaining
 * positions in _clicked. The next LateUpdate pays for those positions and hands them to Planter,
 * which creates them within a per-frame time budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlantingTools;

/// <summary>Plants a grid of plants with each click of the cultivator.</summary>
[BepInPlugin("fentetor.valheim.plantingtools", "Planting Tools", "1.0.0")]
public class Plugin : FentetorModule
{
  internal static ManualLogSource Log;
  /// <summary>
  /// Set at the end of Start and cleared in OnDestroy. Update and LateUpdate do nothing until it is
  /// set, and OnDestroy flushes the planting queue only when it was set.
  /// </summary>
  static bool _running;
  static ConfigEntry<bool> _gridOn;
  static ConfigEntry<bool> _snapOn;
  static ConfigEntry<bool> _fillOn;
  static ConfigEntry<bool> _worldAligned;
  static ConfigEntry<bool> _tighter;
  static ConfigEntry<bool> _onlyWhereItGrows;
  static ConfigEntry<bool> _allOrNothing;
  static ConfigEntry<bool> _stamina;
  static ConfigEntry<bool> _durability;
  static ConfigEntry<bool> _randomRotation;
  static ConfigEntry<bool> _preview;
  static ConfigEntry<bool> _count;
  static ConfigEntry<int> _rows;
  static ConfigEntry<int> _columns;
  static ConfigEntry<int> _maxPlants;
  static ConfigEntry<float> _extraCrop;
  static ConfigEntry<float> _extraSapling;
  static ConfigEntry<float> _pickableSpacing;
  static ConfigEntry<float> _scatter;
  static ConfigEntry<float> _tilt;
  static ConfigEntry<float> _budget;
  static ConfigEntry<float> _fillReach;
  static ConfigEntry<KeyCode> _toggleKey;
  static ConfigEntry<KeyCode> _snapKey;
  static ConfigEntry<KeyCode> _fillKey;
  static ConfigEntry<KeyCode> _moreColumns;
  static ConfigEntry<KeyCode> _fewerColumns;
  static ConfigEntry<KeyCode> _moreRows;
  static ConfigEntry<KeyCode> _fewerRows;
  static ConfigEntry<Modifier> _sizeModifier;
  static ConfigEntry<Modifier> _wheelModifier;
  static ConfigEntry<Modifier> _spacingModifier;
  /// <summary>
  /// Unscaled time until which the count line also shows the spacing. Space sets it three seconds
  /// ahead.
  /// </summary>
  static float _spacingShownUntil;
  /// <summary>
  /// Created on first need by MakeLabel; the root object is destroyed in OnDestroy.
  /// </summary>
  static TextMeshProUGUI _label;
  static GameObject _labelRoot;
  /// <summary>
  /// The positions left after a successful click. AfterClick writes them and PlantClicked consumes
  /// them and sets this back to null. The kind and rotation below are captured at the same moment,
  /// so later changes to the grid do not alter what is planted.
  /// </summary>
  static List<Vector3> _clicked;
  static Kind _clickedKind;
  static Quaternion _clickedRotation;
  /// <summary>
  /// Carries the rotation from BeforePlacementInput to AfterPlacementInput within one
  /// UpdatePlacement call, and is only restored when _keepRotation was set.
  /// </summary>
  static int _rotationBefore;
  static bool _keepRotation;
  /// <summary>
  /// The placement rotation saved before a ghost rebuild or a click, and put back afterwards.
  /// </summary>
  static int _turnBefore;
  /// <summary>
  /// Lets the static Bush method bind new entries on this plugin's Config.
  /// </summary>
  static Plugin _instance;

  internal static bool GridOn => _gridOn.Value;
  internal static bool SnapOn => _snapOn.Value;
  internal static bool FillOn => _fillOn.Value;
  internal static float FillReach => _fillReach.Value;
  internal static int Rows => _rows.Value;
  internal static int Columns => _columns.Value;
  internal static int MaxPlants => _maxPlants.Value;
  internal static bool WorldAligned => _worldAligned.Value;
  internal static bool ShowPreview => _preview.Value;
  /// <summary>
  /// The GUID is passed to SwitchOffReplaced in Start; the file name is looked for in the config
  /// folder in Awake.
  /// </summary>
  const string PlantEasilyGuid = "advize.PlantEasily";
  const string PlantEasilyConfig = "advize.PlantEasily.cfg";

  void Awake()
  {
    // Every entry is bound before the imports at the end, so they can write into it. The
    // SettingChanged handlers are attached first as well, so imported spacings also go through
    // Respace, which does nothing while no kind is selected.
    _instance = this;
    Log = Logger;
    _gridOn = Config.Bind("General", "Grid on", true, "Plant a whole grid with each click of the cultivator. The toggle key switches it while you play.");
    _toggleKey = Config.Bind("General", "Toggle key", KeyCode.F8, "Turns the grid on or off.");
    _snapOn = Config.Bind("General", "Line up with fields", true, "Aiming next to plants of the same kind (planted, grown or still being planted), the grid continues their field: same lines and spacing, starting on the free spot next to them nearest your aim, and growing away from them. The snap key switches it while you play.");
    _snapKey = Config.Bind("General", "Snap key", KeyCode.F10, "Turns lining up with fields on or off.");
    _fillOn = Config.Bind("General", "Fill field", false, "Instead of rows x columns, the grid is every free spot of the cultivated patch under your aim (up to the most plants per click): one click plants a whole field. The fill key switches it while you play.");
    _fillKey = Config.Bind("General", "Fill key", KeyCode.F7, "Turns Fill field on or off.");
    _fillReach = Config.Bind("General", "Fill reach (m)", 40f, new ConfigDescription("Fill field plants no further than this from your aim.", new AcceptableValueRange<float>(5, 200)));
    _rows = Config.Bind("Grid", "Rows", 2, new ConfigDescription("Rows of plants (away from you).", new AcceptableValueRange<int>(1, 200)));
    _columns = Config.Bind("Grid", "Columns", 2, new ConfigDescription("Plants per row (to the right).", new AcceptableValueRange<int>(1, 200)));
    // BepInEx clamps any value set on an entry that has an AcceptableValueRange, so keys and the
    // wheel cannot push these outside the range.
    _maxPlants = Config.Bind("Grid", "Most plants per click", 10000, new ConfigDescription("A grid never has more plants than this, whatever its size.", new AcceptableValueRange<int>(2, 40000)));
    _worldAligned = Config.Bind("Grid", "Line up with the world", true, "Rows run north and columns east (turned with the mouse wheel like any piece). Off: rows run away from you.");
    _tighter = Config.Bind("Grid", "Tighter spacing", false, "Crops stand closer together: just enough room to grow (1.1 x the room a plant needs, plus its own width) instead of twice the room. Saplings keep their spacing.");
    _extraCrop = Config.Bind("Grid", "Extra crop spacing (m)", 0f, new ConfigDescription("Added to the space between crops; below 0 packs them closer (they may then not grow).", new AcceptableValueRange<float>(-1, 5)));
    _extraSapling = Config.Bind("Grid", "Extra sapling spacing (m)", 0f, new ConfigDescription("Added to the space between tree saplings.", new AcceptableValueRange<float>(-2, 10)));
    _pickableSpacing = Config.Bind("Grid", "Bush spacing (m)", 1f, new ConfigDescription("Space between pickables (bushes, mushrooms, stones) that have no spacing of their own in Bush spacing.", new AcceptableValueRange<float>(0.25f, 10)));

    _onlyWhereItGrows = Config.Bind("Planting", "Only where it can grow", true, "Nothing is planted where the plant would not grow (no cultivated ground, wrong biome, no room, a roof above, too hot or cold); the grid shows those spots red. Off: such spots are planted too.");
    _allOrNothing = Config.Bind("Planting", "All or nothing", false, "A click plants nothing if any spot of the grid cannot be planted or has no seeds.");
    _stamina = Config.Bind("Planting", "Use stamina", true, "Every plant of a grid costs the stamina one plant costs.");
    _durability = Config.Bind("Planting", "Use cultivator durability", true, "Every plant of a grid wears the cultivator like one plant.");
    _randomRotation = Config.Bind("Planting", "Random rotation", true, "Each plant of a grid is turned a random way, so a field looks less even.");
    _scatter = Config.Bind("Planting", "Scatter (m)", 0f, new ConfigDescription("Each plant is moved up to this far off its spot, for a less even look. Keep it small (0.01 to 0.05).", new AcceptableValueRange<float>(0, 0.5f)));
    _tilt = Config.Bind("Planting", "Tilt (degrees)", 0f, new ConfigDescription("Each plant leans up to this far, for a less even look (1 to 3).", new AcceptableValueRange<float>(0, 15)));
    _budget = Config.Bind("Planting", "Planting time per frame (ms)", 4f, new ConfigDescription("How long each frame may spend creating plants of a grid. Higher plants faster, lower keeps the frame rate smoother while a big grid is planted.", new AcceptableValueRange<float>(0.5f, 50)));

    _sizeModifier = Config.Bind("Keys", "Size keys modifier", Modifier.Ctrl, "Hold this (left or right) with the arrow keys below to change the grid size.");
    _moreColumns = Config.Bind("Keys", "More columns", KeyCode.RightArrow, "With the modifier: one plant more per row.");
    _fewerColumns = Config.Bind("Keys", "Fewer columns", KeyCode.LeftArrow, "With the modifier: one plant less per row.");
    _moreRows = Config.Bind("Keys", "More rows", KeyCode.UpArrow, "With the modifier: one row more.");
    _fewerRows = Config.Bind("Keys", "Fewer rows", KeyCode.DownArrow, "With the modifier: one row less.");
    _wheelModifier = Config.Bind("Keys", "Mouse wheel modifier", Modifier.Ctrl, "Hold this and turn the mouse wheel to make the grid bigger or smaller (rows and columns together).");
    _spacingModifier = Config.Bind("Keys", "Spacing wheel modifier", Modifier.Alt, "Hold this and turn the mouse wheel to put the plants further apart or closer together (crops 0.1 m a step, saplings 0.25 m, bushes 0.1 m; kept in the spacing settings).");
    _preview = Config.Bind("Display", "Show the grid", true, "See-through plants show where the grid goes and which spots work.");
    _count = Config.Bind("Display", "Show the count", true, "A line below the crosshair: how many plants the click plants, and why spots are left out.");
    // Harvest and Seeds bind their own entries on the same config file.
    Harvest.Bind(Config);
    Seeds.Bind(Config);

    // Any spacing change recomputes the spacing of the kind currently in the grid straight away.
    _tighter.SettingChanged += (_, _) => Respace();
    _extraCrop.SettingChanged += (_, _) => Respace();
    _extraSapling.SettingChanged += (_, _) => Respace();
    _pickableSpacing.SettingChanged += (_, _) => Respace();

    // Settings are copied from another mod's file only when that file exists and FirstTime returns
    // true for the given label.
    var config = Path.Combine(Paths.ConfigPath, PlantEasilyConfig);
    if (File.Exists(config) && FirstTime("from plant easily"))
      FromPlantEasily(config);
    var world = Path.Combine(Paths.ConfigPath, "fentetor.valheim.world.cfg");
    if (File.Exists(world) && FirstTime("from world and performance"))
      FromWorld(world);
  }

  void Start()
  {
    // The Harmony patches are applied before _running is set, so the per-frame work starts only
    // once the hooks are in.
    SwitchOffReplaced(PlantEasilyGuid, "Plant Easily");
    PatchModule(typeof(Plugin));
    PatchModule(typeof(Harvest));
    PatchModule(typeof(Seeds));
    Seeds.Known();
    _running = true;
  }

  void OnDestroy()
  {
    // Queued plants are created before the grid, preview and label are torn down.
    if (_running)
      Planter.Finish();
    _running = false;
    Grid.Clear();
    Preview.Clear();
    if (_labelRoot != null)
      Destroy(_labelRoot);
    _labelRoot = null;
    _label = null;
  }

  /// <summary>Works the planting queue; keys switch the grid, lining up and fill, and change the size while a modifier is held.</summary>
  void Update()
  {
    if (!_running)
      return;
    // The queue is worked before the input checks, so plants keep appearing while chat, a menu or
    // the inventory is open, or when not placing.
    Planter.Work(_budget.Value);
    var player = Player.m_localPlayer;
    // Keys are ignored while any text field, console or menu has focus, so typing never toggles
    // settings.
    if (player == null || Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() ||
        TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
        Hud.instance?.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused)
      return;
    // The keys only act while a plantable kind is selected and the player is in place mode.
    if (Grid.Kind == null || !player.InPlaceMode())
      return;

    if (ZInput.GetKeyDown(_toggleKey.Value))
    {
      // Toggling writes the config entry itself, so the change is saved and fires SettingChanged
      // like an edit in the file.
      _gridOn.Value = !_gridOn.Value;
      player.Message(MessageHud.MessageType.TopLeft, "Planting grid " + (_gridOn.Value ? "on" : "off"));
    }
    if (ZInput.GetKeyDown(_snapKey.Value))
    {
      _snapOn.Value = !_snapOn.Value;
      player.Message(MessageHud.MessageType.TopLeft, "Line up with fields " + (_snapOn.Value ? "on" : "off"));
    }
    if (ZInput.GetKeyDown(_fillKey.Value))
    {
      _fillOn.Value = !_fillOn.Value;
      player.Message(MessageHud.MessageType.TopLeft, "Fill field " + (_fillOn.Value ? "on" : "off"));
    }

    // One step per key press; the binding range keeps rows and columns between 1 and 200.
    if (Held(_sizeModifier.Value))
    {
      if (ZInput.GetKeyDown(_moreColumns.Value)) _columns.Value++;
      if (ZInput.GetKeyDown(_fewerColumns.Value)) _columns.Value--;
      if (ZInput.GetKeyDown(_moreRows.Value)) _rows.Value++;
      if (ZInput.GetKeyDown(_fewerRows.Value)) _rows.Value--;
    }
  }

  /// <summary>Plants the rest of a clicked grid, hides the grid when placing stops, and draws the preview and the count.</summary>
  void LateUpdate()
  {
    if (!_running)
      return;
    // LateUpdate runs after the frame's Update calls, so the rest of a click stored by AfterClick
    // is paid and queued in the same frame.
    if (_clicked != null)
    {
      PlantClicked();
    }
    var player = Player.m_localPlayer;
    // When place mode ends or the ghost is hidden, the grid is switched off, and the preview and
    // count line disappear with it.
    if (Grid.Active && (player == null || !player.InPlaceMode() || player.m_placementGhost == null
        || !player.m_placementGhost.activeInHierarchy))
      Grid.Active = false;
    Preview.Draw();
    ShowCount();
  }

  /// <summary>Remembers the rotation before the ghost is made.</summary>
  [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost)), HarmonyPrefix]
  static void BeforeGhostMade(Player __instance) => _turnBefore = __instance.m_placeRotation;

  /// <summary>
  /// For the local player only, learns the pickables and harvest data of the tool's piece table and
  /// sets Grid.Kind from the selected prefab. It is null when there are no build pieces or Kind.Of
  /// gives none. With the grid on, the rotation saved by the prefix is restored, so rebuilding the
  /// ghost keeps the grid's rotation.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost)), HarmonyPostfix]
  static void GhostMade(Player __instance)
  {
    if (!ReferenceEquals(__instance, Player.m_localPlayer))
      return;
    if (__instance.m_buildPieces != null)
    {
      BindBushes(__instance.m_buildPieces);
      Harvest.Learn(__instance.m_buildPieces);
    }
    Grid.Kind = __instance.m_buildPieces != null ? Kind.Of(__instance.m_buildPieces.GetSelectedPrefab()) : null;
    if (Grid.Kind != null)
    {
      Preview.Build(__instance.m_placementGhost);
      if (_gridOn.Value)
        __instance.m_placeRotation = _turnBefore;
    }
    else
    {
      Preview.Clear();
    }
  }

  /// <summary>
  /// The grid is recomputed from the player and ghost each time the game moves the ghost.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost)), HarmonyPostfix]
  static void GhostMoved(Player __instance)
  {
    if (!ReferenceEquals(__instance, Player.m_localPlayer))
      return;
    Grid.Update(__instance, __instance.m_placementGhost);
  }

  /// <summary>Refused when the first spot cannot be planted, or with All or nothing when any spot cannot (its message shown).</summary>
  [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece)), HarmonyPrefix]
  static bool BeforeClick(Player __instance, Piece piece, ref bool __result)
  {
    // Clicks by other players, with no active grid, or with a piece other than the grid's prefab
    // return true, so the game runs unchanged.
    if (!ReferenceEquals(__instance, Player.m_localPlayer) || !Grid.Active || Grid.Kind == null
        || piece == null || piece.gameObject != Grid.Kind.Prefab)
      return true;
    // AfterClick puts this rotation back whether or not the placement succeeds.
    _turnBefore = __instance.m_placeRotation;
    // Spot 0 is the one the game plants itself. If it is taken, or bad while Only where it can
    // grow is on, the whole click is refused.
    if (Grid.Count > 0 && (Grid.Spots[0] == Spot.Taken || _onlyWhereItGrows.Value && Grid.Bad(Grid.Spots[0])))
      return Refuse(__instance, Grid.Spots[0], ref __result);
    if (_allOrNothing.Value)
      for (var i = 0; i < Grid.Count; i++)
      {
        var spot = Grid.Spots[i];
        // Any spot that is not Ok refuses the click. NoSeeds is let through only when the player
        // has no placement cost.
        if (spot != Spot.Ok && (spot != Spot.NoSeeds || !__instance.m_noPlacementCost))
          return Refuse(__instance, spot, ref __result);
      }
    return true;
  }

  /// <summary>Remembers the rest of the grid to be planted.</summary>
  [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece)), HarmonyPostfix]
  static void AfterClick(Player __instance, Piece piece, bool __result)
  {
    // The same guard as the prefix, so only clicks on the grid's own prefab are followed up.
    if (!ReferenceEquals(__instance, Player.m_localPlayer) || !Grid.Active || Grid.Kind == null
        || piece == null || piece.gameObject != Grid.Kind.Prefab)
      return;
    __instance.m_placeRotation = _turnBefore;
    // A refused or failed placement leaves nothing to plant.
    if (!__result)
      return;
    // Free spots and spots without seeds; with Only where it can grow off, also the bad spots that are not blocked or invalid.
    var rest = new List<Vector3>();
    // The loop starts at 1 because index 0 is the spot the game has just planted.
    for (var i = 1; i < Grid.Count; i++)
    {
      var spot = Grid.Spots[i];
      if (spot == Spot.Ok || spot == Spot.NoSeeds
          || !_onlyWhereItGrows.Value && Grid.Bad(spot) && spot != Spot.Invalid && spot != Spot.Blocked)
        rest.Add(Grid.Positions[i]);
    }
    _clicked = rest;
    _clickedKind = Grid.Kind;
    _clickedRotation = Grid.Rotation;
  }

  /// <summary>Plants the spots left from the click as far as the seeds go, and pays stamina and durability for them.</summary>
  static void PlantClicked()
  {
    // _clicked is cleared before any early return, so each click's rest is handled once.
    var rest = _clicked;
    var kind = _clickedKind;
    _clicked = null;
    var player = Player.m_localPlayer;
    if (player == null || kind == null || rest.Count == 0)
      return;
    // How many more plants the seeds cover.
    var paid = ExtraPlantsPaid(player, kind);
    // ExtraPlantsPaid subtracts one plant, and the +1 adds it back. With 5 seeds left at 1 each
    // and 8 spots, it returns 4, so places is min(8, 5) = 5. With no seeds, it returns 0 and
    // places is 1; Pay then takes nothing and returns 0, so nothing is planted.
    var places = paid == int.MaxValue ? rest.Count : Mathf.Min(rest.Count, paid + 1);
    if (places > 0 && paid != int.MaxValue)
      places = Pay(player, kind, places);
    // Both counts include the clicked plant. In the 5-of-8 case this reads "Seeds for 6 of 9
    // plants".
    if (places < rest.Count)
      player.Message(MessageHud.MessageType.Center, $"Seeds for {places + 1} of {rest.Count + 1} plants");
    if (places <= 0)
      return;
    // Stamina and wear are one plant's cost times places. Durability is floored at zero.
    if (_stamina.Value)
      player.UseStamina(player.GetBuildStamina() * places);
    var item = player.GetRightItem();
    if (_durability.Value && item is { m_shared.m_useDurability: true })
      item.m_durability = Mathf.Max(0f, item.m_durability - player.GetPlaceDurability(item) * Game.m_durabilityRate * places);
    Game.instance.IncrementPlayerStat(PlayerStatType.Builds, places);
    Planter.Owner(player);
    var scatter = _scatter.Value;
    var tilt = _tilt.Value;
    for (var i = 0; i < places; i++)
    {
      var position = rest[i];
      // x and z are offset independently, so a plant can move up to scatter along each axis, and
      // up to about 1.41 × scatter diagonally.
      if (scatter > 0f)
      {
        position.x += UnityEngine.Random.Range(-scatter, scatter);
        position.z += UnityEngine.Random.Range(-scatter, scatter);
      }
      // Random.Range with ints excludes the upper bound, giving one of 16 headings 22.5 degrees
      // apart. Otherwise each plant takes the grid's rotation at the click.
      var turn = _randomRotation.Value
        ? Quaternion.Euler(0f, 22.5f * UnityEngine.Random.Range(0, 16), 0f)
        : _clickedRotation;
      // Multiplying on the right leans the plant about its own x and z axes after the heading is
      // applied.
      if (tilt > 0f)
        turn *= Quaternion.Euler(UnityEngine.Random.Range(-tilt, tilt), 0f, UnityEngine.Random.Range(-tilt, tilt));
      // Only queued here; Planter.Work creates the plants over later frames within the time
      // budget.
      Planter.Add(kind.Prefab, position, turn);
    }
  }

  /// <summary>Shows why the spot cannot be planted and stops the click.</summary>
  static bool Refuse(Player player, Spot spot, ref bool result)
  {
    // Setting the result to false and returning false makes Harmony skip TryPlacePiece and report
    // the placement as failed.
    player.Message(MessageHud.MessageType.Center, Message(spot));
    result = false;
    return false;
  }

  /// <summary>The game's message for a spot that cannot be planted.</summary>
  static string Message(Spot spot)
  {
    // Taken and NoSpace share a message, and Invalid and any other value fall to the default.
    switch (spot)
    {
      case Spot.NoSeeds:
        return "$msg_missingrequirement";
      case Spot.NotCultivated:
        return "$piece_plant_notcultivated";
      case Spot.WrongBiome:
        return "$piece_plant_wrongbiome";
      case Spot.Taken:
      case Spot.NoSpace:
        return "$piece_plant_nospace";
      case Spot.NoSun:
        return "$piece_plant_nosun";
      case Spot.TooHot:
        return "$piece_plant_toohot";
      case Spot.TooCold:
        return "$piece_plant_toocold";
      case Spot.Blocked:
        return "$msg_privatezone";
      default:
        return "$msg_invalidplacement";
    }
  }

  /// <summary>With a modifier held the mouse wheel changes the grid size or the spacing instead of the rotation.</summary>
  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement)), HarmonyPrefix]
  static void BeforePlacementInput(Player __instance)
  {
    // Cleared on every call, so the postfix restores the rotation only when this call chose to
    // keep it.
    _keepRotation = false;
    if (!ReferenceEquals(__instance, Player.m_localPlayer) || Grid.Kind == null || !__instance.InPlaceMode())
      return;
    var spacing = Held(_spacingModifier.Value);
    // The spacing modifier wins when both are held. The size-keys modifier also makes the wheel
    // resize.
    var size = !spacing && (Held(_wheelModifier.Value) || Held(_sizeModifier.Value));
    if (!spacing && !size)
      return;
    // Set even when the wheel has not moved, so no rotation change gets through while a modifier
    // is held.
    _keepRotation = true;
    _rotationBefore = __instance.m_placeRotation;
    var wheel = ZInput.GetMouseScrollWheel();
    if (wheel == 0f)
      return;
    // Only the wheel's sign counts: one step per frame, however far it turned.
    var step = wheel > 0f ? 1 : -1;
    if (spacing)
    {
      Space(Grid.Kind, step);
      return;
    }
    // Rows and columns change together and are clamped by their ranges.
    _rows.Value += step;
    _columns.Value += step;
  }

  /// <summary>Moves the plants of a kind further apart or closer together by one step.</summary>
  static void Space(Kind kind, int step)
  {
    // Pickables step their own entry by 0.1 m, saplings 0.25 m and crops 0.1 m. Rounding to
    // hundredths stops float drift, so 0.3 + 0.1 is stored as 0.4. Each entry's range clamps the
    // result.
    if (kind.Plant == null)
    {
      var bush = Bush(kind.Name, kind.Piece);
      bush.Value = Mathf.Round((bush.Value + 0.1f * step) * 100f) / 100f;
    }
    else if (kind.Tree)
      _extraSapling.Value = Mathf.Round((_extraSapling.Value + 0.25f * step) * 100f) / 100f;
    else
      _extraCrop.Value = Mathf.Round((_extraCrop.Value + 0.1f * step) * 100f) / 100f;
    Respace();
    // Shows the new spacing on the count line for three seconds.
    _spacingShownUntil = Time.unscaledTime + 3f;
  }

  /// <summary>Puts back the rotation the wheel would have changed.</summary>
  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement)), HarmonyPostfix]
  static void AfterPlacementInput(Player __instance)
  {
    // Only the local player, and only when the prefix kept the rotation.
    if (!_keepRotation || !ReferenceEquals(__instance, Player.m_localPlayer))
      return;
    __instance.m_placeRotation = _rotationBefore;
    // The game's accumulated scroll amount is zeroed as well as the rotation being restored, so
    // the step is not applied later.
    __instance.m_scrollCurrAmount = 0f;
  }

  /// <summary>Plants what is left before the game shuts down.</summary>
  [HarmonyPatch(typeof(Game), nameof(Game.Shutdown)), HarmonyPrefix]
  static void BeforeShutdown(Game __instance)
  {
    // Plants still queued are created before the game shuts down, unless shutdown is already under
    // way.
    if (!__instance.m_shuttingDown && Planter.Left > 0)
      Planter.Finish();
  }

  /// <summary>The spacing one kind of plant is given.</summary>
  internal static float SpacingFor(Kind kind)
  {
    // Pickables use their own bush entry. Saplings get 2.2 × GrowRadius plus the sapling extra.
    // Crops get 2 × GrowRadius, or 1.1 × GrowRadius plus the capsule radius with Tighter spacing,
    // plus the crop extra. Both are floored at 0.1 m. For GrowRadius 0.5 and capsule 0.1: 1.0 m,
    // or 0.65 m tighter; an extra of -1 gives 0, floored to 0.1.
    if (kind.Plant == null)
      return Bush(kind.Name, kind.Piece).Value;
    if (kind.Tree)
      return Mathf.Max(0.1f, kind.GrowRadius * 2.2f + _extraSapling.Value);
    var room = _tighter.Value ? kind.GrowRadius * 1.1f + kind.CapsuleRadius() : kind.GrowRadius * 2f;
    return Mathf.Max(0.1f, room + _extraCrop.Value);
  }

  /// <summary>Whether the modifier key is held.</summary>
  internal static bool Held(Modifier key) => key switch
  {
    Modifier.Shift => ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift),
    Modifier.Alt => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt),
    _ => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)
  };

  /// <summary>
  /// Bush entries are bound lazily and keyed by prefab name. The defaults below are only the
  /// starting value used when an entry is first bound.
  /// </summary>
  static readonly Dictionary<string, ConfigEntry<float>> Bushes = [];
  static readonly Dictionary<string, float> BushDefaults = new()
  {
    { "Pickable_Dandelion", 0.75f }, { "Pickable_Fiddlehead", 1f }, { "Pickable_Mushroom", 0.5f },
    { "Pickable_Mushroom_blue", 0.5f }, { "Pickable_Mushroom_yellow", 0.5f }, { "Pickable_SmokePuff", 1f },
    { "Pickable_Thistle", 0.75f }, { "BlueberryBush", 1.5f }, { "RaspberryBush", 1.5f },
    { "CloudberryBush", 1f }, { "LingonberryBush", 1.5f }
  };

  /// <summary>
  /// Only the kind in the grid is updated; with no kind selected nothing happens.
  /// </summary>
  static void Respace()
  {
    if (Grid.Kind != null)
      Grid.Kind.Spacing = SpacingFor(Grid.Kind);
  }

  /// <summary>A pickable's own spacing, with a setting per kind the first time its kind is tried.</summary>
  static ConfigEntry<float> Bush(string prefab, Piece piece)
  {
    // Cached, so each prefab binds once and gets one SettingChanged handler.
    if (Bushes.TryGetValue(prefab, out var existing))
      return existing;
    // The starting value comes from the defaults table, then the piece's harvest radius when above
    // zero, then the general bush spacing. Bind keeps a value already saved in the file.
    var start = BushDefaults.TryGetValue(prefab, out var known) ? known
      : piece != null && piece.m_harvestRadius > 0f ? piece.m_harvestRadius : _pickableSpacing.Value;
    // The description uses the localized piece name when a piece is known, and the prefab name
    // otherwise.
    var name = piece != null && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : prefab;
    var entry = _instance.Config.Bind("Bush spacing", prefab, start,
      new ConfigDescription("Space between " + name + " when planted with the grid (m).", new AcceptableValueRange<float>(0.25f, 10)));
    entry.SettingChanged += (_, _) => Respace();
    Bushes[prefab] = entry;
    return entry;
  }

  /// <summary>Finds the pickables among the pieces and gives them their own spacing settings.</summary>
  static void BindBushes(PieceTable tool)
  {
    // Pickables that are not Plants get an entry. The piece's object name is used as the prefab
    // key.
    foreach (var piece in tool.m_pieces)
      if (piece != null && piece.GetComponent<Pickable>() != null && piece.GetComponent<Plant>() == null
          && !Bushes.ContainsKey(piece.name))
        Bush(piece.name, piece.GetComponent<Piece>());
  }

  /// <summary>How many plants beyond the first the seeds pay for; without a cost there is no limit.</summary>
  internal static int ExtraPlantsPaid(Player player, Kind kind)
  {
    // With no placement cost or the piece's free-build global key set, there is no limit.
    if (player.m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(kind.Piece.FreeBuildKey()))
      return int.MaxValue;
    var paid = int.MaxValue;
    // Each real requirement limits the count to seeds available divided by the amount, using
    // integer division. With 7 of one seed at 2 each and 10 of another at 1 each, the limit is
    // min(3, 10) = 3, and 2 is returned. With no real requirements, the result stays int.MaxValue.
    foreach (var resource in kind.Piece.m_resources)
      if (resource.m_resItem != null && resource.m_amount > 0)
        paid = Mathf.Min(paid, Seeds.Available(player, resource.m_resItem.m_itemData.m_shared.m_name) / resource.m_amount);
    return paid == int.MaxValue ? paid : Mathf.Max(0, paid - 1);
  }

  /// <summary>Takes the seeds for n plants; returns how many plants were paid for.</summary>
  internal static int Pay(Player player, Kind kind, int n)
  {
    // Each requirement asks Seeds.Take for amount × n, where n may already be lowered by an
    // earlier requirement. n then drops to what was actually taken. For n = 5 with amounts 1 and
    // 2, taking 5 and then 6 leaves n = 3, so 2 of the first seed are handed back.
    var taken = new Dictionary<Piece.Requirement, int>();
    foreach (var resource in kind.Piece.m_resources)
      if (resource.m_resItem != null && resource.m_amount > 0)
      {
        taken[resource] = Seeds.Take(player, resource.m_resItem.m_itemData.m_shared.m_name, resource.m_amount * n);
        n = Mathf.Min(n, taken[resource] / resource.m_amount);
      }
    // What was taken beyond the plants paid for, as when a chest counted is claimed and skipped, goes into the bag.
    foreach (var (resource, count) in taken)
      if (count > resource.m_amount * n)
        player.GetInventory().AddItem(resource.m_resItem.gameObject, count - resource.m_amount * n);
    return n;
  }

  /// <summary>Shows under the crosshair how many plants the click plants, and why spots are left out.</summary>
  static void ShowCount()
  {
    // The label is hidden when the count is off, when there is neither an active grid nor a queue,
    // or when not placing.
    if (!_count.Value || (!Grid.Active && Planter.Left <= 0) || Player.m_localPlayer == null || !Player.m_localPlayer.InPlaceMode())
    {
      if (_labelRoot != null && _labelRoot.activeSelf)
        _labelRoot.SetActive(false);
      return;
    }
    // MakeLabel is retried each frame until the HUD's crosshair exists.
    if (_label == null && !MakeLabel())
      return;
    if (!_labelRoot.activeSelf)
      _labelRoot.SetActive(true);
    // The tally is indexed by the Spot value.
    var tally = Grid.Tally;
    var parts = new List<string>();
    if (Grid.Active)
    {
      var willGrow = tally[(int)Spot.Ok];
      var where = Grid.Fill ? "Fill field" : $"{Grid.Rows} x {Grid.Columns}";
      if (Grid.Snapped)
        where += ", lined up";
      // The spacing is shown for three seconds after a wheel step, or while the spacing modifier
      // is held.
      if (Grid.Kind != null && (Time.unscaledTime < _spacingShownUntil || Held(_spacingModifier.Value)))
        where += ", " + Grid.Kind.Spacing.ToString("0.0#", CultureInfo.InvariantCulture) + " m apart";
      parts.Add($"<color=#B8FFB8>{where}: {willGrow:N0} to plant</color>");
      if (Grid.Note.Length > 0)
        parts.Add("<color=#FFD94D>" + Grid.Note + "</color>");
      if (tally[(int)Spot.NoSeeds] > 0)
        parts.Add($"<color=#FFD94D>{tally[(int)Spot.NoSeeds]:N0} no seeds</color>");
      Add(parts, tally[(int)Spot.Taken], "being planted");
      Add(parts, tally[(int)Spot.NotCultivated], "not cultivated");
      Add(parts, tally[(int)Spot.NoSpace], "no room");
      Add(parts, tally[(int)Spot.NoSun], "no sun");
      Add(parts, tally[(int)Spot.WrongBiome], "wrong biome");
      // Too hot and too cold, and likewise blocked and invalid, are shown as one reason each.
      Add(parts, tally[(int)Spot.TooHot] + tally[(int)Spot.TooCold], "too hot or cold");
      Add(parts, tally[(int)Spot.Blocked] + tally[(int)Spot.Invalid], "blocked");
    }
    var text = string.Join("  ", parts);
    // The queue count goes on a second line, and shows even after the grid is off.
    if (Planter.Left > 0)
      text += (text.Length > 0 ? "\n" : "") + $"<color=#DDDDDD>planting: {Planter.Left:N0} left</color>";
    // The text is assigned only when it changes, so the label is not reset every frame.
    if (_label.text != text)
      _label.text = text;
  }

  /// <summary>
  /// Adds a red entry only for a count above zero.
  /// </summary>
  static void Add(List<string> parts, int n, string what)
  {
    if (n > 0)
      parts.Add($"<color=#FF8C80>{n:N0} {what}</color>");
  }

  /// <summary>A text under the crosshair, with the game's own font.</summary>
  static bool MakeLabel()
  {
    // Returns false until the HUD and crosshair exist. Otherwise it builds a 900 by 50 box beside
    // the crosshair, with the same anchors, its top 60 units below it.
    var hud = Hud.instance;
    if (hud == null || hud.m_crosshair == null)
      return false;
    var crosshair = hud.m_crosshair.rectTransform;
    _labelRoot = new GameObject("AlbeVioCount", typeof(RectTransform));
    var root = (RectTransform)_labelRoot.transform;
    root.SetParent(crosshair.parent, false);
    root.anchorMin = crosshair.anchorMin;
    root.anchorMax = crosshair.anchorMax;
    root.pivot = new Vector2(0.5f, 1f);
    root.anchoredPosition = crosshair.anchoredPosition + new Vector2(0f, -60f);
    root.sizeDelta = new Vector2(900f, 50f);
    _label = _labelRoot.AddComponent<TextMeshProUGUI>();
    if (hud.m_hoverName != null)
    {
      // The font and material are borrowed from the HUD's hover name when it exists.
      _label.font = hud.m_hoverName.font;
      _label.fontSharedMaterial = hud.m_hoverName.fontSharedMaterial;
    }
    _label.fontSize = 16f;
    _label.alignment = TextAlignmentOptions.Center;
    _label.textWrappingMode = TextWrappingModes.NoWrap;
    _label.overflowMode = TextOverflowModes.Overflow;
    // The label does not take raycasts, so it cannot block clicks on the UI.
    _label.raycastTarget = false;
    _label.richText = true;
    return true;
  }

  /// <summary>
  /// Maps a copied key name by its ending, so "LeftControl" becomes Ctrl. Other values leave the
  /// entry unchanged. Harvest.Copy receives it alongside Bool and Float.
  /// </summary>
  internal static void Mod(Dictionary<string, string> cfg, string key, ConfigEntry<Modifier> entry)
  {
    if (!cfg.TryGetValue(key, out var raw))
      return;
    raw = raw.Trim();
    if (raw.EndsWith("Control")) entry.Value = Modifier.Ctrl;
    else if (raw.EndsWith("Shift")) entry.Value = Modifier.Shift;
    else if (raw.EndsWith("Alt")) entry.Value = Modifier.Alt;
  }

  /// <summary>
  /// Reads another mod's INI-style file into a dictionary keyed "Section.Name". Blank lines and '#'
  /// lines are skipped. The value is whatever follows the first '=', and a later duplicate key
  /// overwrites an earlier one. Lines starting with '=' are skipped because eq must be above zero.
  /// </summary>
  void FromPlantEasily(string path)
  {
    try
    {
      var lines = new Dictionary<string, string>();
      var section = "";
      foreach (var line in File.ReadAllLines(path))
      {
        var t = line.Trim();
        if (t.Length == 0 || t.StartsWith("#"))
          continue;
        if (t.StartsWith("[") && t.EndsWith("]"))
          section = t.Substring(1, t.Length - 2);
        else
        {
          var eq = t.IndexOf('=');
          if (eq > 0)
            lines[section + "." + t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
        }
      }
      Int(lines, "General.Rows", _rows);
      Int(lines, "General.Columns", _columns);
      Bool(lines, "General.ModActive", _gridOn);
      Bool(lines, "General.SnapActive", _snapOn);
      Key(lines, "Controls.EnableSnappingKey", _snapKey);
      // Keys of the form "Pickables.<prefab> GridSpacing" bind a bush entry for that prefab with
      // no piece, then set its value.
      foreach (var pair in lines)
        if (pair.Key.StartsWith("Pickables.") && pair.Key.EndsWith(" GridSpacing"))
        {
          var prefab = pair.Key.Substring("Pickables.".Length, pair.Key.Length - "Pickables.".Length - " GridSpacing".Length);
          if (float.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            Bush(prefab, null).Value = value;
        }
      Bool(lines, "General.RandomizeRotation", _randomRotation);
      // Scatter and tilt are copied only when EnableScatter is "true", in any case.
      if (lines.TryGetValue("General.EnableScatter", out var scatterOn) && scatterOn.Equals("true", StringComparison.OrdinalIgnoreCase))
      {
        Float(lines, "General.PositionScatterRadius", _scatter);
        Float(lines, "General.RotationScatterAngle", _tilt);
      }
      Bool(lines, "Grid.GloballyAlignGridDirections", _worldAligned);
      Bool(lines, "Grid.MinimizeGridSpacing", _tighter);
      Float(lines, "Grid.ExtraCropSpacing", _extraCrop);
      Float(lines, "Grid.ExtraSaplingSpacing", _extraSapling);
      Float(lines, "Pickables.DefaultGridSpacing", _pickableSpacing);
      Bool(lines, "Difficulty.PreventInvalidPlanting", _onlyWhereItGrows);
      Bool(lines, "Difficulty.PreventPartialPlanting", _allOrNothing);
      Bool(lines, "Difficulty.UseStamina", _stamina);
      Bool(lines, "Difficulty.UseDurability", _durability);
      Key(lines, "Controls.EnableModKey", _toggleKey);
      Mod(lines, "Controls.KeyboardModifierKey", _sizeModifier);
      Harvest.Copy(lines, Bool, Float, Mod);
      Key(lines, "Controls.IncreaseXKey", _moreColumns);
      Key(lines, "Controls.DecreaseXKey", _fewerColumns);
      Key(lines, "Controls.IncreaseYKey", _moreRows);
      Key(lines, "Controls.DecreaseYKey", _fewerRows);
      Logger.LogInfo($"Copied Plant Easily's settings (grid {_rows.Value} x {_columns.Value}).");
    }
    catch (Exception reason)
    {
      Logger.LogWarning("Could not read Plant Easily's settings: " + reason.Message);
    }
  }

  /// <summary>Copies the Planting Tools settings from World and Performance's file, matched by section and name.</summary>
  void FromWorld(string path)
  {
    // Reads another config file whose separator is exactly " = ". Only sections starting with
    // "Planting Tools - " are kept, under the key section + newline + name, with the value after
    // the separator. Each bound entry of this config is then looked up by its own section and key
    // in the same form.
    try
    {
      var lines = new Dictionary<string, string>();
      var section = "";
      foreach (var line in File.ReadAllLines(path))
      {
      var t = line.Trim();
      if (t.Length == 0 || t.StartsWith("#"))
        continue;
      if (t.StartsWith("[") && t.EndsWith("]"))
      {
        section = t.Substring(1, t.Length - 2);
        continue;
      }
      var eq = t.IndexOf(" = ", StringComparison.Ordinal);
      var name = eq > 0 ? t.Substring(0, eq).Trim() : "";
      // The replant key is not copied.
      if (eq > 0 && section.StartsWith("Planting Tools - ") && name != "Replant key")
        lines[section + "\n" + name] = t.Substring(eq + 3);
      }
      // An empty result ends here without logging.
      if (lines.Count == 0)
        return;
      var copied = 0;
      // Bush spacings are bound only when their kind is first tried, so they are bound here to be matched.
      foreach (var key in lines.Keys)
        if (key.StartsWith("Planting Tools - Bush spacing\n"))
          Bush(key.Substring(key.IndexOf('\n') + 1), null);
      foreach (var entry in Config.File)
        if (lines.TryGetValue(entry.Key.Section + "\n" + entry.Key.Key, out var value))
        {
        // Modifier keys are copied as the word they end with.
        if (entry.Value.SettingType == typeof(Modifier))
        {
          // Values not ending in Control, Shift or Alt are skipped and not counted.
          if (value.EndsWith("Control")) value = "Ctrl";
          else if (value.EndsWith("Shift")) value = "Shift";
          else if (value.EndsWith("Alt")) value = "Alt";
          else continue;
        }
        // SetSerializedValue parses the text the way a config file value is read.
        entry.Value.SetSerializedValue(value);
        copied++;
        }
      Logger.LogInfo($"Copied {copied} setting(s) from World and Performance.");
    }
    catch (Exception reason)
    {
      Logger.LogWarning("Could not read the settings from World and Performance: " + reason.Message);
    }
  }

  /// <summary>
  /// These helpers parse with the invariant culture. A missing or unparsable value leaves the entry
  /// as it is, and set values are clamped by each entry's range.
  /// </summary>
  static void Int(Dictionary<string, string> cfg, string key, ConfigEntry<int> entry)
  {
    if (cfg.TryGetValue(key, out var raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
      entry.Value = value;
  }

  static void Float(Dictionary<string, string> cfg, string key, ConfigEntry<float> entry)
  {
    if (cfg.TryGetValue(key, out var raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
      entry.Value = value;
  }

  static void Bool(Dictionary<string, string> cfg, string key, ConfigEntry<bool> entry)
  {
    if (cfg.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value))
      entry.Value = value;
  }

  static void Key(Dictionary<string, string> cfg, string key, ConfigEntry<KeyCode> entry)
  {
    // Combinations containing "+" and KeyCode.None are ignored. Enum.TryParse here is
    // case-sensitive.
    if (cfg.TryGetValue(key, out var raw) && !raw.Contains("+") && Enum.TryParse<KeyCode>(raw.Trim(), out var value) && value != KeyCode.None)
      entry.Value = value;
  }
}
