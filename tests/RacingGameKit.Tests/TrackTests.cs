/*
 * Tests AltitudePointManager and both ItemBase classes on tracks and ground that TrackScene
 * builds. Both test classes derive from WorldTest, whose constructor resets the static world
 * before each test. The assembly turns off parallel test runs, so no two tests touch that world at
 * once. Near compares vectors within 1e-3 and prints both on failure.
 */
using System;
using System.Linq;
using RacingGameKit.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RacingGameKit.Tests
{
    // The engine stand-in's world is static: each test starts from an empty one.
    public abstract class WorldTest
    {
        protected WorldTest() { UnityHost.ResetWorld(); }
        protected static void Near(Vector3 expected, Vector3 actual) { Assert.True((expected - actual).magnitude < 1e-3f, "expected " + expected + " but was " + actual); }
    }

    public class AltitudePointManagerTests : WorldTest
    {
        /// <summary>
        /// Corners of a 10 m square at altitudes 0, 2, 4 and 1.
        /// </summary>
        static readonly Vector3[] Square = { new Vector3(0, 0, 0), new Vector3(10, 2, 0), new Vector3(10, 4, 10), new Vector3(0, 1, 10) };

        [Fact]
        public void Awake_SortsPointsByNumber_SlopeWraps_AndTotalsMeasureLoopAndRoute()
        {
            // Points come out named 1 to 11 in numeric order, with 10 and 11 after 9 rather than
            // after 1 as text sorting would put them.
            var points = Enumerable.Range(0, 11).Select(i => new Vector3(i * 3, i, 0)).ToArray();
            var manager = TrackScene.BuildTrack(points, false);
            Assert.Equal(Enumerable.Range(1, 11).Select(i => i.ToString()), manager.m_WPItems.Select(t => t.name));

            manager = TrackScene.BuildTrack(Square, false);
            // Slope is rise over horizontal run in percent: (0,0,0) to (10,2,0) is 2 / 10 = 20;
            // index 6 wraps to 2, (10,4,10) to (0,1,10), -3 / 10 = -30.
            Assert.Equal(new[] { 20f, 20, -30, -10, -30 }, new[] { 0, 1, 2, 3, 6 }.Select(i => (float)Math.Round(manager.Slope(i), 3)));
            // The open route has two sides of sqrt(10² + 2²) = sqrt 104 and one of sqrt(10² + 3²)
            // = sqrt 109; closing back to the start adds sqrt(1² + 10²) = sqrt 101.
            float open = 2 * (float)Math.Sqrt(104) + (float)Math.Sqrt(109), closed = open + (float)Math.Sqrt(101);
            Assert.Equal(closed, manager.TotalMiles(), 3);
            Assert.Equal(open, manager.TotalMiles2(), 3);
            // y is each point's altitude and x its distance along the route, so the last x is the
            // open length.
            Assert.Equal(new[] { 0f, 2, 4, 1 }, manager.distancesAndAltitudes.Select(p => p.y));
            Assert.Equal(open, manager.distancesAndAltitudes[3].x, 3);
        }

        [Fact]
        public void AwakeWithANonNumericName_StopsTheSort()
        {
            AltitudePointManager manager = null;
            UnityHost.Load(() =>
            {
                var root = new GameObject("track");
                manager = root.AddComponent<AltitudePointManager>();
                new GameObject("1").AddComponent<AltitudePoint>().transform.SetParent(root.transform);
                new GameObject("start").AddComponent<AltitudePoint>().transform.SetParent(root.transform);
            });
            // "start" fails to parse, the FormatException is logged, and no points are kept.
            Assert.IsType<FormatException>(UnityHost.Errors.Single().InnerException);
            Assert.Empty(manager.m_WPItems);
        }

        [Fact]
        public void SplineGizmo_DrawsThreeSegmentsAPoint_OpenOrClosed()
        {
            var manager = TrackScene.BuildTrack(Square, false);
            // Four points draw 12 lines, three a point; the open spline ends on the last point and
            // the closed one back on the first.
            var open = TrackScene.Lines(manager, false);
            Assert.Equal(12, open.Length);
            Near(Square[0], open[0].From);
            Near(Square[3], open.Last().To);

            var closed = TrackScene.Lines(manager, true);
            Assert.Equal(12, closed.Length);
            Near(Square[0], closed.Last().To);

            manager.ShowHelperSpline = false;
            Assert.Empty(TrackScene.Lines(manager, true));
            manager.ShowHelperSpline = true;
            // A second track of one point leaves this manager's 12 lines unchanged and logs no
            // error.
            TrackScene.BuildTrack(new[] { Vector3.zero }, false);
            Assert.Equal(12, TrackScene.Lines(manager, true).Length);
            Assert.Empty(UnityHost.Errors);
        }

        [Fact]
        public void ShowHide_SetEveryChildsFlag_AndFixedUpdatePinsTheManager()
        {
            var manager = TrackScene.BuildTrack(Square, false);
            manager.ShowHideChildIcons(false);
            manager.ShowHideChildLines(false);
            // Hiding clears both flags on every point; showing icons again leaves lines off.
            Assert.All(manager.GetComponentsInChildren<AltitudePoint>(), p => Assert.False(p.ShowIconGizmo || p.ShowLines));
            manager.ShowHideChildIcons(true);
            Assert.All(manager.GetComponentsInChildren<AltitudePoint>(), p => Assert.True(p.ShowIconGizmo && !p.ShowLines));

            manager.transform.position = new Vector3(4, 5, 6);
            UnityHost.Step(0.02f);
            // FixedUpdate puts the manager back at the origin without moving its points.
            Near(Vector3.zero, manager.transform.position);
            Near(Square[1], manager.m_WPItems[1].position);
        }

        [Fact]
        public void PointGizmos_FollowTheirTwoFlags()
        {
            var point = TrackScene.BuildTrack(Square, false).GetComponentsInChildren<AltitudePoint>()[0];
            foreach (var flags in new[] { new[] { true, false }, new[] { false, true } })
            {
                point.ShowIconGizmo = flags[0];
                point.ShowLines = flags[1];
                // Only non-line gizmos drawn at this point's position count, so each flag must add
                // exactly its own gizmo.
                var kinds = UnityHost.DrawGizmos().Where(g => g.Kind != "Line" && g.From == point.transform.position).Select(g => g.Kind).ToArray();
                Assert.Equal(flags[0], kinds.Contains("Icon"));
                Assert.Equal(flags[1], kinds.Contains("Sphere"));
                Assert.Equal(kinds.Length, flags.Count(f => f));
            }
        }
    }

    public class ItemBaseTests : WorldTest
    {
        [Fact]
        public void AlignToTerrain_DropsOntoGround_And2DRayWins()
        {
            // The ground's top face lies at y 0.5.
            TrackScene.Ground(Vector3.zero, new Vector3(100, 1, 100));
            var item = TrackScene.Item<global::ItemBase>(new Vector3(2, 0.2f, 4));
            item.AlignToTerrain();
            // An item below the top face is lifted onto it.
            Near(new Vector3(2, 0.5f, 4), item.transform.position);

            item.transform.position = new Vector3(2, 120, 4);
            // From 120 up no ground is found and the item stays.
            item.AlignToTerrain();
            Near(new Vector3(2, 120, 4), item.transform.position);

            // With 2D ground whose top lies at -0.5, the 2D result replaces the 3D one.
            TrackScene.Ground2D(new Vector2(0, -1), new Vector2(100, 1));
            item.transform.position = new Vector3(2, 3, 4);
            item.AlignToTerrain();
            Near(new Vector3(2, -0.5f, 4), item.transform.position);
        }

        [Fact]
        public void CastToCollider_MovesToHitOrMinDistance()
        {
            // The box spans z 29 to 31 and y 0 to 10.
            TrackScene.Ground(new Vector3(0, 5, 30), new Vector3(20, 10, 2));
            var item = TrackScene.Item<global::ItemBase>(Vector3.zero);
            Vector3 from = new Vector3(0, 4, 10);
            item.CastToCollider(from, Vector3.forward, 2, 0);
            // With 2 and 0 the cast hits the face at z 29; y ends 0.5 above from.
            Near(new Vector3(0, 4.5f, 29), item.transform.position);
            item.CastToCollider(from, Vector3.forward, 2, 10);
            // With 10 as the last argument the face 19 m ahead is not reached, and the item lands
            // 2 m ahead at z 12.
            Near(new Vector3(0, 4.5f, 12), item.transform.position);
            item.CastToCollider(from, Vector3.back, 0, 50);
            // Backwards there is nothing to hit, and with 0 as the third argument the item lands
            // on from itself.
            Near(new Vector3(0, 4.5f, 10), item.transform.position);
            item.transform.position = Vector3.one;
            item.CastToCollider(from, Vector3.back, -1, 50);
            // A negative third argument on a miss leaves the item where it was.
            Near(Vector3.one, item.transform.position);
        }

        [Fact]
        public void KitItem_AlignsThroughUnlimitedSphereCast_AndStaysOnAMissWithoutMinDistance()
        {
            TrackScene.Ground(Vector3.zero, new Vector3(100, 1, 100));
            var item = TrackScene.Item<RacingGameKit.ItemBase>(new Vector3(2, 500, 4));
            item.AlignToTerrain();
            // Found from 500 up, the kit item rests at y 1, half a unit above the ground's top.
            Near(new Vector3(2, 1, 4), item.transform.position);

            item.transform.position = new Vector3(200, 3, 0);
            item.AlignToTerrain();
            // At x 200, past the ground's edge, nothing is hit and the item stays.
            Near(new Vector3(200, 3, 0), item.transform.position);
            item.CastToCollider(new Vector3(0, 4, 10), Vector3.forward, 0, 5);
            // A miss with 0 as the third argument leaves the kit item in place, where the other
            // ItemBase moved to from.
            Near(new Vector3(200, 3, 0), item.transform.position);
            item.CastToCollider(new Vector3(0, 4, 10), Vector3.forward, 2, 5);
            // With 2 the miss moves it 2 m ahead of from, to z 12.
            Near(new Vector3(0, 4.5f, 12), item.transform.position);
        }
    }
}
