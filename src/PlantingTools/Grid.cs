/*
 * Lays a grid of planting spots around the placement ghost and sorts each spot into a Spot value.
 * Update works out a root point and row and column steps from the ghost, either by snapping onto a
 * seedling already planted or, in fill mode, onto a lattice of the spacing. It reruns Layout and
 * Check only when one of its inputs moved or half a second passed. Layout fills Positions with
 * either a rows-by-columns block or a breadth-first spread over cultivated ground. Check then
 * drops each spot onto the terrain and runs area, biome, temperature, queue, physics and seed
 * tests on it. Results go into shared static fields (Positions, Spots, Count, Tally, Version,
 * Note) for other code to read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace PlantingTools
{
    // Lays the seedling ghost out into a grid of spots and checks each spot.
    internal static class Grid
    {
        /// <summary>
        /// Layers an overlap sphere around a plant spot treats as taking up the plant's room.
        /// </summary>
        public static readonly int SpaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        /// <summary>
        /// Layers the upward ray from a plant spot treats as a roof.
        /// </summary>
        private static readonly int RoofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        /// <summary>
        /// Used instead of SpaceMask for kinds without a Plant; it adds the item layer, and the
        /// sphere it is used with is tiny.
        /// </summary>
        private static readonly int PickableMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");

        /// <summary>
        /// Each batched overlap command gets this many result slots, and Hits has the same size, so
        /// at most eight colliders are looked at per spot.
        /// </summary>
        private const int MaxHits = 8;
        /// <summary>
        /// Mask Nearest uses to find seedlings already placed, including ones on the item layer.
        /// </summary>
        private static readonly int AnchorMask = SpaceMask | LayerMask.GetMask("item");
        /// <summary>
        /// Indices of the spots that passed the cheap checks in Check and still need the physics
        /// room and roof tests.
        /// </summary>
        private static readonly List<int> Todo = new List<int>();
        /// <summary>
        /// Refilled on every Check with the wards and no-build locations that overlap the grid's
        /// bounding circle, so per-spot tests skip the rest.
        /// </summary>
        private static readonly List<PrivateArea> Wards = new List<PrivateArea>();
        private static readonly List<Location> NoBuild = new List<Location>();
        private static readonly Collider[] Hits = new Collider[MaxHits];
        /// <summary>
        /// Buffer for Nearest, so at most 64 colliders near a snap point are examined.
        /// </summary>
        private static readonly Collider[] Around = new Collider[64];
        /// <summary>
        /// Prefab names that count as the kind being planted; rebuilt only when Kind changes (see
        /// _familyFor).
        /// </summary>
        private static readonly HashSet<string> Family = new HashSet<string>();
        /// <summary>
        /// Open is the breadth-first frontier of fill cells and Seen holds every cell already
        /// tested; both use Key-packed coordinates.
        /// </summary>
        private static readonly Queue<long> Open = new Queue<long>();
        private static readonly HashSet<long> Seen = new HashSet<long>();

        /// <summary>
        /// Seedling being planted; while it is null, Update leaves the grid off.
        /// </summary>
        public static Kind Kind;
        public static bool Active;
        public static Vector3 Root;
        public static Vector3 RowStep;
        public static Vector3 ColumnStep;
        public static Quaternion Rotation;
        public static int Rows;
        public static int Columns;
        /// <summary>
        /// Number of valid entries in Positions and Spots; the arrays can be longer.
        /// </summary>
        public static int Count;
        /// <summary>
        /// Raised after every Check, so readers can tell that the spots changed.
        /// </summary>
        public static int Version;
        public static float LastCheckMs;
        public static bool Fill;
        public static bool Snapped;
        /// <summary>
        /// After Check, each position's height is the ground height there, where one was found.
        /// </summary>
        public static Vector3[] Positions = new Vector3[0];
        public static Spot[] Spots = new Spot[0];
        /// <summary>
        /// Count of spots for each Spot value, indexed by the value cast to int.
        /// </summary>
        public static readonly int[] Tally = new int[Enum.GetValues(typeof(Spot)).Length];
        /// <summary>
        /// Extra plants the player can pay for, refreshed by each Check.
        /// </summary>
        public static int Seeds = int.MaxValue;
        /// <summary>
        /// Reason text set by Layout; empty when there is nothing to report.
        /// </summary>
        public static string Note = "";

        // The last layout, used to keep it while nothing about it changed.
        private static Vector3 _lastRoot;
        private static Vector3 _lastRow;
        private static Quaternion _lastRotation;
        private static int _lastRows;
        private static int _lastColumns;
        private static int _lastMax;
        private static int _lastQueued;
        private static bool _lastFill;
        private static float _lastSpacing;
        /// <summary>
        /// Time after which Update reruns Layout and Check even if nothing changed.
        /// </summary>
        private static float _nextCheck;
        private static Kind _lastKind;
        /// <summary>
        /// The Kind that Family was last built for.
        /// </summary>
        private static Kind _familyFor;
        /// <summary>
        /// Last heightmap found; reused while points fall inside it.
        /// </summary>
        private static Heightmap _heightmap;
        /// <summary>
        /// Set once the batched physics path throws; from then on OneByOne is used.
        /// </summary>
        private static bool _batchFailed;
        /// <summary>
        /// Null until GameRulesChanged first runs, then its cached answer.
        /// </summary>
        private static bool? _rulesChanged;
        /// <summary>
        /// Set once asking the game's own check throws, which stops further attempts.
        /// </summary>
        private static bool _probeFailed;

        /// <summary>
        /// Turns the grid off and forgets the kind, so the next kind forces a new layout and a new
        /// Family.
        /// </summary>
        public static void Clear()
        {
            Active = false;
            Kind = null;
            _lastKind = null;
            _familyFor = null;
        }

        // Runs every frame while the seedling ghost is up. The layout and the checks run
        // again when what they depend on changed, and otherwise every half second.
        public static void Update(Player player, GameObject ghost)
        {
            // Cleared first, so each early return leaves the grid inactive for this frame.
            Active = false;
            if (Kind == null || ghost == null || !ghost.activeInHierarchy || !Plugin.GridOn)
            {
                return;
            }

            Fill = Plugin.FillOn;
            Rows = Plugin.Rows;
            Columns = Plugin.Columns;
            // Fill has no row and column count of its own: it plants up to the most in one
            // click, so it works with the slider left at 1 x 1.
            if (!Fill && Mathf.Min(Rows * Columns, Plugin.MaxPlants) < 2)
            {
                return;
            }

            Active = true;
            float spacing = Kind.Spacing;
            Vector3 pivot = ghost.transform.position;
            Rotation = ghost.transform.rotation;
            // The row direction is world forward, or the horizontal direction from the player to
            // the ghost.
            Vector3 direction = Plugin.WorldAligned ? Vector3.forward : Utils.DirectionXZ(pivot - player.transform.position);
            // The player standing on the ghost gives a near-zero direction, which falls back to
            // forward.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = Vector3.forward;
            }
            // Row is the chosen direction turned by the ghost's rotation and laid flat; column is
            // its horizontal perpendicular, to the right of row.
            Vector3 row = Flat(Rotation * direction);
            Vector3 column = Vector3.Cross(Vector3.up, row);

            Vector3 root = pivot;
            // Snap may rewrite row and column and the root; when it fails, root stays at the
            // pivot.
            Snapped = Plugin.SnapOn && Snap(pivot, spacing, ref row, ref column, out root);
            // Without anything to snap to, Fill starts on a lattice of the spacing along the
            // row and column directions, so fills next to each other line up.
            if (!Snapped && Fill)
            {
                // For example, with spacing 2 and the pivot 3.4 along row, 3.4 / 2 = 1.7 rounds to
                // 2, so the root sits 4 along row.
                root = row * (Mathf.Round(Vector3.Dot(pivot, row) / spacing) * spacing) +
                       column * (Mathf.Round(Vector3.Dot(pivot, column) / spacing) * spacing);
            }
            // The lattice root is built from flat vectors and would have height 0, and a snapped
            // root takes the seedling's height, so the ghost's height is put back.
            root.y = pivot.y;

            // Row and column are unit length here, so each step is exactly one spacing long.
            Root = root;
            RowStep = row * spacing;
            ColumnStep = column * spacing;

            // A horizontal move of more than 0.01 (0.0001 squared), a turn of more than half a
            // degree, a change in settings or queue size, or the half-second timer triggers a
            // rerun; otherwise the previous Positions and Spots stay.
            if (Kind != _lastKind || Fill != _lastFill || Rows != _lastRows || Columns != _lastColumns || Plugin.MaxPlants != _lastMax ||
                !Mathf.Approximately(spacing, _lastSpacing) || FlatSquared(Root - _lastRoot) > 0.0001f || Vector3.Angle(row, _lastRow) > 0.5f ||
                Quaternion.Angle(Rotation, _lastRotation) > 0.5f || Planter.Queued != _lastQueued || Time.time >= _nextCheck)
            {
                _lastKind = Kind;
                _lastFill = Fill;
                _lastRows = Rows;
                _lastColumns = Columns;
                _lastMax = Plugin.MaxPlants;
                _lastSpacing = spacing;
                _lastRoot = Root;
                _lastRow = row;
                _lastRotation = Rotation;
                _lastQueued = Planter.Queued;
                _nextCheck = Time.time + 0.5f;
                // LastCheckMs holds the time that Layout and Check took together.
                var stopwatch = Stopwatch.StartNew();
                Layout();
                Check(player);
                LastCheckMs = (float)stopwatch.Elapsed.TotalMilliseconds;
            }

            // Spot 0 anchors the whole thing: the ghost is moved onto it.
            if (Count > 0 && (Snapped || Fill))
            {
                ghost.transform.position = Positions[0];
            }
        }

        private static void Layout()
        {
            Note = "";

            // Fill has no row and column count: it spreads from the root over cultivated
            // ground within reach until it has the most in one click.
            if (Fill)
            {
                // The root cell always becomes spot 0, so there is room for at least one.
                Count = 0;
                Ensure(1);
                // Off cultivated ground only the root spot is laid out.
                if (!Ground(Root))
                {
                    Positions[0] = Root;
                    Count = 1;
                    Note = "not on cultivated ground";
                    return;
                }

                int limit = Plugin.MaxPlants;
                // Squared, to compare with FlatSquared without a square root.
                float reach = Plugin.FillReach * Plugin.FillReach;
                Seen.Clear();
                Open.Clear();
                // Breadth-first search from cell (0, 0), the root.
                Seen.Add(Key(0, 0));
                Open.Enqueue(Key(0, 0));
                while (Open.Count > 0 && Count < limit)
                {
                    long cell = Open.Dequeue();
                    // The row index comes from the high 32 bits, and the column index from the low
                    // 32 bits read back through uint, which keeps negative indices.
                    int i = (int)(cell >> 32);
                    int j = (int)(uint)(cell & 0xFFFFFFFFL);
                    Ensure(Count + 1);
                    // Spots come out in breadth-first order, so spots fewer steps from the root
                    // come first.
                    Positions[Count++] = Root + RowStep * i + ColumnStep * j;
                    // The four neighbours: plus and minus one row, plus and minus one column.
                    for (int way = 0; way < 4; way++)
                    {
                        int ni = i + (way == 0 ? 1 : way == 1 ? -1 : 0);
                        int nj = j + (way == 2 ? 1 : way == 3 ? -1 : 0);
                        long key = Key(ni, nj);
                        // A cell is tested once; cells that were rejected stay in Seen too.
                        if (!Seen.Add(key))
                        {
                            continue;
                        }
                        Vector3 next = Root + RowStep * ni + ColumnStep * nj;
                        // Reach is measured horizontally from the root, not from the current cell,
                        // so the fill stays within a circle around the root.
                        if (FlatSquared(next - Root) <= reach && Ground(next))
                        {
                            Open.Enqueue(key);
                        }
                    }
                }
                // Only reported when untested cells were left over when the limit was hit.
                if (Open.Count > 0 && Count >= limit)
                {
                    Note = "more than the most plants per click";
                }
                return;
            }

            // Block mode; the cap can leave the last row short.
            Count = Mathf.Min(Rows * Columns, Plugin.MaxPlants);
            Ensure(Count);
            for (int n = 0; n < Count; n++)
            {
                // Spots run row by row: with 3 columns, n = 4 gives row 1, column 1.
                Positions[n] = Root + RowStep * (n / Columns) + ColumnStep * (n % Columns);
            }
        }

        // Snaps the grid onto a planted seedling of the same kind near the ghost: the nearest
        // one is the anchor, a second one beside it sets the row and column directions, and
        // the root goes to the spot next to the anchor that the ghost is closest to.
        private static bool Snap(Vector3 raw, float s, ref Vector3 row, ref Vector3 column, out Vector3 root)
        {
            // Root defaults to the raw ghost position when nothing is found.
            root = raw;
            // Family is rebuilt only when the Kind object itself changes.
            if (!ReferenceEquals(_familyFor, Kind))
            {
                _familyFor = Kind;
                Family.Clear();
                Family.Add(Kind.Name);
                // Grown plants count as the same kind.
                if (Kind.Plant != null)
                {
                    foreach (var grown in Kind.Plant.m_grownPrefabs)
                    {
                        if (grown != null)
                        {
                            Family.Add(grown.name);
                        }
                    }
                }
            }

            // The anchor is searched within 1.6 spacings, but at least 0.5, and it may sit exactly
            // at the ghost.
            if (!Nearest(raw, Mathf.Max(0.5f, s * 1.6f), raw, false, out Vector3 anchor))
            {
                return false;
            }
            // A second seedling next to the anchor fixes the row and column directions.
            if (Nearest(anchor, s * 1.6f, anchor, true, out Vector3 beside))
            {
                Vector3 d = Flat(beside - anchor);
                // The seedling pair sets whichever axis it lies closer to, keeping that axis's
                // current sign so the grid does not flip; the other axis is rebuilt perpendicular
                // to it, with its sign also kept.
                if (Mathf.Abs(Vector3.Dot(d, row)) >= Mathf.Abs(Vector3.Dot(d, column)))
                {
                    row = Vector3.Dot(d, row) >= 0 ? d : -d;
                    Vector3 c = Vector3.Cross(Vector3.up, row);
                    column = Vector3.Dot(c, column) >= 0 ? c : -c;
                }
                else
                {
                    column = Vector3.Dot(d, column) >= 0 ? d : -d;
                    Vector3 r = Vector3.Cross(column, Vector3.up);
                    row = Vector3.Dot(r, row) >= 0 ? r : -r;
                }
            }

            // The spot the ghost is nearest to; the anchor's own spot moves one over.
            Vector3 offset = raw - anchor;
            // For example, with s = 2 and the offset 2.6 along row and 0.4 along column, i = 1 and
            // j = 0, so the root goes one spacing along row from the anchor.
            int i = Mathf.RoundToInt(Vector3.Dot(offset, row) / s);
            int j = Mathf.RoundToInt(Vector3.Dot(offset, column) / s);
            // The ghost is over the anchor's own spot, so it moves one spot along its stronger
            // axis; an exactly zero offset gives i = 1.
            if (i == 0 && j == 0)
            {
                if (Mathf.Abs(Vector3.Dot(offset, row)) >= Mathf.Abs(Vector3.Dot(offset, column)))
                {
                    i = Vector3.Dot(offset, row) >= 0 ? 1 : -1;
                }
                else
                {
                    j = Vector3.Dot(offset, column) >= 0 ? 1 : -1;
                }
            }
            root = anchor + row * (s * i) + column * (s * j);
            // Layout steps down the axis it is on, so point that one the way the ghost is.
            if (Mathf.Abs(i) >= Mathf.Abs(j))
            {
                if (i < 0)
                {
                    row = -row;
                }
            }
            else
            {
                if (j < 0)
                {
                    column = -column;
                }
            }
            return true;
        }

        // The nearest seedling of the kind being planted within `radius` of `center`, measured
        // from `from`: with `notAtFrom` off, `from` may be the thing found, with it on, not.
        // Plants still queued by Planter count too.
        private static bool Nearest(Vector3 center, float radius, Vector3 from, bool notAtFrom, out Vector3 found)
        {
            // Best holds the smallest squared horizontal distance from `from`; it stays at
            // MaxValue when nothing qualifies.
            found = Vector3.zero;
            float best = float.MaxValue;
            float limit = radius * radius;
            int hits = Physics.OverlapSphereNonAlloc(center, radius, Around, AnchorMask);
            for (int n = 0; n < hits; n++)
            {
                // An object is identified by the prefab name of the parent ZNetView of the hit
                // collider.
                var view = Around[n].GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid() || !Family.Contains(Utils.GetPrefabName(view.gameObject)))
                {
                    continue;
                }
                Vector3 p = view.transform.position;
                float d = FlatSquared(p - from);
                // The radius is checked horizontally around center, while ranking uses the
                // distance from `from`.
                if ((notAtFrom && d < 0.0025f) || FlatSquared(p - center) > limit || d >= best)
                {
                    continue;
                }
                best = d;
                found = p;
            }
            // Queued plants are only looked up while Planter has some left, and the distance
            // Planter reports is compared directly with best.
            if (Planter.Left > 0 && Planter.Nearest(center, radius, Kind.Prefab, from, notAtFrom, out Vector3 planted, out float distance) && distance < best)
            {
                best = distance;
                found = planted;
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Drops height and normalises; a vector with no horizontal length gives forward instead of
        /// zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude > 1e-8f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Squared distance on the ground plan, ignoring height.
        /// </summary>
        private static float FlatSquared(Vector3 v)
        {
            return v.x * v.x + v.z * v.z;
        }

        /// <summary>
        /// Packs two ints into a long; for example Key(-1, -2) keeps -1 in the high half and
        /// 0xFFFFFFFE in the low half, which Layout unpacks back to (-1, -2).
        /// </summary>
        private static long Key(int i, int j)
        {
            return ((long)i << 32) | (uint)j;
        }

        // Whether the ground at the point is cultivated.
        private static bool Ground(Vector3 p)
        {
            // Points with no heightmap count as not cultivated.
            Heightmap hmap = HeightmapAt(p);
            return hmap != null && hmap.IsCultivated(p);
        }

        /// <summary>
        /// Grows Positions and Spots together, at least doubling and to at least 64, keeping their
        /// contents: for example length 64 and n = 65 gives 128.
        /// </summary>
        private static void Ensure(int n)
        {
            if (Positions.Length >= n)
            {
                return;
            }
            int size = Mathf.Max(n, Positions.Length * 2, 64);
            Array.Resize(ref Positions, size);
            Array.Resize(ref Spots, size);
        }

        // Checks every spot: the ground, wards and no-build locations, the biome, cultivation,
        // heat and cold, plants already queued there, and then room and roof.
        private static void Check(Player player)
        {
            // Only kinds with a Plant get the heat, cold and roof tests and the grow-radius room
            // test.
            bool plant = Kind.Plant != null;
            // Bounding box of the spots in x and z.
            float min = float.MaxValue, max = float.MinValue, low = float.MaxValue, high = float.MinValue;
            for (int n = 0; n < Count; n++)
            {
                Vector3 p = Positions[n];
                if (p.x < min) min = p.x;
                if (p.x > max) max = p.x;
                if (p.z < low) low = p.z;
                if (p.z > high) high = p.z;
            }
            Vector3 middle = new Vector3((min + max) * 0.5f, Root.y, (low + high) * 0.5f);
            // Circle around the box: spots spanning 4 by 3 give a half-diagonal of 2.5, plus a
            // spacing of 1 gives a radius of 3.5.
            float span = new Vector2(max - min, high - low).magnitude * 0.5f + Kind.Spacing;
            Wards.Clear();
            foreach (PrivateArea ward in PrivateArea.m_allAreas)
            {
                // Only enabled wards the player has no access to are kept.
                if (ward != null && ward.IsEnabled() && !ward.HaveLocalAccess() && ward.IsInside(middle, span))
                {
                    Wards.Add(ward);
                }
            }
            NoBuild.Clear();
            foreach (Location location in Location.s_allLocations)
            {
                if (location != null && location.m_noBuild && location.IsInside(middle, span, true))
                {
                    NoBuild.Add(location);
                }
            }
            bool shields = ShieldGenerator.m_instances.Count > 0;
            // Spots within half a spacing of a queued plant count as taken.
            float clear = Kind.Spacing * 0.5f;
            Todo.Clear();

            for (int n = 0; n < Count; n++)
            {
                Vector3 p = Positions[n];
                Spot spot = Spot.Ok;
                Heightmap hmap = HeightmapAt(p);
                // Without a heightmap or a height the spot is Invalid and keeps its old height.
                if (hmap == null || !hmap.GetWorldHeight(p, out float ground))
                {
                    spot = Spot.Invalid;
                }
                else
                {
                    // The spot drops onto the terrain, and the new height is stored even when the
                    // spot is refused.
                    p.y = ground;
                    // The first failing test in this chain decides the spot's value.
                    if (Wards.Count > 0 && !PrivateArea.CheckAccess(p, 0f, false, false))
                    {
                        spot = Spot.Blocked;
                    }
                    else if (NoBuild.Count > 0 && InsideNoBuild(p))
                    {
                        spot = Spot.Blocked;
                    }
                    else
                    {
                        Heightmap.Biome biome = hmap.GetBiome(p, 0.02f, false);
                        // A kind biome of None allows any biome; otherwise the biome flags must
                        // overlap.
                        if (Kind.Biome != Heightmap.Biome.None && (biome & Kind.Biome) == 0)
                        {
                            spot = Spot.WrongBiome;
                        }
                        else if (Kind.NeedCultivated && !hmap.IsCultivated(p))
                        {
                            spot = Spot.NotCultivated;
                        }
                        else if (plant && !Kind.TolerateHeat && biome == Heightmap.Biome.AshLands && (!shields || !ShieldGenerator.IsInsideShield(p)))
                        {
                            spot = Spot.TooHot;
                        }
                        else if (plant && !Kind.TolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && (!shields || !ShieldGenerator.IsInsideShield(p)))
                        {
                            spot = Spot.TooCold;
                        }
                        else if (Planter.Left > 0 && Planter.Near(p, clear))
                        {
                            spot = Spot.Taken;
                        }
                    }
                }
                Positions[n] = p;
                Spots[n] = spot;
                // Only spots still Ok go on to the physics tests.
                if (spot == Spot.Ok)
                {
                    Todo.Add(n);
                }
            }

            if (!_batchFailed)
            {
                try
                {
                    Batched(plant);
                }
                catch (Exception e)
                {
                    // Not available here: check one by one from now on.
                    _batchFailed = true;
                    Plugin.Log?.LogWarning("Batched physics checks are not available here, checking one by one: " + e.Message);
                    OneByOne(plant);
                }
            }
            else
            {
                OneByOne(plant);
            }

            // When another mod changes the game's room or roof check, the game itself is asked.
            if (plant && GameRulesChanged())
            {
                AskTheGame(player);
            }
            // How many extra plants the player can pay for.
            Seeds = Plugin.ExtraPlantsPaid(player, Kind);
            // Spot 0 is the game's own placement; every later free spot takes one paid plant,
            // in order, until they run out.
            int spare = 0;
            // For example, with Seeds = 2 and Ok spots at 1, 2 and 3, spot 3 becomes NoSeeds.
            for (int n = 1; n < Count; n++)
            {
                if (Spots[n] != Spot.Ok) continue;
                if (spare < Seeds) spare++;
                else Spots[n] = Spot.NoSeeds;
            }
            Array.Clear(Tally, 0, Tally.Length);
            for (int n = 0; n < Count; n++)
            {
                Tally[(int)Spots[n]]++;
            }
            // Raised only after Spots and Tally are final.
            Version++;
        }

        private static void Batched(bool plant)
        {
            int count = Todo.Count;
            // Returns before anything is allocated.
            if (count == 0)
            {
                return;
            }
            // TempJob arrays, freed in the finally block even when scheduling throws.
            var spheres = new NativeArray<OverlapSphereCommand>(count, Allocator.TempJob);
            var results = new NativeArray<ColliderHit>(count * MaxHits, Allocator.TempJob);
            // Non-plants get empty ray arrays, so the finally block can free all four the same
            // way.
            var rays = new NativeArray<RaycastCommand>(plant ? count : 0, Allocator.TempJob);
            var hits = new NativeArray<RaycastHit>(plant ? count : 0, Allocator.TempJob);
            try
            {
                var space = new QueryParameters(plant ? SpaceMask : PickableMask, false, QueryTriggerInteraction.UseGlobal, false);
                var roof = new QueryParameters(RoofMask, false, QueryTriggerInteraction.UseGlobal, false);
                for (int k = 0; k < count; k++)
                {
                    Vector3 p = Positions[Todo[k]];
                    // Plants test a sphere of their grow radius; other kinds test a 0.05 sphere
                    // raised 0.05, just above the ground.
                    spheres[k] = plant ? new OverlapSphereCommand(p, Kind.GrowRadius, space) : new OverlapSphereCommand(p + Vector3.up * 0.05f, 0.05f, space);
                    if (plant)
                    {
                        // One ray straight up, 100 long, against the roof layers.
                        rays[k] = new RaycastCommand(p, Vector3.up, roof, 100f);
                    }
                }
                JobHandle job = OverlapSphereCommand.ScheduleBatch(spheres, results, 32, MaxHits);
                if (plant)
                {
                    // Waits on the sphere and ray batches together.
                    job = JobHandle.CombineDependencies(job, RaycastCommand.ScheduleBatch(rays, hits, 32, 1));
                }
                job.Complete();
                for (int k = 0; k < count; k++)
                {
                    int n = Todo[k];
                    // A roof hit makes the spot NoSun and skips the room test.
                    if (plant && hits[k].collider != null)
                    {
                        Spots[n] = Spot.NoSun;
                        continue;
                    }
                    for (int h = 0; h < MaxHits; h++)
                    {
                        ColliderHit hit = results[k * MaxHits + h];
                        // A zero instance ID ends this spot's hits.
                        if (hit.instanceID == 0)
                        {
                            break;
                        }
                        // The first collider that blocks makes the spot NoSpace.
                        if (!Blocks(hit.collider, plant))
                        {
                            continue;
                        }
                        Spots[n] = Spot.NoSpace;
                        break;
                    }
                }
            }
            finally
            {
                spheres.Dispose();
                results.Dispose();
                rays.Dispose();
                hits.Dispose();
            }
        }

        /// <summary>
        /// Same tests, shapes and masks as Batched, run one query at a time.
        /// </summary>
        private static void OneByOne(bool plant)
        {
            foreach (int n in Todo)
            {
                Vector3 p = Positions[n];
                if (plant && Physics.Raycast(p, Vector3.up, 100f, RoofMask))
                {
                    Spots[n] = Spot.NoSun;
                    continue;
                }
                int count = plant ? Physics.OverlapSphereNonAlloc(p, Kind.GrowRadius, Hits, SpaceMask) :
                    Physics.OverlapSphereNonAlloc(p + Vector3.up * 0.05f, 0.05f, Hits, PickableMask);
                for (int h = 0; h < count; h++)
                {
                    if (!Blocks(Hits[h], plant))
                    {
                        continue;
                    }
                    Spots[n] = Spot.NoSpace;
                    break;
                }
            }
        }

        // Whether another mod patches the game's room or roof check; found out once.
        private static bool GameRulesChanged()
        {
            if (_rulesChanged.HasValue)
            {
                return _rulesChanged.Value;
            }
            bool Patched(string name)
            {
                // Any prefix, postfix, transpiler or finalizer on the Plant method counts as a
                // change.
                Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Plant), name));
                return info != null && info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count > 0;
            }
            _rulesChanged = Patched("HaveGrowSpace") || Patched("HaveRoof");
            if (_rulesChanged.Value)
            {
                Plugin.Log?.LogInfo("Another mod changes the game's plant room or roof check: spots are checked through it.");
            }
            return _rulesChanged.Value;
        }

        // Moves the placement ghost's plant over each spot refused for room or roof and asks
        // the game's own check there, then puts the ghost back.
        private static void AskTheGame(Player player)
        {
            // Needs a ghost with a Plant component, and stops for good after one failure.
            if (_probeFailed || player.m_placementGhost == null)
            {
                return;
            }
            Plant plant = player.m_placementGhost.GetComponent<Plant>();
            if (plant == null)
            {
                return;
            }
            Transform transform = plant.transform;
            Vector3 pivot = transform.position;
            try
            {
                // Only spots refused for room or roof are asked again; the game's answer replaces
                // them and can make a spot Ok.
                for (int n = 0; n < Count; n++)
                {
                    if (Spots[n] != Spot.NoSpace && Spots[n] != Spot.NoSun)
                    {
                        continue;
                    }
                    transform.position = Positions[n];
                    // The roof is asked first, so a spot with no room and a roof is reported as
                    // NoSun.
                    Spots[n] = plant.HaveRoof() ? Spot.NoSun : plant.HaveGrowSpace() ? Spot.Ok : Spot.NoSpace;
                }
            }
            catch (Exception e)
            {
                _probeFailed = true;
                Plugin.Log?.LogWarning("Could not ask the game's own plant check: " + e.Message);
            }
            finally
            {
                // Runs even after a failure, so the ghost always returns to where it was.
                transform.position = pivot;
            }
        }

        // For plants, another plant only blocks while it is healthy.
        private static bool Blocks(Collider collider, bool plant)
        {
            // A missing collider never blocks.
            if (collider == null)
            {
                return false;
            }
            if (plant)
            {
                // A collider with no Plant always blocks, and only a healthy Plant blocks; for
                // kinds without a Plant, every collider blocks.
                Plant other = collider.GetComponent<Plant>();
                return other == null || other.m_status == Plant.Status.Healthy;
            }
            return true;
        }

        private static Heightmap HeightmapAt(Vector3 p)
        {
            // Neighbouring spots usually share a heightmap, so the cached one is reused while it
            // holds the point; a failed lookup is cached as null.
            if (_heightmap != null && _heightmap.IsPointInside(p, 0f))
            {
                return _heightmap;
            }
            _heightmap = Heightmap.FindHeightmap(p);
            return _heightmap;
        }

        private static bool InsideNoBuild(Vector3 p)
        {
            // Only tests the locations that Check gathered near the grid.
            foreach (Location location in NoBuild)
            {
                if (location != null && location.IsInside(p, 0f, true))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Bad(Spot spot)
        {
            // Ok, NoSeeds and Taken are not bad, and every other value is.
            return spot != Spot.Ok && spot != Spot.NoSeeds && spot != Spot.Taken;
        }
    }
}
