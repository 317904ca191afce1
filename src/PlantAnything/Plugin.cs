/*
 * Binds the plugin's settings in Awake, patches Plantables, Growing and Picking in Start, and
 * takes everything back in OnDestroy. Most settings are passed through Live, so changing one while
 * playing calls Plantables.Apply(true) at once. ShowTime, PickedVisible, NeedSun and NeedSpace are
 * bound without Live, so changing them triggers no Apply. The static entries are how the patch
 * classes read the settings, and Running limits the patches to the plugin's lifetime.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;

namespace PlantAnything;

/// <summary>Wild plants and new saplings on the cultivator, and settings for how plants grow.</summary>
[BepInPlugin("fentetor.valheim.plantanything", "Plant Anything", "1.0.0")]
public class Plugin : FentetorModule
{
	/// <summary>
	/// Logger is copied to this static field in Awake, so the static patch code can log through it.
	/// </summary>
	internal static ManualLogSource Log;
	/// <summary>Between Start and OnDestroy: the patches do nothing outside it.</summary>
	internal static bool Running;

	internal static ConfigEntry<bool> Flora;
	internal static ConfigEntry<bool> Debris;
	internal static ConfigEntry<int> Cost;
	internal static ConfigEntry<bool> SeedsBack;
	internal static ConfigEntry<string> Extra;
	internal static ConfigEntry<bool> ShowTime;
	internal static ConfigEntry<bool> PickedVisible;
	internal static ConfigEntry<int> RegrowMinutes;
	internal static ConfigEntry<int> DebrisRegrow;
	internal static ConfigEntry<bool> NeedSun;
	internal static ConfigEntry<bool> NeedSpace;
	internal static ConfigEntry<bool> Indoors;
	internal static ConfigEntry<bool> AnyBiome;
	internal static ConfigEntry<bool> NeedShelter;
	internal static ConfigEntry<bool> NeedCultivated;
	internal static ConfigEntry<bool> EnemiesAttack;
	internal static ConfigEntry<int> CropMinutes;
	internal static ConfigEntry<float> CropSpacing;
	internal static ConfigEntry<int> TreeMinutes;
	internal static ConfigEntry<float> TreeSpacing;

	void Awake()
	{
		Log = Logger;
		Flora = Live(Config.Bind("Plants", "Flora", true, "Bushes, shrubs, small trees, ferns and vines can be placed with the cultivator."));
		Debris = Live(Config.Bind("Plants", "Debris", true, "Branches, stones and flint can be placed with the cultivator."));
		// Cost is kept in the 1 to 50 range, and a value outside it, typed or read from the file,
		// is brought to the nearest bound.
		Cost = Live(Config.Bind("Plants", "Cost", 1, new ConfigDescription("A berry bush, mushroom or flower costs this many of what it gives when picked.", new AcceptableValueRange<int>(1, 50))));
		SeedsBack = Live(Config.Bind("Plants", "Seeds back", true, "Removing a placed plant with the cultivator gives its cost back."));
		// Going by the description, "Bush01:Wood:2,BigRock:Stone" adds two plantables, the second
		// costing 1 stone.
		Extra = Live(Config.Bind("Plants", "Extra plantables", "", "More world objects the cultivator places, as Prefab:Item:amount separated by commas (the amount is 1 when left out)."));
		ShowTime = Config.Bind("Display", "Show time", true, "The hover text tells when a growing plant is ready and when a picked one is back.");
		PickedVisible = Config.Bind("Display", "Picked flowers visible", true, "A planted flower stays visible, smaller, while it grows back after picking.");
		RegrowMinutes = Live(Config.Bind("Growing", "Regrow minutes", 0, new ConfigDescription("Minutes until picked berries, mushrooms and flowers are back; 0 keeps the game's own time.", new AcceptableValueRange<int>(0, 10000))));
		// Unlike the other minute settings, where 0 keeps the game's time, 0 here means the debris
		// never comes back; the default is 60.
		DebrisRegrow = Live(Config.Bind("Growing", "Debris regrow minutes", 60, new ConfigDescription("Minutes until a picked branch, stone or flint is back; 0: it does not come back.", new AcceptableValueRange<int>(0, 10000))));
		NeedSun = Config.Bind("Growing", "Need sun", true, "Plants need the open sky. Off: they grow under a roof too.");
		NeedSpace = Config.Bind("Growing", "Need space", true, "Plants need room around them. Off: they grow close to anything.");
		Indoors = Live(Config.Bind("Growing", "Indoors", false, "Plants can be placed on floors and stay where they are placed, and trees grow under a roof and without room."));
		AnyBiome = Live(Config.Bind("Growing", "Any biome", false, "Every plant grows in every biome."));
		NeedShelter = Live(Config.Bind("Growing", "Need shelter", true, "Plants suffer the Ashlands' heat and the mountains' cold unless they tolerate it. Off: none do."));
		NeedCultivated = Live(Config.Bind("Growing", "Need cultivated ground", true, "Crops need cultivated ground. Off: they grow on any ground."));
		EnemiesAttack = Live(Config.Bind("Growing", "Enemies attack", true, "Enemies go for crops. Off: they leave them alone."));
		CropMinutes = Live(Config.Bind("Growing", "Crop minutes", 0, new ConfigDescription("Minutes a crop takes to grow; 0 keeps the game's own time.", new AcceptableValueRange<int>(0, 10000))));
		CropSpacing = Live(Config.Bind("Growing", "Crop spacing (m)", 0f, new ConfigDescription("Room a crop needs around it; 0 keeps the game's own.", new AcceptableValueRange<float>(0f, 5f))));
		TreeMinutes = Live(Config.Bind("Growing", "Tree minutes", 0, new ConfigDescription("Minutes a sapling takes to grow into a tree; 0 keeps the game's own time.", new AcceptableValueRange<int>(0, 10000))));
		TreeSpacing = Live(Config.Bind("Growing", "Tree spacing (m)", 0f, new ConfigDescription("Room a sapling needs around it; 0 keeps the game's own.", new AcceptableValueRange<float>(0f, 10f))));
	}

	/// <summary>A change of the setting is applied at once, to the cultivator and the plants already there.</summary>
	static ConfigEntry<T> Live<T>(ConfigEntry<T> entry)
	{
		// Any Live setting reapplies everything, not just what it changed; only Start passes
		// false.
		entry.SettingChanged += (_, _) => Plantables.Apply(true);
		return entry;
	}

	void Start()
	{
		// Patching happens in Start, after every setting is bound, and Running is set before the
		// first Apply(false).
		PatchModule(typeof(Plantables));
		PatchModule(typeof(Growing));
		PatchModule(typeof(Picking));
		Running = true;
		Plantables.Apply(false);
	}

	void OnDestroy()
	{
		// Running is cleared before Undo and Picking.Clear, so the patches stop acting while the
		// plantables are taken back.
		Running = false;
		Plantables.Undo();
		Picking.Clear();
	}
}
