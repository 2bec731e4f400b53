// Stand-in for the community Interpolate script: NewCatmullRom, a Catmull-Rom spline through the
// points. It yields the first point, then for each span slices + 1 points ending exactly on the next
// point; the ends reuse the end point as the missing neighbour. With loop, one closed round is yielded.
using System.Collections.Generic;
using UnityEngine;

public static class Interpolate
{
    public static IEnumerable<Vector3> NewCatmullRom(Vector3[] points, int slices, bool loop)
    {
        if (points.Length < 2) yield break;
        int last = points.Length - 1;
        yield return points[0];
        int spans = loop ? points.Length : last;
        for (int current = 0; current < spans; current++)
        {
            int previous = current == 0 ? (loop ? last : 0) : current - 1;
            int end = current == last ? 0 : current + 1;
            int next = end == last ? (loop ? 0 : end) : end + 1;
            int steps = slices + 1;
            for (int step = 1; step <= steps; step++)
                yield return CatmullRom(points[previous], points[current], points[end], points[next], (float)step / steps);
        }
    }

    static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return p0 * (-0.5f * t3 + t2 - 0.5f * t)
             + p1 * (1.5f * t3 - 2.5f * t2 + 1f)
             + p2 * (-1.5f * t3 + 2f * t2 + 0.5f * t)
             + p3 * (0.5f * t3 - 0.5f * t2);
    }
}
