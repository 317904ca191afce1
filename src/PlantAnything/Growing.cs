using HarmonyLib;
using FentetorCore;
using UnityEngine;

namespace PlantAnything;

internal static class Growing
{
	private const string Key = "pe_placeAnywhere";
	/// <summary>
	/// A stable hash, so every peer reads and writes the same ZDO key.
	/// </summary>
	private static readonly int Anywhere = Key.GetStableHashCode();

	/// <summary>
	/// With the settings off, plants grow under a roof and without free space around
	/// them; trees follow the indoors setting.
	/// </summary>
	[HarmonyPatch(typeof(Plant), nameof(Plant.HaveRoof)), HarmonyPrefix]
	private static bool Roof(Plant __instance, ref bool __result)
	{
		if (!Plugin.Running) return true;
		// Trees follow Indoors, and other plants follow NeedSun. Returning true lets the game's
		// own check run.
		if (Plantables.IsTree(__instance) ? !Plugin.Indoors.Value : Plugin.NeedSun.Value) return true;
		__result = false;
		return false;
	}

	[HarmonyPatch(typeof(Plant), nameof(Plant.HaveGrowSpace)), HarmonyPrefix]
	private static bool Space(Plant __instance, ref bool __result)
	{
		if (!Plugin.Running) return true;
		if (Plantables.IsTree(__instance) ? !Plugin.Indoors.Value : Plugin.NeedSpace.Value) return true;
		__result = true;
		return false;
	}

	/// <summary>
	/// The hover under a healthy plant: how long until the growing is done.
	/// </summary>
	[HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText)), HarmonyPostfix]
	private static void Hover(Plant __instance, ref string __result)
	{
		if (!Plugin.Running || !Plugin.ShowTime.Value || __instance.m_status != Plant.Status.Healthy ||
			__instance.m_nview == null || !__instance.m_nview.IsValid())
		{
			return;
		}

		// Seconds left. Once this is zero or less, nothing is added.
		double left = __instance.GetGrowTime() - __instance.TimeSincePlanted();
		if (left > 0)
		{
			__result += "\n<color=#9be07a>Ready in " + Duration(left) + "</color>";
		}
	}

	internal static string Duration(double seconds)
	{
		// For example, 59 s gives "less than a minute", 61 s rounds up to 2 min, and 3700 s gives
		// 62 min, shown as "1 h 2 min".
		if (seconds < 60) return "less than a minute";
		int minutes = (int)System.Math.Ceiling(seconds / 60);
		return minutes >= 60 ? $"{minutes / 60} h {minutes % 60} min" : $"{minutes} min";
	}

	/// <summary>
	/// A placed plant that can be removed again does not fall: the mark is kept in
	/// its ZDO.
	/// </summary>
	[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator)), HarmonyPostfix]
	private static void Placed(Piece __instance)
	{
		if (!Plugin.Running || !Plugin.Indoors.Value || __instance.m_nview == null || !__instance.m_nview.IsValid())
		{
			return;
		}

		if (!Plantables.Removable(Utils.GetPrefabName(__instance.gameObject), out _)) return;

		StaticPhysics physics = __instance.GetComponent<StaticPhysics>();
		if (physics == null) return;
		// This changes only this instance. The ZDO mark lets Loaded turn falling off again for
		// every later copy.
		physics.m_fall = false;
		__instance.m_nview.GetZDO().Set(Anywhere, true);
	}

	/// <summary>
	/// Every copy of a piece comes out of its own prefab: the mark has to be back before
	/// the game checks whether the piece is still on the ground.
	/// </summary>
	[HarmonyPatch(typeof(StaticPhysics), nameof(StaticPhysics.Awake)), HarmonyPostfix]
	private static void Loaded(StaticPhysics __instance)
	{
		if (!Plugin.Running || __instance.m_nview == null) return;
		ZDO zdo = __instance.m_nview.GetZDO();
		if (zdo != null && zdo.GetBool(Anywhere, false)) __instance.m_fall = false;
	}

	/// <summary>
	/// The plant growing right now: the tree it turns into takes over its mark.
	/// </summary>
	private static Plant _growing;

	/// <summary>
	/// Set here and cleared by the finalizer even when Grow throws, so a later TreeBase.Grow never
	/// sees a stale plant.
	/// </summary>
	[HarmonyPatch(typeof(Plant), nameof(Plant.Grow)), HarmonyPrefix]
	private static void Grows(Plant __instance) => _growing = __instance;

	[HarmonyPatch(typeof(Plant), nameof(Plant.Grow)), HarmonyFinalizer]
	private static System.Exception Grown(System.Exception __exception)
	{
		_growing = null;
		// Returning the exception passes it on unchanged.
		return __exception;
	}

	[HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Grow)), HarmonyPostfix]
	private static void TreeGrown(TreeBase __instance)
	{
		// A tree growing outside Plant.Grow finds null here and keeps falling.
		Plant plant = _growing;
		if (!Plugin.Running || plant == null || plant.m_nview == null || plant.m_nview.GetZDO() == null ||
			!plant.m_nview.GetZDO().GetBool(Anywhere, false))
		{
			return;
		}

		StaticPhysics physics = __instance.GetComponent<StaticPhysics>();
		if (physics != null) physics.m_fall = false;
		__instance.m_nview?.GetZDO()?.Set(Anywhere, true); // the tree may have kept no ZDO of its own
	}
}
