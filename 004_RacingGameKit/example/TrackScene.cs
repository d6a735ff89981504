using System.Linq;
using UnityEngine;

namespace RacingGameKit.Example
{
    /// <summary>Builds in code what the editor's scene would hold: the altitude track, ground colliders and items.</summary>
    public static class TrackScene
    {
        /// <summary>A manager with a numbered AltitudePoint child a point, made last to first so the manager must sort them;
        /// each point's slope is the grade in percent to the next point (the last to the first). Awake runs once all exist.</summary>
        public static AltitudePointManager BuildTrack(Vector3[] points, bool closeSpline)
        {
            AltitudePointManager manager = null;
            UnityHost.Load(() =>
            {
                var root = new GameObject("AltitudePoints");
                manager = root.AddComponent<AltitudePointManager>();
                manager.CloseSpline = closeSpline;
                for (int i = points.Length - 1; i >= 0; i--)
                {
                    var go = new GameObject((i + 1).ToString());
                    go.transform.SetParent(root.transform);
                    go.transform.position = points[i];
                    Vector3 d = points[(i + 1) % points.Length] - points[i];
                    float run = new Vector2(d.x, d.z).magnitude;
                    go.AddComponent<AltitudePoint>().Slope = run > 0 ? d.y / run * 100f : 0f;
                }
            });
            return manager;
        }

        public static BoxCollider Ground(Vector3 center, Vector3 size)
        {
            var box = new GameObject("Ground").AddComponent<BoxCollider>();
            box.transform.position = center;
            box.size = size;
            return box;
        }

        public static BoxCollider2D Ground2D(Vector2 center, Vector2 size)
        {
            var box = new GameObject("Ground2D").AddComponent<BoxCollider2D>();
            box.transform.position = center;
            box.size = size;
            return box;
        }

        public static T Item<T>(Vector3 position) where T : Component
        {
            var item = new GameObject(typeof(T).FullName).AddComponent<T>();
            item.transform.position = position;
            return item;
        }

        public static GizmoCall[] Lines(AltitudePointManager manager, bool closeSpline)
        {
            manager.CloseSpline = closeSpline;
            return UnityHost.DrawGizmos().Where(g => g.Kind == "Line").ToArray();
        }
    }
}
