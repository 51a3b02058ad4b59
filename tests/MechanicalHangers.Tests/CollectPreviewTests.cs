/*
 * Drives the preview command end to end on a host model with one linked model. Raise builds a
 * StartOpHandler with the ticked system names, raises it through an ExternalEvent and returns the
 * dialog text captured by Dialogs. Previews lists the DirectShape elements left in the document.
 * The tests check the dialog figures, the shapes and their geometry, the run log and the messages
 * for empty input. They also check a dry run of CollectorBridgeFromSystems that only logs seeds,
 * and that VisualRunPreview.InaccurateLineSilencer removes the warnings posted in its transaction.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static MechanicalHangers.Tests.Model;

namespace MechanicalHangers.Tests
{
    /// <summary>J3: StartOpHandler through its ExternalEvent, with CollectorBridgeFromSystems and VisualRunPreview.</summary>
    public class CollectPreviewTests
    {
        // Host FP-1: a main through a tee (one run, its pieces drawn both ways) and a branch (one run). Link FP-2: one 100 ft pipe, moved by the link.
        private static Model HostWithLink()
        {
            var host = new Model("Host");
            host.Pipe("FP-1", P(0, 0, 10), P(9.75, 0, 10));
            // The tee's connector offsets are relative to its centre at (10,0,10), so its ends sit
            // at X 9.75 and 10.25 and its branch end at Y 0.25, matching the pipe ends around it.
            host.Fitting("FP-1", PartType.Tee, P(10, 0, 10), P(-0.25, 0, 0), P(0.25, 0, 0), P(0, 0.25, 0));
            host.Pipe("FP-1", P(20, 0, 10), P(10.25, 0, 10)); // drawn the other way
            host.Pipe("FP-1", P(10, 0.25, 10), P(10, 10, 10));
            host.ConnectAll();

            var link = new Model("Link");
            link.Pipe("FP-2", P(0, 0, 0), P(100, 0, 0));
            // The translation puts the linked pipe at Y 50 and Z 12 in host coordinates, which is
            // how the first test picks out its shape, by Min.Y above 49.
            RevitLinkInstance.Create(host.Doc, link.Doc, Transform.CreateTranslation(P(0, 50, 12)));
            return host;
        }

        private static string Raise(Document doc, params string[] names)
        {
            new UIApplication(doc);
            var handler = new StartOpHandler { SelectedSystemNames = names.ToList() };
            // Dialogs runs the raise and returns the text of the dialogs shown, and the tests
            // search that text for their figures.
            return Dialogs(() => ExternalEvent.Create(handler).Raise());
        }

        private static List<DirectShape> Previews(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToList();

        [Fact]
        public void CollectsBothSystemsAndDrawsOnePrismShapePerRun()
        {
            var host = HostWithLink();

            // The second name is lower case while the link's system is FP-2, yet the link's run is
            // drawn, so system names are matched without regard to case.
            string dialog = Raise(host.Doc, "FP-1", "fp-2");

            // Three runs: the host main through the tee, the host branch and the linked pipe.
            Assert.Contains("Runs: 3", dialog);
            Assert.Contains("Removed (old preview): 0", dialog);
            Assert.Contains("Drawn (new preview): 3", dialog);
            var shapes = Previews(host.Doc);
            Assert.Equal(3, shapes.Count);
            // the linked 100 ft pipe, in host coordinates, drawn as two prisms of at most 80 ft
            var linkShape = shapes.Single(s => s.get_BoundingBox(null).Min.Y > 49);
            var bb = linkShape.get_BoundingBox(null);
            // A centre Z of 12 comes from the link's translation, and the 100 ft X extent shows
            // the linked pipe kept its full length.
            Assert.Equal(12, (bb.Min.Z + bb.Max.Z) / 2, 1);
            Assert.Equal(100, bb.Max.X - bb.Min.X, 0);
            // Two geometry objects, because 100 ft split into prisms of at most 80 ft gives two
            // pieces.
            Assert.Equal(2, linkShape.get_Geometry(new Options()).Count());

            string log = File.ReadAllText(NewestLog("Placement_Run_"));
            Assert.Contains("FP-1", log);
            Assert.Contains("fp-2", log);

            // A second raise removes the three shapes of the first and draws three new ones, so
            // the count stays 3 rather than growing to 6.
            Assert.Contains("Removed (old preview): 3", Raise(host.Doc, "FP-1", "fp-2"));
            Assert.Equal(3, Previews(host.Doc).Count);
        }

        [Fact]
        public void NoTickedSystemOrNoRunGivesItsMessage()
        {
            var host = HostWithLink();

            // Each call reaches one early exit: no names, a name that matches no system, and no
            // document; none of them draws a shape.
            Assert.Contains("Seçili sistem yok.", Raise(host.Doc));
            Assert.Contains("Run bulunamadı", Raise(host.Doc, "NO-SUCH-SYSTEM"));
            Assert.Contains("Aktif belge bulunamadı.", Raise(null, "FP-1"));
            Assert.Empty(Previews(host.Doc));
        }

        [Fact]
        public void BridgeDryRunOnlyLogsTheSeeds()
        {
            var host = HostWithLink();
            using (var log = new RunLogger("Placement_DryRun"))
                Assert.Empty(CollectorBridgeFromSystems.RunFromSystemNames(new UIDocument(host.Doc), new[] { "FP-1", "FP-2" },
                    new UiCollectorSettings(), log, dryRun: true, keepDraftModelCurves: false, gapMaxFt: 25.0));
            string text = File.ReadAllText(NewestLog("Placement_DryRun_"));
            // FP-1 has four seeds, its three pipes and the tee, and FP-2 has its single pipe; the
            // dry run returns no lines and writes no merge lines.
            Assert.Contains("=== SYSTEM: FP-1 === seeds=4 (dry run)", text);
            Assert.Contains("=== SYSTEM: FP-2 === seeds=1 (dry run)", text);
            Assert.DoesNotContain("merged", text);
        }

        [Fact]
        public void SilencerDeletesTheWarningsPostedInItsTransaction()
        {
            var doc = new Model().Doc;
            void PostWarning(bool silenced)
            {
                using (var t = new Transaction(doc, "Preview"))
                {
                    t.Start();
                    // Only the silenced transaction gets the preprocessor, so the same posted
                    // warning is removed in one case and kept in the other.
                    if (silenced)
                        t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetFailuresPreprocessor(new VisualRunPreview.InaccurateLineSilencer()));
                    doc.PostFailure(new FailureMessage(BuiltInFailures.InaccurateFailures.InaccurateLine));
                    Assert.Equal(TransactionStatus.Committed, t.Commit());
                }
            }

            // The silenced run goes first so the empty check sees no earlier warning; the
            // unsilenced run then adds exactly one.
            PostWarning(silenced: true);
            Assert.Empty(doc.GetWarnings());
            PostWarning(silenced: false);
            Assert.Single(doc.GetWarnings());
        }
    }
}
