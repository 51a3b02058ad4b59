/*
 * Runs the Run Extraction command through StartOp against a small fire-protection model. The model
 * has a tee and an elbow on FP-1 and a sprinkler on the tee's branch, plus a lone pipe on OTHER.
 * Because xUnit builds a new instance for each test, every test starts from a freshly connected
 * model. Each test starts the command and reads the dialog text, the runs in MHRunStore, the log
 * files and the preview shape.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;
using static MechanicalHangers.Tests.Model;

namespace MechanicalHangers.Tests
{
    /// <summary>J2: StartOp (Run Extraction) as Revit calls it, through its ExternalEvent.</summary>
    public class RunExtractionTests
    {
        // FP-1: A -tee- B -elbow- C (a turn); the tee's branch D, a sprinkler, then E. OTHER (not ticked): one pipe.
        private readonly Model _m = new Model();
        private readonly Pipe _a, _b, _c, _d, _e;
        private readonly FamilyInstance _tee, _elbow;

        public RunExtractionTests()
        {
            // A stops at x = 9.75, where the tee's -X connector (10 - 0.25) stands, so ConnectAll
            // joins them.
            _a = _m.Pipe("FP-1", P(0, 0, 10), P(9.75, 0, 10));
            _tee = _m.Fitting("FP-1", PartType.Tee, P(10, 0, 10), P(-0.25, 0, 0), P(0.25, 0, 0), P(0, 0.25, 0));
            _b = _m.Pipe("FP-1", P(10.25, 0, 10), P(19.75, 0, 10));
            // The elbow's connectors face -X and +Y, so C leaves it along Y and the line turns.
            _elbow = _m.Fitting("FP-1", PartType.Elbow, P(20, 0, 10), P(-0.25, 0, 0), P(0, 0.25, 0));
            _c = _m.Pipe("FP-1", P(20, 0.25, 10), P(20, 10, 10));
            _d = _m.Pipe("FP-1", P(10, 0.25, 10), P(10, 5, 10));
            // The sprinkler's connectors sit at y = 5.0 and y = 5.5, matching D's end and E's
            // start.
            _m.Place("FP-1", BuiltInCategory.OST_Sprinklers, PartType.Undefined, P(10, 5.25, 10), P(0, -0.25, 0), P(0, 0.25, 0));
            _e = _m.Pipe("FP-1", P(10, 5.5, 10), P(10, 10, 10));
            // Lies at y = 20 and touches nothing on FP-1.
            _m.Pipe("OTHER", P(0, 20, 10), P(10, 20, 10));
            _m.ConnectAll();
        }

        private static string Start(Document doc, UIDocument uiDoc, params string[] names)
        {
            var app = new UIApplication(doc);
            // Init gets the application before Start runs.
            StartOp.Init(app);
            return Dialogs(() => StartOp.Start(uiDoc, names, null, true, true, 10.0, false));
        }

        /// <summary>
        /// Single throws unless exactly one shape carries the preview mark.
        /// </summary>
        private DirectShape Preview() => new FilteredElementCollector(_m.Doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Single(s => s.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString() == "MH_HAT_PREVIEW");

        private static string Ids(params Element[] es) => string.Join(", ", es.Select(e => e.Id.IntegerValue));

        [Fact]
        public void ExtractsThePipeRunsOfTheTickedSystemLogsThemAndDrawsOnePreview()
        {
            // The system is ticked in lower case, yet the runs found still report the name "FP-1".
            string dialog = Start(_m.Doc, new UIDocument(_m.Doc), "fp-1");

            // runs: A+tee+B, C (after the elbow), D, E (the sprinkler is no junction); only pipe ids kept
            Assert.Contains("[Run Extraction Complete]", dialog);
            // Carriage returns are stripped so the check holds for either line ending.
            Assert.Contains("Total runs: 4\nTotal pipes: 5", dialog.Replace("\r", ""));
            var runs = MHRunStore.Runs;
            Assert.Equal(new[] { _a.Id, _b.Id }, runs[0].PipeIds);
            Assert.Equal(new[] { _c.Id, _d.Id, _e.Id }, runs.Skip(1).SelectMany(r => r.PipeIds));
            Assert.Equal("FP-1", runs[0].SystemName);
            // Measures from A's start at x = 0 to B's end at x = 19.75.
            Assert.Equal(19.75, runs[0].StartPoint.DistanceTo(runs[0].EndPoint), 9);

            string elems = File.ReadAllText(NewestLog("MH_SystemElements_"));
            Assert.Contains("=== SYSTEM: FP-1 ===\nElemCount: 7", elems.Replace("\r", ""));
            Assert.Contains($"ELEM: {_elbow.Id}  CAT: Pipe Fittings  FIT: Elbow", elems);
            Assert.DoesNotContain("OTHER", elems);
            string lines = File.ReadAllText(NewestLog("MH_SystemLines_"));
            Assert.Contains("LineCount: 6", lines); // 5 pipes and the tee's main; no elbow line
            Assert.Contains($"ELEM: {_tee.Id}  CAT: Pipe Fittings  PART: Tee CONN: 3", lines);
            string chains = File.ReadAllText(NewestLog("MH_ChainDebug_"));
            Assert.Contains("Total HatRuns created: 4", chains);
            Assert.Contains($"Element IDs: {Ids(_a, _tee, _b)}", chains);
            string hats = File.ReadAllText(NewestLog("MH_HatRuns_"));
            Assert.Contains("RunCount: 4", hats);
            Assert.Contains($"ElementIds: {Ids(_a, _tee, _b)}\nLine: (0.000, 0.000, 10.000) -> (19.750, 0.000, 10.000)", hats.Replace("\r", ""));

            // one red ribbon of two triangles per run; a second extraction replaces it
            var first = Preview();
            // Four runs at two triangles each give 8.
            Assert.Equal(8, ((Mesh)first.get_Geometry(new Options()).Single()).NumTriangles);
            Start(_m.Doc, new UIDocument(_m.Doc), "FP-1");
            // After a second extraction the preview has a new id and the old element is gone.
            Assert.NotEqual(first.Id, Preview().Id);
            Assert.Null(_m.Doc.GetElement(first.Id));
        }

        [Fact]
        public void PipesOfALinkedModelAreFoundInTheLinkAndRunInHostCoordinates()
        {
            var link = new Model("Link");
            var l1 = link.Pipe("FP-L", P(0, 0, 0), P(10, 0, 0));
            var l2 = link.Pipe("FP-L", P(10, 0, 0), P(20, 0, 0));
            // Shifting the link by (0, 30, 12) moves its pipes from (0,0,0)-(20,0,0) to
            // (0,30,12)-(20,30,12) in host coordinates.
            RevitLinkInstance.Create(_m.Doc, link.Doc, Transform.CreateTranslation(P(0, 30, 12)));

            Start(_m.Doc, new UIDocument(_m.Doc), "FP-L");

            // Only FP-L is ticked, so the host's FP-1 runs are left out and the link's two pipes
            // form a single run.
            var run = Assert.Single(MHRunStore.Runs);
            Assert.Equal(new[] { l1.Id, l2.Id }, run.PipeIds);
            Assert.True(run.StartPoint.IsAlmostEqualTo(P(0, 30, 12)) && run.EndPoint.IsAlmostEqualTo(P(20, 30, 12)));
        }

        [Fact]
        public void NoDocumentGivesTheErrorAndTheApplicationsDocumentIsTheFallback()
        {
            // With neither a document nor a UIDocument, Start reports the error.
            Assert.Contains("No active document found.", Start(null, null, "FP-1"));

            // With the UIDocument null, the document comes from the UIApplication and all 4 runs
            // are still found.
            Assert.Contains("Total runs: 4", Start(_m.Doc, null, "FP-1"));
            Assert.Equal(5, MHRunStore.Runs.Sum(r => r.PipeIds.Count));
        }
    }
}
