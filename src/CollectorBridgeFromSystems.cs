/*
 * Turns picked system names into one dictionary of merged run lines, each with its owner locators.
 * For each name in turn, SeedsOfSystem gathers matching elements from the host and every loaded
 * link, and UnifiedRunCollector.CollectAndMergeFromSeeds merges them with one Params built from
 * the window's settings before the loop. Every system writes into the same dictionary, so a key
 * met again replaces the earlier entry. UiProgress calls bracket the batch and each system, and
 * the optional logger gets a seed count and a summary per system.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MechanicalHangers
{
    /// <summary>
    /// Collects the runs of systems picked by name: the pipes, pipe fittings and pipe accessories of the host and of
    /// each loaded link whose system name matches seed UnifiedRunCollector, one system at a time. Changes nothing in the model.
    /// </summary>
    public static class CollectorBridgeFromSystems
    {
        /// <summary>
        /// Returns an empty dictionary when the name list is empty or dryRun is set. A dry run
        /// still finds and logs each system's seed count and still reports progress. log may be
        /// null.
        /// </summary>
        public static Dictionary<Line, List<OwnerLocator>> RunFromSystemNames(
            UIDocument uiDoc,
            IList<string> systemNames,
            UiCollectorSettings ui,
            RunLogger log,
            bool dryRun,
            bool keepDraftModelCurves,
            double gapMaxFt)
        {
            var result = new Dictionary<Line, List<OwnerLocator>>();
            // GapTol is the smaller of the window's value and gapMaxFt: 0.5 ft with a 0.25 ft cap
            // gives 0.25.
            var p = new UnifiedRunCollector.Params
            {
                DirTolDeg = ui.DirTolDeg,
                SlopeTol = ui.SlopeTol,
                ZTol = ui.ZTol,
                LateralTol = ui.LateralTol,
                GapTol = Math.Min(ui.GapTol, gapMaxFt),
                SnapTol = ui.SnapTol,
                IncludeAcrossLinks = ui.IncludeAcrossLinks,
                DebugEmitRawLines = keepDraftModelCurves
            };

            UiProgress.BatchBegin(systemNames.Count);
            for (int i = 0; i < systemNames.Count; i++)
            {
                string name = systemNames[i];
                UiProgress.SystemBegin(name);

                var seeds = SeedsOfSystem(uiDoc.Document, name);
                log?.Log($"=== SYSTEM: {name} === seeds={seeds.Count}{(dryRun ? " (dry run)" : "")}");

                if (!dryRun)
                {
                    var merged = UnifiedRunCollector.CollectAndMergeFromSeeds(uiDoc, seeds, p);
                    log?.Log(UnifiedRunCollector.LastTrace.Summary);
                    log?.Log($"merged lines={merged.Count}");

                    UiProgress.SystemSetTotal(merged.Count);
                    int done = 0;
                    foreach (var kv in merged)
                    {
                        result[kv.Key] = kv.Value;
                        UiProgress.SystemTick(++done);
                    }
                }

                // Passes a one-based count, so the second of three systems reports (2, 3), also on
                // a dry run.
                UiProgress.SystemDone(i + 1, systemNames.Count);
            }
            UiProgress.BatchDone();

            return result;
        }

        private static List<UnifiedRunCollector.Seed> SeedsOfSystem(Document hostDoc, string systemName)
        {
            var seeds = new List<UnifiedRunCollector.Seed>();

            void AddSeeds(Document doc, Transform toHost, ElementId linkInstanceId)
            {
                var categories = new LogicalOrFilter(new List<ElementFilter>
                {
                    new ElementCategoryFilter(BuiltInCategory.OST_PipeCurves),
                    new ElementCategoryFilter(BuiltInCategory.OST_PipeFitting),
                    new ElementCategoryFilter(BuiltInCategory.OST_PipeAccessory)
                });
                foreach (var e in new FilteredElementCollector(doc).WherePasses(categories).WhereElementIsNotElementType())
                {
                    string name = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString();
                    if (!string.Equals(name, systemName, StringComparison.OrdinalIgnoreCase)) continue;
                    seeds.Add(new UnifiedRunCollector.Seed
                    {
                        Doc = doc,
                        Id = e.Id,
                        ToHost = toHost,
                        LinkInstanceId = linkInstanceId,
                        IsHost = doc.Equals(hostDoc)
                    });
                }
            }

            AddSeeds(hostDoc, Transform.Identity, ElementId.InvalidElementId);
            // Each link instance is seeded on its own with its total transform, so a link placed
            // twice gives every element twice. A link whose document isn't loaded is skipped.
            foreach (RevitLinkInstance li in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)))
            {
                var linkDoc = li.GetLinkDocument();
                if (linkDoc != null) AddSeeds(linkDoc, li.GetTotalTransform(), li.Id);
            }

            return seeds;
        }
    }
}
