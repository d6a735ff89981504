/*
 * Builds a track from the given points, then runs four groups of checks and prints each result.
 * The first covers the AltitudePointManager's point order, slopes, distances, profile and spline
 * lines. The second covers one AltitudePoint's gizmos for each flag pair. The third and fourth
 * cover terrain alignment and collider casts for the global ItemBase and for
 * RacingGameKit.ItemBase. UnityHost.ResetWorld empties the scene before the track and before each
 * item group. The invariant culture is set first so numbers parse and print with '.' whatever the
 * machine's locale.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace RacingGameKit.Example
{
    /// <summary>Does Unity's part for the track helpers and prints what each job computes.
    /// Arguments: the track's points as x,y,z (at least two); a default closed course otherwise.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Two or more arguments become one point each, written 'x,y,z'; with fewer, the
            // four-point default course is used. An argument with fewer than three parts throws
            // IndexOutOfRangeException.
            Vector3[] points = args.Length >= 2
                ? args.Select(a => a.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).Select(v => new Vector3(v[0], v[1], v[2])).ToArray()
                : new[] { new Vector3(0, 0, 0), new Vector3(30, 3, 0), new Vector3(30, 6, 40), new Vector3(0, 2, 40) };
            UnityHost.ResetWorld();

            Console.WriteLine("== 1. AltitudePointManager");
            // Built open; the loop below draws the spline once each way by setting CloseSpline.
            AltitudePointManager manager = TrackScene.BuildTrack(points, false);
            Console.WriteLine("points after Awake: " + string.Join(" ", manager.m_WPItems.Select(t => t.name + t.position)));
            // The index runs two past the last point, so the printout also shows what Slope gives
            // out of range: with four points that is 0 through 5.
            for (int i = 0; i <= points.Length + 1; i++) Console.WriteLine("Slope({0}) = {1:F2} %", i, manager.Slope(i));
            Console.WriteLine("TotalMiles (closed loop) = {0:F2}, TotalMiles2 (open route) = {1:F2}", manager.TotalMiles(), manager.TotalMiles2());
            Console.WriteLine("profile (distance, height): " + string.Join(" ", manager.distancesAndAltitudes));
            foreach (bool closed in new[] { false, true })
            {
                GizmoCall[] lines = TrackScene.Lines(manager, closed);
                // At least one Line gizmo must be drawn, or lines[0] throws; the first From and
                // the last To show where the spline starts and ends.
                Console.WriteLine("spline gizmo, {0}: {1} lines from {2} to {3}", closed ? "closed" : "open", lines.Length, lines[0].From, lines.Last().To);
            }
            // Icons off and lines on for every child; the flags printed next read back each
            // AltitudePoint's state.
            manager.ShowHideChildIcons(false);
            manager.ShowHideChildLines(true);
            Console.WriteLine("flags (icon, lines): " + string.Join(" ", manager.GetComponentsInChildren<AltitudePoint>().Select(p => p.name + "(" + p.ShowIconGizmo + "," + p.ShowLines + ")")));
            // The manager is moved, then one 0.02 s step is run, and its position afterwards is
            // printed.
            manager.transform.position = new Vector3(5, 1, 5);
            UnityHost.Step(0.02f);
            Console.WriteLine("manager moved to (5, 1, 5); after a FixedUpdate it is at " + manager.transform.position);

            Console.WriteLine("== 2. AltitudePoint gizmos");
            AltitudePoint point = manager.GetComponentsInChildren<AltitudePoint>()[1];
            foreach (var flags in new[] { new[] { true, true }, new[] { true, false }, new[] { false, true }, new[] { false, false } })
            {
                point.ShowIconGizmo = flags[0];
                point.ShowLines = flags[1];
                // Keeps only this point's own gizmos drawn at its position, leaving out the spline
                // lines.
                var drawn = UnityHost.DrawGizmos().Where(g => g.Kind != "Line" && g.From == point.transform.position);
                Console.WriteLine("icon={0} lines={1}: {2}", flags[0], flags[1], string.Join(", ", drawn.Select(g => g.ToString())));
            }

            UnityHost.ResetWorld();
            Console.WriteLine("== 3. ItemBase (3D ray, then 2D ray; sphere cast of radius 3)");
            // A box 100 wide centred on the origin, with its top at y 0.5.
            TrackScene.Ground(new Vector3(0, 0, 0), new Vector3(100, 1, 100));
            var item = TrackScene.Item<global::ItemBase>(new Vector3(2, 3, 4));
            item.AlignToTerrain();
            Console.WriteLine("over 3D ground (top 0.5): " + item.transform.position);
            // A 2D box with its top at -0.5 is added, and the item is put back at its start, to
            // show which ground AlignToTerrain picks when both exist.
            TrackScene.Ground2D(new Vector2(0, -1), new Vector2(100, 1));
            item.transform.position = new Vector3(2, 3, 4);
            item.AlignToTerrain();
            Console.WriteLine("over 3D and 2D ground (2D top -0.5): " + item.transform.position);
            // A wall 20 wide, 10 high and 2 deep, centred at z 30: a cast forward from z 10 can
            // reach its near face at z 29.
            TrackScene.Ground(new Vector3(0, 5, 30), new Vector3(20, 10, 2));
            foreach (var c in new[] { new { dir = Vector3.forward, min = 2f }, new { dir = Vector3.back, min = 2f }, new { dir = Vector3.back, min = 0f }, new { dir = Vector3.back, min = -1f } })
            {
                // Reset to (9, 9, 9) before each cast, so the printed position shows whether the
                // cast moved the item.
                item.transform.position = new Vector3(9, 9, 9);
                item.CastToCollider(new Vector3(0, 4, 10), c.dir, c.min, 50f);
                Console.WriteLine("CastToCollider from (0, 4, 10) toward {0}, minDistance {1}: {2}", c.dir, c.min, item.transform.position);
            }

            UnityHost.ResetWorld();
            Console.WriteLine("== 4. RacingGameKit.ItemBase (sphere cast of radius 0.2)");
            TrackScene.Ground(new Vector3(0, 0, 0), new Vector3(100, 1, 100));
            var kitItem = TrackScene.Item<RacingGameKit.ItemBase>(new Vector3(2, 30, 4));
            kitItem.AlignToTerrain();
            Console.WriteLine("over ground, from 30 up: " + kitItem.transform.position);
            // x 200 is outside the 100-wide ground, so the downward cast has nothing to hit.
            kitItem.transform.position = new Vector3(200, 3, 0);
            kitItem.AlignToTerrain();
            Console.WriteLine("off the ground at (200, 3, 0): " + kitItem.transform.position);
            foreach (float min in new[] { 2f, 0f })
            {
                kitItem.transform.position = new Vector3(9, 9, 9);
                // After the reset only the ground remains, so 5 units forward from (0, 4, 10) hit
                // nothing; the two runs compare minDistance on a miss.
                kitItem.CastToCollider(new Vector3(0, 4, 10), Vector3.forward, min, 5f);
                Console.WriteLine("CastToCollider 5 units toward nothing, minDistance {0}: {1}", min, kitItem.transform.position);
            }
        }
    }
}
