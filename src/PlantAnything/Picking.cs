using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using FentetorCore;
using UnityEngine;

namespace PlantAnything;

/// <summary>
/// A planted flower stays visible while picked, shrunk towards its sprout; picked
/// debris is hidden until it comes back.
/// </summary>
internal static class Picking
{
	/// <summary>
	/// A picked flower is shown at 35% of its full scale.
	/// </summary>
	private const float Sprout = 0.35f;

	/// <summary>
	/// Full scales are keyed by transform. Entries for destroyed objects stay until Clear.
	/// </summary>
	private static readonly Dictionary<Transform, Vector3> Sizes = [];

	/// <summary>
	/// The look is set when a pickable wakes and whenever its picked state changes.
	/// </summary>
	[HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake)), HarmonyPostfix]
	private static void Woke(Pickable __instance) => Look(__instance);

	[HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked)), HarmonyPostfix]
	private static void Picked(Pickable __instance) => Look(__instance);

	internal static void Clear() => Sizes.Clear();

	/// <summary>
	/// Planted by someone: its ZDO names a creator.
	/// </summary>
	private static bool Planted(ZNetView nview)
	{
		ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
		return zdo != null && zdo.GetLong(ZDOVars.s_creator) != 0;
	}

	private static void Look(Pickable pickable)
	{
		if (!Plugin.Running || pickable == null) return;
		string name = Utils.GetPrefabName(pickable.gameObject);

		if (Plantables.IsDebris(name))
		{
			// Only respawning debris without a hide object is handled here. Anything else is left
			// to the game's own hiding.
			if (pickable.m_respawnTimeMinutes > 0 && pickable.m_hideWhenPicked == null)
			{
				Show(pickable.gameObject, !pickable.m_picked);
			}
			return;
		}

		if (!Plantables.IsFlower(name) || pickable.m_hideWhenPicked == null ||
			!Planted(pickable.m_nview))
		{
			return;
		}

		Transform t = pickable.m_hideWhenPicked.transform;
		// A pickable with m_enabled 0 is treated as not picked, so its full size is restored.
		if (Plugin.PickedVisible.Value && pickable.m_picked && pickable.m_enabled != 0)
		{
			// The full scale is stored only the first time, so picking again does not shrink an
			// already shrunk size.
			if (!Sizes.ContainsKey(t)) Sizes[t] = t.localScale;
			pickable.m_hideWhenPicked.SetActive(true);
			t.localScale = Sizes[t] * Sprout;
		}
		else if (Sizes.TryGetValue(t, out Vector3 full))
		{
			t.localScale = full;
			Sizes.Remove(t);
		}
	}

	/// <summary>
	/// A picked spawn-area plant (cuttings, mushrooms) keeps existing; switching off
	/// what is left would remove it, so renderers and colliders go instead.
	/// </summary>
	private static void Show(GameObject go, bool shown)
	{
		foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = shown;
		foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled = shown;
	}

	/// <summary>
	/// When a picked berry comes back: the pickable knows when it was picked and for
	/// how long, nothing states it.
	/// </summary>
	[HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText)), HarmonyPostfix]
	private static void Hover(Pickable __instance, ref string __result)
	{
		if (!Plugin.Running || !Plugin.ShowTime.Value || !__instance.m_picked || __instance.m_respawnTimeMinutes <= 0 ||
			__instance.m_enabled == 0 || __instance.m_nview == null || !__instance.m_nview.IsValid() ||
			ZNet.instance == null)
		{
			return;
		}

		long picked = __instance.m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
		if (picked <= 1) return; // 0 and 1 both mean no time

		// pickedTime is in DateTime ticks. For example, a 300 min respawn picked 100 min ago gives
		// 18000 − 6000 = 12000 s, shown as "3 h 20 min".
		double left = __instance.m_respawnTimeMinutes * 60 - (ZNet.instance.GetTime() - new System.DateTime(picked)).TotalSeconds;
		if (left <= 0) return;
		// This replaces the game's whole hover text rather than adding to it.
		__result = Localization.instance.Localize(__instance.GetHoverName()) + "\n<color=#ffcf70>Back in " +
			Growing.Duration(left) + "</color>";
	}

	private static int _mask;
	private static readonly RaycastHit[] Hits = new RaycastHit[16];

	/// <summary>
	/// With the cultivator, removing takes the nearest planted, removable plant in reach:
	/// it is picked, destroyed, and its costs drop back when that is on.
	/// </summary>
	[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece)), HarmonyPrefix]
	private static bool Remove(Player __instance, ref bool __result)
	{
		if (!Plugin.Running) return true;
		ItemDrop.ItemData tool = __instance.GetRightItem();
		if (tool == null || tool.m_shared.m_name != "$item_cultivator") return true;

		// With the cultivator the game's own removal never runs. The result stays false unless a
		// plant is removed.
		__result = false;
		Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
		if (cam == null) return false;
		// Zero means the mask is not built yet, so it is built once on first use.
		if (_mask == 0) _mask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "Default_small", "static_solid");
		// At most 16 hits are kept, in no set order, so the nearest one is picked by distance
		// below.
		int hits = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, 50f, _mask);
		ZNetView nview = null;
		Piece.Requirement[] cost = null;
		float best = float.MaxValue;
		for (int i = 0; i < hits; i++)
		{
			// A hit must also be within place distance of the eye, not just within the 50 m ray.
			if (Hits[i].distance >= best || Vector3.Distance(Hits[i].point, __instance.m_eye.position) >= __instance.m_maxPlaceDistance) continue;
			ZNetView nv = Hits[i].collider.GetComponentInParent<ZNetView>();
			if (nv == null || !nv.IsValid() || !Planted(nv) || !Plantables.Removable(Utils.GetPrefabName(nv.gameObject), out Piece.Requirement[] r)) continue;
			nview = nv; cost = r; best = Hits[i].distance;
		}
		if (nview == null) return false;
		GameObject go = nview.gameObject;

		if (!PrivateArea.CheckAccess(go.transform.position, 0f, flash: true, wardCheck: false))
		{
			__instance.Message(MessageHud.MessageType.Center, "$msg_privatezone");
			return false;
		}

		// what it bears is picked before it goes
		Pickable pickable = go.GetComponent<Pickable>();
		if (pickable != null && !pickable.m_picked && pickable.m_enabled != 0)
		{
			// Picking first lets the crop drop before the plant is destroyed.
			nview.InvokeRPC("RPC_Pick", 0);
		}

		// Returned costs drop half a metre above the plant's position.
		Vector3 position = go.transform.position + Vector3.up * 0.5f;
		if (Plugin.SeedsBack.Value && cost != null)
		{
			foreach (Piece.Requirement r in cost)
			{
				if (r.m_resItem == null || r.m_amount <= 0 || !r.m_recover) continue;
				Object.Instantiate(r.m_resItem.gameObject, position, Quaternion.identity)
					.GetComponent<ItemDrop>()?.SetStack(r.m_amount);
			}
		}

		Plantables.PlaceEffect?.Create(go.transform.position, go.transform.rotation);
		nview.ClaimOwnership();
		ZNetScene.instance.Destroy(go);
		__instance.FaceLookDirection();
		__instance.m_zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
		__result = true;
		return false;
	}
}
