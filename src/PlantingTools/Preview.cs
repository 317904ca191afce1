/*
 * Draws a tinted copy of the placement ghost at every grid spot and queued planting spot, without
 * creating any game objects. Build splits the ghost into mesh parts with per-look material copies,
 * and Draw is then called each frame. DrawAll rebuilds the per-look matrix lists only when
 * Grid.Version or the planting progress changes, then DrawPart renders every part at every matrix.
 * Clear destroys the material copies and must run before the ghost's parts are rebuilt.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace PlantingTools;

internal static class Preview
{
	/// <summary>
	/// The value of each look is the index into Colors, Glows, Cells and a part's Materials, so
	/// their orders must match.
	/// </summary>
	private enum Look
	{
		Ok,
		NoSeeds,
		Bad,
		Queued
	}

	/// <summary>
	/// A null entry leaves the material's own colour untouched, so Ok is shown only with a green
	/// glow.
	/// </summary>
	private static readonly Color?[] Colors =
	[
		null,
		new(1f, 0.8f, 0.2f),
		Color.red,
		new(0.45f, 0.45f, 0.45f)
	];
	private static readonly Color[] Glows =
	[
		new Color(0.08f, 0.3f, 0.08f),
		new Color(0.6f, 0.45f, 0f),
		Color.red * 0.7f,
		Color.black
	];

	private static readonly int ColorId = Shader.PropertyToID("_Color");
	private static readonly int GlowId = Shader.PropertyToID("_EmissionColor");

	/// <summary>
	/// One sub-mesh of one renderer, with its transform relative to the ghost's position and
	/// rotation.
	/// </summary>
	private sealed class Part
	{
		public Mesh Mesh;
		public int Sub;
		public Matrix4x4 Local;
		public Material[] Materials;
	}

	private static readonly List<Part> Parts = [];
	private static readonly List<Material> Made = [];
	private static readonly List<Matrix4x4>[] Cells = [[], [], [], []];
	private static Matrix4x4[] _batch = new Matrix4x4[1023];

	/// <summary>
	/// The ghost name the parts were built for; a new ghost with the same name reuses them.
	/// </summary>
	private static string _for;
	/// <summary>
	/// A value of -1 forces the cells to be rebuilt on the next draw.
	/// </summary>
	private static int _gridVersion = -1;
	private static int _planted = -1;
	private static bool _instancingFailed;

	public static float LastDrawMs;
	public static int LastInstances;

	/// <summary>
	/// The meshes of the ghost, placed relative to it. Materials are copies, one set
	/// per look, tinted and glowing in that look's colours.
	/// </summary>
	public static void Build(GameObject ghost)
	{
		if (ghost == null) return;
		if (_for == ghost.name && Parts.Count > 0) return;

		Clear();
		_for = ghost.name;

		// The preview is drawn by Graphics in world space, not parented to the model.
		Matrix4x4 toGhost = Matrix4x4.TRS(ghost.transform.position, ghost.transform.rotation,
			Vector3.one).inverse;

		// Of a LOD group, only the most detailed level's renderers are taken.
		LODGroup lod = ghost.GetComponentInChildren<LODGroup>();
		HashSet<Renderer> top = null;
		if (lod != null && lod.GetLODs().Length > 0)
		{
			top = [..lod.GetLODs()[0].renderers];
		}

		// This maps each original material to its copies, so parts sharing a material also share
		// the copies.
		Dictionary<Material, Material[]> made = [];

		foreach (MeshRenderer r in ghost.GetComponentsInChildren<MeshRenderer>())
		{
			if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
			// Renderers outside that LOD group are still kept; only its lower levels are skipped.
			if (top != null && r.GetComponentInParent<LODGroup>() == lod && !top.Contains(r)) continue;
			if (!r.TryGetComponent(out MeshFilter mf) || mf.sharedMesh == null) continue;

			Material[] shared = r.sharedMaterials;
			// The loop is bounded by both counts, so a sub-mesh with no material of its own gets
			// no part.
			for (int i = 0; i < mf.sharedMesh.subMeshCount && i < shared.Length; i++)
			{
				Material original = shared[i];
				if (original == null) continue;

				if (!made.TryGetValue(original, out Material[] set))
				{
					set = new Material[Colors.Length];
					for (int l = 0; l < Colors.Length; l++)
					{
						Material m = new(original);
						if (Colors[l] is { } tint && m.HasProperty(ColorId)) m.SetColor(ColorId, tint);
						if (m.HasProperty(GlowId)) m.SetColor(GlowId, Glows[l]);
						set[l] = m;
						Made.Add(m);
					}
					made[original] = set;
				}

				Parts.Add(new Part
				{
					Mesh = mf.sharedMesh,
					Sub = i,
					Local = toGhost * r.localToWorldMatrix,
					Materials = set
				});
			}
		}

		_gridVersion = -1;
		_planted = -1;
	}

	public static void Clear()
	{
		foreach (Material m in Made)
		{
			if (m != null) Object.Destroy(m);
		}
		Made.Clear();
		Parts.Clear();
		_for = null;
		foreach (List<Matrix4x4> cell in Cells) cell.Clear();
		_gridVersion = -1;
		_planted = -1;
	}

	public static string Describe()
	{
		List<string> parts = [];
		foreach (Part p in Parts)
		{
			parts.Add($"{p.Mesh.name} sub {p.Sub} ({p.Mesh.vertexCount} vertices, " +
				$"bounds {p.Mesh.bounds.size}, scale {p.Local.lossyScale}, " +
				$"shader {p.Materials[0].shader.name}, instancing {p.Materials[0].enableInstancing})");
		}
		return $"{Parts.Count} parts: {string.Join("; ", parts)}; instancing failed {_instancingFailed}";
	}

	public static void Draw()
	{
		LastInstances = 0;
		if (Parts.Count == 0 || !Plugin.ShowPreview)
		{
			LastDrawMs = 0;
			return;
		}

		Stopwatch watch = Stopwatch.StartNew();
		DrawAll();
		LastDrawMs = (float)watch.Elapsed.TotalMilliseconds;
	}

	private static void DrawAll()
	{
		// The grid cells are rebuilt only when the grid changed; the Queued cell (index 3) is left
		// for the step below.
		if (Grid.Active && _gridVersion != Grid.Version)
		{
			_gridVersion = Grid.Version;
			for (int c = 0; c < (int)Look.Queued; c++) Cells[c].Clear();
			// Taken spots get no entry at all, so nothing is drawn there.
			for (int i = 1; i < Grid.Count; i++)
			{
				Spot spot = Grid.Spots[i];
				if (spot == Spot.Taken) continue;
				Look l = spot == Spot.Ok ? Look.Ok : spot == Spot.NoSeeds ? Look.NoSeeds : Look.Bad;
				Cells[(int)l].Add(Matrix4x4.TRS(Grid.Positions[i], Grid.Rotation, Vector3.one));
			}
		}

		// The queued spots are copied again when planting moved on or their count changed.
		if (_planted != Planter.Planted ||
			(Planter.Left > 0 && Cells[(int)Look.Queued].Count != Planter.Left) ||
			(Planter.Left == 0 && Cells[(int)Look.Queued].Count > 0))
		{
			_planted = Planter.Planted;
			Planter.CopyQueued(Cells[(int)Look.Queued], Vector3.one);
		}

		for (int l = 0; l < Cells.Length; l++)
		{
			// With the grid off, its old cells stay filled but only the queued spots are drawn.
			if (l != (int)Look.Queued && !Grid.Active) continue;
			List<Matrix4x4> cell = Cells[l];
			if (cell.Count == 0) continue;
			foreach (Part p in Parts) DrawPart(p, p.Materials[l], cell);
		}
	}

	private static void DrawPart(Part part, Material material, List<Matrix4x4> cells)
	{
		RenderParams rp = new(material)
		{
			shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
			receiveShadows = false,
			layer = 0
		};

		// Cells are sent in chunks the size of _batch; for 2500 cells that is 1023, 1023 and 454.
		for (int start = 0; start < cells.Count; start += _batch.Length)
		{
			int count = Mathf.Min(_batch.Length, cells.Count - start);
			LastInstances += count;
			// The part's ghost-relative matrix is applied after the spot's position and rotation.
			for (int i = 0; i < count; i++) _batch[i] = cells[start + i] * part.Local;

			bool batched = false;
			// After one failure, every later draw goes straight to the one-by-one path.
			if (!_instancingFailed && material.enableInstancing)
			{
				try
				{
					Graphics.RenderMeshInstanced(in rp, part.Mesh, part.Sub, _batch, count);
					batched = true;
				}
				catch (System.Exception e)
				{
					// From now on drawing one by one.
					_instancingFailed = true;
					Plugin.Log?.LogWarning("Drawing the grid in batches failed, drawing one by one " +
						"(at most 1500): " + e.Message);
				}
			}
			if (batched) continue;

			// The cap applies to the cell's index across chunks, so with 2500 cells the second
			// chunk stops after 477 and the third draws nothing.
			for (int i = 0; i < count && start + i < 1500; i++)
			{
				Graphics.RenderMesh(in rp, part.Mesh, part.Sub, _batch[i]);
			}
		}
	}
}
