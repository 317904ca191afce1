/*
 * Adds placeable copies of wild plants and debris, new tinted saplings and user-listed extras to
 * the Cultivator's piece table, and changes growth and respawn values on plants and pickables,
 * keeping every change reversible. Apply is the entry point: it runs Undo and then Build, and
 * Build records a restoring closure in Undos for each field or list entry it changes and keeps
 * every instantiated copy in Copies. Costs maps prefab names to their build cost for Removable,
 * and Holder supplies the inactive parent that all copies and saplings live under. With live set,
 * Apply also pushes the new prefab values onto objects already loaded in the world.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PlantAnything
{
    internal static class Plantables
    {
        /// <summary>
        /// Used as the value that puts no biome limit on a piece's m_onlyInBiome.
        /// </summary>
        private const Heightmap.Biome Any = Heightmap.Biome.None;

        /// <summary>
        /// One plantable entry. Items and Amounts are parallel arrays, and CostOf reads Amounts[i]
        /// for each Items[i]. An empty Items means the cost is taken from whatever the pickable
        /// drops, times CostScale. Grown, Tint, MinScale and MaxScale are read only for saplings.
        /// </summary>
        private sealed class Def
        {
            public string Prefab;
            public string Name;
            public Group Group;
            public Heightmap.Biome Biome;
            public string[] Items;
            public int[] Amounts;
            public string[] Grown;
            public float MinScale, MaxScale;
            /// <summary>
            /// Applies only when Items is empty: Fiddlehead has 3, so with Plugin.Cost at 2 its
            /// copy costs 6 of its own drop.
            /// </summary>
            public int CostScale = 1;
            /// <summary>
            /// When false, as for vines, MakeCopy clears both m_groundOnly and m_clipEverything.
            /// </summary>
            public bool Grounded = true;
            public Color Tint = Color.white;
        }

        /// <summary>
        /// Berry, Mushroom and Flower get regrow timers, and Mushroom and Flower fill Flowers.
        /// Flora and Debris copies are each gated by a config switch, and Extra marks entries built
        /// from the Extras setting.
        /// </summary>
        private enum Group { Berry, Mushroom, Flower, Flora, Debris, Extra }

        /// <summary>
        /// Pick entries are paid for with the pickable's own drop and carry a biome limit. Item
        /// entries cost a fixed item and leave Biome at its default.
        /// </summary>
        private static readonly Def[] Wild =
        {
            Pick("RaspberryBush", "Raspberry bush", Group.Berry, Heightmap.Biome.Meadows),
            Pick("BlueberryBush", "Blueberry bush", Group.Berry, Heightmap.Biome.BlackForest),
            Pick("CloudberryBush", "Cloudberry bush", Group.Berry, Heightmap.Biome.Plains),
            Pick("LingonberryBush", "Lingonberry bush", Group.Berry, Heightmap.Biome.DeepNorth),

            Pick("Pickable_Mushroom", "Mushrooms", Group.Mushroom, Any),
            Pick("Pickable_Mushroom_yellow", "Yellow mushrooms", Group.Mushroom, Any),
            Pick("Pickable_Mushroom_blue", "Blue mushrooms", Group.Mushroom, Any),
            Pick("Pickable_SmokePuff", "Smoke puffs", Group.Mushroom, Heightmap.Biome.AshLands),

            Pick("Pickable_Thistle", "Thistle", Group.Flower, Heightmap.Biome.BlackForest),
            Pick("Pickable_Dandelion", "Dandelion", Group.Flower, Heightmap.Biome.Meadows),
            Pick("Pickable_Fiddlehead", "Fiddlehead", Group.Flower, Heightmap.Biome.AshLands, 3),

            Item("Beech_small1", "Small beech", Group.Flora, "BeechSeeds", 1),
            Item("FirTree_small", "Small fir", Group.Flora, "FirCone", 1),
            Item("FirTree_small_dead", "Small dead fir", Group.Flora, "FirCone", 1),
            Item("Bush01", "Bush", Group.Flora, "Wood", 2),
            Item("Bush01_heath", "Heath bush", Group.Flora, "Wood", 2),
            Item("Bush02_en", "Plains bush", Group.Flora, "Wood", 3),
            Item("shrub_2", "Shrub", Group.Flora, "Wood", 2),
            Item("shrub_2_heath", "Heath shrub", Group.Flora, "Wood", 2),
            new Def { Prefab = "YggaShoot_small1", Name = "Small Ygga shoot", Group = Group.Flora,
                      Items = new[] { "YggdrasilWood", "Wood" }, Amounts = new[] { 1, 2 } },
            Item("vines", "Vines", Group.Flora, "Wood", 2, false),
            Item("FernAshlands", "Ashlands fern", Group.Flora, "Wood", 2),

            Item("Pickable_Branch", "Branch", Group.Debris, "Wood", 5),
            Item("Pickable_Stone", "Stone", Group.Debris, "Stone", 1),
            Item("Pickable_Flint", "Flint", Group.Debris, "Flint", 1),
        };

        /// <summary>
        /// New sapling prefabs, cloned from Birch_Sapling in MakeSapling. Each one grows into one
        /// of the trees in Grown that exists in the scene.
        /// </summary>
        private static readonly Def[] Saplings =
        {
            new Def { Prefab = "Ancient_Sapling", Name = "Ancient sapling", Items = new[] { "AncientSeed" },
                      Amounts = new[] { 1 }, Grown = new[] { "SwampTree1" }, Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, Tint = new Color(0.62f, 0.66f, 0.42f), MinScale = 0.5f, MaxScale = 2f },
            new Def { Prefab = "Ygga_Sapling", Name = "Ygga sapling", Items = new[] { "Sap" },
                      Amounts = new[] { 1 }, Grown = new[] { "YggaShoot1", "YggaShoot2", "YggaShoot3" }, Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands, Tint = new Color(0.9f, 0.95f, 0.62f), MinScale = 0.5f, MaxScale = 1f },
            new Def { Prefab = "Autumn_Birch_Sapling", Name = "Autumn birch sapling", Items = new[] { "BirchSeeds" },
                      Amounts = new[] { 1 }, Grown = new[] { "Birch1_aut", "Birch2_aut" }, Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, Tint = new Color(1f, 0.62f, 0.28f), MinScale = 0.5f, MaxScale = 2f },
            new Def { Prefab = "Ashwood_Sapling", Name = "Ashwood sapling", Items = new[] { "BeechSeeds", "SulfurStone" },
                      Amounts = new[] { 1, 1 }, Grown = new[] { "AshlandsTree3", "AshlandsTree4", "AshlandsTree5", "AshlandsTree6_big" }, Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands, Tint = new Color(0.95f, 0.42f, 0.3f), MinScale = 0.7f, MaxScale = 1.3f },
        };

        // Pickables outside the list above that also get the regrow timer:
        private static readonly string[] RegrowToo = { "VineAsh" };

        /// <summary>
        /// Filled in the static constructor from the Mushroom and Flower entries of Wild.
        /// </summary>
        private static readonly HashSet<string> Flowers = new HashSet<string>();
        private static readonly HashSet<string> DebrisNames = new HashSet<string>
            { "Pickable_Branch", "Pickable_Stone", "Pickable_Flint" };

        /// <summary>
        /// Written by MakeCopy, MakeSapling and Rules, read through Removable, and cleared at the
        /// start of each Build.
        /// </summary>
        private static readonly Dictionary<string, Piece.Requirement[]> Costs =
            new Dictionary<string, Piece.Requirement[]>();

        /// <summary>
        /// Restoring closures, run newest first by Undo.
        /// </summary>
        private static readonly List<Action> Undos = new List<Action>();
        /// <summary>
        /// Copies of wild objects, destroyed on Undo. Saplings are not kept here, so they survive
        /// Undo and are reused.
        /// </summary>
        private static readonly List<GameObject> Copies = new List<GameObject>();
        private static GameObject _holder;
        private static EffectList _placeEffect;

        /// <summary>
        /// Plant.m_biome receives this mask when AnyBiome is on, while the piece's own
        /// m_onlyInBiome gets Any.
        /// </summary>
        private static readonly Heightmap.Biome AllBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest
            | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.Plains
            | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean
            | Heightmap.Biome.Mistlands;

        /// <summary>
        /// No items are given, so CostOf falls back to the pickable's drop, scaled by the given
        /// factor.
        /// </summary>
        private static Def Pick(string prefab, string name, Group group, Heightmap.Biome biome, int scale = 1)
        {
            return new Def { Prefab = prefab, Name = name, Group = group, Biome = biome, Items = Array.Empty<string>(), Amounts = Array.Empty<int>(), CostScale = scale };
        }

        private static Def Item(string prefab, string name, Group group, string item, int amount, bool grounded = true)
        {
            return new Def { Prefab = prefab, Name = name, Group = group, Items = new[] { item }, Amounts = new[] { amount }, Grounded = grounded };
        }

        internal static bool IsFlower(string name) { return Flowers.Contains(name); }
        internal static bool IsDebris(string name) { return DebrisNames.Contains(name); }
        /// <summary>
        /// Returns false with a null cost for any name that was not recorded during the last Build.
        /// </summary>
        internal static bool Removable(string name, out Piece.Requirement[] cost) { return Costs.TryGetValue(name, out cost); }
        internal static EffectList PlaceEffect { get { return _placeEffect; } }

        static Plantables()
        {
            foreach (Def wild in Wild)
                if (wild.Group == Group.Mushroom || wild.Group == Group.Flower)
                    Flowers.Add(wild.Prefab);
        }

        /// <summary>
        /// Because the holder is inactive, everything instantiated under it stays inactive in the
        /// hierarchy. DontDestroyOnLoad keeps it, and the saplings under it, across scene loads.
        /// </summary>
        private static Transform Holder()
        {
            if (_holder == null)
            {
                _holder = new GameObject("FentetorPlantAnything");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            return _holder.transform;
        }

        // Set up once the scene is built and again once the item database is filled.
        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        private static void SceneReady()
        {
            // Apply returns early until both ZNetScene and a filled ObjectDB exist, so usually
            // only the later of these two hooks does the setup.
            Apply(false);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        private static void ItemsReady()
        {
            Apply(false);
        }

        /// <summary>
        /// Returns null when the Cultivator item is missing or has no ItemDrop; Apply then does
        /// nothing.
        /// </summary>
        private static PieceTable Cultivator(ObjectDB items)
        {
            GameObject item = items.GetItemPrefab("Cultivator");
            return item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        }

        /// <summary>
        /// With live true it also refreshes objects already spawned and the local player's list of
        /// buildable pieces.
        /// </summary>
        internal static void Apply(bool live)
        {
            if (!Plugin.Running)
                return;

            ZNetScene scene = ZNetScene.instance;
            ObjectDB items = ObjectDB.instance;
            if (scene == null || items == null || items.m_items.Count == 0)
                return;

            PieceTable cultivator = Cultivator(items);
            if (cultivator == null)
                return;

            // Undo has to come first. That way Remember and Regrow capture the game's own values
            // and not ones left by an earlier run, and the old copies are gone before new ones are
            // made.
            Undo();
            // If Build throws partway, the changes made so far are already in Undos, so the next
            // Apply still reverts them.
            try
            {
                Build(scene, items, cultivator);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError("Plant Anything could not set up its plants: " + exception);
            }

            if (live)
            {
                UpdateLoaded();
                Player.m_localPlayer?.UpdateAvailablePiecesList();
            }
        }

        private static void Build(ZNetScene scene, ObjectDB items, PieceTable tool)
        {
            Costs.Clear();
            // Undo has just removed the added pieces, so the model is one of the Cultivator's own
            // plants, or null if it has none.
            Piece model = FirstPlant(tool);
            _placeEffect = model != null ? model.m_placeEffect : null;

            // Names are registered before any piece that refers to these tokens is created.
            Words();

            // Regrow timers for berries, mushrooms and flowers:
            if (Plugin.RegrowMinutes.Value > 0)
            {
                // Regrow changes the prefab only. Objects already spawned pick up the new time
                // only through UpdateLoaded.
                foreach (Def wild in Wild)
                    if (wild.Group == Group.Berry || wild.Group == Group.Mushroom || wild.Group == Group.Flower)
                        Regrow(scene.GetPrefab(wild.Prefab), Plugin.RegrowMinutes.Value);

                foreach (string prefab in RegrowToo)
                    Regrow(scene.GetPrefab(prefab), Plugin.RegrowMinutes.Value);
            }

            // Debris has its own timer setting, separate from the one for berries, mushrooms and
            // flowers.
            if (Plugin.DebrisRegrow.Value > 0)
                foreach (string prefab in DebrisNames)
                    Regrow(scene.GetPrefab(prefab), Plugin.DebrisRegrow.Value);

            // Placeable copies of things found in the world:
            foreach (Def def in Wild)
            {
                if (def.Group == Group.Flora && !Plugin.Flora.Value)
                    continue;
                if (def.Group == Group.Debris && !Plugin.Debris.Value)
                    continue;

                GameObject original = scene.GetPrefab(def.Prefab);
                if (original == null)
                    continue;

                // A null cost means one of the needed items is missing, and the entry is skipped.
                Piece.Requirement[] cost = CostOf(def, original, items);
                if (cost == null)
                    continue;

                // MakeCopy returns null for objects without a ZNetView, and Add ignores null.
                Add(tool, MakeCopy(original, def, cost, model));
            }

            // New saplings for trees that have none:
            foreach (Def def in Saplings)
            {
                // Null when the name is taken by another prefab, Birch_Sapling is missing, no
                // grown tree exists, or an item is missing.
                GameObject prefab = MakeSapling(scene, items, def, model);
                if (prefab != null)
                    Add(tool, prefab);
            }

            // Anything else the player has asked for:
            Extras(scene, items, tool, model);

            // Growth rules for every plant on the tool:
            Rules(tool);

            // Let the tool remove what it places:
            bool canRemove = tool.m_canRemovePieces;
            // The old value is kept so Undo can put it back.
            tool.m_canRemovePieces = true;
            Undos.Add(() => { tool.m_canRemovePieces = canRemove; });
        }

        // Reverts every change made by the last setup, so it can run again.
        internal static void Undo()
        {
            // Running the closures in reverse means that if a field was saved twice, the earliest
            // saved value is written last and wins.
            for (int i = Undos.Count - 1; i >= 0; i--)
            {
                // A failing closure is logged and the rest still run.
                try { Undos[i](); }
                catch (Exception exception) { Plugin.Log?.LogWarning("Plant Anything could not undo a change: " + exception.Message); }
            }

            Undos.Clear();

            // A copy may already be destroyed, and Unity's null check covers that.
            foreach (GameObject copy in Copies)
                if (copy != null)
                    UnityEngine.Object.Destroy(copy);

            Copies.Clear();
        }

        /// <summary>
        /// No undo is recorded for a prefab already on the tool, so Undo never removes one of the
        /// game's own entries.
        /// </summary>
        private static void Add(PieceTable tool, GameObject prefab)
        {
            if (prefab == null || tool.m_pieces.Contains(prefab))
                return;

            tool.m_pieces.Add(prefab);
            Undos.Add(() => { tool.m_pieces.Remove(prefab); });
        }

        // The first plant on the tool, used as a model for category and effects:
        private static Piece FirstPlant(PieceTable tool)
        {
            // Only entries that have both Plant and Piece count; the first match in table order is
            // used.
            foreach (GameObject piece in tool.m_pieces)
                if (piece != null && piece.GetComponent<Plant>() != null && piece.GetComponent<Piece>() != null)
                    return piece.GetComponent<Piece>();

            return null;
        }

        private static void Regrow(GameObject prefab, int minutes)
        {
            Pickable pickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
            if (pickable == null)
                return;

            // The old value is captured so that Undo can restore it.
            float old = pickable.m_respawnTimeMinutes;
            pickable.m_respawnTimeMinutes = minutes;
            Undos.Add(() => { pickable.m_respawnTimeMinutes = old; });
        }

        // Localization keys for the added pieces:
        private static string Token(string prefab) { return "fentetor_pa_" + prefab.ToLowerInvariant(); }

        private static void Words()
        {
            Localization localization = Localization.instance;
            if (localization == null)
                return;

            foreach (Def def in Wild)
            {
                localization.AddWord(Token(def.Prefab), def.Name);
                // The description depends on Group: Flora gets one text, Debris another, and
                // everything else says it grows back.
                localization.AddWord(Token(def.Prefab) + "_desc", def.Group == Group.Flora ? "For looks." : def.Group == Group.Debris ? "Picked up, it comes back after a while." : "Grows back after picking.");
            }
            foreach (Def def in Saplings)
            {
                localization.AddWord(Token(def.Prefab), def.Name);
                localization.AddWord(Token(def.Prefab) + "_desc", "Grows into a tree.");
            }
        }

        // The build cost, or null when an item is missing.
        private static Piece.Requirement[] CostOf(Def def, GameObject original, ObjectDB items)
        {
            List<Piece.Requirement> cost = new List<Piece.Requirement>();
            // Pick entries resolve to a single requirement from the pickable's m_itemPrefab. For
            // example, Cost 2 and CostScale 3 give an amount of 6.
            if (def.Items.Length == 0)
            {
                GameObject drop = original.GetComponent<Pickable>()?.m_itemPrefab;
                ItemDrop itemDrop = drop != null ? drop.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                    return null;

                // m_recover follows SeedsBack, so removal returns the cost only when that setting
                // is on.
                cost.Add(new Piece.Requirement { m_resItem = itemDrop, m_amount = Plugin.Cost.Value * def.CostScale, m_recover = Plugin.SeedsBack.Value });
            }
            else
            {
                // Any missing item makes the whole cost null, never a partial list.
                for (int i = 0; i < def.Items.Length; i++)
                {
                    ItemDrop itemDrop = items.GetItemPrefab(def.Items[i])?.GetComponent<ItemDrop>();
                    if (itemDrop == null)
                        return null;

                    cost.Add(new Piece.Requirement { m_resItem = itemDrop, m_amount = def.Amounts[i], m_recover = Plugin.SeedsBack.Value });
                }
            }

            return cost.ToArray();
        }

        // An inactive copy of the world object, set up as a placeable piece:
        private static GameObject MakeCopy(GameObject original, Def def, Piece.Requirement[] cost, Piece model)
        {
            // Objects without a ZNetView get no copy.
            if (original.GetComponent<ZNetView>() == null)
                return null;

            // The copy is created under the inactive holder, so it stays inactive while serving as
            // a prefab.
            GameObject prefab = UnityEngine.Object.Instantiate(original, Holder());
            // Setting the name drops Unity's clone suffix, so the copy keeps the original's name.
            // Rules keys Costs by this name.
            prefab.name = original.name;
            Copies.Add(prefab);

            // An object that already has a Piece keeps it, and only its fields are overwritten.
            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_name = "$" + Token(def.Prefab);
            piece.m_description = "$" + Token(def.Prefab) + "_desc";
            piece.m_resources = cost;
            // CostOf never returns an empty array, so cost[0] always exists here.
            piece.m_icon = cost[0].m_resItem.m_itemData.GetIcon();
            // With Indoors on, grounded copies can also be placed on built floors. Ungrounded ones
            // never need ground.
            piece.m_groundOnly = def.Grounded && !Plugin.Indoors.Value;
            piece.m_clipEverything = def.Grounded;
            piece.m_cultivatedGroundOnly = false;
            // AnyBiome overrides the entry's own limit with no limit at all.
            piece.m_onlyInBiome = Plugin.AnyBiome.Value ? Any : def.Biome;
            piece.m_canBeRemoved = true;
            piece.m_primaryTarget = piece.m_randomTarget = false;

            if (model != null)
            {
                piece.m_category = model.m_category;
                piece.m_placeEffect = model.m_placeEffect;
            }

            // Keyed by def.Prefab, which is also the copy's name.
            Costs[def.Prefab] = cost;
            return prefab;
        }

        private static GameObject MakeSapling(ZNetScene scene, ObjectDB items, Def def, Piece model)
        {
            // The stable hash is the key into the scene's m_namedPrefabs.
            int code = def.Prefab.GetStableHashCode();
            // A sapling made by an earlier Build is found again by name under the holder and
            // reused as it is, which keeps it registered and tinted only once.
            GameObject sapling = Holder().Find(def.Prefab)?.gameObject;
            if (sapling == null)
            {
                // No copy under the holder but the name already registered means a prefab of that
                // name already exists, so nothing is added.
                if (scene.m_namedPrefabs.ContainsKey(code))
                    return null;

                GameObject birch = scene.GetPrefab("Birch_Sapling");
                if (birch == null)
                    return null;

                // Cloned from the birch sapling, so it starts with that sapling's Plant and Piece.
                sapling = UnityEngine.Object.Instantiate(birch, Holder());
                sapling.name = def.Prefab;
                Tint(sapling, def.Tint);
            }

            // This registration is never undone, so the check stops the same sapling from being
            // added to the scene lists twice.
            if (!scene.m_namedPrefabs.ContainsKey(code))
            {
                scene.m_prefabs.Add(sapling);
                scene.m_namedPrefabs[code] = sapling;
            }

            Plant plant = sapling.GetComponent<Plant>();
            Piece piece = sapling.GetComponent<Piece>();
            if (plant == null || piece == null)
                return null;

            // Tree names missing from the scene are skipped. The sapling is dropped only if none
            // of them exist.
            List<GameObject> grown = new List<GameObject>();
            foreach (string prefab in def.Grown)
            {
                GameObject tree = scene.GetPrefab(prefab);
                if (tree != null)
                    grown.Add(tree);
            }
            if (grown.Count == 0)
                return null;

            // Saplings always list Items, so the pickable fallback in CostOf is never used here.
            Piece.Requirement[] cost = CostOf(def, sapling, items);
            if (cost == null)
                return null;

            // Saplings give nothing back when removed.
            foreach (Piece.Requirement requirement in cost)
                requirement.m_recover = false;

            // The Plant and its Piece share one name token.
            plant.m_grownPrefabs = grown.ToArray();
            plant.m_name = piece.m_name = "$" + Token(def.Prefab);
            piece.m_description = "$" + Token(def.Prefab) + "_desc";
            piece.m_resources = cost;
            piece.m_icon = cost[0].m_resItem.m_itemData.GetIcon();

            // These values override the birch's own settings on every Build. Rules may then change
            // biome and other fields again.
            plant.m_minScale = def.MinScale;
            plant.m_maxScale = def.MaxScale;
            plant.m_biome = def.Biome;
            piece.m_onlyInBiome = def.Biome;

            if (model != null)
                piece.m_category = model.m_category;

            // Recorded here, and Rules records it again from piece.m_resources.
            Costs[def.Prefab] = cost;
            return sapling;
        }

        /// <summary>
        /// Each material with a _Color property is replaced by a fresh copy, so the birch sapling's
        /// shared materials are untouched. Colors multiply per channel: white times (1, 0.62, 0.28)
        /// gives orange.
        /// </summary>
        private static void Tint(GameObject go, Color tint)
        {
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].HasProperty("_Color"))
                        continue;

                    Material material = new Material(materials[i]);
                    material.color = material.color * tint;
                    materials[i] = material;
                }

                // The sharedMaterials getter returns an array copy, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = materials;
            }
        }

        // "Prefab:Item, Prefab2:Item2:2":
        private static void Extras(ZNetScene scene, ObjectDB items, PieceTable tool, Piece model)
        {
            // Commas and semicolons both separate entries. Example: "Bush01:Wood:2" gives prefab
            // Bush01 paid with 2 Wood. "Bush01:Wood:0" or "Bush01:Wood:x" costs 1.
            foreach (string entry in (Plugin.Extra.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Trim().Split(':');
                // An entry without a colon names no item and is skipped without a warning.
                if (parts.Length < 2)
                    continue;

                string prefab = parts[0].Trim();
                GameObject original = scene.GetPrefab(prefab);
                ItemDrop item = items.GetItemPrefab(parts[1].Trim())?.GetComponent<ItemDrop>();
                // A typed amount is raised to at least 1, and one that cannot be parsed falls back
                // to 1.
                int amount = parts.Length > 2 && int.TryParse(parts[2].Trim(), out int typed) ? Mathf.Max(1, typed) : 1;

                if (original == null || item == null)
                {
                    Plugin.Log?.LogWarning("Extra plantables: \"" + entry.Trim() + "\" left out (" + (original == null ? "no prefab " + prefab : "no item " + parts[1].Trim()) + ").");
                    continue;
                }

                // This cost is used only for the copy path below. An existing piece keeps its own
                // resources.
                Piece.Requirement[] cost = { new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = Plugin.SeedsBack.Value } };

                // Existing pieces are added as they are; anything else gets a copy.
                if (original.GetComponent<Piece>() != null)
                {
                    // The game's own prefab goes onto the tool unchanged. If it is a Plant, Rules
                    // will still change and record it.
                    Add(tool, original);
                    continue;
                }

                // The raw prefab name is used as the display name, with an empty description.
                Localization.instance?.AddWord(Token(prefab), prefab);
                Localization.instance?.AddWord(Token(prefab) + "_desc", "");
                // The Def leaves Biome at its default and Grounded true.
                Add(tool, MakeCopy(original, new Def { Prefab = prefab, Name = prefab, Group = Group.Extra, Items = Array.Empty<string>(), Amounts = Array.Empty<int>() }, cost, model));
            }
        }

        // A plant that grows into a tree:
        internal static bool IsTree(Plant plant)
        {
            if (plant == null || plant.m_grownPrefabs == null)
                return false;

            // One grown prefab with a TreeBase is enough.
            foreach (GameObject grown in plant.m_grownPrefabs)
                if (grown != null && grown.GetComponent<TreeBase>() != null)
                    return true;

            return false;
        }

        // Applies the settings to every plant on the tool, remembering the old values first:
        private static void Rules(PieceTable tool)
        {
            // Covers every plant on the tool, the game's own as well as the ones added above.
            foreach (GameObject entry in tool.m_pieces)
            {
                Plant plant = entry != null ? entry.GetComponent<Plant>() : null;
                Piece piece = entry != null ? entry.GetComponent<Piece>() : null;
                if (plant == null || piece == null)
                    continue;

                bool tree = IsTree(plant);
                // A plant with an attach distance is counted as attached, and crop time and
                // spacing are left alone for it below.
                bool stuck = plant.m_attachDistance > 0f;

                // Must come before any change, so the closure holds the values as they were.
                Remember(plant, piece);

                if (Plugin.AnyBiome.Value)
                {
                    plant.m_biome = AllBiomes;
                    piece.m_onlyInBiome = Any;
                }

                if (!Plugin.NeedShelter.Value)
                    plant.m_tolerateCold = plant.m_tolerateHeat = true;

                // Indoor trees can be placed off the ground and are not destroyed when they cannot
                // grow.
                if (Plugin.Indoors.Value && tree)
                {
                    piece.m_groundOnly = false;
                    plant.m_destroyIfCantGrow = false;
                }

                if (tree)
                {
                    if (Plugin.TreeMinutes.Value > 0)
                        SetTime(plant, Plugin.TreeMinutes.Value);

                    if (Plugin.TreeSpacing.Value > 0f)
                        plant.m_growRadius = Plugin.TreeSpacing.Value;

                    // Trees are recorded and then skip the crop-only settings below.
                    Costs[entry.name] = piece.m_resources;
                    continue;
                }

                // Clears the requirement on both the plant and the placement rule.
                if (!Plugin.NeedCultivated.Value)
                    plant.m_needCultivatedGround = piece.m_cultivatedGroundOnly = false;

                if (!Plugin.EnemiesAttack.Value)
                    piece.m_primaryTarget = piece.m_randomTarget = false;

                // Attached plants keep their own growth time and spacing.
                if (!stuck)
                {
                    if (Plugin.CropMinutes.Value > 0)
                        SetTime(plant, Plugin.CropMinutes.Value);

                    if (Plugin.CropSpacing.Value > 0f)
                        plant.m_growRadius = Plugin.CropSpacing.Value;
                }

                // Every plant ends up in Costs under its prefab name, so Removable accepts the
                // game's own crops too.
                Costs[entry.name] = piece.m_resources;
            }
        }

        /// <summary>
        /// The upper bound is 10% above the lower. For example, 30 minutes gives 1800 to 1980
        /// seconds.
        /// </summary>
        private static void SetTime(Plant plant, int minutes)
        {
            plant.m_growTime = minutes * 60f;
            plant.m_growTimeMax = minutes * 66f;
        }

        // Records the current values so that Undo can restore them:
        private static void Remember(Plant plant, Piece piece)
        {
            // Only the fields that Rules may change are captured. The closure restores them even
            // if they were not changed.
            Heightmap.Biome biome = plant.m_biome;
            Heightmap.Biome only = piece.m_onlyInBiome;
            bool cold = plant.m_tolerateCold;
            bool heat = plant.m_tolerateHeat;
            bool ground = piece.m_groundOnly;
            bool destroy = plant.m_destroyIfCantGrow;
            float time = plant.m_growTime, timeMax = plant.m_growTimeMax, radius = plant.m_growRadius;
            bool cultivated = plant.m_needCultivatedGround;
            bool cultivatedOnly = piece.m_cultivatedGroundOnly;
            bool primary = piece.m_primaryTarget, random = piece.m_randomTarget;

            Undos.Add(() =>
            {
                plant.m_biome = biome; piece.m_onlyInBiome = only;
                plant.m_tolerateCold = cold; plant.m_tolerateHeat = heat;
                piece.m_groundOnly = ground; plant.m_destroyIfCantGrow = destroy;
                plant.m_growTime = time; plant.m_growTimeMax = timeMax; plant.m_growRadius = radius;
                plant.m_needCultivatedGround = cultivated; piece.m_cultivatedGroundOnly = cultivatedOnly;
                piece.m_primaryTarget = primary; piece.m_randomTarget = random;
            });
        }

        // Pickables and plants already in the world are given the prefab's current values:
        private static void UpdateLoaded()
        {
            // Without a scene no prefabs can be looked up, so nothing is updated.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
                return;

            // This search skips inactive objects, so the copies under the holder are not touched.
            foreach (Pickable pickable in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                // Each live object is matched to its prefab by name with the clone suffix removed.
                Pickable prefab = scene.GetPrefab(Utils.GetPrefabName(pickable.gameObject))?.GetComponent<Pickable>();
                // Pickables whose time already matches are skipped.
                if (prefab == null || Mathf.Approximately(prefab.m_respawnTimeMinutes, pickable.m_respawnTimeMinutes))
                    continue;

                bool repeating = pickable.m_respawnTimeMinutes > 0f;
                pickable.m_respawnTimeMinutes = prefab.m_respawnTimeMinutes;

                // A pickable that had no respawn time before and now has one gets a repeating
                // UpdateRespawn call, first after 1 to 5 seconds and then every 60. Ones that
                // already had a time are only given the new value.
                if (!repeating && pickable.m_respawnTimeMinutes > 0f)
                    pickable.InvokeRepeating("UpdateRespawn", UnityEngine.Random.Range(1f, 5f), 60f);
            }

            foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                // Unlike pickables, every matched plant is overwritten, whether or not its values
                // differ.
                Plant prefab = scene.GetPrefab(Utils.GetPrefabName(plant.gameObject))?.GetComponent<Plant>();
                if (prefab == null)
                    continue;

                plant.m_biome = prefab.m_biome;
                plant.m_tolerateCold = prefab.m_tolerateCold;
                plant.m_tolerateHeat = prefab.m_tolerateHeat;
                plant.m_destroyIfCantGrow = prefab.m_destroyIfCantGrow;
                plant.m_growTime = prefab.m_growTime;
                plant.m_growTimeMax = prefab.m_growTimeMax;
                plant.m_growRadius = prefab.m_growRadius;
                plant.m_needCultivatedGround = prefab.m_needCultivatedGround;
                // Enemies read whether to go for it from the placed piece.
                Piece piece = plant.GetComponent<Piece>(), piecePrefab = prefab.GetComponent<Piece>();
                if (piece != null && piecePrefab != null)
                {
                    piece.m_primaryTarget = piecePrefab.m_primaryTarget;
                    piece.m_randomTarget = piecePrefab.m_randomTarget;
                }
            }
        }
    }
}
