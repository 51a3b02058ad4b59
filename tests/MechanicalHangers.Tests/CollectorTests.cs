/*
 * Builds small pipe networks in Model documents and runs UnifiedRunCollector.CollectAndMerge or
 * CollectAndMergeFromSeeds from chosen seed elements. Collect turns the merged lines into strings
 * through Runs, so each line is compared by its sorted end points and sorted owner id values,
 * whichever way it was drawn. After each collection the static UnifiedRunCollector.LastTrace, read
 * through Trace, holds the walk's counters, so every Trace check must follow the collection it
 * describes. The cases cover turns at tees, Z steps, gaps along one axis, sloped lines,
 * sprinklers, insulation, equipment and linked models placed once or twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;
using static MechanicalHangers.Tests.Model;

namespace MechanicalHangers.Tests
{
    /// <summary>J4: UnifiedRunCollector's walk (gates, sprinklers, insulation, equipment, links) and merge.</summary>
    public class CollectorTests
    {
        /// <summary>
        /// A property rather than a field, so each read returns the trace of the latest collection.
        /// </summary>
        private static UnifiedRunCollector.TraceReport Trace => UnifiedRunCollector.LastTrace;

        /// <summary>
        /// Each call passes fresh default Params, so settings changed in one test do not reach
        /// another.
        /// </summary>
        private static List<string> Collect(Model m, params Element[] seeds) =>
            Runs(UnifiedRunCollector.CollectAndMerge(new UIDocument(m.Doc), seeds.Select(e => e.Id).ToList(), new UnifiedRunCollector.Params()));

        /// <summary>Each merged line as "end-end owner,owner" (ends and owners sorted), sorted.</summary>
        private static List<string> Runs(Dictionary<Line, List<OwnerLocator>> merged) => merged
            .Select(kv => Run(kv.Key.GetEndPoint(0), kv.Key.GetEndPoint(1), kv.Value.Select(o => o.ElementId).ToArray()))
            .OrderBy(s => s, StringComparer.Ordinal).ToList();

        private static IEnumerable<string> Sorted(params string[] runs) => runs.OrderBy(s => s, StringComparer.Ordinal);

        /// <summary>
        /// Ends are ordered as strings so a line drawn either way gives the same text; owners are
        /// ordered by numeric Value, not by their position along the line.
        /// </summary>
        private static string Run(XYZ a, XYZ b, params ElementId[] owners) =>
            string.Join("-", new[] { a.ToString(), b.ToString() }.OrderBy(s => s, StringComparer.Ordinal)) + " " +
            string.Join(",", owners.Select(o => o.Value).OrderBy(v => v));

        [Fact]
        public void PiecesInLineMergeWithAllOwnersAndATurnIsNotFollowed()
        {
            // A -tee- B along X; the tee's branch C1, C2 along Y
            var m = new Model();
            var a = m.Pipe("FP", P(0, 0, 10), P(9.75, 0, 10));
            var tee = m.Fitting("FP", PartType.Tee, P(10, 0, 10), P(-0.25, 0, 0), P(0.25, 0, 0), P(0, 0.25, 0));
            var b = m.Pipe("FP", P(10.25, 0, 10), P(20, 0, 10));
            var c1 = m.Pipe("FP", P(10, 0.25, 10), P(10, 5, 10));
            var c2 = m.Pipe("FP", P(10, 5, 10), P(10, 10, 10));
            m.ConnectAll();
            // The main line spans from A's start to B's end, through the tee's body, and is owned
            // by A, the tee and B.
            string main = Run(P(0, 0, 10), P(20, 0, 10), a.Id, tee.Id, b.Id);

            Assert.Equal(new[] { main }, Collect(m, a));
            // The single direction failure is the step from the tee into the branch, which turns
            // from X to Y.
            Assert.Equal(1, Trace.DirFail); // tee -> C1

            // seeded from the branch too: the branch is its own line (its pieces chained along Y, not along the main's X)
            Assert.Equal(Sorted(main, Run(P(10, 0.25, 10), P(10, 10, 10), c1.Id, c2.Id)), Collect(m, a, c1));
            // Two buckets here, against one in the far-apart case below where both lines lie along
            // the same X axis.
            Assert.Equal(2, Trace.Buckets);
        }

        [Fact]
        public void AnOffsetInZSplitsTheRun()
        {
            // 10 mm is 10/304.8 ft, about 0.0328 ft, well over 2 mm, which is about 0.0066 ft.
            double dz = 10 / 304.8; // 10 mm, over the 2 mm Z tolerance
            var m = new Model();
            var p1 = m.Pipe("FP", P(0, 0, 10), P(10, 0, 10));
            var p2 = m.Pipe("FP", P(10, 0, 10 + dz), P(20, 0, 10 + dz));
            // Only these two connectors are joined, so the step is the only link between the
            // pipes.
            Connectors(p1).Last().ConnectTo(Connectors(p2).First());

            // From p1 the walk meets p2 across the step, fails the Z check once and stops, so only
            // p1 is enqueued.
            Assert.Equal(new[] { Run(P(0, 0, 10), P(10, 0, 10), p1.Id) }, Collect(m, p1));
            Assert.Equal(1, Trace.ZFail);
            Assert.Equal(1, Trace.Enqueued);

            // both seeded: two lines, not merged across the step
            Assert.Equal(2, Collect(m, p1, p2).Count);
            Assert.Equal(2, Trace.Buckets);
        }

        [Fact]
        public void FarApartPiecesOnOneAxisStayTwoLines()
        {
            var m = new Model();
            var p1 = m.Pipe("FP", P(0, 0, 10), P(10, 0, 10));
            var p2 = m.Pipe("FP", P(30, 0, 10), P(40, 0, 10));

            // The 20 ft gap between X 10 and X 30 keeps the pieces as two lines even though both
            // share one bucket.
            Assert.Equal(Sorted(Run(P(0, 0, 10), P(10, 0, 10), p1.Id), Run(P(30, 0, 10), P(40, 0, 10), p2.Id)), Collect(m, p1, p2));
            Assert.Equal(1, Trace.Buckets);
        }

        [Fact]
        public void SlopedPiecesMergeWhateverLineCameFirst()
        {
            // a flat pipe along X is met first, then two pieces of one sloped line along Y, the second drawn the other way
            var m = new Model();
            var x = m.Pipe("FP", P(-10, 0, 10), P(0, 0, 10));
            // The Y pieces rise 0.1 ft per 10 ft, and y2 is drawn from Y 20 back to Y 10, so the
            // merge has to handle both a slope and a reversed piece.
            var y1 = m.Pipe("FP", P(5, 0, 10), P(5, 10, 10.1));
            var y2 = m.Pipe("FP", P(5, 20, 10.2), P(5, 10, 10.1));
            m.ConnectAll();

            // The x pipe is seeded first and its line met first; the sloped pieces still merge
            // into one line from (5,0,10) to (5,20,10.2).
            Assert.Equal(Sorted(Run(P(-10, 0, 10), P(0, 0, 10), x.Id), Run(P(5, 0, 10), P(5, 20, 10.2), y1.Id, y2.Id)), Collect(m, x, y1));
        }

        [Fact]
        public void SprinklersArePassedThroughUpToTwoInARow()
        {
            // P1 -S- P2 -S-S- P3 -S-S-S- P4 along X; each sprinkler 0.5 ft long with two connectors
            var m = new Model();
            // Each sprinkler has connectors 0.25 ft either side of its centre on X, so it fills
            // the 0.5 ft between neighbouring pipe ends.
            FamilyInstance Sprinkler(double x) =>
                m.Place("FP", BuiltInCategory.OST_Sprinklers, PartType.Undefined, P(x, 0, 10), P(-0.25, 0, 0), P(0.25, 0, 0));
            var p1 = m.Pipe("FP", P(0, 0, 10), P(10, 0, 10));
            Sprinkler(10.25);
            var p2 = m.Pipe("FP", P(10.5, 0, 10), P(20, 0, 10));
            Sprinkler(20.25); Sprinkler(20.75);
            var p3 = m.Pipe("FP", P(21, 0, 10), P(30, 0, 10));
            Sprinkler(30.25); Sprinkler(30.75); Sprinkler(31.25);
            m.Pipe("FP", P(31.5, 0, 10), P(40, 0, 10));
            m.ConnectAll();

            // The run passes one sprinkler and then two in a row, but the three in a row before
            // the last pipe end it at X 30.
            Assert.Equal(new[] { Run(P(0, 0, 10), P(30, 0, 10), p1.Id, p2.Id, p3.Id) }, Collect(m, p1));
            // The three enqueued elements are p1, p2 and p3.
            Assert.Equal(3, Trace.Enqueued); // sprinklers yield no line and are never enqueued
        }

        [Fact]
        public void InsulationIsNotSeededAndEquipmentStopsTheWalk()
        {
            var m = new Model();
            var p1 = m.Pipe("FP", P(0, 0, 10), P(10, 0, 10));
            m.Place("FP", BuiltInCategory.OST_MechanicalEquipment, PartType.Undefined, P(10.5, 0, 10), P(-0.5, 0, 0), P(0.5, 0, 0));
            m.Pipe("FP", P(11, 0, 10), P(20, 0, 10));
            m.ConnectAll();
            // The insulation wraps p1 and is the only seed of the first collection below.
            var insulation = PipeInsulation.Create(m.Doc, p1.Id, ElementId.InvalidElementId, 0.1);

            // With insulation as the seed the result is empty and nothing is enqueued.
            Assert.Empty(Collect(m, insulation));
            Assert.Equal(0, Trace.Enqueued);

            // The equipment between the pipes ends the walk at X 10, so the far pipe never joins.
            Assert.Equal(new[] { Run(P(0, 0, 10), P(10, 0, 10), p1.Id) }, Collect(m, p1));
            Assert.Equal(1, Trace.Enqueued);
            Assert.Equal(0, Trace.DegenerateLine); // skipped before the gate
        }

        [Fact]
        public void ALinkSeedComesBackInHostCoordinatesWithItsLinkOwners()
        {
            var link = new Model("Link");
            var l1 = link.Pipe("FP", P(0, 0, 0), P(10, 0, 0));
            var l2 = link.Pipe("FP", P(10, 0, 0), P(20, 0, 0));
            link.ConnectAll();
            var host = new Model("Host");
            // A quarter turn about Z maps link X onto host Y, then the origin shifts it, so link
            // (0,0,0)-(20,0,0) becomes host (5,50,12)-(5,70,12).
            var toHost = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2);
            toHost.Origin = P(5, 50, 12);
            var rli = RevitLinkInstance.Create(host.Doc, link.Doc, toHost);
            // The seed carries the link document, the element id there, the placement transform
            // and the instance, so the owners can be reported against that instance.
            var seed = new UnifiedRunCollector.Seed { Doc = link.Doc, Id = l1.Id, ToHost = toHost, LinkInstanceId = rli.Id, IsHost = false };
            var p = new UnifiedRunCollector.Params();

            var merged = UnifiedRunCollector.CollectAndMergeFromSeeds(new UIDocument(host.Doc), new[] { seed }, p);

            Assert.Equal(new[] { Run(P(5, 50, 12), P(5, 70, 12), l1.Id, l2.Id) }, Runs(merged));
            // Every owner of the merged line is marked as coming from the link, with the instance
            // id and the link document's title.
            Assert.All(merged.Values.Single(), o =>
            {
                Assert.False(o.IsHost);
                Assert.Equal(rli.Id, o.LinkInstanceId);
                Assert.Equal("Link", o.DocTitle);
            });
            // the owners resolve to the linked pipes
            Assert.Equal(new[] { l1, l2 }, merged.Values.Single().Select(o => FireProtectionConnectorRuns.ResolveOwner(host.Doc, o)));

            // not across links: the walk stays on the seed
            p.IncludeAcrossLinks = false;
            // l1 alone maps through the same transform to (5,50,12)-(5,60,12).
            Assert.Equal(new[] { Run(P(5, 50, 12), P(5, 60, 12), l1.Id) },
                Runs(UnifiedRunCollector.CollectAndMergeFromSeeds(new UIDocument(host.Doc), new[] { seed }, p)));

            // the link placed a second time: a seed there keeps its neighbours in that placement
            var rli2 = RevitLinkInstance.Create(host.Doc, link.Doc, Transform.CreateTranslation(P(0, -50, 0)));
            // ToHost comes from the second instance's total transform, a plain shift of (0,-50,0),
            // so this line lands at Y -50 with no rotation.
            var seed2 = new UnifiedRunCollector.Seed { Doc = link.Doc, Id = l1.Id, ToHost = rli2.GetTotalTransform(), LinkInstanceId = rli2.Id, IsHost = false };
            var second = UnifiedRunCollector.CollectAndMergeFromSeeds(new UIDocument(host.Doc), new[] { seed2 }, new UnifiedRunCollector.Params());
            Assert.Equal(new[] { Run(P(0, -50, 0), P(20, -50, 0), l1.Id, l2.Id) }, Runs(second));
            // Every owner points to rli2, not to the first instance, although both place the same
            // link document.
            Assert.All(second.Values.Single(), o => Assert.Equal(rli2.Id, o.LinkInstanceId));
        }
    }
}
