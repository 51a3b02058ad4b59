/*
 * Checks FireProtectionConnectorRuns, imported as R, on Net: a host system FP-1 with a tee, an
 * elbow, a sloped branch ending in a valve, and a linked pipe of the same system in a shifted
 * link. BuildConnectorRunsForSystem yields one connector list per run, and the trim methods, line
 * building, owner maps, owner id lists and drawing methods are then fed those runs. Most tests
 * therefore start from a new Net and compare owner id strings built by Owners and Ids. The logging
 * test writes into a temporary folder, checks the figures in each text file and deletes the folder
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;
using static MechanicalHangers.Tests.Model;
using R = MechanicalHangers.FireProtectionConnectorRuns;

namespace MechanicalHangers.Tests
{
    /// <summary>J5-J7: FireProtectionConnectorRuns: connector runs of a system, their centerline preview, their logs.</summary>
    public class ConnectorRunsTests
    {
        // Host FP-1: pipe A, tee, pipe B, elbow, pipe C (+Y); the tee's branch: pipe D (rising 0.2 ft) ending in a valve.
        // Link FP-1 (moved by (20,10,10)): pipe L continuing C. Host OTHER and link FP-2 pipes touch the ends but stay out.
        private sealed class Net
        {
            /// <summary>
            /// Each Net builds its own pair of Model documents, so tests do not share elements.
            /// </summary>
            public readonly Model Host = new Model("Host"), Link = new Model("Link");
            public readonly Element A, Tee, B, Elbow, C, D, Valve, L;
            public readonly RevitLinkInstance Inst;

            public Net()
            {
                D = Host.Pipe("FP-1", P(10, 0.25, 10), P(10, 10, 10.2)); // first: its connectors (degree 2) come before any run end
                A = Host.Pipe("FP-1", P(0, 0, 10), P(9.75, 0, 10));
                Tee = Host.Fitting("FP-1", PartType.Tee, P(10, 0, 10), P(-0.25, 0, 0), P(0.25, 0, 0), P(0, 0.25, 0));
                B = Host.Pipe("FP-1", P(10.25, 0, 10), P(19.75, 0, 10));
                // The elbow turns from -X to +Y: its connectors sit 0.25 ft back along X and 0.25
                // ft along Y from (20,0,10), meeting B's end and C's start.
                Elbow = Host.Fitting("FP-1", PartType.Elbow, P(20, 0, 10), P(-0.25, 0, 0), P(0, 0.25, 0));
                C = Host.Pipe("FP-1", P(20, 0.25, 10), P(20, 10, 10));
                // The valve's connectors sit at Y 10 and 10.5 around (10,10.25,10.2), so the lower
                // one meets D's raised end.
                Valve = Host.Place("FP-1", BuiltInCategory.OST_PipeAccessory, PartType.Normal, P(10, 10.25, 10.2), P(0, -0.25, 0), P(0, 0.25, 0));
                // This pipe starts at A's start point but belongs to OTHER, so it must not join
                // any FP-1 run.
                Host.Pipe("OTHER", P(0, 0, 10), P(0, 5, 10));
                Host.ConnectAll();
                L = Link.Pipe("FP-1", P(0, 0, 0), P(0, 10, 0));
                Link.Pipe("FP-2", P(0, 10, 0), P(0, 20, 0));
                Link.ConnectAll();
                // The shift of (20,10,10) puts L's start at (20,10,10), which is C's end; the FP-2
                // pipe starts at L's end.
                Inst = RevitLinkInstance.Create(Host.Doc, Link.Doc, Transform.CreateTranslation(P(20, 10, 10)));
            }

            /// <summary>
            /// The name is passed in lower case while the pipes use FP-1, so these tests rely on
            /// system names matching without regard to case.
            /// </summary>
            public List<List<Connector>> Runs(bool links = true) => R.BuildConnectorRunsForSystem(Host.Doc, "fp-1", includeLinks: links);
        }

        private static Connector Cn(Element e, int i) => Connectors(e).ElementAt(i);
        private static List<Connector> Run(params Connector[] cs) => cs.ToList();
        private static string Ids(params Element[] es) => string.Join(",", es.Select(e => e.Id));
        private static string Join(IEnumerable<ElementId> ids) => string.Join(",", ids);
        private static string Owners(List<Connector> run) => Join(run.Select(c => c.Owner.Id));

        [Fact]
        public void RunsPassThroughTeeStopAtElbowAndJoinTheLinkedPipe()
        {
            var n = new Net();

            var runs = n.Runs();

            // Three runs: A through the tee and B up to the elbow; the branch from the tee through
            // D to the valve; and from the elbow through C into the linked L. Each pipe adds two
            // connectors, and the tee adds two where the run passes through and one where it ends.
            Assert.Equal(new[] { Ids(n.A, n.A, n.Tee, n.Tee, n.B, n.B, n.Elbow), Ids(n.Tee, n.D, n.D, n.Valve), Ids(n.Elbow, n.C, n.C, n.L, n.L) },
                runs.Select(Owners));
            // The first run starts at A's free end, and its seventh connector is B's end at X
            // 19.75, next to the elbow.
            Assert.True(runs[0][0].Origin.IsAlmostEqualTo(P(0, 0, 10)) && runs[0][6].Origin.IsAlmostEqualTo(P(19.75, 0, 10)));
            // The fifth connector of the third run belongs to the link document, not the host.
            Assert.Same(n.Link.Doc, runs[2][4].Owner.Document);
            // Without links the third run stops at C's second connector.
            Assert.Equal(Ids(n.Elbow, n.C, n.C), Owners(n.Runs(links: false)[2]));
            Assert.Empty(R.BuildConnectorRunsForSystem(n.Host.Doc, "NO-SUCH"));
            // A blank name and a null document both throw ArgumentNullException, whereas an
            // unknown name only gives an empty list.
            Assert.Throws<ArgumentNullException>(() => R.BuildConnectorRunsForSystem(n.Host.Doc, " "));
            Assert.Throws<ArgumentNullException>(() => R.BuildConnectorRunsForSystem(null, "FP-1"));
        }

        [Fact]
        public void ClosedLoopWithoutBreakNodesIsOneRunBackToItsStart()
        {
            var m = new Model();
            m.Pipe("LOOP", P(0, 0, 0), P(5, 0, 0));
            m.Pipe("LOOP", P(5, 0, 0), P(5, 5, 0));
            m.Pipe("LOOP", P(5, 5, 0), P(0, 5, 0));
            m.Pipe("LOOP", P(0, 5, 0), P(0, 0, 0));
            m.ConnectAll();

            var run = Assert.Single(R.BuildConnectorRunsForSystem(m.Doc, "LOOP"));

            // Four pipes have eight distinct connectors; the run repeats its first connector at
            // the end to close the loop, giving nine entries.
            Assert.Equal(9, run.Count);
            Assert.Equal(8, run.Distinct().Count());
            Assert.Same(run[0], run[8]);
        }

        [Fact]
        public void TrimsCutFittingEndsOrCutToPipeEnds()
        {
            var n = new Net();
            var runs = n.Runs();

            // Fitting connectors at the run ends are dropped, the elbow from the first and third
            // runs and the tee from the branch, while the valve at the branch end stays.
            Assert.Equal(new[] { Ids(n.A, n.A, n.Tee, n.Tee, n.B, n.B), Ids(n.D, n.D, n.Valve), Ids(n.C, n.C, n.L, n.L) },
                R.TrimRunsEndsNotFitting(runs).Select(Owners));
            // With a minimum of four connectors the three-connector branch is dropped, leaving two
            // runs.
            Assert.Equal(2, R.TrimRunsEndsNotFitting(runs, minConnectorCount: 4).Count);
            // Cutting to the first and last pipe connector removes the valve too, so the branch
            // keeps only D's two connectors.
            Assert.Equal(new[] { Ids(n.A, n.A, n.Tee, n.Tee, n.B, n.B), Ids(n.D, n.D), Ids(n.C, n.C, n.L, n.L) },
                R.TrimRunsToPipeEnds(runs).Select(Owners));
            // fittings only; two ends of different pipes
            Assert.Empty(R.TrimRunsEndsNotFitting(new List<List<Connector>> { Run(Cn(n.Tee, 0), Cn(n.Tee, 1)) }));
            Assert.Empty(R.TrimRunsToPipeEnds(new List<List<Connector>> { Run(Cn(n.Tee, 0), Cn(n.Tee, 1)), Run(Cn(n.A, 1), Cn(n.B, 0)) }));
        }

        [Fact]
        public void EndToEndLinesMapToTheirOwnersAndSlopedLinesAreFilteredOut()
        {
            var n = new Net();
            // Links are left out, so the third line ends at C's end at (20,10,10).
            var trimmed = R.TrimRunsToPipeEnds(n.Runs(links: false));

            var lines = R.BuildEndToEndLinesForTrimmedRuns(trimmed);

            // One line per trimmed run, from its first to its last connector: the main from
            // (0,0,10) to (19.75,0,10), the branch ending at D's raised end (10,10,10.2).
            Assert.Equal(3, lines.Count);
            Assert.True(lines[0].GetEndPoint(0).IsAlmostEqualTo(P(0, 0, 10)) && lines[0].GetEndPoint(1).IsAlmostEqualTo(P(19.75, 0, 10)));
            Assert.True(lines[1].GetEndPoint(1).IsAlmostEqualTo(P(10, 10, 10.2)));
            // A's end and the tee's touching connector share one point, and a single connector
            // cannot span a line, so neither run yields one.
            Assert.Empty(R.BuildEndToEndLinesForTrimmedRuns(new List<List<Connector>> { Run(Cn(n.A, 1), Cn(n.Tee, 0)), Run(Cn(n.A, 0)) }));

            var map = R.BuildLineOwnerMap_ByEndpointMatch(lines, trimmed);
            // Consecutive repeats collapse, so A, A, Tee, Tee, B, B maps to A, Tee, B; without
            // collapsing all six entries stay.
            Assert.Equal(Ids(n.A, n.Tee, n.B), Join(map[lines[0]]));
            Assert.Equal(6, R.BuildLineOwnerMap_ByEndpointMatch(lines, trimmed, collapseConsecutiveDuplicates: false)[lines[0]].Count);
            var reversed = Line.CreateBound(lines[2].GetEndPoint(1), lines[2].GetEndPoint(0));
            // A line drawn the other way still finds C, so endpoint matching accepts either
            // direction.
            Assert.Equal(Ids(n.C), Join(Assert.Single(R.BuildLineOwnerMap_ByEndpointMatch(new List<Line> { reversed }, trimmed)).Value));

            map[Line.CreateBound(P(0, 0, 0), P(0, 0, 5))] = new List<ElementId>(); // vertical: no slope
            // The default filter keeps the main and C's line but drops the branch, which rises 0.2
            // ft over 9.75 ft, about 2.05 %; a 2.1 % limit lets the branch through for three,
            // while the vertical line is dropped under both limits.
            var flat = R.FilterHorizontalLinesFromMap(map);
            Assert.Equal(new[] { lines[0], lines[2] }, flat.Keys);
            Assert.Equal(3, R.FilterHorizontalLinesFromMap(map, maxSlopePercent: 2.1).Count);
        }

        [Fact]
        public void DocAwareMapLocatesHostAndLinkOwnersAndResolvesThem()
        {
            var n = new Net();
            var trimmed = R.TrimRunsToPipeEnds(n.Runs());
            var lines = R.BuildEndToEndLinesForTrimmedRuns(trimmed);

            // The doc-aware map records where each owner lives, host or link, instead of bare ids.
            var map = R.BuildLineOwnerMap_DocAwareByEndpointMatch(n.Host.Doc, lines, trimmed);

            Assert.True(lines[2].GetEndPoint(1).IsAlmostEqualTo(P(20, 20, 10))); // the linked pipe's end, moved by the link

            // C's line has two locators: C in the host with no link instance, and L found by
            // unique id, link title and link instance.
            var locs = map[lines[2]];
            Assert.Equal(2, locs.Count);
            Assert.True(locs[0].IsHost && locs[0].ElementId == n.C.Id && locs[0].LinkInstanceId == ElementId.InvalidElementId);
            Assert.True(!locs[1].IsHost && locs[1].UniqueId == n.L.UniqueId && locs[1].DocTitle == "Link" && locs[1].LinkInstanceId == n.Inst.Id);
            Assert.Equal(2, R.BuildLineOwnerMap_DocAwareByEndpointMatch(n.Host.Doc, lines, trimmed, uniquePerLine: false)[lines[2]].Count);
            Assert.Equal(Ids(n.A, n.Tee, n.B), Join(map[lines[0]].Select(l => l.ElementId)));

            Assert.Same(n.C, R.ResolveOwner(n.Host.Doc, locs[0]));
            Assert.Same(n.L, R.ResolveOwner(n.Host.Doc, locs[1]));
            // no link instance id: found by the link's title
            var byTitle = new OwnerLocator { UniqueId = n.L.UniqueId, DocTitle = "LINK", LinkInstanceId = ElementId.InvalidElementId };
            // Without an instance id the link is found by title, and "LINK" finds the document
            // titled "Link", so the title match ignores case; an unknown title gives null.
            Assert.Same(n.L, R.ResolveOwner(n.Host.Doc, byTitle));
            byTitle.DocTitle = "Elsewhere";
            Assert.Null(R.ResolveOwner(n.Host.Doc, byTitle));
        }

        [Fact]
        public void OwnerIdListsCollapseDuplicates()
        {
            var n = new Net();

            var ids = R.RunsToOwnerIdLists(n.Runs());

            // Consecutive repeats collapse: the main has seven connectors but four owners.
            Assert.Equal(new[] { Ids(n.A, n.Tee, n.B, n.Elbow), Ids(n.Tee, n.D, n.Valve), Ids(n.Elbow, n.C, n.L) }, ids.Select(Join));
            var raw = R.RunsToOwnerIdLists(n.Runs(), collapseConsecutiveDuplicates: false);
            Assert.Equal(7, raw[0].Count);
            // A run with no connectors adds no list, so the result is empty instead of holding an
            // empty list.
            Assert.Empty(R.RunsToOwnerIdLists(new List<List<Connector>> { new List<Connector>() }));
            // UniqueOwnerIdsPerRun also removes repeats that are not adjacent, keeping the first
            // appearance, so A, Tee, A becomes A, Tee, and a null list becomes an empty one.
            var unique = R.UniqueOwnerIdsPerRun(new List<List<ElementId>> { raw[0], new List<ElementId> { n.A.Id, n.Tee.Id, n.A.Id }, null });
            Assert.Equal(new[] { Ids(n.A, n.Tee, n.B, n.Elbow), Ids(n.A, n.Tee), "" }, unique.Select(Join));
        }

        [Fact]
        public void CenterlinesAreDrawnInPlanAnd3DInTheStyleAndClearedByIt()
        {
            var m = new Model();
            var flat = Connectors(m.Pipe(null, P(0, 0, 0), P(10, 0, 0))).ToList();
            var up = Connectors(m.Pipe(null, P(0, 0, 0), P(0, 0, 5))).ToList();
            // Two real runs, plus a run whose two entries are one connector and a run of a single
            // connector; only the first two are drawn.
            var runs = new List<List<Connector>> { flat, up, Run(flat[0], flat[0]), Run(flat[0]) };
            var plan = ViewPlan.Create(m.Doc, ElementId.InvalidElementId, m.Level.Id);
            var iso = View3D.CreateIsometric(m.Doc, ElementId.InvalidElementId);
            // Clearing before any drawing finds nothing and returns 0.
            Assert.Equal(0, R.ClearPreviewByStyle(m.Doc, "Run"));

            var inPlan = R.DrawRunCenterlines(m.Doc, plan, runs, "Run", 0, 128, 255, 5).Select(id => (DetailCurve)m.Doc.GetElement(id)).ToList();

            var sub = m.Doc.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories["Run"];
            var style = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
            Assert.Equal(2, inPlan.Count);
            Assert.All(inPlan, c => Assert.Same(plan, c.OwnerView));
            Assert.True(inPlan[1].GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(P(0, 0, 5)));
            // Colour 0,128,255 and weight 5 are applied to the Run subcategory, read back as its
            // line colour and projection weight.
            Assert.Equal(new byte[] { 0, 128, 255, 5 }, new[] { sub.LineColor.Red, sub.LineColor.Green, sub.LineColor.Blue, (byte)sub.GetLineWeight(GraphicsStyleType.Projection) });

            var in3D = R.DrawRunCenterlines(m.Doc, iso, runs, "Run").Select(id => (ModelCurve)m.Doc.GetElement(id)).ToList();
            Assert.Equal(2, in3D.Count);
            // In 3D each curve gets a sketch plane that contains it: the flat run along X gets
            // normal (0,-1,0) and the vertical run a normal along X.
            Assert.True(in3D[0].SketchPlane.GetPlane().Normal.IsAlmostEqualTo(P(0, -1, 0)));
            Assert.True(in3D[1].SketchPlane.GetPlane().Normal.IsAlmostEqualTo(XYZ.BasisX)); // vertical run
            Assert.All(inPlan.Concat<CurveElement>(in3D), c => Assert.Same(style, c.LineStyle));
            // This call passes no colour, and the subcategory colour is then 255,0,255, so the
            // colour follows the latest call.
            Assert.Equal(new byte[] { 255, 0, 255 }, new[] { sub.LineColor.Red, sub.LineColor.Green, sub.LineColor.Blue });

            var other = R.DrawRunCenterlines(m.Doc, plan, runs, "Other");
            // Clearing by Run removes the two plan and the two 3D curves, four in all, and leaves
            // the curves drawn in the Other style.
            Assert.Equal(4, R.ClearPreviewByStyle(m.Doc, "Run"));
            Assert.Null(m.Doc.GetElement(inPlan[0].Id));
            Assert.NotNull(m.Doc.GetElement(other[0]));
            Assert.Equal(0, R.ClearPreviewByStyle(m.Doc, "Run"));
            // A null view draws nothing.
            Assert.Empty(R.DrawRunCenterlines(m.Doc, null, runs));
        }

        [Fact]
        public void LogsWriteTheRunsFiguresIntoFoldersTheyCreate()
        {
            var n = new Net();
            var runs = n.Runs(links: false);
            var ids = R.RunsToOwnerIdLists(runs);
            // A unique folder under the temp path keeps runs of this test apart; F places each log
            // in a subfolder named after it, which the log methods create.
            string dir = Path.Combine(Path.GetTempPath(), "ConnectorRunsTests_" + Guid.NewGuid().ToString("N"));
            string F(string name) => Path.Combine(dir, name, name + ".txt");
            string Text(string name) => File.ReadAllText(F(name));
            try
            {
                // A run from the elbow to C's far end, so the log shows a turn at the elbow.
                var turn = Run(Cn(n.Elbow, 0), Cn(n.Elbow, 1), Cn(n.C, 1));
                R.LogConnectorRuns(n.Host.Doc, new List<List<Connector>> { runs[0], turn, new List<Connector>() }, F("runs"), "T1");
                R.LogOwnerIdRuns(ids, F("ids"), "T2");
                R.LogUniqueOwnerIdsGlobal(ids[0], F("unique"));
                var trimmed = R.TrimRunsEndsNotFitting(runs, 3, F("trimEnds"));
                R.TrimRunsToPipeEnds(runs, F("trimPipes"));
                R.LogEndToEndLinesForTrimmedRuns(new List<List<Connector>> { trimmed[0], Run(Cn(n.A, 0)), Run(Cn(n.A, 1), Cn(n.Tee, 0)) }, F("lines"));

                string log = Text("runs");
                // A's two connectors are 9.75 ft apart, logged as a gap; the first run totals
                // 19.75 ft from X 0 to the elbow's connector at 19.75; the turn run bends 45°
                // between the elbow's diagonal step and C.
                foreach (var s in new[] { "Title: T1", "Run count: 3", "RUN #0  (connectors: 7)", $"[0] OwnerId={n.A.Id}  P=(0.000,0.000,10.000)",
                                          "[GAP! 9.7500 ft]", "Total length ≈ 19.7500 ft", "[TURN 45.00°]", "RUN #2 (empty)" })
                    Assert.Contains(s, log);
                Assert.Contains("=== OwnerId Runs: T2 ===", Text("ids"));
                Assert.Contains($"RUN #1  [{n.Tee.Id}, {n.D.Id}, {n.Valve.Id}]", Text("ids"));
                // Line breaks in the expected text follow Environment.NewLine.
                Assert.Contains($"Count=4\r\n[{n.A.Id}, {n.Tee.Id}, {n.B.Id}, {n.Elbow.Id}]".Replace("\r\n", Environment.NewLine), Text("unique"));
                // The first run loses the elbow at its end, 7 to 6; the third loses the elbow at
                // its start, 3 to 2, and is dropped as 2 is below the minimum of 3.
                Assert.Contains("RUN #0  orig=7  trimStart=0  trimEnd=1  kept=6  → kept", Text("trimEnds"));
                Assert.Contains("RUN #2  orig=3  trimStart=1  trimEnd=0  kept=2  → dropped", Text("trimEnds"));
                // The branch of four connectors keeps D's two, at positions 1 and 2.
                Assert.Contains("RUN #1  orig=4  kept=2  range=[1..2]  → kept", Text("trimPipes"));
                Assert.Contains("OutputRunCount = 3", Text("trimPipes"));
                log = Text("lines");
                Assert.Contains("RUN #0  start=(0.000,0.000,10.000)  end=(19.750,0.000,10.000)  len≈19.750 ft", log);
                // The single-connector run is skipped, and the A-to-tee run is logged with zero
                // length.
                Assert.Contains("RUN #1 : <skip> (count<2)", log);
                Assert.Contains("len≈0.000 ft  [zero-length]", log);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
