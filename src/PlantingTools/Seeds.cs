using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using System.Linq;
using BepInEx.Configuration;
using FentetorCore;
using UnityEngine;

namespace PlantingTools;

/// <summary>
/// Seeds in chests near you count as with you: the grid and replanting take them
/// from there once the seeds you carry run out.
/// </summary>
internal static class Seeds
{
	/// <summary>
	/// Must run before Available, Take or Range, because they read these entries.
	/// </summary>
	internal static void Bind(ModuleConfig config)
	{
		_chests = config.Bind("Planting", "Seeds from nearby chests", true,
			"When the seeds you carry run out, the grid (and replanting) takes them from chests near you.");
		_range = config.Bind("Planting", "Chest range (m)", 20f, new ConfigDescription(
			"Chests up to this far from you give seeds. With Craft From Chests (Crafting and Automation) " +
			"on, its Range is used instead: the same chests whose seeds the build hud counts.",
			new AcceptableValueRange<float>(1f, 50f)));
	}

	private static ConfigEntry<bool> _chests;
	private static ConfigEntry<float> _range;
	private static bool _cfcResolved;
	private static FieldInfo _cfcRunning;
	private static FieldInfo _cfcRange;

	/// <summary>
	/// The range chests count from: Craft From Chests' own Range when it runs (the same
	/// chests its build screen takes from), else this mod's.
	/// </summary>
	private static float Range()
	{
		// The lookup is done once. A Craft From Chests loaded after the first call is never seen.
		if (!_cfcResolved)
		{
			_cfcResolved = true;
			System.Type t = AccessTools.TypeByName("CraftFromChests.Plugin");
			if (t != null)
			{
				_cfcRunning = AccessTools.Field(t, "Running");
				_cfcRange = AccessTools.Field(t, "Range");
			}
		}

		// Its Range is only used if Running is a static bool that is true, and Range is a static
		// ConfigEntry<float>. Otherwise this mod's range is used.
		bool running = _cfcRunning != null && _cfcRunning.GetValue(null) is bool b && b;
		if (running && _cfcRange?.GetValue(null) is ConfigEntry<float> range) return range.Value;
		return _range.Value;
	}

	private static readonly HashSet<Container> Chests = [];

	/// <summary>
	/// Chests that are later destroyed stay in the set until Near prunes them.
	/// </summary>
	[HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
	private static void ChestAwake(Container __instance) => Chests.Add(__instance);

	/// <summary>
	/// Chests already loaded before their waking was seen.
	/// </summary>
	internal static void Known()
	{
		foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) Chests.Add(c);
	}

	/// <summary>
	/// Seeds on you and in the chests near you that may be taken from.
	/// </summary>
	internal static int Available(Player player, string item)
	{
		// Carried seeds are counted first. Protected stacks in chests never count.
		int have = player.GetInventory().CountItems(item);
		if (!_chests.Value) return have;

		foreach (Container chest in Near(player, take: false))
		{
			Inventory inventory = chest.GetInventory();
			foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
			{
				if (stack.m_shared.m_name == item && !StoreRules.IsProtected(inventory, stack))
				{
					have += stack.m_stack;
				}
			}
		}
		return have;
	}

	internal static int Take(Player player, string item, int amount)
	{
		Inventory inventory = player.GetInventory();
		int taken = Mathf.Min(amount, inventory.CountItems(item));
		if (taken > 0) inventory.RemoveItem(item, taken);
		if (taken >= amount || !_chests.Value) return taken;

		foreach (Container chest in Near(player, take: true))
		{
			Inventory inv = chest.GetInventory();
			// The list is a snapshot because removing items changes the inventory while it is
			// walked.
			foreach (ItemDrop.ItemData i in inv.GetAllItems()
				.Where(i => i.m_shared.m_name == item && !StoreRules.IsProtected(inv, i)).ToList())
			{
				// For example, if 10 are wanted, 3 are carried and a chest stack holds 5, that
				// stack gives 5 and the next stack gives 2.
				int n = Mathf.Min(amount - taken, i.m_stack);
				inv.RemoveItem(i, n);
				taken += n;
				if (taken >= amount) return taken;
			}
		}
		return taken;
	}

	/// <summary>
	/// Chests near you that may be taken from, nearest first. When about to take, one
	/// owned by someone else is claimed and skipped this time.
	/// </summary>
	private static List<Container> Near(Player player, bool take)
	{
		Chests.RemoveWhere(c => c == null);
		long me = Game.instance.GetPlayerProfile().GetPlayerID();
		Vector3 at = player.transform.position;
		float range = Range();

		List<Container> near = [];
		Dictionary<Container, float> dist = [];
		foreach (Container c in Chests)
		{
			if (c.m_wagon != null || c.GetComponentInParent<Ship>() != null) continue;
			if (c.GetComponent<TombStone>() != null) continue;
			Piece piece = c.m_piece;
			if (piece == null) continue;
			float d = Vector3.Distance(at, c.transform.position);
			if (d > range) continue;
			if (c.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != me) continue;
			// Group chests are always skipped.
			if (c.m_privacy == Container.PrivacySetting.Group) continue;
			ZNetView nv = c.m_nview;
			if (nv == null || !nv.IsValid() || c.GetInventory() == null) continue;
			if (nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || c.IsInUse() || !StoreRules.CanWithdraw(c))
			{
				continue;
			}

			// Available passes take: false, so chests owned by someone else still count. Take can
			// therefore find fewer seeds than Available reported.
			if (take && !nv.IsOwner())
			{
				nv.ClaimOwnership();
				continue; // takes over once synced
			}

			near.Add(c);
			dist[c] = d;
		}
		// Nearest first, so Take empties the closest chests first.
		return [..near.OrderBy(c => dist[c])];
	}
}
