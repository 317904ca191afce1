/*
 * Turns the current state into text for the show, list and pieces commands. It reads the HUD, the
 * recorded draw calls, the player, the networked objects and the cultivator's piece table. Numbers
 * go through the invariant culture, and objects come out in a fixed order, so two runs give
 * comparable lines.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using static Example.Program;

namespace Example;

/// <summary>What the show, list and pieces commands print.</summary>
static class Show
{
  /// <summary>The count line, what the preview drew, stamina, durability, the bag, builds and the skill.</summary>
  public static void State()
  {
    var player = World.Player;
    // The count label is the first TextMeshPro text under the HUD that isn't the hover name. Tags
    // are stripped and line breaks become " / ", so "<b>3</b>\nleft" prints "3 / left".
    var label = Hud.instance.GetComponentsInChildren<TMPro.TextMeshProUGUI>().FirstOrDefault(t => t != Hud.instance.m_hoverName);
    Print("count: " + (label != null ? Regex.Replace(label.text, "<[^>]*>", "").Replace("\n", " / ") : "(none)"));
    // Draws are grouped by mesh and material, so instanced draws of one model add up into a single
    // line with their total count.
    foreach (var draw in Graphics.Drawn.GroupBy(d => (d.Mesh, d.Material)))
      Print($"drawn: {draw.Key.Mesh.name} x{draw.Sum(d => d.Count)} color {draw.Key.Material.GetColor("_Color")} glow {draw.Key.Material.GetColor("_EmissionColor")}");
    var tool = player.GetRightItem();
    Print(Invariant($"stamina {player.m_stamina:0.#}, durability {(tool != null ? tool.m_durability : 0f):0.#}"));
    Print("bag: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} {i.m_stack}")));
    Print($"builds {Game.instance.GetPlayerProfile().m_playerStats.GetValueOrDefault(PlayerStatType.Builds)}, " +
          $"farming raised {player.m_skills.m_raised.GetValueOrDefault(Skills.SkillType.Farming)}");
  }

  /// <summary>The networked objects, within r of a point when one is given.</summary>
  public static void Objects(Vector3? near, float r)
  {
    var me = World.Player.GetPlayerID();
    // Distance is measured on the ground plane only. Sorting by x, then z, then name keeps the
    // listing stable between runs.
    foreach (var view in ZNetScene.instance.Objects
               .Where(v => near == null || Utils.DistanceXZ(v.transform.position, near.Value) <= r)
               .OrderBy(v => v.transform.position.x).ThenBy(v => v.transform.position.z).ThenBy(v => v.name))
    {
      var go = view.gameObject;
      var creator = view.GetZDO().GetLong(ZDOVars.s_creator);
      var text = $"{Utils.GetPrefabName(go)} at {go.transform.position}";
      // Creator 0 means none is recorded, and any other id that isn't the local player's prints as
      // "by other".
      if (creator != 0)
        text += creator == me ? " by me" : " by other";
      if (go.GetComponent<Pickable>() is { } pickable)
      {
        text += pickable.m_picked ? " picked" : "";
        var shown = go.GetComponentsInChildren<Renderer>().Where(x => x.enabled).ToList();
        text += shown.Count == 0 ? " hidden" : "";
        // The scale of the model that hides when picked is printed only while some renderer is on,
        // which shows how large the model is still drawn.
        if (pickable.m_hideWhenPicked != null && shown.Count > 0)
          text += Invariant($" shown at {pickable.m_hideWhenPicked.transform.localScale.x:0.##}");
      }
      if (go.GetComponent<Plant>() is { } plant)
        text += " " + plant.m_status;
      if (go.GetComponent<Piece>() is { } piece && (piece.m_primaryTarget || piece.m_randomTarget))
        text += " enemies go for it";
      if (go.GetComponent<ItemDrop>() is { } item)
        text += " x" + item.m_itemData.m_stack;
      if (go.GetComponent<Container>() is { } chest)
        text += " holds: " + string.Join(", ", chest.GetInventory().GetAllItems().Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} {i.m_stack}"));
      // Only a StaticPhysics whose m_fall is false prints "stays"; one that falls prints nothing.
      if (go.GetComponent<StaticPhysics>() is { m_fall: false })
        text += " stays";
      // Only the x of the scale is printed, for any object whose scale differs from one.
      if (go.transform.localScale != Vector3.one)
        text += Invariant($" scale {go.transform.localScale.x:0.##}");
      Print(text);
    }
  }

  /// <summary>The cultivator's pieces, their names, costs and descriptions.</summary>
  public static void Pieces()
  {
    var words = Localization.instance;
    foreach (var prefab in World.Cultivator.m_shared.m_buildPieces.m_pieces)
    {
      var piece = prefab.GetComponent<Piece>();
      var cost = string.Join(", ", piece.m_resources.Select(r => $"{words.Localize(r.m_resItem.m_itemData.m_shared.m_name)} x{r.m_amount}"));
      // A piece counts as drawing enemies when either of its two target flags is set.
      var target = piece.m_primaryTarget || piece.m_randomTarget ? " Enemies go for it." : "";
      Print($"piece: {prefab.name} \"{words.Localize(piece.m_name)}\": {cost}. {words.Localize(piece.m_description)}{target}");
    }
  }

  static string Invariant(System.FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
