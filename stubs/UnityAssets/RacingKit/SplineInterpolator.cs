// Stand-in for the racing kit's spline interpolator (namespaces RacingGameKit.Track and RacingGameKit.Helpers):
// a Hermite curve through timed points that, once started, moves its object along the curve.
using System.Collections.Generic;
using RacingGameKit.Helpers;
using UnityEngine;

namespace RacingGameKit.Helpers
{
    public enum eWrapMode { ONCE, LOOP }

    public delegate void OnEndCallback();
}

namespace RacingGameKit.Track
{
    public class SplineInterpolator : MonoBehaviour
    {
        struct Node { public Vector3 point; public Quaternion rot; public float time; public Vector2 easeInOut; }

        readonly List<Node> nodes = new List<Node>();
        bool closed, rotations, playing;
        eWrapMode wrapMode;
        OnEndCallback onEnd;
        float currentTime;

        public void Reset()
        {
            nodes.Clear();
            closed = playing = false;
            onEnd = null;
        }

        /// <summary>easeInOut (x: in, y: out) eases the segment that starts here: 0 is an even pace, 1 a stop at that end.</summary>
        public void AddPoint(Vector3 pos, Quaternion quat, float timeInSeconds, Vector2 easeInOut)
        {
            nodes.Add(new Node { point = pos, rot = quat, time = timeInSeconds, easeInOut = easeInOut });
        }

        /// <summary>Closes the curve back to its first point, reached at the given time.</summary>
        public void SetAutoCloseMode(float joiningPointTime)
        {
            Node first = nodes[0];
            first.time = joiningPointTime;
            nodes.Add(first);
            closed = true;
        }

        /// <summary>Starts moving the object along the curve from its first time; ONCE stops at the end and calls back.</summary>
        public void StartInterpolation(OnEndCallback endCallback, bool bRotations, eWrapMode mode)
        {
            if (nodes.Count < 2)
            {
                Debug.LogError("SplineInterpolator needs at least two points");
                return;
            }
            onEnd = endCallback;
            rotations = bRotations;
            wrapMode = mode;
            currentTime = nodes[0].time;
            playing = true;
        }

        void Update()
        {
            if (!playing) return;
            currentTime += Time.deltaTime;
            float start = nodes[0].time, end = nodes[nodes.Count - 1].time;
            if (currentTime >= end && wrapMode == eWrapMode.LOOP)
                currentTime = start + (currentTime - start) % (end - start);
            transform.position = GetHermiteAtTime(currentTime);
            if (rotations) transform.rotation = RotationAtTime(currentTime);
            if (currentTime >= end && wrapMode == eWrapMode.ONCE)
            {
                playing = false;
                if (onEnd != null) onEnd();
            }
        }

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

        Quaternion RotationAtTime(float timeParam)
        {
            float u;
            int i = Segment(timeParam, out u);
            return Quaternion.Slerp(nodes[i].rot, nodes[i + 1].rot, u);
        }
    }
}
