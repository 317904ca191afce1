using UnityEngine;

namespace PlantingTools;

/// <summary>A kind of thing the grid plants: a piece that is a plant or a pickable, and what its spots need.</summary>
internal class Kind
{
  public GameObject Prefab { get; private set; }
  public Piece Piece { get; private set; }
  public Plant Plant { get; private set; }
  public string Name => Prefab.name;
  /// <summary>Grows into a tree.</summary>
  public bool Tree { get; private set; }
  public float GrowRadius => Plant != null ? Plant.m_growRadius : 0f;
  /// <summary>Space between two plants of this kind; set from the settings, and again when they change.</summary>
  public float Spacing { get; set; }
  public Heightmap.Biome Biome => Plant != null ? Plant.m_biome : Piece.m_onlyInBiome;
  public bool NeedCultivated => Plant != null ? Plant.m_needCultivatedGround : Piece.m_cultivatedGroundOnly;
  public bool TolerateHeat => Plant == null || Plant.m_tolerateHeat;
  public bool TolerateCold => Plant == null || Plant.m_tolerateCold;

  /// <summary>The kind of the prefab, or null when the grid does not plant it.</summary>
  public static Kind Of(GameObject prefab)
  {
    var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
    if (piece == null || prefab.GetComponent<Plant>() == null && prefab.GetComponent<Pickable>() == null)
      return null;
    var kind = new Kind { Prefab = prefab, Piece = piece, Plant = prefab.GetComponent<Plant>() };
    kind.Tree = GrowsIntoTree(kind.Plant);
    kind.Spacing = Plugin.SpacingFor(kind);
    return kind;
  }

  static bool GrowsIntoTree(Plant plant)
  {
    if (plant == null)
      return false;
    foreach (var grown in plant.m_grownPrefabs)
      if (grown != null && grown.GetComponent<TreeBase>() != null)
        return true;
    return false;
  }

  /// <summary>The radius of the prefab's capsule, 0 without one.</summary>
  public float CapsuleRadius()
  {
    var capsule = Prefab.GetComponent<CapsuleCollider>();
    return capsule != null ? capsule.radius : 0f;
  }
}
