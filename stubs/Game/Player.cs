// Stand-in for the game's player and what stands around it: the player places the selected piece where the ghost
// stands (its cost, stamina, tool durability, skill and creator), turns it with the wheel, uses what it aims at;
// the game with its profile and stats, input, the HUD and its messages, the camera and the localisation words.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

public enum PlayerStatType { Builds }

public class Skills
{
    public enum SkillType { None, Farming }

    /// <summary>What each skill has been raised by.</summary>
    public readonly Dictionary<SkillType, float> m_raised = [];

    /// <summary>
    /// Only sums the factors for each skill. The game's skills turn each raise into experience
    /// toward a level.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor) => m_raised[skill] = m_raised.GetValueOrDefault(skill) + factor;
}

public class PlayerProfile
{
    readonly long _playerID;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = [];
    public PlayerProfile(long playerID) => _playerID = playerID;
    public long GetPlayerID() => _playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    public bool m_shuttingDown;
    /// <summary>
    /// A fixed player ID. The game takes it from the loaded player profile.
    /// </summary>
    PlayerProfile _profile = new(12345);

    void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => _profile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) =>
        _profile.m_playerStats[stat] = _profile.m_playerStats.GetValueOrDefault(stat) + amount;

    /// <summary>
    /// Only raises the flag. The game's shutdown also saves and leaves the world.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => m_shuttingDown = true;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>Starts an animation: nothing is seen here.</summary>
    public void SetTrigger(string name) { }
}

/// <summary>The keys and wheel as this frame has them; the host sets them.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> Down = [], Held = [];
    public static float Wheel;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key) || Down.Contains(key);
    public static float GetMouseScrollWheel() => Wheel;
}

public class Localization
{
    public static Localization instance { get; } = new();
    readonly Dictionary<string, string> _words = [];

    public void AddWord(string key, string value) => _words[key] = value;

    /// <summary>Each $word is put in its language; unknown words stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => _words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    /// <summary>Each message as it is shown, in words.</summary>
    public static event Action<MessageType, string> Shown;

    void Awake() => instance = this;

    /// <summary>
    /// Nothing is drawn, and amount and icon are dropped: only handlers of Shown see the localised
    /// text.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Shown?.Invoke(type, Localization.instance.Localize(text));
}

public class BuildHud
{
    public bool SearchFieldFocused;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public Image m_crosshair;
    public TMPro.TextMeshProUGUI m_hoverName;
    public BuildHud m_buildUi = new();
    void Awake() => instance = this;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>
    /// Always false in this stub, as are the visibility checks below, so no open chat or window
    /// ever holds input back, unlike the game.
    /// </summary>
    public bool HasFocus() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public static class InventoryGui
{
    public static bool IsVisible() => false;
}

public class Character : MonoBehaviour
{
    public Transform m_eye;
    public ZSyncAnimation m_zanim;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    /// <summary>
    /// Always false here, so a character never counts as attacking or dodging, and Interact is
    /// never held back by them.
    /// </summary>
    public bool InAttack() => false;
    public bool InDodge() => false;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new("Inventory");
    protected ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NeedCultivated, WrongBiome, PrivateZone, NoBuildZone }

    static readonly int PlaceMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    static readonly int HoverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");

    public static Player m_localPlayer;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRotation;
    public float m_scrollCurrAmount, m_lastHoverInteractTime, m_maxPlaceDistance = 8f, m_stamina = 100f;
    public bool m_noPlacementCost;
    public Skills m_skills = new();

    void Awake() => m_localPlayer ??= this;

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Each frame: the ghost follows the aim, then the placing keys and the use key.</summary>
    void Update()
    {
        if (this != m_localPlayer) return;
        var hovering = ZInput.GetKey(KeyCode.E) ? FindHoverObject() : null;
        if (InPlaceMode())
        {
            UpdatePlacementGhost(false);
            UpdatePlacement(true, Time.deltaTime);
        }
        if (hovering != null)
            Interact(hovering, !ZInput.GetKeyDown(KeyCode.E), false);
    }

    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();
    public bool InPlaceMode() => m_buildPieces != null;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.instance?.ShowMessage(type, msg, amount, icon);

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item.m_shared.m_buildPieces;
        SetupPlacementGhost();
    }

    public void UseStamina(float v) => m_stamina = Math.Max(0f, m_stamina - v);
    public float GetBuildStamina() => m_rightItem?.m_shared.m_attack.m_attackStamina ?? 0f;
    public float GetPlaceDurability(ItemDrop.ItemData item) => item.m_shared.m_useDurabilityDrain;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public void FaceLookDirection() => transform.rotation = Quaternion.Euler(0f, Yaw(GameCamera.instance.transform.forward), 0f);

    static float Yaw(Vector3 direction) => MathF.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

    /// <summary>The piece list changed: the ghost is made again for what is selected now.</summary>
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) SetupPlacementGhost();
    }

    /// <summary>What the camera looks at within reach.</summary>
    public GameObject FindHoverObject()
    {
        var eye = GameCamera.instance.transform;
        return Physics.Raycast(eye.position, eye.forward, out var hit, m_maxPlaceDistance, HoverMask) ? hit.collider.gameObject : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        var prefab = m_buildPieces?.GetSelectedPrefab();
        if (prefab == null) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(prefab);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = prefab.name;
        m_placementGhost.layer = LayerMask.NameToLayer("ghost");
        foreach (var c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }

    /// <summary>The ghost stands where the aim meets the ground or a piece, turned by the wheel; its status says whether it may be placed there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        var eye = GameCamera.instance.transform;
        // The ground is the flat plane y = 0, not the terrain. With the eye at y 2 looking down
        // with forward.y -0.5 it is met 4 units away, and looking level or up never meets it.
        var ground = eye.forward.y < 0f ? -eye.position.y / eye.forward.y : float.MaxValue;
        var onPiece = Physics.Raycast(eye.position, eye.forward, out var hit, m_maxPlaceDistance, PlaceMask) && hit.distance < ground;
        var distance = onPiece ? hit.distance : ground;
        if (distance > m_maxPlaceDistance)
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        var point = eye.position + eye.forward * distance;
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        var piece = m_placementGhost.GetComponent<Piece>();
        var map = Heightmap.FindHeightmap(point);
        // Only these tests can fail a place here. The game's placement also rejects overlapping,
        // unsupported or blocked spots.
        m_placementStatus =
            piece.m_groundOnly && onPiece || map == null ? PlacementStatus.Invalid
            : piece.m_cultivatedGroundOnly && !map.IsCultivated(point) ? PlacementStatus.NeedCultivated
            : piece.m_onlyInBiome != Heightmap.Biome.None && (map.GetBiome(point) & piece.m_onlyInBiome) == 0 ? PlacementStatus.WrongBiome
            : !PrivateArea.CheckAccess(point, 0f, flashGuardStone) ? PlacementStatus.PrivateZone
            : Location.s_allLocations.Any(l => l.m_noBuild && l.IsInside(point, 0f, true)) ? PlacementStatus.NoBuildZone
            : PlacementStatus.Valid;
    }

    /// <summary>The wheel turns the ghost, the attack button places, the block button removes where the tool may.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        m_scrollCurrAmount += ZInput.GetMouseScrollWheel();
        for (; m_scrollCurrAmount >= 1f; m_scrollCurrAmount--) m_placeRotation++;
        for (; m_scrollCurrAmount <= -1f; m_scrollCurrAmount++) m_placeRotation--;
        if (ZInput.GetKeyDown(KeyCode.Mouse0) && m_buildPieces.GetSelectedPiece() is { } piece)
            TryPlacePiece(piece);
        if (ZInput.GetKeyDown(KeyCode.Mouse1) && m_buildPieces.m_canRemovePieces)
            RemovePiece();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, m_placementStatus switch
            {
                PlacementStatus.NeedCultivated => "$msg_needcultivated",
                PlacementStatus.WrongBiome => "$msg_wrongbiome",
                PlacementStatus.PrivateZone => "$msg_privatezone",
                PlacementStatus.NoBuildZone => "$msg_nobuildzone",
                _ => "$msg_invalidplacement"
            });
            return false;
        }
        if (!m_noPlacementCost && piece.m_resources.Any(r => r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece);
        return true;
    }

    void PlacePiece(Piece piece)
    {
        var ghost = m_placementGhost.transform;
        TerrainModifier.SetTriggerOnPlaced(true);
        var placed = Instantiate(piece.gameObject, ghost.position, ghost.rotation);
        TerrainModifier.SetTriggerOnPlaced(false);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        piece.m_placeEffect.Create(ghost.position, ghost.rotation);
        if (!m_noPlacementCost)
            foreach (var r in piece.m_resources.Where(r => r.m_resItem != null))
                m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        UseStamina(GetBuildStamina());
        if (m_rightItem is { m_shared.m_useDurability: true })
            m_rightItem.m_durability = Math.Max(0f, m_rightItem.m_durability - GetPlaceDurability(m_rightItem));
        RaiseSkill(m_buildPieces.m_skill);
        Game.instance.IncrementPlayerStat(PlayerStatType.Builds);
    }

    /// <summary>The game removes nothing with the cultivator of its own: its table cannot remove pieces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (InAttack() || InDodge() || hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        if (go.GetComponentInParent<Interactable>() is not { } interactable) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }
}
