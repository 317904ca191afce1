/*
 * Builds the world once, before any command runs. Every prefab sits under an inactive holder, and
 * each is collected in a scene list or an item list. Those lists fill ZNetScene and ObjectDB on a
 * game object that is switched on only once both are filled. Then come the terrain with biome
 * bands, the camera, the HUD and the player, who gets the cultivator in the bag. Each localized
 * name is registered as its object is made.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// The small world the game would load: flat ground with biome bands, the scene's prefabs, the item database with
/// the cultivator and its pieces, the local player, the camera and the HUD.
/// </summary>
static class World
{
  /// <summary>
  /// This creator id is what spawn's "other" flag writes; list shows it as "by other".
  /// </summary>
  public const long OtherPlayer = 67890;
  /// <summary>
  /// Layer indexes looked up by name and given to the prefabs below: pieces, saplings, items, small
  /// plants and solid rock.
  /// </summary>
  static readonly int PieceLayer = LayerMask.NameToLayer("piece");
  static readonly int NonSolid = LayerMask.NameToLayer("piece_nonsolid");
  static readonly int ItemLayer = LayerMask.NameToLayer("item");
  static readonly int Small = LayerMask.NameToLayer("Default_small");
  static readonly int Solid = LayerMask.NameToLayer("static_solid");
  /// <summary>
  /// A single shader is shared by every material that Model makes.
  /// </summary>
  static readonly Shader Lit = new() { name = "Custom/Lit" };
  static GameObject _prefabs;
  static readonly List<GameObject> Scene = [];
  static readonly List<GameObject> Items = [];

  public static Heightmap Ground;
  public static Player Player;

  /// <summary>The cultivator in the player's bag.</summary>
  public static ItemDrop.ItemData Cultivator => Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_cultivator");

  public static void Build()
  {
    _prefabs = new GameObject("_Prefabs");
    // The holder is made inactive before anything is parented to it, so every prefab under it
    // stays inactive in the hierarchy.
    _prefabs.SetActive(false);
    ZNet.instance = new ZNet();
    ZoneSystem.instance = new ZoneSystem();
    Words();

    // The piece table comes first because the cultivator's shared data points at it; the saplings
    // are added to its list below.
    var table = Prefab("_CultivatorPieceTable", 0).AddComponent<PieceTable>();
    var cultivator = Item("Cultivator", "cultivator", "Cultivator");
    cultivator.m_itemData.m_shared.m_buildPieces = table;
    cultivator.m_itemData.m_shared.m_useDurability = true;
    cultivator.m_itemData.m_shared.m_attack.m_attackAnimation = "swing_hoe";
    var carrotSeeds = Item("CarrotSeeds", "carrotseeds", "Carrot seeds");
    var turnipSeeds = Item("TurnipSeeds", "turnipseeds", "Turnip seeds");
    var birchSeeds = Item("BirchSeeds", "birchseeds", "Birch seeds");
    var carrot = Item("Carrot", "carrot", "Carrot");
    var turnip = Item("Turnip", "turnip", "Turnip");
    var raspberry = Item("Raspberry", "raspberries", "Raspberries");
    var blueberry = Item("Blueberries", "blueberries", "Blueberries");
    var mushroom = Item("Mushroom", "mushroomcommon", "Mushroom");
    var dandelion = Item("Dandelion", "dandelion", "Dandelion");
    var wood = Item("Wood", "wood", "Wood");
    var stone = Item("Stone", "stone", "Stone");
    var honey = Item("Honey", "honey", "Honey");

    // Warm is the biome set the birch sapling grows in. The carrot adds the Ashlands and mountains
    // to it, and the turnip keeps only meadows and plains.
    const Heightmap.Biome warm = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    // Grown crops give their vegetable, with respawn 0 and no model hidden when picked.
    var grownCarrot = Pickable("Pickable_Carrot", carrot, 0f, false);
    var grownTurnip = Pickable("Pickable_Turnip", turnip, 0f, false);
    table.m_pieces.Add(Sapling("sapling_carrot", "Carrot seedling", carrotSeeds, grownCarrot, 0.5f, warm | Heightmap.Biome.AshLands | Heightmap.Biome.Mountain, true));
    table.m_pieces.Add(Sapling("sapling_turnip", "Turnip seedling", turnipSeeds, grownTurnip, 0.5f, Heightmap.Biome.Meadows | Heightmap.Biome.Plains, true));
    // Tree("Birch1") makes the birch prefab, which is also what the birch sapling grows into;
    // Birch1_aut only joins the scene list.
    table.m_pieces.Add(Sapling("Birch_Sapling", "Birch sapling", birchSeeds, Tree("Birch1"), 1.5f, warm, false));
    Tree("Birch1_aut");

    // Berry bushes regrow in 300 and the dandelion in 240; both hide their model when picked. The
    // bushes go on Default_small instead of the item layer.
    Pickable("RaspberryBush", raspberry, 300f, true, Small);
    Pickable("BlueberryBush", blueberry, 300f, true, Small);
    Pickable("Pickable_Mushroom", mushroom, 0f, true);
    Pickable("Pickable_Dandelion", dandelion, 240f, true);
    Pickable("Pickable_Branch", wood, 0f, false);
    Pickable("Pickable_Stone", stone, 0f, false);
    Thing("Bush01", Small, Vector3.one);
    // The honey item is set on the hive, so it is what the hive gives.
    var hive = Thing("Beehive", PieceLayer, Vector3.one, "Beehive").AddComponent<Beehive>();
    hive.m_honeyItem = honey;
    Thing("piece_chest_wood", PieceLayer, Vector3.one, "Wooden chest").AddComponent<Container>();
    Thing("piece_chest_private", PieceLayer, Vector3.one, "Personal chest").AddComponent<Container>().m_privacy = Container.PrivacySetting.Private;
    Thing("guard_stone", PieceLayer, Vector3.one, "Ward").AddComponent<PrivateArea>();
    Thing("wood_roof", PieceLayer, new Vector3(4f, 0.2f, 4f), "Wood roof");
    // The floor's 0.2 m box is moved down by half its height, so it spans y -0.2 to 0 and its top
    // sits at the object's origin.
    Thing("wood_floor", PieceLayer, new Vector3(4f, 0.2f, 4f), "Wood floor").GetComponent<BoxCollider>().center = new Vector3(0f, -0.1f, 0f);
    Thing("piece_shieldgenerator", PieceLayer, Vector3.one, "Shield generator").AddComponent<ShieldGenerator>();
    Thing("StartTemple", 0, Vector3.one * 0.5f).AddComponent<Location>();
    Thing("BigRock", Solid, Vector3.one * 2f);

    var main = new GameObject("_GameMain");
    // The object stays inactive while its components are added and the prefab lists filled, so the
    // lists are complete when it is switched on.
    main.SetActive(false);
    main.AddComponent<Game>();
    // Items are networked objects too, so ZNetScene gets both lists while ObjectDB gets only the
    // items.
    main.AddComponent<ZNetScene>().m_prefabs.AddRange([.. Scene, .. Items]);
    main.AddComponent<ObjectDB>().m_items.AddRange(Items);
    main.SetActive(true);

    Ground = new GameObject("Terrain").AddComponent<Heightmap>();
    // Bands are pairs of a lower bound and a biome in rising order: meadows below 100, black
    // forest from 100, Ashlands from 150 and mountains from 200.
    Ground.m_bands.AddRange([(float.MinValue, Heightmap.Biome.Meadows), (100f, Heightmap.Biome.BlackForest), (150f, Heightmap.Biome.AshLands), (200f, Heightmap.Biome.Mountain)]);
    new GameObject("Camera").AddComponent<GameCamera>();
    Hud();

    var body = new GameObject("Player");
    // The body stays inactive until the Player, the ZSyncAnimation and the eye are all in place.
    body.SetActive(false);
    body.AddComponent<Player>().m_zanim = body.AddComponent<ZSyncAnimation>();
    Player = body.GetComponent<Player>();
    Player.m_eye = new GameObject("Eye").transform;
    Player.m_eye.SetParent(body.transform, false);
    // The eye sits 1.6 m above the player's origin; Aim puts the camera there.
    Player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
    body.SetActive(true);
    // The cultivator prefab goes into the bag; World.Cultivator later finds it by its shared name
    // "$item_cultivator".
    Player.GetInventory().AddItem(cultivator.gameObject, 1);
  }

  static void Hud()
  {
    var root = new GameObject("HudRoot", typeof(RectTransform));
    var hud = root.AddComponent<Hud>();
    root.AddComponent<MessageHud>();
    hud.m_crosshair = Child(root, "Crosshair").AddComponent<Image>();
    // The hover name is kept on the HUD, so Show can tell it apart from the count label.
    hud.m_hoverName = Child(root, "HoverName").AddComponent<TMPro.TextMeshProUGUI>();
  }

  static GameObject Child(GameObject parent, string name)
  {
    var child = new GameObject(name, typeof(RectTransform));
    child.transform.SetParent(parent.transform, false);
    return child;
  }

  /// <summary>A prefab: an inactive object kept for copying, with the mesh and material it is drawn with.</summary>
  static GameObject Prefab(string name, int layer)
  {
    var go = new GameObject(name) { layer = layer };
    // Each prefab is parented under the inactive holder, so it stays out of the live scene while
    // copies of it can be made.
    go.transform.SetParent(_prefabs.transform, false);
    return go;
  }

  static GameObject Model(GameObject parent, string name)
  {
    // The model child takes its parent's layer.
    var model = new GameObject(name) { layer = parent.layer };
    model.transform.SetParent(parent.transform, false);
    // Mesh and material are both named after the prefab, which is how the drawn lines in show name
    // them; instancing lets copies be drawn together.
    model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertexCount = 24 };
    var material = new Material(Lit) { name = name, enableInstancing = true };
    material.SetColor("_Color", Color.white);
    // White colour and black emission are the start values, so any tint applied later shows as a
    // different value in the drawn lines.
    material.SetColor("_EmissionColor", Color.black);
    model.AddComponent<MeshRenderer>().sharedMaterials = [material];
    return model;
  }

  /// <summary>A networked world object with a box for its shape and its model, a piece when it has a name.</summary>
  static GameObject Thing(string name, int layer, Vector3 size, string word = null)
  {
    var go = Prefab(name, layer);
    go.AddComponent<ZNetView>();
    if (word != null)
    {
      var piece = go.AddComponent<Piece>();
      // The name is "$piece_" plus the lowercase prefab name, and its word is registered without
      // the '$'. For example, wood_roof becomes "$piece_wood_roof" and is translated through
      // "piece_wood_roof".
      piece.m_name = "$piece_" + name.ToLowerInvariant();
      Localization.instance.AddWord(piece.m_name[1..], word);
    }
    go.AddComponent<BoxCollider>().size = size;
    Model(go, name);
    Scene.Add(go);
    return go;
  }

  static ItemDrop Item(string name, string token, string word)
  {
    var go = Prefab(name, ItemLayer);
    go.AddComponent<ZNetView>();
    var item = go.AddComponent<ItemDrop>();
    item.m_itemData.m_shared.m_name = "$item_" + token;
    // The sprite named after the item is its icon, and saplings take their seed's icon as their
    // piece icon.
    item.m_itemData.m_shared.m_icons = [new Sprite { name = name }];
    Localization.instance.AddWord("item_" + token, word);
    go.AddComponent<SphereCollider>().radius = 0.2f;
    Items.Add(go);
    return item;
  }

  static GameObject Pickable(string name, ItemDrop item, float respawn, bool hides, int layer = -1)
  {
    // A layer of -1, the default, means the item layer.
    var go = Prefab(name, layer < 0 ? ItemLayer : layer);
    go.AddComponent<ZNetView>();
    var pickable = go.AddComponent<global::Pickable>();
    pickable.m_itemPrefab = item.gameObject;
    pickable.m_respawnTimeMinutes = respawn;
    go.AddComponent<CapsuleCollider>().radius = 0.3f;
    var model = Model(go, name);
    // Only pickables made with hides get a model to hide when picked, and that model is what list
    // checks for visibility and scale.
    if (hides) pickable.m_hideWhenPicked = model;
    Scene.Add(go);
    return go;
  }

  static GameObject Tree(string name)
  {
    var go = Prefab(name, 0);
    go.AddComponent<ZNetView>();
    go.AddComponent<TreeBase>();
    go.AddComponent<StaticPhysics>();
    var trunk = go.AddComponent<CapsuleCollider>();
    (trunk.radius, trunk.height) = (0.4f, 8f);
    Model(go, name);
    Scene.Add(go);
    return go;
  }

  static GameObject Sapling(string name, string word, ItemDrop seeds, GameObject grown, float room, Heightmap.Biome biome, bool crop)
  {
    // Saplings are on the non-solid piece layer.
    var go = Prefab(name, NonSolid);
    go.AddComponent<ZNetView>();
    var piece = go.AddComponent<Piece>();
    piece.m_name = "$piece_" + name.ToLowerInvariant();
    piece.m_description = piece.m_name + "_desc";
    piece.m_resources = [new Piece.Requirement { m_resItem = seeds, m_amount = 1 }];
    piece.m_groundOnly = true;
    // The crop flag sets both: crops need cultivated ground and are a random target for enemies,
    // while tree saplings are neither.
    piece.m_cultivatedGroundOnly = piece.m_randomTarget = crop;
    piece.m_icon = seeds.m_itemData.GetIcon();
    // The description key is the name key plus "_desc", and both are registered without the '$'.
    Localization.instance.AddWord(piece.m_name[1..], word);
    Localization.instance.AddWord(piece.m_name[1..] + "_desc", crop ? "Plant on cultivated ground." : "Grows into a tree.");
    var plant = go.AddComponent<Plant>();
    plant.m_name = piece.m_name;
    plant.m_grownPrefabs = [grown];
    plant.m_growRadius = room;
    plant.m_biome = biome;
    plant.m_needCultivatedGround = crop;
    (plant.m_growTime, plant.m_growTimeMax) = crop ? (4000f, 5000f) : (3000f, 5000f);
    (plant.m_minScale, plant.m_maxScale) = crop ? (1f, 1f) : (0.5f, 2f);
    // Crops grow in 4000 to 5000 at full size and are kept when they can't grow. Tree saplings
    // grow in 3000 to 5000 at scale 0.5 to 2 and are destroyed when they can't grow.
    plant.m_destroyIfCantGrow = !crop;
    go.AddComponent<StaticPhysics>();
    // The stem is centred half its 0.5 height up, so it runs from y 0 to 0.5 above the ground.
    var stem = go.AddComponent<CapsuleCollider>();
    (stem.radius, stem.height, stem.center) = (0.1f, 0.5f, new Vector3(0f, 0.25f, 0f));
    Model(go, name);
    Scene.Add(go);
    return go;
  }

  /// <summary>The game's words for what the mods show.</summary>
  static void Words()
  {
    // These are the game's own message and plant-status words, so texts that reuse those keys
    // resolve to English.
    foreach (var (key, word) in new[]
    {
      ("KEY_Use", "E"), ("inventory_pickup", "Pick up"), ("msg_missingrequirement", "Missing requirements"),
      ("msg_invalidplacement", "Invalid placement"), ("msg_needcultivated", "Needs cultivated ground"),
      ("msg_wrongbiome", "Wrong biome"), ("msg_privatezone", "Private zone"), ("msg_nobuildzone", "Can't build here"),
      ("piece_plant_notcultivated", "Not cultivated"), ("piece_plant_wrongbiome", "Wrong biome"),
      ("piece_plant_nospace", "No space"), ("piece_plant_nosun", "No sun"), ("piece_plant_toohot", "Too hot"),
      ("piece_plant_toocold", "Too cold"), ("piece_plant_healthy", "Healthy"), ("piece_plant_notenoughspace", "No space"),
      ("piece_beehive_empty", "It's empty"), ("piece_beehive_honey", "Honey"), ("piece_beehive_extract", "Extract honey")
    })
      Localization.instance.AddWord(key, word);
  }
}
