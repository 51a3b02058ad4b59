/*
 * Runs the collect-and-preview step as a Revit external event. The caller sets the selected system
 * names and UI settings, then raises the event. Execute opens one transaction and a run logger,
 * and hands the systems to CollectorBridgeFromSystems, which returns merged runs keyed by line. It
 * then redraws the prism preview through VisualRunPreview, commits, and shows a summary dialog.
 * Any failure along the way shows a single error dialog.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MechanicalHangers
{
    public class StartOpHandler : IExternalEventHandler
    {
        /// <summary>
        /// Set by the caller before the event is raised; a null list or null settings is replaced
        /// with an empty list or default settings inside Execute.
        /// </summary>
        public List<string> SelectedSystemNames { get; set; } = new List<string>();
        public UiCollectorSettings Ui { get; set; } = new UiCollectorSettings();

        public void Execute(UIApplication app)
        {
            try
            {
                var uiDoc = app?.ActiveUIDocument;
                if (uiDoc == null || uiDoc.Document == null) { TaskDialog.Show("Mechanical Hangers", "Aktif belge bulunamadı."); return; }

                var sysNames = SelectedSystemNames ?? new List<string>();
                if (sysNames.Count == 0) { TaskDialog.Show("Mechanical Hangers", "Seçili sistem yok."); return; }

                var ui = Ui ?? new UiCollectorSettings();

                using (var tx = new Transaction(uiDoc.Document, "MH - Collect & Preview"))
                using (var rl = new RunLogger("Placement_Run"))
                {
                    // The failure-handling options are read and set after Start, so the
                    // preprocessor covers failures raised by both the collection and the drawing
                    // inside this transaction.
                    tx.Start();

                    // Preview sırasında Revit'in düşürmek istediği Warning/Error'ları kıs
                    var fho = tx.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new VisualRunPreview.InaccurateLineSilencer());
                    tx.SetFailureHandlingOptions(fho);

                    // The result is read as a map from each merged run line to its owners, and the
                    // run logger opened above is passed in as the log.
                    var merged = CollectorBridgeFromSystems.RunFromSystemNames(
                        uiDoc, sysNames, ui,
                        log: rl, dryRun: false, keepDraftModelCurves: false, gapMaxFt: 25.0);

                    int runs = (merged != null) ? merged.Count : 0;
                    if (runs == 0)
                    {
                        // The transaction is committed before the early return; leaving it open
                        // would let disposal roll back whatever the collector did.
                        tx.Commit();
                        TaskDialog.Show("Mechanical Hangers", "Run bulunamadı (merged boş). Seçilen sistemlerde birleştirilebilir hat yok.");
                        return;
                    }

                    // Önizleme çiz
                    int removed = VisualRunPreview.ClearRunPreview(uiDoc.Document);      // eski önizlemeleri temizle
                    int drawn = VisualRunPreview.ShowTriPrisms(uiDoc.Document, merged, PrismLengthFt: 80.0, inactive: false);

                    // Hiç çizilemediyse tek bir run ile DirectShape dene (debug)
                    if (drawn == 0)
                    {
                        // If no prism was drawn, the preview is retried with only the first run
                        // and a 300 ft prism. Which run counts as first depends on the
                        // dictionary's key order.
                        var firstKey = System.Linq.Enumerable.FirstOrDefault(merged.Keys);
                        if (firstKey != null)
                        {
                            var mini = new Dictionary<Line, List<OwnerLocator>> { { firstKey, merged[firstKey] } };
                            drawn = VisualRunPreview.ShowTriPrisms(uiDoc.Document, mini, PrismLengthFt: 300.0, inactive: false);
                        }
                    }

                    // The transaction is committed before the summary is built, so the dialog
                    // below runs outside it.
                    tx.Commit();

                    // Özet diyalog
                    var top3 = System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(merged.Keys, 3),
                                l => l.Length * 304.8),
                            mm => Math.Round(mm, 1)));
                    // Run lengths are in feet and are converted with 304.8 mm per foot. For
                    // example, a 10 ft run shows as 3048; up to three runs are listed.
                    string sample = (top3.Count > 0) ? string.Join(", ", top3) + " mm" : "n/a";

                    TaskDialog.Show("Mechanical Hangers",
                        $"Runs: {runs}\nRemoved (old preview): {removed}\nDrawn (new preview): {drawn}\n" +
                        $"First run lengths (mm): {sample}\n" +
                        $"Not: Generic Models → MH_RunPreview alt kategorisinin görünür olduğundan emin olun (VG).");
                }
            }
            catch (Exception ex)
            {
                // The using blocks have already disposed the logger and the transaction, so an
                // uncommitted transaction is rolled back before this dialog appears.
                TaskDialog.Show("Mechanical Hangers", "StartOp failed:\n" + ex.Message);
            }
        }

        public string GetName() => "MechanicalHangers.StartOpHandler";
    }
}
