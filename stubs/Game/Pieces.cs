// Stand-in for the game's pieces and what grows: a piece keeps its creator, a plant checks its own room, roof, biome,
// ground, heat and cold and grows into its grown prefab when its time is up, a pickable is picked into the bag and
// comes back after its respawn time, a beehive fills over time, and loose objects fall to the ground.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

[Serializable]
public class EffectList
{
    /// <summary>Effects are sound and sight: nothing of them is made here.</summary>
    public GameObject[] Create(Vector3 position, Quaternion rotation, Transform parent = null, float scale = 1f) => [];
}

public class TerrainModifier : MonoBehaviour
{
    static bool _triggerOnPlaced;
    /// <summary>
    /// The flag is only stored, so no ground changes when a piece is placed, while the game's
    /// modifier changes the terrain as its piece is placed.
    /// </summary>
    public static void SetTriggerOnPlaced(bool trigger) => _triggerOnPlaced = trigger;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public Requirement[] m_resources = [];
    public Sprite m_icon;
    public PieceCategory m_category;
    public EffectList m_placeEffect = new();
    public bool m_groundOnly, m_cultivatedGroundOnly, m_clipEverything, m_canBeRemoved = true, m_primaryTarget, m_randomTarget;
    public Heightmap.Biome m_onlyInBiome;
    public float m_harvestRadius;
    public ZNetView m_nview;
    long _creator;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) _creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, PlatformUserID platformUser)
    {
        _creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => _creator;

    /// <summary>The world key under which building costs nothing.</summary>
    public string FreeBuildKey() => "nobuildcost";
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = [];
    public Skills.SkillType m_skill = Skills.SkillType.Farming;
    public bool m_canRemovePieces;
    /// <summary>The selection is a place in the list, as the game keeps it: a piece made anew there stays selected.</summary>
    int _selected = -1;

    public GameObject GetSelectedPrefab() => _selected >= 0 && _selected < m_pieces.Count ? m_pieces[_selected] : null;
    public Piece GetSelectedPiece() => GetSelectedPrefab()?.GetComponent<Piece>();

    public bool SetSelected(string prefab)
    {
        _selected = m_pieces.FindIndex(p => p != null && p.name == prefab);
        return _selected >= 0;
    }
}

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, TooHot, TooCold }

    static readonly int SpaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    static readonly int RoofMask = LayerMask.GetMask("Default", "static_solid", "piece");

    public string m_name = "Plant";
    public float m_growTime = 10f, m_growTimeMax = 2000f, m_growRadius = 1f, m_minScale = 1f, m_maxScale = 1f, m_attachDistance;
    public GameObject[] m_grownPrefabs = [];
    public Heightmap.Biome m_biome;
    public bool m_needCultivatedGround, m_destroyIfCantGrow, m_tolerateCold, m_tolerateHeat;
    public Status m_status;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(SUpdate), 10f, 10f);
    }

    public double TimeSincePlanted() =>
        (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime))).TotalSeconds;

    /// <summary>Between the least and the most grow time, the same for the same plant.</summary>
    public float GetGrowTime() =>
        m_growTime + (m_growTimeMax - m_growTime) * (float)new System.Random((int)m_nview.GetZDO().m_uid).NextDouble();

    void SUpdate()
    {
        if (!m_nview.IsValid()) return;
        m_status = GetStatus();
        if (TimeSincePlanted() < GetGrowTime()) return;
        if (m_status == Status.Healthy) Grow();
        else if (m_destroyIfCantGrow) ZNetScene.instance.Destroy(gameObject);
    }

    Status GetStatus()
    {
        var p = transform.position;
        var biome = Heightmap.FindBiome(p);
        var sheltered = ShieldGenerator.IsInsideShield(p);
        if (HaveRoof()) return Status.NoSun;
        if (!HaveGrowSpace()) return Status.NotEnoughSpace;
        if ((biome & m_biome) == 0) return Status.WrongBiome;
        if (m_needCultivatedGround && Heightmap.FindHeightmap(p)?.IsCultivated(p) != true) return Status.NotCultivated;
        if (!m_tolerateHeat && biome == Heightmap.Biome.AshLands && !sheltered) return Status.TooHot;
        if (!m_tolerateCold && (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth) && !sheltered) return Status.TooCold;
        return Status.Healthy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof() => Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.up, 100f, RoofMask);

    /// <summary>Nothing within the grow radius but plants that do not grow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveGrowSpace() =>
        Physics.OverlapSphere(transform.position, m_growRadius, SpaceMask).All(c =>
            c.GetComponentInParent<Plant>() is { } other && (other == this || other.m_status != Status.Healthy));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Grow()
    {
        var grown = Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        var scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        grown.transform.localScale = Vector3.one * scale;
        grown.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_scaleScalar, scale);
        grown.GetComponent<TreeBase>()?.Grow();
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )");

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public GameObject m_hideWhenPicked;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    public bool m_picked;
    public int m_enabled = 1;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        SetPicked(m_nview.GetZDO().GetBool(ZDOVars.s_picked));
        if (m_respawnTimeMinutes > 0f) InvokeRepeating(nameof(UpdateRespawn), UnityEngine.Random.Range(1f, 5f), 60f);
    }

    void UpdateRespawn()
    {
        if (!m_nview.IsValid() || !m_picked) return;
        var picked = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime));
        if ((ZNet.instance.GetTime() - picked).TotalMinutes > m_respawnTimeMinutes) SetPicked(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview.IsValid() || m_enabled == 0 || m_picked) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        // Items go straight into the local player's inventory, while the game's pickable drops
        // them into the world beside itself.
        Player.m_localPlayer?.GetInventory().AddItem(m_itemPrefab, m_amount);
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    public string GetHoverName() =>
        m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
}

public class Beehive : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "$piece_beehive";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public ItemDrop m_honeyItem;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetLong(ZDOVars.s_lastTime) == 0) m_nview.GetZDO().Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(UpdateBees), 0f, 10f);
    }

    /// <summary>Honey comes with time: one for each <see cref="m_secPerUnit"/> seconds, up to the most.</summary>
    void UpdateBees()
    {
        var zdo = m_nview.GetZDO();
        var now = ZNet.instance.GetTime().Ticks;
        var last = zdo.GetLong(ZDOVars.s_lastTime);
        // Honey comes with time alone here. The game's hive also stops filling in the wrong biome
        // or when it is too covered.
        var product = zdo.GetFloat(ZDOVars.s_product) + (float)TimeSpan.FromTicks(now - last).TotalSeconds;
        var level = GetHoneyLevel();
        for (; product >= m_secPerUnit && level < m_maxHoney; product -= m_secPerUnit) level++;
        zdo.Set(ZDOVars.s_level, level);
        zdo.Set(ZDOVars.s_product, level < m_maxHoney ? product : 0f);
        zdo.Set(ZDOVars.s_lastTime, now);
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        var level = GetHoneyLevel();
        if (level <= 0)
        {
            character.Message(MessageHud.MessageType.Center, "$piece_beehive_empty");
            return false;
        }
        // Honey goes straight into the user's inventory, while the game's hive drops it into the
        // world beside the hive.
        character.GetInventory().AddItem(m_honeyItem.gameObject, level);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(
        $"{m_name} ( $piece_beehive_honey {GetHoneyLevel()} / {m_maxHoney} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract");

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class TreeBase : MonoBehaviour
{
    public ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The game plays the tree's growing here; there is nothing of it to show.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Grow() { }
}

/// <summary>An object that falls to the ground when nothing holds it; floors and other pieces do not.</summary>
public class StaticPhysics : MonoBehaviour
{
    public bool m_fall = true;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();

    void Update()
    {
        if (!m_fall || m_nview == null || !m_nview.IsValid()) return;
        var p = transform.position;
        if (Heightmap.FindHeightmap(p) is not { } ground || !ground.GetWorldHeight(p, out var height) || p.y <= height + 0.01f) return;
        p.y = height;
        transform.position = p;
        m_nview.GetZDO().SetPosition(p);
    }
}
