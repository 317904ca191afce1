using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace PlantingTools;

/// <summary>
/// Plants the crops back, over several frames, so a big field does not hit you in one frame.
/// </summary>
internal static class Planter {
    /// <summary>
    /// Jobs are copied by value into both the queue and the square lists. PlantOne finds the copy
    /// by position and prefab.
    /// </summary>
    private struct Job {
        public GameObject Prefab;
        public Vector3 Pos;
        public Quaternion Rot;
    }
    /// <summary>
    /// Jobs and Squares hold the same jobs: Add puts each job in both, and PlantOne takes it out of
    /// both.
    /// </summary>
    private static readonly Queue<Job> Jobs = new();
    /// <summary>Whats queued, per square meter, so a plant spot is found without looking at all of them.</summary>
    private static readonly Dictionary<long, List<Job>> Squares = new();

    public static int Left => Jobs.Count;
    /// <summary>Everything put in so far, for the count.</summary>
    public static int Planted;
    /// <summary>Everything asked for.</summary>
    public static int Queued;
    /// <summary>
    /// Time spent by the last Work call that had jobs.
    /// </summary>
    public static float LastFrameMs;

    private static long _creator;
    private static PlatformUserID _platformUser;
    private static Skills.SkillType _skill;

    public static void Add(GameObject prefab, Vector3 pos, Quaternion rot) {
        var job = new Job { Prefab = prefab, Pos = pos, Rot = rot };
        Jobs.Enqueue(job);
        Queued++;
        // Jobs are filed under the 1 m square of their x and z. Height is ignored.
        long key = Key(pos);
        if (!Squares.TryGetValue(key, out var on)) {
            Squares[key] = on = new List<Job>();
        }
        on.Add(job);
    }

    public static void Owner(Player player) {
        _creator = player.GetPlayerID();
        _platformUser = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
        // Without build pieces, the skill falls back to Farming.
        _skill = player.m_buildPieces != null ? player.m_buildPieces.m_skill : Skills.SkillType.Farming;
    }

    /// <summary>Puts in what takes <paramref name="budgetMs"/>, the rest is the next frame.</summary>
    public static void Work(float budgetMs) {
        // LastFrameMs keeps its old value when nothing is queued.
        if (Jobs.Count == 0) {
            return;
        }
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The budget is checked only between plants, so one slow plant can run past it. A budget
        // of zero or less plants nothing.
        while (Jobs.Count > 0 && stopwatch.Elapsed.TotalMilliseconds < budgetMs) {
            PlantOne();
        }
        LastFrameMs = (float)stopwatch.Elapsed.TotalMilliseconds;
    }

    /// <summary>Puts in everything that is left, for when it should be all in by now.</summary>
    public static void Finish() {
        // This ignores the time budget.
        while (Jobs.Count > 0) {
            PlantOne();
        }
    }

    /// <summary>Is there anything being put in within <paramref name="distance"/> of the point.</summary>
    public static bool Near(Vector3 p, float distance) {
        float reach = distance * distance;
        int x = Mathf.FloorToInt(p.x), z = Mathf.FloorToInt(p.z);
        // The search covers (2n+1)² squares, where n is the distance rounded up. For example, 1.5
        // m looks at 5 × 5 = 25 squares. The exact check below then uses x and z only.
        int n = Mathf.CeilToInt(distance);
        for (int cx = x - n; cx <= x + n; cx++) {
            for (int cz = z - n; cz <= z + n; cz++) {
                // This must build the same key as Key(), so both change together.
                if (!Squares.TryGetValue((long)cx << 32 ^ (uint)cz, out var on)) {
                    continue;
                }
                foreach (var job in on) {
                    float dx = job.Pos.x - p.x, dz = job.Pos.z - p.z;
                    if (dx * dx + dz * dz < reach) {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The queued point of the crop, nearest the center and not more than <paramref name="radius"/> from it.
    /// <paramref name="from"/> only to know what is too close to replant, see <paramref name="notAtFrom"/>.
    /// </summary>
    public static bool Nearest(Vector3 center, float radius, GameObject prefab, Vector3 from, bool notAtFrom,
        out Vector3 found, out float bestD2) {
        found = Vector3.zero;
        bestD2 = float.MaxValue;
        // Distances are compared squared: a radius of 3 gives 9.
        float reach = radius * radius;
        int x = Mathf.FloorToInt(center.x), z = Mathf.FloorToInt(center.z);
        int n = Mathf.CeilToInt(radius);
        for (int cx = x - n; cx <= x + n; cx++) {
            for (int cz = z - n; cz <= z + n; cz++) {
                if (!Squares.TryGetValue((long)cx << 32 ^ (uint)cz, out var on)) {
                    continue;
                }
                foreach (var job in on) {
                    if (job.Prefab != prefab) {
                        continue;
                    }
                    float cdx = job.Pos.x - center.x, cdz = job.Pos.z - center.z;
                    if (cdx * cdx + cdz * cdz > reach) {
                        continue;
                    }
                    float dx = job.Pos.x - from.x, dz = job.Pos.z - from.z;
                    float d2 = dx * dx + dz * dz;
                    // 0.0025 is 0.05 m squared, so a queued point within 5 cm of from counts as
                    // the plant already there.
                    if (notAtFrom && d2 < 0.0025f) {
                        continue; // the plant the auto replant puts in already, not a hole next to it
                    }
                    // This picks the point nearest to from, not to center. Center and radius only
                    // limit where to look.
                    if (d2 >= bestD2) {
                        continue;
                    }
                    bestD2 = d2;
                    found = job.Pos;
                }
            }
        }
        // bestD2 is a squared distance from from. The result is false when no queued point of that
        // prefab is in reach.
        return bestD2 < float.MaxValue;
    }

    /// <summary>Everything that is queued, for drawing the matrices of.</summary>
    public static void CopyQueued(List<Matrix4x4> into, Vector3 scale) {
        into.Clear();
        foreach (var job in Jobs) {
            into.Add(Matrix4x4.TRS(job.Pos, job.Rot, scale));
        }
    }

    /// <summary>Puts in the next one in the queue.</summary>
    private static void PlantOne() {
        var job = Jobs.Dequeue();
        long key = Key(job.Pos);
        // The job leaves its square before the prefab check, so a destroyed prefab leaves no stale
        // spot for Near or Nearest.
        if (Squares.TryGetValue(key, out var on)) {
            for (int i = 0; i < on.Count; i++) {
                // Jobs with the same position and prefab are interchangeable, so removing the
                // first match is enough.
                if (on[i].Pos == job.Pos && on[i].Prefab == job.Prefab) {
                    on.RemoveAt(i);
                    break;
                }
            }
            if (on.Count == 0) {
                Squares.Remove(key);
            }
        }
        if (job.Prefab == null) {
            return;
        }
        // The trigger is on only around this one Instantiate.
        TerrainModifier.SetTriggerOnPlaced(true);
        var go = Object.Instantiate(job.Prefab, job.Pos, job.Rot);
        TerrainModifier.SetTriggerOnPlaced(false);
        var piece = go.GetComponent<Piece>();
        if (piece != null) {
            // The creator comes from the last Owner call, not from when the job was queued.
            piece.SetCreator(_creator, _platformUser);
        }
        var player = Player.m_localPlayer;
        // One skill raise per plant put in. None happens when there is no local player or the
        // skill is None.
        if (player != null && _skill != Skills.SkillType.None) {
            player.RaiseSkill(_skill, 1f);
        }
        Planted++;
    }

    /// <summary>
    /// The uint cast keeps a negative z from sign-extending into the x half. For example, x 2 and z
    /// -1 give 0x00000002_FFFFFFFF.
    /// </summary>
    private static long Key(Vector3 p) => (long)Mathf.FloorToInt(p.x) << 32 ^ (uint)Mathf.FloorToInt(p.z);
}
