using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Moves along a Catmull-Rom waypoint path at even speed by mapping loop time through an arc-length
/// table.
/// </summary>
[ExecuteAlways]
public class WNDynTrain : MonoBehaviour
{
    public bool showTrainVisuals = true;

    public bool showTrainPaths = true;

    public bool loopPath = true;

    [Range(0, 1)]
    public float curveTension = 0.5f;

    [Range(0, 2)]
    public float handleStrength = 1f;

    public List<Vector3> waypoints = new List<Vector3> { Vector3.zero, Vector3.forward * 3 };

    public List<float> handleScales = new List<float> { 1, 1 };

    [SerializeField]
    private bool editingPaths = false;

    [Range(0, 1f)]
    public float previewTime = 0f;

    [Range(0, 1f)]
    public float trainStartTime = 0f;

    public float trainSpeed = 0.25f;

    // Data

    public WNDynTrainVisual[] trainVisualElements;

    public bool IsEditingPaths()
    {
        return editingPaths;
    }

    public void SetEditingPaths(bool editing)
    {
        editingPaths = editing;
    }

    // True Distance

    private const int kSamplesPerSegment = 50;
    private List<float> cumulativeLengths = new List<float>();
    private float totalLength;
    private int cachedWaypointCount = -1;
    private bool cachedLoop;

    // how many closed segments the spline currently has. loopPath = endpoint edges,
    // otherwise Catmull-Rom evaluation clamps past the ends so only waypointCount-1 exist.
    private int SegmentCount => Mathf.Max(0, loopPath ? waypoints.Count : waypoints.Count - 1);

    void OnValidate()
    {
        RebuildLengthTable();
    }

    void EnsureLengthTable()
    {
        // Cache waypoint count to avoid relying on GetHashCode which can be unstable
        // with serialized lists in Unity's inspector
        if (cachedWaypointCount != waypoints.Count || cachedLoop != loopPath || totalLength <= 0f)
        {
            RebuildLengthTable();
            return;
        }

        // handles a single-waypoint spline, waypoints count can produce 0 segments.
        if (SegmentCount == 0 || cumulativeLengths == null || cumulativeLengths.Count < 2)
        {
            RebuildLengthTable();
        }
    }

    public void RebuildLengthTable()
    {
        cumulativeLengths.Clear();
        totalLength = 0f;
        cachedWaypointCount = waypoints.Count;
        cachedLoop = loopPath;

        int segCount = SegmentCount;
        if (waypoints == null || waypoints.Count < 2 || segCount == 0)
        {
            cumulativeLengths.Add(0f);
            totalLength = 0f;
            return;
        }

        cumulativeLengths.Add(0f);
        Vector3 prev = GetSplinePoint(0, 0f);

        // The table holds segCount * kSamplesPerSegment + 1 entries; entry j is the chord length
        // up to sample j, so 3 segments give 151 entries.
        for (int s = 0; s < segCount; s++)
        {
            for (int j = 1; j <= kSamplesPerSegment; j++)
            {
                float u = j / (float)kSamplesPerSegment;
                Vector3 cur = GetSplinePoint(s, u);
                totalLength += Vector3.Distance(prev, cur);
                cumulativeLengths.Add(totalLength);
                prev = cur;
            }
        }

        if (totalLength <= Mathf.Epsilon)
        {
            totalLength = 0f;
        }
    }

    public Vector3 GetPointAtLoopTime(float t)
    {
        // 0 waypoints → safe zero, 1 waypoint → park the train on it.
        if (waypoints == null || waypoints.Count < 2)
        {
            return waypoints.Count > 0 ? waypoints[0] : Vector3.zero;
        }

        EnsureLengthTable();

        // fallback for degenerate splines with no measurable length (all waypoints overlap, etc.)
        if (totalLength <= 0f)
        {
            // With zero length, time is spread evenly across the segments instead: t = 0.5 over 4
            // looped waypoints gives segment 2, u = 0.
            float legacyF = Mathf.Clamp01(t) * (loopPath ? waypoints.Count : Mathf.Max(1, waypoints.Count - 1));
            int legacyI = Mathf.FloorToInt(legacyF);
            float legacyU = legacyF - legacyI;
            legacyI = Mathf.Clamp(legacyI, 0, Mathf.Max(0, waypoints.Count - 1));
            return GetSplinePoint(legacyI, legacyU);
        }

        // Looped paths wrap, so t = 1.25 becomes 0.25; open paths stop at the ends.
        float loopT = loopPath ? Mathf.Repeat(t, 1f) : Mathf.Clamp01(t);
        float targetDist = loopT * totalLength;

        // locate the two samples cumulativeLengths[j], cumulativeLengths[j+1] straddling
        // targetDist; lerp the spline parameter between them so motion is arc-length uniform.
        int j = FindCumulativeIndex(targetDist);
        float dA = cumulativeLengths[j];
        float dB = cumulativeLengths[Mathf.Min(j + 1, cumulativeLengths.Count - 1)];
        float fracBetween = dB > dA ? (targetDist - dA) / (dB - dA) : 0f;

        int segCount = SegmentCount;
        // Index j falls in segment j / 50. At the final entry j equals segCount * 50, so the clamp
        // keeps it in the last segment with u = 1.
        int seg = Mathf.Clamp(j / kSamplesPerSegment, 0, Mathf.Max(0, segCount - 1));
        float u = ((j - seg * kSamplesPerSegment) + fracBetween) / kSamplesPerSegment;
        return GetSplinePoint(seg, u);
    }

    public Vector3 GetTangentAtLoopTime(float t)
    {
        // need at least a segment. 0-waypoint or 1-waypoint splines have no meaningful
        // tangent, so fall back to forward.
        if (waypoints == null || waypoints.Count < 2)
        {
            return Vector3.forward;
        }

        Vector3 pointOnLoop = GetPointAtLoopTime(t);
        // Forward difference of 0.001 in loop time; at the end of an open path this is zero, so
        // the backward difference is used instead.
        Vector3 diff = GetPointAtLoopTime(t + 0.001f) - pointOnLoop;

        if (diff.sqrMagnitude < 0.00000001f)
        {
            diff = pointOnLoop - GetPointAtLoopTime(t - 0.001f);
        }

        return (diff.sqrMagnitude > 0f) ? diff.normalized : Vector3.forward;
    }

    int FindCumulativeIndex(float targetDist)
    {
        // Callers guarantee cumulativeLengths.Count >= 2: totalLength>0 paths are built
        // by RebuildLengthTable (pre-guarded against waypoint count), and degenerate paths
        // go through the legacy fallback in GetPointAtLoopTime before calling this.
        int lo = 0;
        int hi = cumulativeLengths.Count - 1;
        // Binary search for the last entry <= targetDist. The table never decreases, and equal
        // neighbours are handled by the zero-width check in the caller.
        while (lo < hi - 1)
        {
            int mid = (lo + hi) >> 1;
            if (cumulativeLengths[mid] <= targetDist)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    public Vector3 GetSplinePoint(int i, float t)
    {
        int count = waypoints.Count;
        if (count == 0)
        {
            return Vector3.zero;
        }

        int m1 = (i - 1 + count) % count;
        int i0 = i % count;
        int i1 = (i + 1) % count;
        int i2 = (i + 2) % count;

        if (!loopPath)
        {
            // On open paths the outer neighbours clamp to the ends, so the end segments reuse
            // their end point as the missing control point.
            m1 = Mathf.Clamp(i - 1, 0, count - 1);
            i0 = Mathf.Clamp(i, 0, count - 1);
            i1 = Mathf.Clamp(i + 1, 0, count - 1);
            i2 = Mathf.Clamp(i + 2, 0, count - 1);
        }

        Vector3 m1Pos = waypoints[m1];
        Vector3 p0Pos = waypoints[i0];
        Vector3 p1Pos = waypoints[i1];
        Vector3 p2Pos = waypoints[i2];

        // The handle list may be shorter than the waypoint list; indices past its end reuse the
        // last scale. An empty list still throws.
        int numHandles = Mathf.Max(1, handleScales.Count);
        float s0 = handleScales[Mathf.Clamp(i0, 0, numHandles - 1)];
        float s1 = handleScales[Mathf.Clamp(i1, 0, numHandles - 1)];
        // A weight of 0 gives straight lines between waypoints and 1 gives the full curve; tension
        // 1 or strength 0 forces straight lines, and values above 1 overshoot the curve.
        float localHandleScale = Mathf.Lerp(s0, s1, Mathf.Clamp01(t)) * handleStrength * (1f - curveTension);

        float t2 = t * t;
        float t3 = t2 * t;

        // True Catmull-Rom Calculation using symmetric derivatives (NOT biased Hermite)
        Vector3 crPoint =
            0.5f
            * (
                (2.0f * p0Pos)
                + (-m1Pos + p1Pos) * t
                + (2.0f * m1Pos - 5.0f * p0Pos + 4.0f * p1Pos - p2Pos) * t2
                + (-m1Pos + 3.0f * p0Pos - 3.0f * p1Pos + p2Pos) * t3
            );

        // Linear for straight/blocky paths, Catmull-Rom for interpolated curvature
        Vector3 linearMidPos = Vector3.Lerp(p0Pos, p1Pos, t);
        return Vector3.LerpUnclamped(linearMidPos, crPoint, localHandleScale);
    }
}
