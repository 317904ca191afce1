/*
 * Lets the local player pick a crop, bush, mushroom or beehive and have every other pickable or
 * hive in a sphere around it picked too, with optional replanting of picked crops. The
 * Player.Interact prefix counts nesting in _depth, fixes the replant mode once for the outermost
 * call, collects the neighbours and calls Interact on each. While _depth is above zero, the
 * Pickable.Interact prefix records each picked crop's sapling and spot in ToReplant. When the
 * outermost Interact ends, the finalizer pays seeds and queues the saplings on Planter, then
 * clears ToReplant. Hover-text postfixes append the key hints, and SaplingOf maps grown prefab
 * names to cultivator pieces, filled lazily.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FentetorCore;
using HarmonyLib;
using UnityEngine;

namespace PlantingTools;

/// <summary>
/// Harvest around: pick a crop, berry bush, mushroom or beehive by hand and everything around it of the same
/// kind is picked too, the way you pull a grass by hand and the whole patch comes with it.
/// </summary>
internal static class Harvest {
    /// <summary>
    /// Config entries are assigned only in Bind, and every patch below reads them, so Bind has to
    /// run before any of these patches fires.
    /// </summary>
    private static ConfigEntry<bool> _on;
    private static ConfigEntry<bool> _sameKind;
    private static ConfigEntry<bool> _hints;
    private static ConfigEntry<bool> _auto;
    private static ConfigEntry<Modifier> _key;
    private static ConfigEntry<Modifier> _replantKey;
    private static ConfigEntry<float> _radius;
    private static ConfigEntry<Replant> _replantWhat;
    /// <summary>What is replanted with.</summary>
    public enum Replant {
        /// <summary>
        /// The sapling that SaplingOf gives for the picked crop's prefab name.
        /// </summary>
        HarvestedCrop,
        /// <summary>
        /// The piece selected in the player's build table, used only when it has a Plant with
        /// m_attachDistance of zero or less; otherwise the picked crop's sapling is kept.
        /// </summary>
        SelectedCrop,
    }
    /// <summary>How deep inside <see cref="Player.Interact"/> this is.</summary>
    private static int _depth;
    /// <summary>Does this pick replant what was picked, on this spot.</summary>
    private static bool _replantNow;
    /// <summary>Everything within reach, for this one pick.</summary>
    private static readonly Collider[] Around = new Collider[4096];
    /// <summary>Whats already in for this pick, a root can be in the list more than once.</summary>
    private static readonly HashSet<Component> Found = new();
    /// <summary>Whats getting picked around, this pick.</summary>
    private static readonly List<Component> Picks = new();
    /// <summary>Whats needs replanting, per crop, with the spot of the crop that was picked there.</summary>
    private static readonly Dictionary<GameObject, List<Vector3>> ToReplant = new();
    /// <summary>Crop that was picked, the sapling of the same crop, found on the cultivator like the tooltips do.</summary>
    private static readonly Dictionary<string, GameObject> SaplingOf = new();

    internal static void Bind(ModuleConfig config) {
        _on = config.Bind("Harvest", "Harvest around", true,
            "Hold the harvest key while you pick a crop, berry bush, mushroom or beehive: everything around it is picked at once.");
        _key = config.Bind("Harvest", "Harvest key", Modifier.Shift,
            "Hold this (left or right) while picking to pick everything around you.");
        // AcceptableValueRange keeps this between 0.5 and 20 m, and it is used directly as the
        // overlap sphere radius.
        _radius = config.Bind("Harvest", "Harvest radius (m)", 3f,
            new ConfigDescription("How far around the thing you pick the rest is picked.", new AcceptableValueRange<float>(0.5f, 20f)));
        _sameKind = config.Bind("Harvest", "Same kind only", false,
            "Only things of the kind you picked are picked around it (only barley when you pick barley). Off: everything pickable around it.");
        _auto = config.Bind("Harvest", "Auto replant", true,
            "Every crop you pick is planted again on its spot, with seeds from your bag, then nearby chests (hold the replant key to pick without replanting). Off: only when you hold the replant key.");
        _replantKey = config.Bind("Harvest", "Replant key", Modifier.Ctrl,
            "With auto replant on: hold this (left or right) while picking to pick everything around WITHOUT replanting (to clear a field). Off: hold it to plant the crop again on its spot (with the harvest key too: everything picked around it). Seeds come from your bag, then nearby chests.");
        _replantWhat = config.Bind("Harvest", "Replant with", Replant.HarvestedCrop,
            "HarvestedCrop: the crop you picked. SelectedCrop: the crop chosen in the cultivator (or the picked one when none is).");
        _hints = config.Bind("Display", "Harvest hints", true, "Aiming at a crop, bush or beehive shows the harvest and replant keys.");
    }

    /// <summary>Everything of the old config file it has.</summary>
    internal static void Copy(Dictionary<string, string> cfg, Action<Dictionary<string, string>, string, ConfigEntry<bool>> b,
        Action<Dictionary<string, string>, string, ConfigEntry<float>> f,
        Action<Dictionary<string, string>, string, ConfigEntry<Modifier>> k) {
        b(cfg, "Harvesting.EnableBulkHarvest", _on);
        f(cfg, "Harvesting.HarvestRadius", _radius);
        k(cfg, "Controls.KeyboardHarvestModifierKey", _key);
        if (cfg.TryGetValue("Harvesting.HarvestStyle", out var style)) {
            // Only an exact "LikeResources" (after trimming) turns same-kind on; any other stored
            // value turns it off.
            _sameKind.Value = style.Trim() == "LikeResources";
        }
        if (cfg.TryGetValue("Harvesting.ReplantStyle", out var replant)) {
            // Any value other than "SelectedCrop", including unknown ones, maps to HarvestedCrop.
            _replantWhat.Value = replant.Trim() == "SelectedCrop" ? Replant.SelectedCrop : Replant.HarvestedCrop;
        }
    }

    /// <summary>Whats planted by the tools cultivator too, each plant and its sapling.</summary>
    internal static void Learn(PieceTable tool) {
        // Null pieces and pieces without a Plant are skipped. Each grown prefab that has a
        // Pickable maps its name to the piece, and the first piece found for a name wins.
        foreach (var piece in tool.m_pieces) {
            var plant = piece != null ? piece.GetComponent<Plant>() : null;
            if (plant == null) {
                continue;
            }
            foreach (var grown in plant.m_grownPrefabs) {
                if (grown != null && grown.GetComponent<Pickable>() != null && !SaplingOf.ContainsKey(grown.name)) {
                    SaplingOf[grown.name] = piece;
                }
            }
        }
    }

    private static void LearnOnce() {
        // A non-empty map counts as learned, so if the cultivator yields no crops this lookup is
        // retried on every call.
        if (SaplingOf.Count > 0) {
            return;
        }
        var cultivator = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
        var tool = cultivator != null ? cultivator.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        if (tool != null) {
            Learn(tool);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Interact), typeof(GameObject), typeof(bool), typeof(bool))]
    [HarmonyPrefix]
    private static void PickAround(Player __instance, GameObject go, bool hold, bool alt) {
        // Interactions by other players and with no target neither touch _depth nor pick anything.
        if (__instance != Player.m_localPlayer || go == null) {
            return;
        }
        // Only the outermost call decides the replant mode, so every pick made inside it uses the
        // same mode. With auto on and the replant key held, _replantNow is false; with auto off
        // and the key held, it is true.
        if (_depth++ == 0) {
            _replantNow = _auto.Value ? !Plugin.Held(_replantKey.Value) : Plugin.Held(_replantKey.Value);
        }
        // These checks come after the increment so the finalizer's decrement always pairs with it.
        // A held repeat within 0.2 s of the last hover interaction is ignored.
        if (!_on.Value || __instance.InAttack() || __instance.InDodge() || (hold && Time.time - __instance.m_lastHoverInteractTime < 0.2f)) {
            return;
        }
        // With auto replant on, holding the replant key alone also picks around, for clearing a
        // field without replanting.
        bool alone = _auto.Value && Plugin.Held(_replantKey.Value);
        if (!Plugin.Held(_key.Value) && !alt && !alone) {
            return;
        }
        // Anything that is not a Pickable or Beehive, such as a door or chest, is left to the game
        // alone.
        var picked = go.GetComponentInParent<Interactable>() as Component;
        if (picked is not Pickable && picked is not Beehive) {
            return;
        }
        // The root of the picked object is both the sphere centre and the name that same-kind
        // compares against. It is excluded from the list because the game's own Interact picks it.
        var root = picked.transform.root;
        // At most 4096 colliders are returned; NonAlloc drops any hits beyond the buffer size.
        int count = Physics.OverlapSphereNonAlloc(root.position, _radius.Value, Around, Grid.SpaceMask | LayerMask.GetMask("item"));
        Found.Clear();
        Picks.Clear();
        for (int i = 0; i < count; i++) {
            var hit = Around[i];
            Component item = hit.GetComponentInParent<Pickable>();
            if (item == null) {
                item = hit.GetComponentInParent<Beehive>();
            }
            // One object can be hit through several colliders; Found keeps it from being picked
            // twice.
            if (item == null || item.transform.root == root || !Found.Add(item)) {
                continue;
            }
            // Root GameObject names must match exactly, so two instances of the same prefab
            // compare equal.
            if (_sameKind.Value && item.transform.root.name != root.name) {
                continue; // a different crop, bush or hive
            }
            if (item is Beehive hive && hive.GetHoneyLevel() < 1) {
                continue; // empty hives would come up with the "It's empty" message
            }
            Picks.Add(item);
        }
        // The list is fully built before anything is picked, since picking changes or removes
        // objects. Destroyed ones compare equal to null and are skipped. Each call lands in the
        // Picked prefix while _depth is above zero.
        foreach (var item in Picks) {
            if (item != null) {
                ((Interactable)item).Interact(__instance, hold, alt); // again, so they get picked and replanted too
            }
        }
        // Clearing here keeps no references to world objects between picks.
        Picks.Clear();
        Found.Clear();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Interact), typeof(GameObject), typeof(bool), typeof(bool))]
    [HarmonyFinalizer]
    private static Exception AfterInteract(Player __instance, Exception __exception) {
        // A finalizer runs even when Interact throws. The exception is returned unchanged, so it
        // is still rethrown. When the prefix returned before incrementing, _depth is zero and
        // nothing happens here.
        if (__instance != Player.m_localPlayer || _depth == 0) {
            return __exception;
        }
        if (--_depth > 0) {
            return __exception; // inside a pick still
        }
        // Reset before replanting so that no later pick records spots without a new outermost
        // call.
        _replantNow = false;
        if (ToReplant.Count == 0) {
            return __exception;
        }
        // The finally block empties ToReplant even if replanting throws, so stale spots never
        // carry over to the next pick.
        try {
            ReplantNow(__instance);
        }
        finally {
            ToReplant.Clear();
        }
        return __exception;
    }

    /// <summary>
    /// Takes note of a crop that was picked with replanting on, done from the prefix so a crop something else
    /// stopped is not taken note of.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    [HarmonyPrefix]
    private static void Picked(Pickable __instance, Humanoid character) {
        // Spots are recorded only inside a local player's Player.Interact with replanting on.
        if (!_replantNow || character != Player.m_localPlayer || _depth == 0) {
            return;
        }
        // Already picked or disabled pickables, and ones without a valid network view, produce
        // nothing and are not recorded.
        if (__instance.m_picked || __instance.m_nview == null || !__instance.m_nview.IsValid() || __instance.m_enabled == 0) {
            return;
        }
        LearnOnce();
        // Bushes, mushrooms and anything else not grown by a cultivator plant have no entry, so
        // they are never replanted.
        if (!SaplingOf.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out var prefab)) {
            return; // not a crop
        }
        if (_replantWhat.Value == Replant.SelectedCrop) {
            var selected = Player.m_localPlayer.m_buildPieces?.GetSelectedPrefab();
            var sapling = selected != null ? selected.GetComponent<Plant>() : null;
            if (sapling != null && sapling.m_attachDistance <= 0) {
                prefab = selected;
            }
        }
        if (!ToReplant.TryGetValue(prefab, out var spots)) {
            ToReplant[prefab] = spots = new List<Vector3>();
        }
        // Picks of the same sapling accumulate spots under one key, in the order they were picked.
        spots.Add(__instance.transform.position);
    }

    /// <summary>Plants back the crops that were picked with replanting on.</summary>
    private static void ReplantNow(Player player) {
        // Stores the creator and skill that Planter applies to every piece it later puts in.
        Planter.Owner(player);
        foreach (var pair in ToReplant) {
            var kind = Kind.Of(pair.Key);
            if (kind == null) {
                continue;
            }
            // int.MaxValue skips payment and replants every spot. Otherwise at most extra + 1
            // spots are tried; for example, 10 spots with extra 3 gives 4, and Pay's return value
            // then replaces that count.
            int extra = Plugin.ExtraPlantsPaid(player, kind);
            int count = extra == int.MaxValue ? pair.Value.Count : Mathf.Min(pair.Value.Count, extra + 1);
            if (count > 0 && extra != int.MaxValue) {
                count = Plugin.Pay(player, kind, count);
            }
            // Nothing affordable: under auto replant a quiet top-left note is shown; otherwise the
            // player asked to replant, so the centre missing-requirement message is shown.
            if (count <= 0) {
                if (_auto.Value) {
                    // auto replant is on, nobody pressed the replant key to get this one
                    player.Message(MessageHud.MessageType.TopLeft, "No seeds to replant " + Localization.instance.Localize(kind.Piece.m_name));
                }
                else {
                    player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                }
                continue;
            }
            Game.instance.IncrementPlayerStat(PlayerStatType.Builds, count);
            // The first count spots in pick order are queued and the rest stay bare. The yaw is
            // one of 16 steps of 22.5°, from 0 to 337.5.
            for (int i = 0; i < count; i++) {
                Planter.Add(pair.Key, pair.Value[i], Quaternion.Euler(0f, 22.5f * UnityEngine.Random.Range(0, 16), 0f));
            }
            if (count < pair.Value.Count) {
                player.Message(MessageHud.MessageType.Center, $"Seeds to replant {count} of {pair.Value.Count}");
            }
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    [HarmonyPostfix]
    private static void Hint(Pickable __instance, ref string __result) {
        // An empty hover text means the game shows nothing for this pickable, so no hints are
        // added to it.
        if (!_hints.Value || string.IsNullOrEmpty(__result)) {
            return;
        }
        if (_on.Value) {
            __result += Localization.instance.Localize("\n[<color=yellow><b>" + Name(_key.Value) + " + $KEY_Use</b></color>] Harvest around");
        }
        LearnOnce();
        // Replant hints appear only for crops that SaplingOf can replant.
        if (!SaplingOf.ContainsKey(Utils.GetPrefabName(__instance.gameObject))) {
            return;
        }
        // Under auto replant the replant key means picking without replanting, and the wording
        // depends on whether harvest around is on.
        if (_auto.Value) {
            __result += Localization.instance.Localize("\n[<color=yellow><b>" + Name(_replantKey.Value) + " + $KEY_Use</b></color>] " + (_on.Value ? "Harvest around without replanting" : "Harvest without replanting"));
            return;
        }
        __result += Localization.instance.Localize("\n[<color=yellow><b>" + Name(_replantKey.Value) + " + $KEY_Use</b></color>] Harvest and replant");
        if (_on.Value) {
            __result += Localization.instance.Localize("\n[<color=yellow><b>" + Name(_replantKey.Value) + " + " + Name(_key.Value) + " + $KEY_Use</b></color>] Harvest around and replant");
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
    [HarmonyPostfix]
    private static void HiveHint(ref string __result) {
        // Hives are never replanted, so only the harvest-around hint is added.
        if (!_hints.Value || !_on.Value || string.IsNullOrEmpty(__result)) {
            return;
        }
        __result += Localization.instance.Localize("\n[<color=yellow><b>" + Name(_key.Value) + " + $KEY_Use</b></color>] Harvest around");
    }

    /// <summary>
    /// Shows the modifier by its enum name, such as Shift or Ctrl.
    /// </summary>
    private static string Name(Modifier key) => key.ToString();
}
