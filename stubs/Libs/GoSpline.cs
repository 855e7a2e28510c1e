// Replacement for GoKit's GoSpline, written from the scripts' calls (the conveyor paths): a path
// built from the nodes of a spline file, with getPointOnPath moving along it at constant speed.
// As GoKit does: 2 nodes or straight lines give a polyline, 3 a quadratic and 4 a cubic Bezier
// curve, more a Catmull-Rom curve through the inner nodes (the first and last only shape its ends).
using System;
using System.Collections.Generic;
using UnityEngine;

public class GoSpline
{
    const int SamplesPerSection = 24;

    readonly List<Vector3> _nodes;
    readonly bool _straight;
    float[] _times;      // curve parameter of each sample
    float[] _distances;  // path length up to each sample

    public GoSpline(List<Vector3> nodes, bool useStraightLines = false)
    {
        _nodes = nodes;
        _straight = useStraightLines || nodes.Count < 3;
    }

    // The spline file: 12 bytes per node, its x, y and z as little-endian floats.
    public static List<Vector3> bytesToVector3List(byte[] bytes)
    {
        var nodes = new List<Vector3>();
        for (int i = 0; i + 12 <= bytes.Length; i += 12)
            nodes.Add(new Vector3(BitConverter.ToSingle(bytes, i), BitConverter.ToSingle(bytes, i + 4), BitConverter.ToSingle(bytes, i + 8)));
        return nodes;
    }

    // Builds the table from path length to curve parameter.
    public void buildPath()
    {
        int sections = _straight ? Math.Max(1, _nodes.Count - 1) : _nodes.Count <= 4 ? 1 : _nodes.Count - 3;
        int count = sections * SamplesPerSection + 1;
        _times = new float[count];
        _distances = new float[count];
        Vector3 previous = getPoint(0f);
        for (int i = 1; i < count; i++)
        {
            _times[i] = (float)i / (count - 1);
            Vector3 point = getPoint(_times[i]);
            _distances[i] = _distances[i - 1] + (point - previous).magnitude;
            previous = point;
        }
    }

    // The point a fraction t (clamped to 0..1) of the path's length from its start.
    public Vector3 getPointOnPath(float t)
    {
        if (_distances == null)
            buildPath();
        float target = Mathf.Clamp01(t) * _distances[_distances.Length - 1];
        int hi = Array.BinarySearch(_distances, target);
        if (hi >= 0)
            return getPoint(_times[hi]);
        hi = ~hi;
        if (hi >= _distances.Length)
            return getPoint(1f);
        int lo = hi - 1;
        float span = _distances[hi] - _distances[lo];
        float f = span > 0f ? (target - _distances[lo]) / span : 0f;
        return getPoint(_times[lo] + (_times[hi] - _times[lo]) * f);
    }

    // The point at curve parameter t (0..1), not evenly spaced along the path.
    Vector3 getPoint(float t)
    {
        int n = _nodes.Count;
        if (n == 1)
            return _nodes[0];
        if (_straight)
        {
            float s = t * (n - 1);
            int i = Mathf.Min((int)s, n - 2);
            return _nodes[i] + (_nodes[i + 1] - _nodes[i]) * (s - i);
        }
        float u = 1f - t;
        if (n == 3)
            return _nodes[0] * (u * u) + _nodes[1] * (2f * u * t) + _nodes[2] * (t * t);
        if (n == 4)
            return _nodes[0] * (u * u * u) + _nodes[1] * (3f * u * u * t) + _nodes[2] * (3f * u * t * t) + _nodes[3] * (t * t * t);
        int sections = n - 3;
        int k = Mathf.Min((int)(t * sections), sections - 1);
        float v = t * sections - k;
        Vector3 a = _nodes[k], b = _nodes[k + 1], c = _nodes[k + 2], d = _nodes[k + 3];
        return 0.5f * ((2f * b) + (c - a) * v + (2f * a - 5f * b + 4f * c - d) * (v * v) + (3f * b - a - 3f * c + d) * (v * v * v));
    }
}
