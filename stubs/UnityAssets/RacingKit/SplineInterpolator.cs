// Stand-in for the racing kit's spline interpolator (namespaces RacingGameKit.Track and RacingGameKit.Helpers):
// a Hermite curve through timed points, asked for the point at a time.
using System.Collections.Generic;
using RacingGameKit.Helpers;
using UnityEngine;

namespace RacingGameKit.Helpers
{
    public enum eWrapMode { ONCE }

    public delegate void OnEndCallback();
}

namespace RacingGameKit.Track
{
    public class SplineInterpolator : MonoBehaviour
    {
        struct Node { public Vector3 point; public float time; public Vector2 easeInOut; }

        readonly List<Node> nodes = new List<Node>();
        bool closed;

        public void Reset()
        {
            nodes.Clear();
            closed = false;
        }

        /// <summary>easeInOut (x: in, y: out) eases the segment that starts here: 0 is an even pace, 1 a stop at that end.</summary>
        public void AddPoint(Vector3 pos, Quaternion quat, float timeInSeconds, Vector2 easeInOut)
        {
            nodes.Add(new Node { point = pos, time = timeInSeconds, easeInOut = easeInOut });
        }

        /// <summary>Closes the curve back to its first point, reached at the given time.</summary>
        public void SetAutoCloseMode(float joiningPointTime)
        {
            Node first = nodes[0];
            first.time = joiningPointTime;
            nodes.Add(first);
            closed = true;
        }

        /// <summary>The kit's own motion along the curve is not stood in for: its caller only asks GetHermiteAtTime.</summary>
        public void StartInterpolation(OnEndCallback endCallback, bool bRotations, eWrapMode mode) { }

        // The segment holding t and the eased fraction of it.
        int Segment(float t, out float u)
        {
            int i = 0;
            while (i < nodes.Count - 2 && t >= nodes[i + 1].time) i++;
            float span = nodes[i + 1].time - nodes[i].time;
            u = span > 0 ? Mathf.Clamp01((t - nodes[i].time) / span) : 1f;
            float s0 = 1 - nodes[i].easeInOut.x, s1 = 1 - nodes[i].easeInOut.y;
            u = s0 * u + (3 - 2 * s0 - s1) * u * u + (s0 + s1 - 2) * u * u * u;
            return i;
        }

        // Catmull-Rom tangent; a closed curve takes its neighbours across the joining point.
        Vector3 Tangent(int i)
        {
            int n = nodes.Count;
            Vector3 prev = i > 0 ? nodes[i - 1].point : closed ? nodes[n - 2].point : nodes[i].point;
            Vector3 next = i < n - 1 ? nodes[i + 1].point : closed ? nodes[1].point : nodes[i].point;
            return (i == 0 || i == n - 1) && !closed ? next - prev : (next - prev) * 0.5f;
        }

        public Vector3 GetHermiteAtTime(float timeParam)
        {
            if (nodes.Count == 0) return Vector3.zero;
            if (nodes.Count == 1) return nodes[0].point;
            float u;
            int i = Segment(timeParam, out u);
            float u2 = u * u, u3 = u2 * u;
            return nodes[i].point * (2 * u3 - 3 * u2 + 1) + Tangent(i) * (u3 - 2 * u2 + u)
                 + nodes[i + 1].point * (-2 * u3 + 3 * u2) + Tangent(i + 1) * (u3 - u2);
        }

    }
}
