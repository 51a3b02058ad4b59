/*
 * When its ExternalEvent fires, this handler gathers pipes, pipe fittings, pipe accessories and
 * mechanical equipment from the host model and every loaded link whose system name matches the
 * user's selection. It reduces each element to one or more straight lines in host coordinates and
 * chains touching, plan-collinear lines into HatRun objects per system. The chains become MHRun
 * entries holding only pipe ids, published in MHRunStore.Runs for InsertOp, and a red DirectShape
 * ribbon is drawn along each chain as a preview. Init must run once to create the event; Start
 * then copies its arguments into static fields and raises it, and Execute later reads only those
 * fields. Timestamped text logs are written under the ApplicationData MechanicalHangers\Logs
 * folder, and a connector-graph route (BuildConnectorGraph, ExtractRunsFromConnectorGraph,
 * WalkPath, ConvertRunsToMH) shares the static _nodes and _edgeVisited and must be called in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace MechanicalHangers
{
    /// <summary>
    /// Revit invokes Execute on its own API thread some time after the event is raised, not inside
    /// Start. Every input reaches it through the static fields below, so a second Start call before
    /// Execute has run replaces the first call's settings completely.
    /// </summary>
    public class StartOp : IExternalEventHandler
    {
        /// <summary>
        /// Created once by Init. If Init never ran it stays null, and Start's Raise call is then
        /// skipped without any error.
        /// </summary>
        private static ExternalEvent _evt;
        /// <summary>
        /// The single handler instance handed to ExternalEvent.Create. It is kept in a static so
        /// the event and its handler live as long as the add-in.
        /// </summary>
        private static StartOp _handler;
        /// <summary>
        /// Document captured by Start. Execute prefers it and falls back to app.ActiveUIDocument
        /// only when it is null.
        /// </summary>
        private static UIDocument _uiDoc;
        private static Window _ui;
        /// <summary>
        /// The raw names as passed to Start, with a null list replaced by an empty one. Matching
        /// never reads this list; it reads _selectedLower.
        /// </summary>
        private static IList<string> _selectedSystemNames;
        /// <summary>
        /// Trimmed, lower-cased selection names that every name comparison uses, after applying the
        /// same Trim and ToLowerInvariant to the candidate. An empty set means nothing was
        /// selected: CollectSelectedSystemElementsByName then returns an empty dictionary and
        /// Execute ends with zero runs.
        /// </summary>
        private static HashSet<string> _selectedLower = new HashSet<string>();
        private static bool _autoPreview;
        /// <summary>
        /// Passed to DrawHatPreview. When true, earlier preview shapes tagged MH_HAT_PREVIEW are
        /// deleted in the same transaction that creates the new one.
        /// </summary>
        private static bool _clearPreviousPreview;
        /// <summary>
        /// Width of the preview ribbon in millimetres. DrawHatPreview converts it to feet and
        /// places half of it on each side of every run axis.
        /// </summary>
        private static double _previewTriSizeMm;
        private static bool _runDiagnostic;
        private static bool _diagnosticDrawModelCurves;

        // ============================= CONFIG =============================
        private const double ZTolDeg = 0.6;
        /// <summary>
        /// Greatest plan angle, in degrees, between two directions in IsSameHatAxis and WalkPath.
        /// Both measure it with the absolute value of the dot product, so opposite directions count
        /// as the same axis.
        /// </summary>
        private const double AxisDirTolDeg = 1.0;
        /// <summary>
        /// Equals 60 × FtPerMm, so 60 mm in feet. ConvertRunsToMH drops any run whose extreme
        /// points are closer than this.
        /// </summary>
        private const double MinRunGeomLenFt = 0.19685039370078738;
        /// <summary>
        /// Equals 2 × FtPerMm, so 2 mm in feet. PointsClose, SamePoint, PointsConnected and
        /// GetConnectorPorts all treat points at or within this distance as one point.
        /// </summary>
        private const double ConnTolFt = 0.006561679790026247;
        private const double PointTolMm = 2.0;
        /// <summary>
        /// Both hat-run builders accept a candidate line when its direction is within this many
        /// degrees of the base direction or of its reverse.
        /// </summary>
        private const double AngleTolDeg = 3.0;
        /// <summary>
        /// Revit stores lengths internally in feet and one millimetre is 1/304.8 ft. Multiplying
        /// millimetres by this gives feet; dividing feet by it gives millimetres, as the line log
        /// does.
        /// </summary>
        private const double FtPerMm = 0.0032808398950131233;

        /// <summary>
        /// One straight line standing for one element of one system. ProduceLinesForElement creates
        /// these, and a single element can yield more than one; a cross fitting yields up to two.
        /// </summary>
        private class SystemLine
        {
            /// <summary>
            /// Name of the system this line was produced for, copied from the dictionary key the
            /// builder is working on.
            /// </summary>
            public string SystemName;
            public ElementId ElementId;
            /// <summary>
            /// Segment the chaining step compares endpoints of; a link element's line has already
            /// been moved into host coordinates when it comes from
            /// BuildSystemLinesFromSystemElements.
            /// </summary>
            public Line Line;
            /// <summary>
            /// Set only by BuildSystemLinesFromSystemElements, after the line is transformed. The
            /// other line builders leave it null, and readers such as WriteSystemLinesLog_Text fall
            /// back to the host document.
            /// </summary>
            public Document Doc; // the document of ElementId (host or link)
        }

        /// <summary>
        /// A chain of touching, collinear lines for one system. Segments, ElementIds and Docs are
        /// parallel lists, so the same index in each refers to the same chained line.
        /// </summary>
        public class HatRun
        {
            /// <summary>
            /// Assigned only by BuildHatRunsForSystem. Runs made by BuildHatRunsFromSystemLines,
            /// the route Execute uses, keep the default 0.
            /// </summary>
            public int RunId;
            public string SystemName;
            /// <summary>
            /// Spans from one open end of the chain to the other. Its length is what the summary
            /// log reports and what the preview ribbon covers.
            /// </summary>
            public Line Axis;
            public List<Line> Segments = new List<Line>();
            public List<ElementId> ElementIds = new List<ElementId>();
            /// <summary>
            /// UpdateRunStoreFromHatRuns reads this by index and falls back to the host document
            /// wherever the list is shorter than ElementIds, as it is when BuildHatRunsForSystem
            /// built the run.
            /// </summary>
            public List<Document> Docs = new List<Document>(); // the document of each of ElementIds
        }

        /// <summary>
        /// Must be called before Start. It only creates the event; nothing happens until Start
        /// raises it.
        /// </summary>
        public static void Init(UIApplication app)
        {
            // Makes repeated calls harmless, so at most one event and one handler exist.
            if (_evt != null) return;
            _handler = new StartOp();
            _evt = ExternalEvent.Create(_handler);
        }

        /// <summary>
        /// Records every argument in static state and raises the event; it does no extraction
        /// itself and returns before Execute runs. Apart from a null selection list, the arguments
        /// are stored exactly as given.
        /// </summary>
        public static void Start(
            UIDocument uiDoc,
            IList<string> selectedSystemNames,
            Window ui,
            bool autoPreview,
            bool clearPreviousPreview,
            double previewTriSizeMm,
            bool runDiagnostic,
            bool diagnosticDrawModelCurves = false)
        {
            _uiDoc = uiDoc;
            _ui = ui;
            // A null list becomes empty, which leaves _selectedLower empty and makes Execute find
            // no elements.
            _selectedSystemNames = selectedSystemNames ?? new List<string>();
            // For example "  Main Supply " is stored as "main supply". A null entry becomes an
            // empty string, which never matches because the name collector skips blank system
            // names.
            _selectedLower = new HashSet<string>(
                _selectedSystemNames.Select(s => (s ?? "").Trim().ToLowerInvariant()));
            _autoPreview = autoPreview;
            _clearPreviousPreview = clearPreviousPreview;
            _previewTriSizeMm = previewTriSizeMm;
            _runDiagnostic = runDiagnostic;
            _diagnosticDrawModelCurves = diagnosticDrawModelCurves;
            // The null-conditional makes this a silent no-op when Init was never called.
            _evt?.Raise();
        }

        /// <summary>
        /// Main execution - extracts pipe runs from selected systems and generates hat geometry.
        /// </summary>
        public void Execute(UIApplication app)
        {
            // An exception in any step is shown in a dialog with its full text. Steps completed
            // before it, such as log files already written, the replaced MHRunStore.Runs or a
            // committed preview transaction, remain in place.
            try
            {
                // 1. Get document
                var uiDoc = _uiDoc ?? app.ActiveUIDocument;
                // Covers both a Start call without a document and no open project in the Revit
                // session.
                if (uiDoc == null || uiDoc.Document == null)
                {
                    TaskDialog.Show("MechanicalHangers", "No active document found.");
                    return;
                }

                // Link documents are found from this host document during collection, and all
                // geometry is brought into its coordinates.
                var doc = uiDoc.Document;
                
                // 2. Collect elements by system name (parameter-based, across docs)
                var sysElems = CollectSelectedSystemElementsByName(doc);

                // 3. Build system lines grouped by system name
                var sysLines = BuildSystemLinesFromSystemElements(doc, sysElems);
                // Written before chaining, so the per-element lines are on disk even if a later
                // step throws. The returned path is not shown to the user.
                var sysLinesPath = WriteSystemLinesLog_Text(doc, sysLines);
                // Lists every collected element per system, with its category, fitting kind and
                // source document title.
                var sysElemsPath = WriteSystemElementsLog_Text(sysElems);

                // 4. Build HatRuns from collinear connected segments
                var hatRuns = BuildHatRunsFromSystemLines(sysLines);

                // 5. Keep pipe-based MHRun store populated for InsertOp (placement needs this)
                UpdateRunStoreFromHatRuns(doc, hatRuns);

                // 6. Write logs to file (no popups)
                WriteHatRunsLog_Text(hatRuns.GroupBy(h => h.SystemName).ToDictionary(g => g.Key, g => g.ToList()));

                // 7. Draw hat preview geometry in the model
                DrawHatPreview(doc, hatRuns, _previewTriSizeMm, _clearPreviousPreview);

                // 8. Summary - only shown ONCE at the end
                int totalPipes = MHRunStore.Runs.Sum(r => r.PipeIds?.Count ?? 0);
                // Counts come from MHRunStore.Runs as just replaced, so they include only chains
                // containing at least one pipe.
                TaskDialog.Show("Run Extraction Complete",
                    $"Total runs: {MHRunStore.Runs.Count}\n" +
                    $"Total pipes: {totalPipes}\n\n" +
                    $"Use 'Insert' button to place hangers.");
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is shown so a failure can be
                // traced from the dialog.
                TaskDialog.Show("MechanicalHangers - Error", ex.ToString());
            }
        }

        // ============================= LOGGING & HAT GEOMETRY =============================

        private static void HighlightHat(Document doc, HatRun run)
        {
            // Opens its own transaction, so it cannot be called while another transaction is
            // already open on doc. The overrides apply only to doc.ActiveView.
            using (var tx = new Transaction(doc, "Highlight Hat"))
            {
                tx.Start();
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(new Color(255, 0, 0)); // Red
                ogs.SetProjectionLineWeight(8); // Very thick

                foreach (var id in run.ElementIds)
                {
                    // Overrides every element of the run with the red, heavy projection lines; ids
                    // are resolved in doc, the host.
                    doc.ActiveView.SetElementOverrides(id, ogs);
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns the horizontal unit direction from a to b, ignoring Z, or null when the plan
        /// length is under 1e-9 (vertical or coincident points). Example: a = (0,0,0), b = (3,4,10)
        /// gives (0.6,0.8,0).
        /// </summary>
        private static XYZ DirXY(XYZ a, XYZ b)
        {
            var d = new XYZ(b.X - a.X, b.Y - a.Y, 0);
            double len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            if (len < 1e-9) return null;
            return new XYZ(d.X / len, d.Y / len, 0);
        }

        /// <summary>
        /// Build HatRuns from SystemLines using endpoint connectivity.
        /// Each HatRun contains ALL segments in a collinear chain.
        /// </summary>
        private static List<HatRun> BuildHatRunsFromSystemLines(
            Dictionary<string, List<SystemLine>> sysLines)
        {
            // One flat list across every system. Each run carries its SystemName, and Execute
            // regroups by that name for the log.
            var allHatRuns = new List<HatRun>();

            // Joining tolerance of 1 mm, half of ConnTolFt. 1 / 304.8 ≈ 0.00328 ft.
            double tolMm = 1.0;
            double tolFt = tolMm / 304.8;
            // 3° in radians is about 0.0524.
            double angTolRad = AngleTolDeg * Math.PI / 180.0;

            // Debug log - write to file for analysis
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MechanicalHangers", "Logs", $"MH_ChainDebug_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            // Not inside a try, so a failure to create the folder propagates to Execute and ends
            // the run with the error dialog.
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            var debugLines = new System.Text.StringBuilder();
            debugLines.AppendLine($"=== CHAIN DEBUG LOG === Tolerance: {tolMm}mm");
            debugLines.AppendLine();

            foreach (var kvp in sysLines)
            {
                string systemName = kvp.Key;
                var systemLines = kvp.Value;
                // Systems with no lines are skipped entirely and add nothing to the log.
                if (systemLines == null || systemLines.Count == 0) continue;

                debugLines.AppendLine($"=== SYSTEM: {systemName} ===");
                debugLines.AppendLine($"Total SystemLines: {systemLines.Count}");

                // Filter out zero-length segments
                var segments = new List<(ElementId Id, XYZ A, XYZ B, Document Doc)>();
                // The lines are taken in list order, which follows element collection order, and
                // that order decides which segment seeds each chain below.
                foreach (var sl in systemLines)
                {
                    var L = sl.Line;
                    var a = L.GetEndPoint(0);
                    var b = L.GetEndPoint(1);
                    // Lines with coincident endpoints can neither seed nor join a chain and are
                    // left out of the debug listing.
                    if (a.IsAlmostEqualTo(b)) continue;
                    segments.Add((sl.ElementId, a, b, sl.Doc));
                    // Coordinates are multiplied by 304.8 so the debug log reads in millimetres.
                    debugLines.AppendLine($"  SEG: Id={sl.ElementId.IntegerValue}, A=({a.X*304.8:F1},{a.Y*304.8:F1},{a.Z*304.8:F1}), B=({b.X*304.8:F1},{b.Y*304.8:F1},{b.Z*304.8:F1})");
                }

                debugLines.AppendLine($"Valid segments: {segments.Count}");
                debugLines.AppendLine();

                // Greedy chaining: every still-unused segment seeds a new chain, and each segment
                // ends up in at most one chain.
                int n = segments.Count;
                var used = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    if (used[i]) continue;
                    // Marked before the scan so the seed cannot be matched against itself.
                    used[i] = true;

                    var seedSeg = segments[i];
                    // gA and gB are the chain's two open ends. They start as the seed's endpoints
                    // and move outward as segments join.
                    var gA = seedSeg.A;
                    var gB = seedSeg.B;
                    // Every candidate is compared with the seed's plan direction, not with the
                    // last segment added, so small per-joint deviations cannot accumulate into a
                    // bend.
                    var baseDir = new XYZ(gB.X - gA.X, gB.Y - gA.Y, 0).Normalize();
                    var chainSegIndices = new List<int> { i };
                    // After each addition the scan restarts at index 0, so a segment passed over
                    // earlier can still join once a chain end has moved onto it.
                    bool extendedInLoop = true;

                    while (extendedInLoop)
                    {
                        extendedInLoop = false;
                        for (int j = 0; j < n; j++)
                        {
                            if (used[j]) continue;
                            var segToCheck = segments[j];
                            var a2 = segToCheck.A;
                            var b2 = segToCheck.B;
                            // Only the plan direction is compared; Z is ignored, so a sloped line
                            // whose plan direction matches can still join.
                            var dir2 = new XYZ(b2.X - a2.X, b2.Y - a2.Y, 0).Normalize();

                            // The dot product is clamped to [-1, 1] so rounding cannot push Acos
                            // out of range and return NaN. A dot of 0.999 gives about 2.56°, which
                            // passes; cos 3° is about 0.99863.
                            double angle = Math.Acos(Math.Max(-1, Math.Min(1, baseDir.DotProduct(dir2))));
                            // Accepts both near-parallel and near-antiparallel lines, since a
                            // connected line may be drawn in either direction.
                            if (angle > angTolRad && Math.Abs(angle - Math.PI) > angTolRad) continue;

                            // Any endpoint of the candidate within 1 mm of either current chain
                            // end counts. Contact with the middle of the chain does not.
                            bool connects = (a2.DistanceTo(gA) <= tolFt || b2.DistanceTo(gA) <= tolFt ||
                                            a2.DistanceTo(gB) <= tolFt || b2.DistanceTo(gB) <= tolFt);
                            if (!connects) continue;

                            // Valid connection - add to chain
                            used[j] = true;
                            // ElementIds end up in discovery order, not in order along the axis,
                            // so the first and last ids are not necessarily the elements at the
                            // physical ends.
                            chainSegIndices.Add(j);

                            // Exactly one chain end moves, to the candidate's far endpoint.
                            // Example: chain (0,0)–(10,0) and candidate (10,0)–(20,0): only a2 is
                            // near gB, so gB becomes (20,0).
                            if (a2.DistanceTo(gA) <= tolFt) gA = b2;
                            else if (b2.DistanceTo(gA) <= tolFt) gA = a2;
                            else if (a2.DistanceTo(gB) <= tolFt) gB = b2;
                            else if (b2.DistanceTo(gB) <= tolFt) gB = a2;

                            extendedInLoop = true;
                            // The break restarts the scan from index 0 with the new ends.
                            break;
                        }
                    }

                    // Create HatRun
                    if (!gA.IsAlmostEqualTo(gB))
                    {
                        // Reached only when the chain has distinct ends; a chain whose ends
                        // coincide creates no run, but its segments stay marked used.
                        debugLines.AppendLine($"[CHAIN] Base segment: Id={seedSeg.Id.IntegerValue}");
                        debugLines.AppendLine($"  Chain size: {chainSegIndices.Count} segments");
                        debugLines.AppendLine($"  Element IDs: {string.Join(", ", chainSegIndices.Select(idx => segments[idx].Id.IntegerValue))}");
                        debugLines.AppendLine($"  Start: ({gA.X*304.8:F1},{gA.Y*304.8:F1},{gA.Z*304.8:F1})");
                        debugLines.AppendLine($"  End: ({gB.X*304.8:F1},{gB.Y*304.8:F1},{gB.Z*304.8:F1})");
                        debugLines.AppendLine();

                        // The axis is 3D between the two open ends, so its Z comes from whichever
                        // endpoints finished the chain.
                        var hr = new HatRun
                        {
                            SystemName = systemName,
                            Axis = Line.CreateBound(gA, gB)
                        };
                        // Segments, ElementIds and Docs are filled together in chain order, which
                        // keeps the three lists index-aligned.
                        foreach (var idx in chainSegIndices)
                        {
                            hr.Segments.Add(Line.CreateBound(segments[idx].A, segments[idx].B));
                            hr.ElementIds.Add(segments[idx].Id);
                            hr.Docs.Add(segments[idx].Doc);
                        }
                        allHatRuns.Add(hr);
                    }
                }

                // Log unused segments (not in any chain)
                var unusedSegs = segments.Where((s, idx) => !used[idx]).ToList();
                if (unusedSegs.Count > 0)
                {
                    debugLines.AppendLine($"[WARNING] Unused segments in {systemName}: {unusedSegs.Count}");
                    foreach (var s in unusedSegs)
                    {
                        debugLines.AppendLine($"  UNUSED: Id={s.Id.IntegerValue}, A=({s.A.X*304.8:F1},{s.A.Y*304.8:F1},{s.A.Z*304.8:F1}), B=({s.B.X*304.8:F1},{s.B.Y*304.8:F1},{s.B.Z*304.8:F1})");
                    }
                    debugLines.AppendLine();
                }
            }

            // Summary
            debugLines.AppendLine($"=== SUMMARY ===");
            debugLines.AppendLine($"Total HatRuns created: {allHatRuns.Count}");
            foreach (var hr in allHatRuns)
            {
                debugLines.AppendLine($"  Run: System={hr.SystemName}, Elements={hr.ElementIds.Count}, Axis length={hr.Axis.Length * 304.8:F0}mm");
            }

            // Check target elements
            var missingDebugTargets = new HashSet<int> { 6832043, 6832057, 6832168 };
            debugLines.AppendLine();
            debugLines.AppendLine($"=== TARGET ELEMENTS CHECK (IDs: {string.Join(", ", missingDebugTargets)}) ===");
            // Each listed id is looked up among all runs' ElementIds, and the log records whether
            // it was found and the size of the run holding it.
            foreach (var id in missingDebugTargets)
            {
                bool found = allHatRuns.Any(r => r.ElementIds.Any(e => e.IntegerValue == id));
                debugLines.AppendLine($"  Id={id}: {(found ? "FOUND in a HatRun" : "NOT FOUND - MISSING!")}");
                if (found)
                {
                    var matchingRun = allHatRuns.First(r => r.ElementIds.Any(e => e.IntegerValue == id));
                    debugLines.AppendLine($"    -> In run with {matchingRun.ElementIds.Count} elements");
                }
            }

            // A write failure is swallowed so the debug log can never abort the extraction.
            try
            {
                File.WriteAllText(logPath, debugLines.ToString());
            }
            catch { }

            return allHatRuns;
        }

        /// <summary>
        /// Inclusive 2 mm test, the same rule SamePoint and PointsClose apply.
        /// </summary>
        private static bool PointsConnected(XYZ a, XYZ b)
        {
            return a.DistanceTo(b) <= ConnTolFt;
        }

        private static string WriteHatRunsLog_Text(Dictionary<string, List<HatRun>> bySystem)
        {
            // The folder is under the roaming ApplicationData folder, and CreateDirectory does
            // nothing when it already exists.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MechanicalHangers", "Logs");
            Directory.CreateDirectory(folder);

            // The name is stamped to the second, and StreamWriter(path) overwrites, so two calls
            // within the same second write to the same file.
            var logPath = Path.Combine(folder, $"MH_HatRuns_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            using (var sw = new StreamWriter(logPath))
            {
                foreach (var kvp in bySystem)
                {
                    string sysName = kvp.Key;
                    var runs = kvp.Value;

                    sw.WriteLine("=== SYSTEM: " + sysName + " ===");
                    sw.WriteLine($"RunCount: {runs.Count}");
                    sw.WriteLine();

                    // runNum is the run's position within its system in this log, not
                    // HatRun.RunId, which is 0 on Execute's path.
                    int runNum = 1;
                    foreach (var r in runs)
                    {
                        var p0 = r.Axis.GetEndPoint(0);
                        var p1 = r.Axis.GetEndPoint(1);

                        sw.WriteLine($"[Run {runNum}]");
                        sw.WriteLine($"Segments: {r.Segments.Count}");
                        sw.WriteLine("ElementIds: " + string.Join(", ", r.ElementIds.Select(id => id.IntegerValue)));
                        // Coordinates are in feet, formatted by Fmt.
                        sw.WriteLine($"Line: ({Fmt(p0.X)}, {Fmt(p0.Y)}, {Fmt(p0.Z)}) -> ({Fmt(p1.X)}, {Fmt(p1.Y)}, {Fmt(p1.Z)})");
                        sw.WriteLine();
                        runNum++;
                    }

                    sw.WriteLine("=== END SYSTEM ===");
                    sw.WriteLine();
                }
            }

            return logPath;
        }

        /// <summary>
        /// Builds HatRuns for one system by growing each seed line at both ends
        /// with the longest collinear line touching the current end.
        /// </summary>
        private static List<HatRun> BuildHatRunsForSystem(
            string systemName,
            List<SystemLine> sysLines,
            ref int nextRunId)
        {
            // Segments are added in order along the axis here, unlike in
            // BuildHatRunsFromSystemLines, because backward growth inserts at the front.
            var result = new List<HatRun>();
            // Null or empty input yields an empty list and leaves nextRunId unchanged.
            if (sysLines == null || sysLines.Count == 0) return result;

            int n = sysLines.Count;
            var used = new bool[n];

            for (int i = 0; i < n; i++)
            {
                if (used[i]) continue;

                // A null line is consumed at once so it is never looked at again.
                var seed = sysLines[i].Line;
                if (seed == null)
                {
                    used[i] = true;
                    continue;
                }

                XYZ s0 = seed.GetEndPoint(0);
                XYZ s1 = seed.GetEndPoint(1);
                // A seed shorter than 2 mm is discarded; PointsClose uses ConnTolFt.
                if (PointsClose(s0, s1))
                {
                    used[i] = true;
                    continue;
                }

                // DirNormalized keeps Z, so here the angle test also compares slope, unlike the
                // plan-only test of the other builder.
                XYZ baseDir = DirNormalized(s0, s1);
                if (baseDir == null)
                {
                    used[i] = true;
                    continue;
                }

                // nextRunId is passed by ref so a caller sharing one counter across systems gets
                // ids unique across all of them.
                var run = new HatRun { RunId = nextRunId++, SystemName = systemName };
                var segmentIndices = new List<int> { i };
                used[i] = true;
                run.Segments.Add(seed);
                run.ElementIds.Add(sysLines[i].ElementId);

                // The open ends of the run, moved outward by Extend.
                XYZ globalStart = s0;
                XYZ globalEnd = s1;

                // Local function that captures used, run, globalStart and globalEnd. With forward
                // true it grows the end, otherwise the start, taking one line per pass until no
                // touching, collinear line is left.
                void Extend(bool forward)
                {
                    bool extended = true;
                    while (extended)
                    {
                        extended = false;
                        // Only lines touching the current anchor end are considered.
                        XYZ anchor = forward ? globalEnd : globalStart;

                        int bestIdx = -1;
                        XYZ bestFar = null;
                        // bestLen starts at 0, so a candidate must have positive length to be
                        // chosen.
                        double bestLen = 0;

                        for (int j = 0; j < n; j++)
                        {
                            if (used[j]) continue;
                            var cand = sysLines[j].Line;
                            if (cand == null) continue;

                            XYZ c0 = cand.GetEndPoint(0);
                            XYZ c1 = cand.GetEndPoint(1);
                            // A line touches when either endpoint lies within 2 mm of the anchor.
                            bool touch0 = PointsClose(c0, anchor);
                            bool touch1 = PointsClose(c1, anchor);
                            if (!touch0 && !touch1) continue;

                            // The touching endpoint is near and the other is far, so dir points
                            // away from the anchor. If both ends touch, c0 is taken as near.
                            XYZ near = touch0 ? c0 : c1;
                            XYZ far = touch0 ? c1 : c0;
                            if (PointsClose(near, far)) continue;

                            XYZ dir = DirNormalized(near, far);
                            if (dir == null) continue;

                            // AngleDeg works on the 3D unit vectors and returns 0–180°. Growing
                            // forward along the seed gives about 0°, growing backward about 180°,
                            // and both pass the 3° test.
                            double ang = AngleDeg(baseDir, dir);
                            if (ang > AngleTolDeg && Math.Abs(ang - 180.0) > AngleTolDeg) continue;

                            // The longest touching candidate wins. Example: lines of 500 mm and
                            // 1200 mm both touching the anchor: the 1200 mm line joins, and the
                            // other stays free to seed its own run later.
                            double len = near.DistanceTo(far);
                            if (len > bestLen)
                            {
                                bestLen = len;
                                bestIdx = j;
                                bestFar = far;
                            }
                        }

                        if (bestIdx >= 0 && bestFar != null)
                        {
                            var segLine = sysLines[bestIdx].Line;
                            segmentIndices.Add(bestIdx);
                            used[bestIdx] = true;

                            // Forward growth appends and moves globalEnd; backward growth inserts
                            // at index 0 and moves globalStart, so Segments and ElementIds read
                            // from start to end. Docs is not filled here.
                            if (forward)
                            {
                                run.Segments.Add(segLine);
                                run.ElementIds.Add(sysLines[bestIdx].ElementId);
                                globalEnd = bestFar;
                            }
                            else
                            {
                                run.Segments.Insert(0, segLine);
                                run.ElementIds.Insert(0, sysLines[bestIdx].ElementId);
                                globalStart = bestFar;
                            }

                            extended = true;
                        }
                    }
                }

                // Forward first, then backward. The order matters only for a line touching both
                // ends, which the forward pass then takes.
                Extend(true);
                Extend(false);

                // A run whose ends finish within 2 mm of each other, such as a closed loop, is
                // dropped, although it has already used a RunId.
                if (!PointsClose(globalStart, globalEnd))
                {
                    run.Axis = Line.CreateBound(globalStart, globalEnd);
                    result.Add(run);
                }
            }

            return result;
        }

        private static string WriteHatRunsLog(Dictionary<string, List<HatRun>> bySystem)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MechanicalHangers", "Logs");
            Directory.CreateDirectory(folder);

            var logPath = Path.Combine(folder, $"MH_HatRuns_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            // Written as UTF-8 with a header giving the generation time.
            using (var sw = new StreamWriter(logPath, false, System.Text.Encoding.UTF8))
            {
                sw.WriteLine("=== MECHANICAL HANGERS - HAT RUNS LOG ===");
                sw.WriteLine($"Generated: {DateTime.Now}");
                sw.WriteLine();

                foreach (var kvp in bySystem)
                {
                    string sysName = kvp.Key;
                    // A null run list for a system is logged as zero runs.
                    var runs = kvp.Value ?? new List<HatRun>();

                    sw.WriteLine("=== SYSTEM: " + sysName + " ===");
                    sw.WriteLine($"HatCount: {runs.Count}");
                    sw.WriteLine();

                    foreach (var r in runs)
                    {
                        var p0 = r.Axis?.GetEndPoint(0);
                        var p1 = r.Axis?.GetEndPoint(1);

                        // Labels each run with its RunId, which is meaningful only for runs from
                        // BuildHatRunsForSystem.
                        sw.WriteLine($"[Run {r.RunId}]");
                        sw.WriteLine($"AxisStart: ({Fmt(p0.X)}, {Fmt(p0.Y)}, {Fmt(p0.Z)})");
                        sw.WriteLine($"AxisEnd:   ({Fmt(p1.X)}, {Fmt(p1.Y)}, {Fmt(p1.Z)})");
                        sw.WriteLine($"SegmentCount: {r.Segments.Count}");
                        string ids = string.Join(", ", r.ElementIds.Select(id => id.IntegerValue));
                        sw.WriteLine("ElementIds: " + ids);
                        sw.WriteLine();
                    }

                    sw.WriteLine("=== END SYSTEM ===");
                    sw.WriteLine();
                }
            }

            return logPath;
        }

        /// <summary>
        /// Three decimals with the invariant culture, so 1.23456 always prints as 1.235 with a dot,
        /// whatever the user's locale.
        /// </summary>
        private static string Fmt(double x)
        {
            return x.ToString("F3", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert HatRuns into pipe-based MHRuns for InsertOp.
        /// Placement needs pipe runs for adding hangers at pipe ends.
        /// </summary>
        private static void UpdateRunStoreFromHatRuns(Document doc, List<HatRun> hatRuns)
        {
            // Ids restart at 1 on every call and are unrelated to HatRun.RunId.
            var runs = new List<MHRun>();
            int runId = 1;

            foreach (var hr in hatRuns)
            {
                // Runs without an axis or without elements cannot give endpoints or pipes and are
                // skipped.
                if (hr.Axis == null) continue;
                if (hr.ElementIds == null || hr.ElementIds.Count == 0) continue;

                XYZ start = hr.Axis.GetEndPoint(0);
                XYZ end = hr.Axis.GetEndPoint(1);
                // Guards a degenerate axis whose two ends coincide.
                if (start.IsAlmostEqualTo(end)) continue;

                // StartElementId and EndElementId are the first and last chained elements, which
                // may be fittings or accessories; on Execute's path they follow discovery order,
                // not axis order. runId is consumed here even if the run is later dropped.
                var run = new MHRun
                {
                    RunId = runId++,
                    SystemName = hr.SystemName,
                    StartPoint = start,
                    EndPoint = end,
                    StartElementId = hr.ElementIds.First(),
                    EndElementId = hr.ElementIds.Last(),
                    PipeIds = new List<ElementId>()
                };

                // make sure we only keep actual pipes
                var unique = new HashSet<int>();
                // Index k pairs each id with its entry in Docs, so a link element is looked up in
                // its link document. Past the end of Docs, ElementAtOrDefault yields null and the
                // host document is used.
                for (int k = 0; k < hr.ElementIds.Count; k++)
                {
                    var eid = hr.ElementIds[k];
                    var mec = (hr.Docs.ElementAtOrDefault(k) ?? doc).GetElement(eid);
                    // Only Pipe elements are kept; fittings, accessories and equipment that were
                    // part of the chain are left out of PipeIds.
                    if (!(mec is Pipe)) continue;
                    int key = eid.IntegerValue;
                    // Duplicates are removed by integer id value, so a pipe listed twice appears
                    // once.
                    if (unique.Add(key)) run.PipeIds.Add(eid);
                }

                // A chain without any pipe, for example one made only of an accessory, is not
                // published. Because its id was already taken, published run ids can have gaps.
                if (run.PipeIds.Count > 0)
                    runs.Add(run);
            }

            // Replaces the whole shared list; InsertOp reads whatever was stored here last.
            MHRunStore.Runs = runs;
        }

        // ========================= HAT PREVIEW GEOMETRY (DirectShape) =========================

        private static void DrawHatPreview(Document doc, List<HatRun> hatRuns, double widthMm, bool clearPrevious)
        {
            // With no runs the method returns before the transaction, so earlier previews are not
            // cleared either, even when clearPrevious is true.
            if (doc == null || hatRuns == null || hatRuns.Count == 0) return;

            // Converted with UnitUtils into Revit's internal feet.
            double widthFt = UnitUtils.ConvertToInternalUnits(widthMm, UnitTypeId.Millimeters);

            // Clearing, material creation and shape creation share one transaction, so they commit
            // or roll back together.
            using (var tx = new Transaction(doc, "MH Hat Preview"))
            {
                tx.Start();

                if (clearPrevious)
                    ClearHatPreview(doc);

                // Looked up by name, or created, and recoloured red on every call.
                ElementId matId = EnsurePreviewMaterial(doc, "MH_HatPreview_Material", new Color(255, 0, 0));

                // A single open face set collects the ribbons of all runs. The Mesh fallback lets
                // the builder accept these flat, open strips, which do not form a closed solid.
                var tsb = new TessellatedShapeBuilder();
                tsb.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                tsb.Fallback = TessellatedShapeBuilderFallback.Mesh;
                tsb.OpenConnectedFaceSet(true);

                foreach (var hr in hatRuns)
                {
                    if (hr.Axis == null) continue;

                    XYZ a = hr.Axis.GetEndPoint(0);
                    XYZ b = hr.Axis.GetEndPoint(1);
                    // A zero-length axis cannot define a ribbon direction.
                    if (a.IsAlmostEqualTo(b)) continue;

                    AddRibbonFaces(tsb, a, b, widthFt, matId);
                }

                tsb.CloseConnectedFaceSet();
                tsb.Build();
                var result = tsb.GetBuildResult();

                // All runs of this pass end up in one Generic Model DirectShape, so one deletion
                // removes the whole preview.
                var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = "MechanicalHangers_HatPreview";
                // A fresh GUID on every pass gives each preview its own data id.
                ds.ApplicationDataId = Guid.NewGuid().ToString();

                // The Mark text is how ClearHatPreview finds previews later; if Mark cannot be
                // written, the shape is not found by a later clear.
                var markP = ds.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (markP != null && !markP.IsReadOnly)
                    markP.Set("MH_HAT_PREVIEW");

                ds.SetShape(result.GetGeometricalObjects());

                tx.Commit();
            }
        }

        /// <summary>
        /// Must be called inside an open transaction, as DrawHatPreview does. Every DirectShape in
        /// the document is checked, and any whose Mark contains the tag is deleted, including one a
        /// user marked with text containing it.
        /// </summary>
        private static void ClearHatPreview(Document doc)
        {
            var toDelete = new List<ElementId>();

            foreach (var ds in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
            {
                // A shape whose parameter cannot be read is skipped rather than stopping the scan.
                try
                {
                    var mark = ds.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
                    if (!string.IsNullOrEmpty(mark) && mark.Contains("MH_HAT_PREVIEW"))
                        toDelete.Add(ds.Id);
                }
                catch { }
            }

            if (toDelete.Count > 0)
                doc.Delete(toDelete);
        }

        /// <summary>
        /// Adds a flat strip of width widthFt centred on segment a–b, made of two triangles sharing
        /// the matId material.
        /// </summary>
        private static void AddRibbonFaces(
            TessellatedShapeBuilder tsb,
            XYZ a,
            XYZ b,
            double widthFt,
            ElementId matId)
        {
            XYZ axis = (b - a);
            if (axis.IsZeroLength()) return;
            axis = axis.Normalize();

            // The cross product with Z gives a horizontal perpendicular. Example: axis (1,0,0) ×
            // (0,0,1) = (0,−1,0). For a vertical axis the product is zero, so the X axis is used
            // instead.
            XYZ normal = axis.CrossProduct(XYZ.BasisZ);
            if (normal.IsZeroLength()) normal = axis.CrossProduct(XYZ.BasisX);
            if (normal.IsZeroLength()) return;
            normal = normal.Normalize();

            // Half the width goes on each side; a 100 mm ribbon is offset 50 mm each way.
            XYZ offset = normal * (widthFt * 0.5);

            // p0..p3 go around the rectangle: a−offset, a+offset, b+offset, b−offset. The
            // triangles p0-p1-p2 and p0-p2-p3 cover it.
            XYZ p0 = a - offset;
            XYZ p1 = a + offset;
            XYZ p2 = b + offset;
            XYZ p3 = b - offset;

            var face1 = new TessellatedFace(new List<XYZ> { p0, p1, p2 }, matId);
            var face2 = new TessellatedFace(new List<XYZ> { p0, p2, p3 }, matId);

            // A face that failed to construct is left out rather than passed to the builder.
            if (face1.IsValidObject) tsb.AddFace(face1);
            if (face2.IsValidObject) tsb.AddFace(face2);
        }

        /// <summary>
        /// Must run inside an open transaction, since it may create a material and sets its colour.
        /// The name match ignores case, so "mh_hatpreview_material" finds the same material.
        /// </summary>
        internal static ElementId EnsurePreviewMaterial(Document doc, string name, Color color)
        {
            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                // A failure to recolour an existing material is ignored, and its id is still
                // returned.
                try { existing.Color = color; } catch { }
                return existing.Id;
            }

            var id = Material.Create(doc, name);
            var m2 = doc.GetElement(id) as Material;
            try { m2.Color = color; } catch { }
            return id;
        }

        // ========================= GATHER + GRAPH BUILD =========================

        private static Dictionary<string, List<SystemLine>> BuildSystemLinesFromSystemElements(
            Document doc,
            Dictionary<string, List<Element>> sysElems)
        {
            // Keys ignore case, so systems named "Main" and "MAIN" share one list.
            var systems = new Dictionary<string, List<SystemLine>>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in sysElems)
            {
                string sysName = kvp.Key ?? "<NO_SYSTEM>";
                var elems = kvp.Value ?? new List<Element>();

                if (!systems.TryGetValue(sysName, out var list))
                {
                    list = new List<SystemLine>();
                    systems[sysName] = list;
                }

                foreach (var e in elems)
                {
                    if (e == null) continue;

                    // -1 when the element has no category, so none of the category tests match.
                    var cat = e.Category?.Id.IntegerValue ?? -1;
                    // Skip sprinklers
                    if (cat == (int)BuiltInCategory.OST_Sprinklers) continue;

                    // An element counts as a pipe by class and as a fitting, accessory or
                    // equipment by category.
                    bool isPipe = e is Pipe;
                    bool isFitting = cat == (int)BuiltInCategory.OST_PipeFitting;
                    bool isAccessory = cat == (int)BuiltInCategory.OST_PipeAccessory;
                    bool isMechEquipment = cat == (int)BuiltInCategory.OST_MechanicalEquipment;

                    // Skip non-pipe elements
                    if (!isPipe && !isFitting && !isAccessory && !isMechEquipment)
                        continue;

                    // SKIP ELBOWS - they are ONLY junction markers, never placed for now
                    if (IsElbow(e)) continue;

                    // first records the list length so the loop below touches only the lines this
                    // element just produced.
                    int first = list.Count;
                    // Lines are produced in the element's own document coordinates and moved into
                    // host coordinates on the next line.
                    ProduceLinesForElement(sysName, e, list);
                    // link elements: link coordinates -> host coordinates
                    var toHost = UnifiedRunCollector.FindLinkInfo(doc, e.Document)?.ToHost ?? Transform.Identity;
                    // Each new line gets its source document, and its geometry is moved by the
                    // link's ToHost transform so host and link lines can be chained in one frame.
                    // When no link info is found, Transform.Identity leaves the line unchanged.
                    for (int k = first; k < list.Count; k++) { list[k].Doc = e.Document; list[k].Line = (Line)list[k].Line.CreateTransformed(toHost); }
                }
            }

            return systems;
        }

        /// <summary>
        /// Build runs from the connector graph:
        /// 1. Build connector graph and walk collinear paths
        /// 2. Convert paths to MHRuns for InsertOp (with first/last pipe mapping)
        /// </summary>
        private static List<MHRun> BuildRunsFromElements(Document doc, List<Element> hostElements)
        {
            // Empty or null input returns no runs without touching the shared graph state.
            var runs = new List<MHRun>();
            if (hostElements == null || hostElements.Count == 0)
                return runs;

            // Build connector graph and extract runs using endpoint connectivity
            BuildConnectorGraph(doc, hostElements);

            // No readable connectors means no graph and therefore no runs.
            if (_nodes == null || _nodes.Count == 0)
                return runs;

            var rawRuns = ExtractRunsFromConnectorGraph();

            // Convert RunSeg objects to MHRun objects
            runs = ConvertRunsToMH(doc, rawRuns);

            return runs;
        }

        /// <summary>
        /// The name Revit uses to identify this handler, required by IExternalEventHandler.
        /// </summary>
        public string GetName() => "MechanicalHangers StartOp (new run extraction)";

        // ========================= COLLECT ELEMENTS =========================

        private static List<Element> CollectHostElements(Document doc)
        {
            // Sprinkler ids are gathered first so pipes or fittings that are also sprinkler
            // instances can be excluded by id.
            var sprinklers = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Sprinklers)
                .WhereElementIsNotElementType()
                .ToElementIds();

            var pipes = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(e => !sprinklers.Contains(e.Id))
                .ToList();

            var fittings = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeFitting)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(e => !sprinklers.Contains(e.Id))
                .ToList();

            var all = pipes.Concat(fittings).ToList();

            // Fallback order: elements in the selected systems; if none match, fire-protection
            // elements; if still none, every pipe and fitting. Example: a selection matching
            // nothing still returns the fire-protection elements when any exist.
            if (_selectedLower != null && _selectedLower.Count > 0)
            {
                var filtered = all.Where(NameInSelection).ToList();
                if (filtered.Count > 0) return filtered;
            }

            var fire = all.Where(IsFireProtection).ToList();
            if (fire.Count > 0) return fire;

            return all;
        }

        /// <summary>
        /// Compares the element's trimmed, lower-cased system name, as found by GetSystemName, with
        /// the selection set; with no selection it is always false.
        /// </summary>
        private static bool NameInSelection(Element e)
        {
            if (_selectedLower == null || _selectedLower.Count == 0) return false;
            string name = (GetSystemName(e) ?? "").Trim().ToLowerInvariant();
            return _selectedLower.Contains(name);
        }

        /// <summary>
        /// True when the element's system classification, found through its system type or
        /// connectors, passes IsFireProtectionClassification.
        /// </summary>
        private static bool IsFireProtection(Element e)
        {
            return IsFireProtectionClassification(TryGetSystemClassification(e));
        }

        /// <summary>
        /// Compares the enum value's name with the "FireProtection" prefix, ignoring case; a null
        /// classification is false.
        /// </summary>
        private static bool IsFireProtectionClassification(MEPSystemClassification? cls)
        {
            if (cls == null) return false;
            return cls.Value.ToString().StartsWith("FireProtection", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks first at the duct and then the piping system type parameter, and returns the
        /// classification of that MEPSystemType. Otherwise it takes the type of the first connector
        /// system it can read. Null when neither source works.
        /// </summary>
        private static MEPSystemClassification? TryGetSystemClassification(Element e)
        {
            var doc = e.Document;

            ElementId typeId = ElementId.InvalidElementId;
            foreach (var bip in new[] { BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM })
            {
                var p = e.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.ElementId)
                {
                    var id = p.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        typeId = id;
                        break;
                    }
                }
            }

            if (typeId != ElementId.InvalidElementId)
            {
                if (doc.GetElement(typeId) is MEPSystemType mst)
                    return mst.SystemClassification;
            }

            // Family instances expose connectors through MEPModel, MEP curves through their own
            // ConnectorManager; other elements have none here.
            ConnectorSet conns = null;
            if (e is FamilyInstance fi)
                conns = fi.MEPModel?.ConnectorManager?.Connectors;
            else if (e is MEPCurve mec)
                conns = mec.ConnectorManager?.Connectors;

            if (conns != null)
            {
                foreach (Connector c in conns)
                {
                    MEPSystem sys = null;
                    // Reading MEPSystem can throw; that connector is skipped and the next one is
                    // tried.
                    try { sys = c.MEPSystem; }
                    catch (InvalidOperationException) { continue; }
                    catch { continue; }

                    if (sys != null)
                    {
                        ElementId sysTypeId = ElementId.InvalidElementId;
                        try { sysTypeId = sys.GetTypeId(); } catch { }
                        // A system whose type id cannot be read or is invalid is passed over.
                        if (sysTypeId == ElementId.InvalidElementId) continue;
                        if (doc.GetElement(sysTypeId) is MEPSystemType mst2)
                            return mst2.SystemClassification;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries three sources in order: the system name parameter; the name of the system type
        /// from the piping or duct type parameter; the name of a connector's MEPSystem. Note the
        /// second source yields a type name, which selection names are then compared against. Empty
        /// string when all fail.
        /// </summary>
        private static string GetSystemName(Element e)
        {
            var p = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
            if (p != null && p.StorageType == StorageType.String)
            {
                string s = p.AsString();
                // Null, empty or whitespace-only values count as missing.
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }

            var doc = e.Document;
            foreach (var bip in new[] { BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM })
            {
                var p2 = e.get_Parameter(bip);
                if (p2 != null && p2.StorageType == StorageType.ElementId)
                {
                    var id = p2.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        // Only an element resolving to an MEPSystemType supplies a name here.
                        string n = (doc.GetElement(id) as MEPSystemType)?.Name;
                        if (!string.IsNullOrWhiteSpace(n)) return n;
                    }
                }
            }

            // The connector lookup is wrapped as a whole so any failure ends in the empty result
            // instead of an exception.
            try
            {
                ConnectorSet conns = null;
                if (e is FamilyInstance fi)
                    conns = fi.MEPModel?.ConnectorManager?.Connectors;
                else if (e is MEPCurve mec)
                    conns = mec.ConnectorManager?.Connectors;

                if (conns != null)
                {
                    foreach (Connector c in conns)
                    {
                        string nm = null;
                        try { nm = c?.MEPSystem?.Name; }
                        catch (InvalidOperationException) { /* Connector not connected */ }
                        catch { }
                        if (!string.IsNullOrWhiteSpace(nm)) return nm;
                    }
                }
            }
            catch { }

            // Empty rather than null, so callers can Trim without a null check.
            return string.Empty;
        }

        // ========================= PIPE GEOMETRY INFO =========================

        private class PipeGeomInfo
        {
            /// <summary>
            /// Integer element id, also used as the dictionary key.
            /// </summary>
            public int IdInt;
            public XYZ DirXY;     // normalized XY direction
            public double MidZ;   // average Z
            public XYZ P0;
            public XYZ P1;
            /// <summary>
            /// Full 3D length, whereas DirXY ignores the Z component.
            /// </summary>
            public double FullLength;
        }

        /// <summary>
        /// Only pipes with a straight location line and non-zero plan length are kept, so vertical
        /// pipes are left out. A repeated integer id replaces the earlier entry.
        /// </summary>
        private static Dictionary<int, PipeGeomInfo> BuildPipeGeomInfo(IEnumerable<Pipe> pipes)
        {
            var dict = new Dictionary<int, PipeGeomInfo>();
            foreach (var p in pipes)
            {
                var lc = p.Location as LocationCurve;
                if (lc == null) continue;

                var line = lc.Curve as Line;
                if (line == null) continue;

                var a = line.GetEndPoint(0);
                var b = line.GetEndPoint(1);
                var v = b - a;
                var flat = new XYZ(v.X, v.Y, 0);
                // Under 1e-9 ft in plan means the pipe is vertical or degenerate.
                if (flat.GetLength() < 1e-9) continue;
                var dirXY = flat.Normalize();

                // Average height of the two ends, compared by IsSameHatAxis.
                double midZ = 0.5 * (a.Z + b.Z);

                dict[p.Id.IntegerValue] = new PipeGeomInfo
                {
                    IdInt = p.Id.IntegerValue,
                    DirXY = dirXY,
                    MidZ = midZ,
                    P0 = a,
                    P1 = b,
                    FullLength = v.GetLength()
                };
            }
            return dict;
        }

        /// <summary>
        /// True when mid-heights differ by at most 1 mm and plan directions are within
        /// AxisDirTolDeg either way. Plan position is not compared, so two parallel pipes at the
        /// same height return true.
        /// </summary>
        private static bool IsSameHatAxis(PipeGeomInfo a, PipeGeomInfo b)
        {
            if (a == null || b == null) return false;

            // 1 mm in feet.
            double ptTolFt = FtPerMm;
            if (Math.Abs(a.MidZ - b.MidZ) > ptTolFt) return false;

            var da = a.DirXY;
            var db = b.DirXY;
            if (da.GetLength() < 1e-9 || db.GetLength() < 1e-9) return false;

            da = da.Normalize();
            db = db.Normalize();

            double dot = da.DotProduct(db);
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            // The absolute dot folds opposite directions together: a dot of −1 gives 0°.
            double angleDeg = Math.Acos(Math.Abs(dot)) * 180.0 / Math.PI;

            return angleDeg <= AxisDirTolDeg;
        }

        /// <summary>
        /// Enumerates the connectors of an MEP curve or family instance whose origin can be read.
        /// For family instances, spatially duplicate connectors (within 0.1 mm) are skipped.
        /// </summary>
        private static IEnumerable<Connector> SafeConnectorsOf(Element e)
        {
            // MEPCurve: Pipe, Duct, CableTray, Conduit
            if (e is MEPCurve mec)
            {
                // A missing connector manager ends the sequence without yielding anything.
                var cm = mec.ConnectorManager;
                if (cm == null)
                    yield break;

                // Connectors of MEP curves are not checked for duplicate positions.
                foreach (Connector c in cm.Connectors)
                {
                    if (c == null) continue;
                    // ONLY return connectors with a readable origin
                    if (!IsPhysicalConnector(c)) continue;
                    yield return c;
                }
            }

            // FamilyInstance: fittings, accessories, etc.
            else if (e is FamilyInstance fi)
            {
                ConnectorManager cm = null;

                if (fi.MEPModel is MechanicalFitting mf && mf.ConnectorManager != null)
                    cm = mf.ConnectorManager;
                else if (fi.MEPModel?.ConnectorManager != null)
                    cm = fi.MEPModel.ConnectorManager;

                if (cm == null)
                    yield break;

                // Origins already yielded, checked linearly for near-duplicates.
                var seenOrigins = new List<XYZ>();
                foreach (Connector c in cm.Connectors)
                {
                    if (c == null) continue;
                    // ONLY return connectors with a readable origin
                    if (!IsPhysicalConnector(c)) continue;

                    XYZ p;
                    try { p = c.Origin; }
                    catch { continue; } // invalid connector - skip without yield

                    // FtPerMm / 10 is 0.1 mm; a connector that close to one already yielded is
                    // skipped.
                    bool dup = seenOrigins.Any(o => o.DistanceTo(p) < FtPerMm / 10.0);
                    if (dup) continue;

                    seenOrigins.Add(p);
                    yield return c;
                }
            }
        }

        /// <summary>
        /// True only when reading Origin does not throw, so callers can read Origin afterwards with
        /// one less failure case.
        /// </summary>
        private static bool IsPhysicalConnector(Connector c)
        {
            try { _ = c.Origin; return true; }
            catch { return false; }
        }

        // ========================= CONNECTOR NODE GRAPH BUILDER =========================

        private static bool IsElbow(Element e)
        {
            // True only for a family instance whose MEPModel is a MechanicalFitting with PartType
            // Elbow.
            return (e as FamilyInstance)?.MEPModel is MechanicalFitting mf && mf.PartType == PartType.Elbow;
        }

        private static bool IsCap(Element e)
        {
            // Same test as IsElbow, for PartType Cap.
            return (e as FamilyInstance)?.MEPModel is MechanicalFitting mf && mf.PartType == PartType.Cap;
        }

        /// <summary>
        /// One graph node per distinct (owner element, connector id) pair, with its origin and the
        /// owner's type flags computed once when the node is added.
        /// </summary>
        private class ConnNode
        {
            /// <summary>
            /// Equals the node's index in _nodes, so node ids and list positions are
            /// interchangeable.
            /// </summary>
            public int Id;
            public Element Owner;
            public ElementId OwnerId;
            public Connector Conn;
            public XYZ P;
            public bool IsPipe;
            public bool IsElbow;
            public bool IsCap;
            public bool IsTeeOrCross;
            /// <summary>
            /// Indices of connected nodes, filled from a deduplicated edge set so each link is
            /// listed once on each side.
            /// </summary>
            public List<int> Neigh = new List<int>();
        }

        /// <summary>
        /// One walked path: NodeIds in walk order and the edges that were traversed.
        /// </summary>
        private class RunSeg
        {
            public List<int> NodeIds = new List<int>();
            public List<Tuple<int, int>> Edges = new List<Tuple<int, int>>();
        }

        /// <summary>
        /// Shared between BuildConnectorGraph and the walk; rebuilt from scratch on every build.
        /// </summary>
        private static List<ConnNode> _nodes;
        /// <summary>
        /// Keyed by (smaller index, larger index). Only the key's presence matters.
        /// </summary>
        private static Dictionary<(int, int), bool> _edgeVisited = new Dictionary<(int, int), bool>();

        private static void BuildConnectorGraph(Document doc, List<Element> hostElements)
        {
            // Both statics are reset, so visit marks from a previous build never leak into a new
            // graph.
            _nodes = new List<ConnNode>();
            _edgeVisited = new Dictionary<(int, int), bool>();
            var indexOf = new Dictionary<string, int>();
            int nextId = 0;

            // 1. Create nodes for all connectors
            int AddNode(Element own, Connector conn)
            {
                // Returns -1 for a missing owner or connector, and callers treat -1 as "skip".
                if (own == null || conn == null) return -1;
                
                // Skip connectors whose origin cannot be read
                if (!IsPhysicalConnector(conn)) return -1;
                
                // The key combines the element's UniqueId (or its integer id) with the connector
                // id, for example "uid:2", so the second pass gets back the same index instead of
                // creating a duplicate node.
                string uid = own.UniqueId ?? own.Id.IntegerValue.ToString();
                string key = uid + ":" + conn.Id;

                if (indexOf.TryGetValue(key, out int existingId)) return existingId;

                // Double-check valid connector before accessing Origin
                XYZ p;
                // Origin is read inside a guard because a connector can still fail here after the
                // earlier check.
                try { p = conn.Origin; }
                catch { return -1; }

                var node = new ConnNode
                {
                    Id = nextId++,
                    Owner = own,
                    OwnerId = own.Id,
                    Conn = conn,
                    P = p,
                    IsPipe = own is Pipe,
                    IsElbow = IsElbow(own),
                    IsCap = IsCap(own),
                    IsTeeOrCross = IsTeeOrCross(own)
                };

                _nodes.Add(node);
                indexOf[key] = node.Id;
                return node.Id;
            }

            // First: create all nodes
            foreach (var e in hostElements)
            {
                foreach (var c in SafeConnectorsOf(e))
                {
                    // First pass: a node for every readable connector of every host element.
                    AddNode(e, c);
                }
            }

            // 2. Build edges using standard physical connections (Revit connectors only)
            for (int i = 0; i < _nodes.Count; i++) _nodes[i].Id = i;

            // Single source of truth: only use physical Revit connector connections
            // AllRefs is the Revit API method to find connected connectors
            var edges = new HashSet<(int, int)>();
            // Second pass: AddNode now returns existing indices, and each connector's AllRefs
            // supplies the edges.
            foreach (var e in hostElements)
            {
                foreach (var c in SafeConnectorsOf(e))
                {
                    int i = AddNode(e, c);
                    if (i < 0) continue;

                    // Query Revit for physically connected elements
                    ConnectorSet allRefs = null;
                    // A connector whose AllRefs cannot be read adds no edges.
                    try
                    {
                        allRefs = c.AllRefs;
                    }
                    catch
                    {
                        continue;
                    }

                    if (allRefs == null) continue;

                    foreach (Connector other in allRefs)
                    {
                        if (other == null) continue;

                        // Verify connectors are at same location
                        XYZ cOrigin, otherOrigin;
                        try
                        {
                            cOrigin = c.Origin;
                            otherOrigin = other.Origin;
                        }
                        catch
                        {
                            continue;
                        }

                        // Linked connectors must also lie within 2 mm of each other to count.
                        if (!SamePoint(cOrigin, otherOrigin))
                            continue;

                        Element oOwn = other.Owner;
                        if (oOwn == null) continue;
                        // Only links within the same document become edges.
                        if (!e.Document.Equals(oOwn.Document)) continue; // Must exist in same doc
                        // The far end must be a pipe or pipe fitting. AddNode on it can add nodes
                        // for elements outside hostElements, so the graph may extend past the
                        // input list.
                        if (!(oOwn is Pipe || (oOwn.Category != null && oOwn.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting))) continue;

                        int j = AddNode(oOwn, other);
                        if (j >= 0 && i != j)
                        {
                            // Ordered key so the two directions of one link collapse into one
                            // edge.
                            var key = i < j ? (i, j) : (j, i);
                            if (!edges.Contains(key)) edges.Add(key);
                        }
                    }
                }
            }

            // 3. Build adjacency list from physical connections only
            foreach (var e in edges)
            {
                // Each edge is recorded on both nodes, keeping adjacency symmetric.
                int a = e.Item1, b = e.Item2;
                if (a < 0 || b < 0 || a >= _nodes.Count || b >= _nodes.Count) continue;
                _nodes[a].Neigh.Add(b);
                _nodes[b].Neigh.Add(a);
            }
        }

        /// <summary>
        /// Order-independent: IsEdgeVisited(3, 7) and IsEdgeVisited(7, 3) test the same key.
        /// </summary>
        private static bool IsEdgeVisited(int a, int b)
        {
            var key = (Math.Min(a, b), Math.Max(a, b));
            return _edgeVisited.ContainsKey(key);
        }

        private static List<RunSeg> ExtractRunsFromConnectorGraph()
        {
            // Walks start only at pipe nodes; each not-yet-visited edge leaving one starts a new
            // walk.
            var runs = new List<RunSeg>();

            if (_nodes == null || _nodes.Count == 0)
                return runs;

            for (int i = 0; i < _nodes.Count; i++)
            {
                var n = _nodes[i];
                if (!n.IsPipe) continue;

                foreach (var nb in n.Neigh.Distinct())
                {
                    // Each unordered pipe-line edge is expanded at most once.
                    if (IsEdgeVisited(i, nb)) continue;

                    // WalkPath marks the edges it takes, so later seeds skip them.
                    var seg = WalkPath(i, nb);
                    // Walks that never got past their first node are discarded.
                    if (seg.NodeIds.Count >= 2)
                        runs.Add(seg);
                }
            }

            return runs;
        }

        /// <summary>
        /// Follows edges from startNodeId while each step is an unvisited edge of non-zero plan
        /// length, within AxisDirTolDeg of the first step's plan direction and within ZTolDeg of
        /// horizontal. It stops after a pipe node next to an elbow, cap or mechanical equipment,
        /// and at branches continues along the best-aligned edge.
        /// </summary>
        private static RunSeg WalkPath(int startNodeId, int nextNodeId)
        {
            var seg = new RunSeg();
            int prev = startNodeId;
            int curr = nextNodeId;

            // Standard Revit connection logic - Walk through directly connected graph edges

            seg.NodeIds.Add(prev);

            XYZ dirXYSeed = null;
            bool gotSeed = false;

            while (true)
            {
                // The edge is marked before any of the checks below, so an edge that fails them is
                // still consumed and cannot seed a later walk.
                if (IsEdgeVisited(prev, curr)) break;
                MarkEdgeVisited(prev, curr);
                seg.Edges.Add(Tuple.Create(prev, curr));

                var prevNode = _nodes[prev];
                var currNode = _nodes[curr];

                var pv = currNode.P - prevNode.P;
                double pvLen = pv.GetLength();
                // A zero-length step ends the walk before curr is added.
                if (pvLen < 1e-9) break;

                var pvFlat = new XYZ(pv.X, pv.Y, 0);
                // A purely vertical step has no plan direction and ends the walk.
                if (pvFlat.GetLength() < 1e-9) break;
                var pvDirXY = pvFlat.Normalize();

                // The first accepted step fixes the direction every later step is compared with.
                if (!gotSeed)
                {
                    dirXYSeed = pvDirXY;
                    gotSeed = true;
                }
                else
                {
                    double dot = dirXYSeed.DotProduct(pvDirXY);
                    dot = Math.Max(-1.0, Math.Min(1.0, dot));
                    // The absolute dot lets the path run either way along the axis.
                    double angleDeg = Math.Acos(Math.Abs(dot)) * 180.0 / Math.PI;
                    if (angleDeg > AxisDirTolDeg) break;
                }

                // Slope test: asin(dz / length). Example: dz = 0.01 ft over 1 ft gives 0.573°,
                // within ZTolDeg; dz = 0.011 ft gives 0.630° and stops the walk.
                double dz = Math.Abs(pv.Z);
                double zDeg = Math.Asin(Math.Min(1.0, dz / pvLen)) * 180.0 / Math.PI;
                if (zDeg > ZTolDeg) break;

                // curr joins the path only after passing all step checks.
                seg.NodeIds.Add(curr);

                // A pipe node with any elbow, cap or mechanical-equipment neighbour closes the
                // path, with that pipe node still included.
                bool hasFittingClosure = false;
                if (currNode.IsPipe)
                {
                    foreach (var neigh in currNode.Neigh.Distinct())
                    {
                        var n = _nodes[neigh];
                        if (n.IsElbow || n.IsCap)
                        {
                            hasFittingClosure = true;
                            break;
                        }
                        // Check if neighbor is mechanical equipment by Category
                        if (n.Owner?.Category != null && n.Owner.Category.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment)
                        {
                            hasFittingClosure = true;
                            break;
                        }
                    }
                }
                if (hasFittingClosure) break;

                // Candidates exclude the node just left and any edge already walked.
                var nextNeighbors = currNode.Neigh
                    .Distinct()
                    .Where(x => x >= 0 && x < _nodes.Count && x != prev)
                    .Where(x => !IsEdgeVisited(curr, x))
                    .ToList();

                if (nextNeighbors.Count == 0) break;

                int best = -1;
                // A single candidate is taken without an angle check here; its angle is checked at
                // the top of the next iteration.
                if (nextNeighbors.Count == 1)
                    best = nextNeighbors[0];
                else
                {
                    // Several candidates: the one closest to the seed direction wins. Example:
                    // branches at 0.4° and 90° → the 0.4° branch, since it is within
                    // AxisDirTolDeg.
                    double bestAngle = double.MaxValue;
                    int bestNext = -1;

                    foreach (var nx in nextNeighbors)
                    {
                        var nextNode = _nodes[nx];
                        var dirN = nextNode.P - currNode.P;
                        var flatN = new XYZ(dirN.X, dirN.Y, 0);
                        // A candidate straight above or below has no plan direction and is
                        // skipped.
                        if (flatN.GetLength() < 1e-9) continue;

                        XYZ dirXYN = flatN.Normalize();
                        double dot = dirXYSeed.DotProduct(dirXYN);
                        dot = Math.Max(-1.0, Math.Min(1.0, dot));
                        double angleDeg = Math.Acos(Math.Abs(dot)) * 180.0 / Math.PI;

                        if (angleDeg < bestAngle)
                        {
                            bestAngle = angleDeg;
                            bestNext = nx;
                        }
                    }

                    // Only follow the best connection if it'd be nearly collinear (radial tolerance)
                    if (bestNext == -1 || bestAngle > AxisDirTolDeg)
                        break;

                    best = bestNext;
                }

                // Moving on makes curr the new prev, so the walk cannot step straight back.
                if (best == -1) break;
                prev = curr;
                curr = best;
            }
            return seg;
        }

        /// <summary>
        /// Null on either side is false; otherwise an inclusive 2 mm test.
        /// </summary>
        private static bool SamePoint(XYZ a, XYZ b)
        {
            if (a == null || b == null) return false;
            return a.DistanceTo(b) <= ConnTolFt;
        }

        /// <summary>
        /// Idempotent; marking an edge twice changes nothing.
        /// </summary>
        private static void MarkEdgeVisited(int a, int b)
        {
            var key = (Math.Min(a, b), Math.Max(a, b));
            if (!_edgeVisited.ContainsKey(key))
                _edgeVisited[key] = true;
        }

        /// <summary>
        /// For each path: collects its distinct pipes, takes the plan direction of its first step,
        /// projects every node onto it, and uses the lowest and highest projections as start and
        /// end. Paths with no pipe, a vertical first step or an extent under MinRunGeomLenFt are
        /// dropped. SystemName is not set.
        /// </summary>
        private static List<MHRun> ConvertRunsToMH(Document doc, List<RunSeg> runs)
        {
            var mhRuns = new List<MHRun>();
            if (runs == null || runs.Count == 0) return mhRuns;

            // Ids count only the runs actually kept, so they have no gaps.
            int runId = 1;
            foreach (var seg in runs)
            {
                if (seg.NodeIds == null || seg.NodeIds.Count < 2) continue;

                // Extract pipes from segment
                var pipeIds = new List<ElementId>();
                var pipeIdSet = new HashSet<int>();
                // Pipe ids follow the walk order, each pipe once even though both of its
                // connectors appear as nodes.
                foreach (int nodeId in seg.NodeIds)
                {
                    var node = _nodes[nodeId];
                    if (node.IsPipe)
                    {
                        int pipeIdInt = node.OwnerId.IntegerValue;
                        if (pipeIdSet.Add(pipeIdInt))
                            pipeIds.Add(node.OwnerId);
                    }
                }

                if (pipeIds.Count == 0) continue; // No pipes in this segment

                // Get geometry from first two nodes
                var p0 = _nodes[seg.NodeIds[0]];
                // Direction comes from the first two nodes, which WalkPath already accepted as a
                // step.
                var p1 = _nodes[seg.NodeIds[1]];
                var v = p1.P - p0.P;
                var flatV = new XYZ(v.X, v.Y, 0);
                // A vertical first step has no plan direction, so the path is skipped.
                if (flatV.GetLength() < 1e-9) continue; // Invalid geometry

                var dirXY = flatV.Normalize();

                // Origin = any valid node on the line
                XYZ origin = p0.P;

                // Calculate ALL projections to find true pipe geometry extent
                // This includes fittings/reducers whose connector centers are outside pipe span
                bool first = false;
                // first starts false, so the first node seeds both extremes.
                double minProj = 0, maxProj = 0;
                XYZ minPoint = null, maxPoint = null;
                ElementId minElemId = ElementId.InvalidElementId;
                ElementId maxElemId = ElementId.InvalidElementId;

                foreach (int nodeIdx in seg.NodeIds)
                {
                    var node = _nodes[nodeIdx];
                    var p = node.P;
                    // Projection is in plan only. Example: origin (0,0), direction (1,0), node at
                    // (5,2) → projection 5.
                    var d = new XYZ(p.X - origin.X, p.Y - origin.Y, 0);
                    double proj = dirXY.DotProduct(d);

                    if (!first)
                    {
                        first = true;
                        minProj = maxProj = proj;
                        minPoint = maxPoint = p;
                        minElemId = maxElemId = node.OwnerId;
                    }
                    else
                    {
                        // Strict comparisons keep the earlier node when two nodes project to the
                        // same value.
                        if (proj < minProj)
                        {
                            minProj = proj;
                            minPoint = p;
                            minElemId = node.OwnerId;
                        }
                        if (proj > maxProj)
                        {
                            maxProj = proj;
                            maxPoint = p;
                            maxElemId = node.OwnerId;
                        }
                    }
                }

                // The distance between the extremes is 3D, compared against the 60 mm minimum.
                if (!first || minPoint.DistanceTo(maxPoint) < MinRunGeomLenFt) continue;

                var run = new MHRun
                {
                    RunId = runId++,
                    StartPoint = minPoint,
                    EndPoint = maxPoint,
                    StartElementId = minElemId,
                    EndElementId = maxElemId,
                    PipeIds = pipeIds
                };

                mhRuns.Add(run);
            }

            return mhRuns;
        }

        // ========================= HAT RUN BUILDER =========================

        private static bool PointsClose(XYZ a, XYZ b)
        {
            // Points are close if they're within the connector tolerance
            return a.DistanceTo(b) <= ConnTolFt;
        }

        /// <summary>
        /// Unlike DirXY this keeps Z; returns null under 1e-9 ft.
        /// </summary>
        private static XYZ DirNormalized(XYZ from, XYZ to)
        {
            var d = to - from;
            if (d.GetLength() < 1e-9) return null;
            return d.Normalize();
        }

        /// <summary>
        /// Expects unit vectors, since the dot is not divided by lengths. Returns 0 for the same
        /// direction and 180 for opposite; a null input gives 180.
        /// </summary>
        private static double AngleDeg(XYZ v1, XYZ v2)
        {
            if (v1 == null || v2 == null) return 180.0;
            double dot = v1.DotProduct(v2);
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            return Math.Acos(dot) * 180.0 / Math.PI;
        }

        /// <summary>
        /// True only for MechanicalFitting part types Tee and Cross.
        /// </summary>
        private static bool IsTeeOrCross(Element e)
        {
            var mf = (e as FamilyInstance)?.MEPModel as MechanicalFitting;
            if (mf == null) return false;
            return mf.PartType == PartType.Tee || mf.PartType == PartType.Cross;
        }

        /// <summary>
        /// Elbows and caps count as terminating; a null fitting does not.
        /// </summary>
        private static bool IsTerminatingFitting(MechanicalFitting mf)
        {
            if (mf == null) return false;
            return mf.PartType == PartType.Elbow || mf.PartType == PartType.Cap;
        }

        /// <summary>
        /// Null becomes an empty list so readers of the store never see null.
        /// </summary>
        private static void UpdateRunStore(List<MHRun> runs)
        {
            MHRunStore.Runs = runs ?? new List<MHRun>();
        }

        /// <summary>
        /// One CSV row per run. Pipe ids are space-separated so they stay in one column. Any
        /// failure inside returns an empty string instead of throwing.
        /// </summary>
        private static string WriteRunsCsv(Document doc, List<MHRun> runs)
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MechanicalHangers", "Logs");
                Directory.CreateDirectory(folder);

                string logPath = Path.Combine(folder, $"MH_NewRuns_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                using (var sw = new StreamWriter(logPath))
                {
                    sw.WriteLine("RunId,PipeCount,StartElemId,EndElemId,StartX,StartY,StartZ,EndX,EndY,EndZ,PipeIds");

                    foreach (var r in runs)
                    {
                        string ids = string.Join(" ", r.PipeIds.Select(id => id.IntegerValue));
                        // Missing points are written as zeros.
                        var s = r.StartPoint ?? XYZ.Zero;
                        var e = r.EndPoint ?? XYZ.Zero;

                        sw.WriteLine(
                            $"{r.RunId},{r.PipeIds?.Count ?? 0},{r.StartElementId?.IntegerValue},{r.EndElementId?.IntegerValue}," +
                            $"{s.X:F3},{s.Y:F3},{s.Z:F3},{e.X:F3},{e.Y:F3},{e.Z:F3},{ids}");
                    }
                }

                return logPath;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Applies the same filters as BuildSystemLinesFromSystemElements, but lines stay in each
        /// element's own document coordinates and Doc is left null.
        /// </summary>
        private static Dictionary<string, List<SystemLine>> BuildSystemLinesFromSysElements(
            Dictionary<string, List<Element>> sysElems)
        {
            var systems = new Dictionary<string, List<SystemLine>>(StringComparer.OrdinalIgnoreCase);
            // A null dictionary gives an empty result.
            if (sysElems == null) return systems;

            foreach (var kvp in sysElems)
            {
                string sysName = kvp.Key ?? "<NO_SYSTEM>";
                var elems = kvp.Value ?? new List<Element>();

                if (!systems.TryGetValue(sysName, out var list))
                {
                    list = new List<SystemLine>();
                    systems[sysName] = list;
                }

                foreach (var e in elems)
                {
                    if (e == null) continue;

                    var cat = e.Category?.Id.IntegerValue ?? -1;
                    if (cat == (int)BuiltInCategory.OST_Sprinklers) continue;

                    bool isPipe = e is Pipe;
                    bool isFitting = cat == (int)BuiltInCategory.OST_PipeFitting;
                    bool isAccessory = cat == (int)BuiltInCategory.OST_PipeAccessory;
                    bool isMechEquipment = cat == (int)BuiltInCategory.OST_MechanicalEquipment;

                    if (!isPipe && !isFitting && !isAccessory && !isMechEquipment)
                        continue;

                    // SKIP ELBOWS - they are ONLY junction markers, never placed for now
                    if (IsElbow(e)) continue;

                    ProduceLinesForElement(sysName, e, list);
                }
            }

            return systems;
        }

        /// <summary>
        /// Empty for anything that is not a MechanicalFitting; part types not listed use the enum
        /// name.
        /// </summary>
        private static string GetFittingKind(Element e)
        {
            var mf = (e as FamilyInstance)?.MEPModel as MechanicalFitting;
            if (mf == null) return "";
            switch (mf.PartType)
            {
                case PartType.Elbow:               return "Elbow";
                case PartType.Tee:                 return "Tee";
                case PartType.Cross:               return "Cross";
                case PartType.Cap:                 return "Cap";
                case PartType.Union:               return "Union";
                case PartType.Transition:          return "Transition";
                default:                           return mf.PartType.ToString();
            }
        }

        /// <summary>
        /// Same filter without the separate sprinkler check. Input is not guarded against null, and
        /// lines are neither transformed nor given a document.
        /// </summary>
        private static Dictionary<string, List<SystemLine>> BuildSystemLinesFromElements(
            Dictionary<string, List<Element>> sysElems)
        {
            var systems = new Dictionary<string, List<SystemLine>>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in sysElems)
            {
                string sysName = kvp.Key ?? "<NO_SYSTEM>";
                var elems = kvp.Value ?? new List<Element>();

                if (!systems.TryGetValue(sysName, out var list))
                {
                    list = new List<SystemLine>();
                    systems[sysName] = list;
                }

                foreach (var e in elems)
                {
                    if (e == null) continue;

                    bool isPipe = e is Pipe;
                    // A null category makes the comparison false rather than throwing.
                    bool isFitting = e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting;
                    bool isAccessory = e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_PipeAccessory;
                    bool isMechEquipment = e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment;

                    if (!isPipe && !isFitting && !isAccessory && !isMechEquipment)
                        continue;

                    // SKIP ELBOWS - they are ONLY junction markers, never placed for now
                    if (IsElbow(e)) continue;

                    ProduceLinesForElement(sysName, e, list);
                }
            }

            return systems;
        }

        /// <summary>
        /// One block per system listing each element with its category, fitting kind for pipe
        /// fittings, and source document title.
        /// </summary>
        private static string WriteSystemElementsLog_Text(Dictionary<string, List<Element>> systems)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MechanicalHangers", "Logs");
            Directory.CreateDirectory(folder);

            var logPath = Path.Combine(folder, $"MH_SystemElements_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            using (var sw = new StreamWriter(logPath))
            {
                foreach (var kvp in systems)
                {
                    string sysName = kvp.Key ?? "<NO_SYSTEM>";
                    var elems = kvp.Value ?? new List<Element>();

                    sw.WriteLine("=== SYSTEM: " + sysName + " ===");
                    sw.WriteLine($"ElemCount: {elems.Count}");
                    sw.WriteLine();

                    int i = 1;
                    foreach (var e in elems)
                    {
                        // Missing category or document is written as an empty string.
                        string cat = e.Category?.Name ?? "";
                        string doc = e.Document?.Title ?? "";
                        string extra = "";
                        if (e.Category != null && 
                            e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting)
                        {
                            string ft = GetFittingKind(e);
                            if (!string.IsNullOrEmpty(ft)) extra = "  FIT: " + ft;
                        }

                        // Numbered from 1 within each system.
                        sw.WriteLine($"[{i}] ELEM: {e.Id.IntegerValue}  CAT: {cat}{extra}  DOC: {doc}");
                        i++;
                    }

                    sw.WriteLine();
                    sw.WriteLine("=== END SYSTEM ===");
                    sw.WriteLine();
                }
            }

            return logPath;
        }

        /// <summary>
        /// First non-blank MEPSystem name among the element's connectors; a connector that throws
        /// is skipped and "" comes back when none give a name.
        /// </summary>
        private static string GetSystemNameFromConnectors(Element e)
        {
            if (e == null) return "";
            foreach (var c in SafeConnectorsOf(e))
            {
                try
                {
                    string n = c?.MEPSystem?.Name;
                    if (!string.IsNullOrWhiteSpace(n)) return n;
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// One block per line with its element, category, fitting part type, distinct connector
        /// positions, endpoints in feet and length in millimetres.
        /// </summary>
        private static string WriteSystemLinesLog_Text(Document doc, Dictionary<string, List<SystemLine>> systems)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MechanicalHangers", "Logs");
            Directory.CreateDirectory(folder);

            var logPath = Path.Combine(folder, $"MH_SystemLines_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            using (var sw = new StreamWriter(logPath))
            {
                foreach (var kvp in systems)
                {
                    string sysName = kvp.Key ?? "<NO_SYSTEM>";
                    var lines = kvp.Value ?? new List<SystemLine>();

                    sw.WriteLine("=== SYSTEM: " + sysName + " ===");
                    sw.WriteLine($"LineCount: {lines.Count}");
                    sw.WriteLine();

                    int idx = 1;
                    foreach (var sl in lines)
                    {
                        // Entries without a line are skipped and take no number.
                        if (sl?.Line == null) continue;
                        var L = sl.Line;
                        var ps = L.GetEndPoint(0);
                        var pe = L.GetEndPoint(1);

                        // The element is looked up in its own document when known, otherwise in
                        // the host.
                        var el = (sl.Doc ?? doc).GetElement(sl.ElementId);
                        string catName = el?.Category?.Name ?? "";

                        int portCount = 0;
                        if (el != null)
                        {
                            // GetConnectorPorts merges connectors within 2 mm, so this counts
                            // distinct connector positions.
                            portCount = GetConnectorPorts(el).Count;
                        }

                        // Feet divided by FtPerMm gives millimetres, for example 1 ft → 304.8.
                        double lenMm = L.Length / FtPerMm;

                        sw.WriteLine($"[{idx}]");
                        string partName = "";
                        if (el is FamilyInstance fi && fi.MEPModel is MechanicalFitting mf)
                        {
                            partName = mf.PartType.ToString();
                        }
                        sw.WriteLine($"ELEM: {sl.ElementId.IntegerValue}  CAT: {catName}  PART: {partName} CONN: {portCount}");
                        sw.WriteLine($"LINE: ({ps.X:F3}, {ps.Y:F3}, {ps.Z:F3}) -> " +
                                     $"({pe.X:F3}, {pe.Y:F3}, {pe.Z:F3})");
                        sw.WriteLine($"LEN_mm: {lenMm:F1}");
                        sw.WriteLine();
                        idx++;
                    }

                    sw.WriteLine("=== END SYSTEM ===");
                    sw.WriteLine();
                }
            }

            return logPath;
        }

        /// <summary>
        /// Builds lines by walking MEPSystem objects in the host and its loaded links. With no
        /// selection every system is taken. Lines stay in their document's coordinates.
        /// </summary>
        private static Dictionary<string, List<SystemLine>> BuildSystemLines(Document hostDoc)
        {
            // Sprinkler ids are collected per document, since element ids differ between host and
            // links.
            HashSet<ElementId> GetSprinklers(Document h) =>
                new FilteredElementCollector(h)
                    .OfCategory(BuiltInCategory.OST_Sprinklers)
                    .WhereElementIsNotElementType()
                    .ToElementIds().ToHashSet();

            var systems = new Dictionary<string, List<SystemLine>>(StringComparer.OrdinalIgnoreCase);
            bool hasSelection = _selectedLower != null && _selectedLower.Count > 0;

            var docs = new List<Document> { hostDoc };
            foreach (var li in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>().ToList())
            {
                // An unloaded link returns null and is skipped.
                var ld = li.GetLinkDocument();
                if (ld != null) docs.Add(ld);
            }

            foreach (var doc in docs)
            {
                var sprinklers = GetSprinklers(doc);

                var allSystems = new FilteredElementCollector(doc)
                    .OfClass(typeof(MEPSystem))
                    .Cast<MEPSystem>()
                    .ToList();

                foreach (var sys in allSystems
                             .Where(sys =>
                             {
                                 // Without a selection the filter accepts every system.
                                 if (!hasSelection) return true;
                                 string nm = (sys.Name ?? "").Trim().ToLowerInvariant();
                                 return _selectedLower.Contains(nm);
                             }))
                {
                    string sysName = sys?.Name ?? "<NO_SYSTEM>";

                    if (!systems.TryGetValue(sysName, out var list))
                    {
                        list = new List<SystemLine>();
                        systems[sysName] = list;
                    }

                    ElementSet elems;
                    // A system whose element set cannot be read is skipped, though its empty entry
                    // has already been added to the dictionary.
                    try { elems = sys.Elements; }
                    catch { continue; }

                    foreach (Element e in elems)
                    {
                        if (e == null) continue;

                        bool isPipe = e is Pipe;
                        bool isFitting = e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting;
                        bool isAccessory = e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_PipeAccessory;
                        bool isMechEquipment = e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment;

                        if (!isPipe && !isFitting && !isAccessory && !isMechEquipment)
                            continue;

                        // Sprinkler instances and elbows contribute no lines.
                        if (sprinklers.Contains(e.Id)) continue;
                        if (IsElbow(e)) continue;

                        ProduceLinesForElement(sysName, e, list);
                    }
                }
            }

            return systems;
        }

        /// <summary>
        /// For each selected MEPSystem, starts from its members in the four element categories,
        /// then expands breadth-first through connectors linked within 2 mm in the same document.
        /// Results from host and links are merged under the trimmed system name, ignoring case.
        /// </summary>
        private static Dictionary<string, List<Element>> CollectSelectedSystemElements(Document hostDoc)
        {
            var result = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            if (_selectedLower == null || _selectedLower.Count == 0) return result;

            var docs = new List<Document> { hostDoc };
            foreach (var li in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)))
            {
                var ld = ((RevitLinkInstance)li).GetLinkDocument();
                if (ld != null) docs.Add(ld);
            }

            foreach (var doc in docs)
            {
                var allElems = new List<Element>();
                allElems.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(Pipe))
                    .WhereElementIsNotElementType()
                    .ToElements());
                allElems.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_PipeFitting)
                    .WhereElementIsNotElementType()
                    .ToElements());
                allElems.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_PipeAccessory)
                    .WhereElementIsNotElementType()
                    .ToElements());
                allElems.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                    .WhereElementIsNotElementType()
                    .ToElements());

                // Map of this document's candidates; only elements found here can join a system.
                var elemMap = allElems.ToDictionary(e => e.Id, e => e);

                var allSystems = new FilteredElementCollector(doc)
                    .OfClass(typeof(MEPSystem))
                    .Cast<MEPSystem>()
                    .Where(sys =>
                    {
                        string nm = (sys.Name ?? "").Trim().ToLowerInvariant();
                        return _selectedLower.Contains(nm);
                    })
                    .ToList();

                foreach (var sys in allSystems)
                {
                    string display = (sys.Name ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(display)) continue;

                    if (!result.TryGetValue(display, out var list))
                    {
                        list = new List<Element>();
                        result[display] = list;
                    }

                    // Pre-seeded with this document's members already listed, so two systems whose
                    // names differ only in case share one member set.
                    var visited = new HashSet<ElementId>(list.Where(el => el.Document.Equals(doc)).Select(el => el.Id));
                    var queue = new Queue<ElementId>();

                    ElementSet systemElements = null;
                    try { systemElements = sys.Elements; } catch { }

                    if (systemElements != null)
                    {
                        foreach (Element e in systemElements)
                        {
                            // System members outside the four categories are not used as starting
                            // points.
                            if (e == null || !elemMap.ContainsKey(e.Id)) continue;
                            if (visited.Add(e.Id))
                                queue.Enqueue(e.Id);
                        }
                    }

                    while (queue.Count > 0)
                    {
                        var id = queue.Dequeue();
                        if (!elemMap.TryGetValue(id, out var e)) continue;

                        foreach (var c in SafeConnectorsOf(e))
                        {
                            ConnectorSet refsSet = null;
                            try { refsSet = c.AllRefs; }
                            catch { refsSet = null; }
                            if (refsSet == null) continue;

                            XYZ cOrigin;
                            try { cOrigin = c.Origin; }
                            catch { continue; }

                            foreach (Connector rc in refsSet)
                            {
                                if (rc == null) continue;

                                var other = rc.Owner;
                                if (other == null) continue;
                                // Expansion stays inside this document and the candidate map.
                                if (!other.Document.Equals(doc)) continue;
                                if (!elemMap.ContainsKey(other.Id)) continue;

                                XYZ rcOrigin;
                                try { rcOrigin = rc.Origin; }
                                catch { continue; }
                                
                                // Linked connectors must lie within 2 mm to count as connected.
                                if (!SamePoint(cOrigin, rcOrigin)) continue;

                                if (visited.Add(other.Id))
                                    queue.Enqueue(other.Id);
                            }
                        }
                    }

                    // This document's entries are replaced by the expanded set, while entries from
                    // other documents are kept.
                    list.RemoveAll(el => el.Document.Equals(doc));
                    foreach (var id in visited)
                        list.Add(elemMap[id]);
                }
            }

            return result;
        }

        /// <summary>
        /// Execute's collection step. Every candidate in the host and loaded links is grouped under
        /// its own trimmed system name when the lower-cased name is selected. There is no
        /// connectivity check, and link elements keep their link coordinates until the line builder
        /// moves them.
        /// </summary>
        private static Dictionary<string, List<Element>> CollectSelectedSystemElementsByName(Document hostDoc)
        {
            var result = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            // With no selection Execute receives an empty dictionary, so no lines, no runs and no
            // preview are made, and MHRunStore.Runs becomes empty.
            if (_selectedLower == null || _selectedLower.Count == 0) return result;

            var docs = new List<Document> { hostDoc };
            foreach (var li in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)))
            {
                var ld = ((RevitLinkInstance)li).GetLinkDocument();
                // Unloaded links have no document and are skipped.
                if (ld != null) docs.Add(ld);
            }

            foreach (var doc in docs)
            {
                var allElems = new List<Element>();

                allElems.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(Pipe))
                    .WhereElementIsNotElementType()
                    .ToElements());
                allElems.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_PipeFitting)
                    .WhereElementIsNotElementType()
                    .ToElements());
                allElems.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_PipeAccessory)
                    .WhereElementIsNotElementType()
                    .ToElements());
                allElems.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                    .WhereElementIsNotElementType()
                    .ToElements());

                foreach (var e in allElems)
                {
                    // GetSystemName returns "" when nothing is found, so such elements are skipped
                    // on the next line.
                    string sysName = (GetSystemName(e) ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(sysName)) continue;

                    string sysNameLower = sysName.ToLowerInvariant();
                    if (!_selectedLower.Contains(sysNameLower)) continue;

                    // Keys ignore case, so "Main" and "MAIN" go under whichever spelling was met
                    // first.
                    if (!result.TryGetValue(sysName, out var list))
                    {
                        list = new List<Element>();
                        result[sysName] = list;
                    }

                    list.Add(e);
                }
            }

            return result;
        }

        /// <summary>
        /// Appends the line or lines standing for one element: a pipe gives the line between its
        /// two End connectors, a tee its most aligned and longest connector pair, a cross up to two
        /// disjoint pairs, another fitting its farthest pair, and a non-fitting family instance its
        /// farthest connector pair. Elbows and caps give nothing.
        /// </summary>
        private static void ProduceLinesForElement(
            string sysName,
            Element e,
            List<SystemLine> list)
        {
            if (e == null) return;

            var pipe = e as Pipe;
            if (pipe != null)
            {
                try
                {
                    var cm = pipe.ConnectorManager;
                    if (cm == null) return;

                    // Only End-type connectors count, and the first two found define the line.
                    var conns = cm.Connectors
                        .Cast<Connector>()
                        .Where(c => c != null && c.ConnectorType == ConnectorType.End)
                        .ToList();

                    // A pipe with fewer than two End connectors adds no line.
                    if (conns.Count < 2) return;

                    var p0 = conns[0].Origin;
                    var p1 = conns[1].Origin;

                    // Coincident connector origins would make an invalid line, so nothing is
                    // added.
                    if (p0.IsAlmostEqualTo(p1)) return;

                    list.Add(new SystemLine
                    {
                        SystemName = sysName,
                        ElementId = e.Id,
                        Line = Line.CreateBound(p0, p1)
                    });
                }
                catch
                {
                    var lc = e.Location as LocationCurve;
                    if (lc?.Curve == null) return;

                    var line0 = lc.Curve as Line;
                    if (line0 == null)
                    {
                        try
                        {
                            var cps = lc.Curve.GetEndPoint(0);
                            var cpe = lc.Curve.GetEndPoint(1);
                            if (!cps.IsAlmostEqualTo(cpe))
                                line0 = Line.CreateBound(cps, cpe);
                        }
                        catch { line0 = null; }
                    }
                    if (line0 == null) return;

                    list.Add(new SystemLine
                    {
                        SystemName = sysName,
                        ElementId = e.Id,
                        Line = line0
                    });
                }
                return;
            }

            var fi = e as FamilyInstance;
            if (fi == null) return;

            // Try MEPModel (MechanicalFitting) first
            var mf = fi.MEPModel as MechanicalFitting;
            if (mf != null)
            {
                // Connectors within 1 mm are merged below.
                double ptTol = FtPerMm;

                var cm0 = mf.ConnectorManager;
                if (cm0 == null) return;

                var allConnsMep = cm0.Connectors
                    .Cast<Connector>()
                    .Where(c => c != null)
                    .ToList();

                // Fittings with fewer than two connectors, elbows and caps add no line.
                if (allConnsMep.Count < 2) return;
                if (mf.PartType == PartType.Elbow) return;
                if (mf.PartType == PartType.Cap) return;

                // Keeps the first connector at each position within 1 mm, preserving the original
                // order.
                List<Connector> safeMep = new List<Connector>();
                foreach (var c in allConnsMep)
                {
                    XYZ origin;
                    try { origin = c.Origin; }
                    catch { continue; }
                    if (!safeMep.Any(u =>
                        {
                            try { return u.Origin.DistanceTo(origin) <= ptTol; }
                            catch { return false; }
                        }))
                        safeMep.Add(c);
                }

                if (safeMep.Count < 2) return;

                // Centroid of the distinct connector origins, which the Project function measures
                // directions from.
                XYZ centroidMEP = XYZ.Zero;
                int mepValid = 0;
                foreach (var c in safeMep)
                {
                    try
                    {
                        centroidMEP = centroidMEP + c.Origin;
                        mepValid++;
                    }
                    catch { continue; }
                }
                if (mepValid > 0) centroidMEP = centroidMEP / mepValid;

                // Plan unit direction from the centroid to a connector, or null when the connector
                // sits on the centroid in plan.
                XYZ Project(Connector c)
                {
                    XYZ dP;
                    try { dP = c.Origin - centroidMEP; }
                    catch { return null; }
                    var vMP = new XYZ(dP.X, dP.Y, 0);
                    if (vMP.IsZeroLength()) return null;
                    return vMP.Normalize();
                }

                // Tee: among pairs whose directions from the centroid have |dot| ≥ 0.7, the
                // highest |dot| × distance wins. Example: ends (−1,0), (1,0), branch (0,1);
                // centroid (0,1/3); end directions give |dot| ≈ 0.80 and distance 2, score 1.6,
                // while the branch pairs give |dot| ≈ 0.32 and are rejected.
                if (mf.PartType == PartType.Tee)
                {
                    var projMEP = safeMep.Select(Project).ToList();

                    double bestScoreMEP = -1;
                    Connector bestAMEP = null, bestBMEP = null;

                    for (int i = 0; i < safeMep.Count; i++)
                    {
                        if (projMEP[i] == null) continue;

                        for (int j = i + 1; j < safeMep.Count; j++)
                        {
                            if (projMEP[j] == null) continue;

                            double dotMEP = Math.Abs(projMEP[i].DotProduct(projMEP[j]));
                            // |dot| below 0.7 means the two directions are more than about 45.6°
                            // from a straight line.
                            if (dotMEP < 0.7) continue;

                            double distMEP;
                            try
                            {
                                distMEP = safeMep[i].Origin.DistanceTo(safeMep[j].Origin);
                            }
                            catch { distMEP = 0; }

                            // Weighting by distance favours the two far-apart run ends over closer
                            // pairs.
                            double scoreMEP = dotMEP * distMEP;
                            if (scoreMEP > bestScoreMEP)
                            {
                                bestScoreMEP = scoreMEP;
                                bestAMEP = safeMep[i];
                                bestBMEP = safeMep[j];
                            }
                        }
                    }

                    // No qualifying pair means no line for this tee.
                    if (bestAMEP == null || bestBMEP == null) return;

                    XYZ pMEP0, pMEP1;
                    try
                    {
                        pMEP0 = bestAMEP.Origin;
                        pMEP1 = bestBMEP.Origin;
                    }
                    catch { return; }

                    if (pMEP0.IsAlmostEqualTo(pMEP1)) return;

                    list.Add(new SystemLine
                    {
                        SystemName = sysName,
                        ElementId = e.Id,
                        Line = Line.CreateBound(pMEP0, pMEP1)
                    });

                    return;
                }
                else if (mf.PartType == PartType.Cross)
                {
                    // Cross: all qualifying pairs are scored like the tee and taken greedily, best
                    // first, up to two pairs sharing no connector. Example: connectors at (±1,0)
                    // and (0,±1) give two pairs of score 2, so two lines are added.
                    var projMEP = safeMep.Select(Project).ToList();

                    var pairsMEP = new List<(int i, int j, double score)>();
                    for (int i = 0; i < safeMep.Count; i++)
                    {
                        if (projMEP[i] == null) continue;
                        for (int j = i + 1; j < safeMep.Count; j++)
                        {
                            if (projMEP[j] == null) continue;
                            double dotMEP = Math.Abs(projMEP[i].DotProduct(projMEP[j]));
                            if (dotMEP < 0.7) continue;

                            double distMEP;
                            try
                            {
                                distMEP = safeMep[i].Origin.DistanceTo(safeMep[j].Origin);
                            }
                            catch { distMEP = 0; }

                            pairsMEP.Add((i, j, dotMEP * distMEP));
                        }
                    }

                    // Ties keep their original pair order because OrderByDescending is stable.
                    var pairsSortedMEP = pairsMEP.OrderByDescending(p => p.score).ToList();
                    var usedMEP = new HashSet<int>();
                    int selectedMEP = 0;

                    foreach (var p in pairsSortedMEP)
                    {
                        if (selectedMEP >= 2) break;
                        // A connector already used by a chosen pair cannot be reused.
                        if (usedMEP.Contains(p.i) || usedMEP.Contains(p.j)) continue;

                        XYZ pA, pB;
                        try
                        {
                            pA = safeMep[p.i].Origin;
                            pB = safeMep[p.j].Origin;
                        }
                        catch { continue; }
                        if (pA.IsAlmostEqualTo(pB)) continue;

                        list.Add(new SystemLine
                        {
                            SystemName = sysName,
                            ElementId = e.Id,
                            Line = Line.CreateBound(pA, pB)
                        });

                        usedMEP.Add(p.i);
                        usedMEP.Add(p.j);
                        selectedMEP++;
                    }

                    return;
                }
                else
                {
                    // Reducer or any other MechanicalFitting: use farthest pair
                    double farMEP = -1;
                    Connector cMEP0 = null, cMEP1 = null;

                    // Any other fitting, such as a reducer: the two farthest-apart connectors
                    // define the line.
                    for (int i = 0; i < safeMep.Count; i++)
                    {
                        for (int j = i + 1; j < safeMep.Count; j++)
                        {
                            XYZ p, q;
                            try
                            {
                                p = safeMep[i].Origin;
                                q = safeMep[j].Origin;
                            }
                            catch { continue; }

                            double d = p.DistanceTo(q);
                            // Strict comparison keeps the first pair found at the greatest
                            // distance.
                            if (d > farMEP)
                            {
                                farMEP = d;
                                cMEP0 = safeMep[i];
                                cMEP1 = safeMep[j];
                            }
                        }
                    }

                    if (cMEP0 == null || cMEP1 == null) return;

                    XYZ pMEPa, pMEPb;
                    try
                    {
                        pMEPa = cMEP0.Origin;
                        pMEPb = cMEP1.Origin;
                    }
                    catch { return; }

                    if (pMEPa.IsAlmostEqualTo(pMEPb)) return;

                    list.Add(new SystemLine
                    {
                        SystemName = sysName,
                        ElementId = e.Id,
                        Line = Line.CreateBound(pMEPa, pMEPb)
                    });
                }

                return;
            }

            // Fallback to direct Connectors (Accessories, equipment, FamilyInstances without MechanicalFitting): use farthest pair
            var connMgr = fi.MEPModel?.ConnectorManager;
            // Family instances without an MEP connector manager produce no line.
            if (connMgr == null) return;

            var allConns = connMgr.Connectors
                .Cast<Connector>()
                .Where(c => c != null)
                .ToList();

            // Connectors are not merged by position here, unlike the fitting route.
            if (allConns.Count < 2) return;

            {
                double far = -1;
                Connector c0 = null, c1 = null;
                for (int i = 0; i < allConns.Count; i++)
                {
                    for (int j = i + 1; j < allConns.Count; j++)
                    {
                        XYZ p, q;
                        try
                        {
                            p = allConns[i].Origin;
                            q = allConns[j].Origin;
                        }
                        catch { continue; }
                        // The farthest pair of all connectors spans the element, as with other
                        // fittings.
                        double d = p.DistanceTo(q);
                        if (d > far)
                        {
                            far = d;
                            c0 = allConns[i];
                            c1 = allConns[j];
                        }
                    }
                }
                if (c0 == null || c1 == null) return;
                XYZ a2, b2;
                try
                {
                    a2 = c0.Origin;
                    b2 = c1.Origin;
                }
                catch { return; }
                // Coincident farthest connectors mean every connector sits at one point; no line.
                if (a2.IsAlmostEqualTo(b2)) return;

                list.Add(new SystemLine
                {
                    SystemName = sysName,
                    ElementId = e.Id,
                    Line = Line.CreateBound(a2, b2)
                });
            }
        }

        // ========================= HELPER: GET CONNECTOR PORTS =========================

        private static List<XYZ> GetConnectorPorts(Element e)
        {
            // Distinct connector origins: positions within 2 mm of one already kept are dropped,
            // on top of the 0.1 mm merging SafeConnectorsOf does for family instances.
            var result = new List<XYZ>();
            if (e == null) return result;

            foreach (var c in SafeConnectorsOf(e))
            {
                if (c == null) continue;
                XYZ origin;
                try { origin = c.Origin; }
                catch { continue; }
                
                bool dup = false;
                foreach (var p in result)
                {
                    if (origin.DistanceTo(p) <= ConnTolFt)
                    {
                        dup = true;
                        break;
                    }
                }
                if (!dup) result.Add(origin);
            }

            return result;
        }
        /// <summary>
        /// Collects all pipes, pipe fittings, pipe accessories and mechanical equipment in the document.
        /// Used for algorithmic physical connectivity.
        /// </summary>
        private static List<Element> CollectAllCandidates(Document doc)
        {
            // Every instance of the four categories in one document, with no system filtering,
            // listed as pipes, fittings, accessories, then equipment.
            var pipes = new FilteredElementCollector(doc)
                .OfClass(typeof(Pipe))
                .WhereElementIsNotElementType()
                .ToElements();

            var fittings = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeFitting)
                .WhereElementIsNotElementType()
                .ToElements();

            var accessories = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeAccessory)
                .WhereElementIsNotElementType()
                .ToElements();

            var equipment = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType()
                .ToElements();

            var all = new List<Element>();
            all.AddRange(pipes);
            all.AddRange(fittings);
            all.AddRange(accessories);
            all.AddRange(equipment);

            return all;
        }

        /// <summary>
        /// Algorithmically collects systems by BFS over connected elements.
        /// Sources: elements whose system name matches selected systems (or IsFireProtection if no selection).
        /// </summary>
        private static Dictionary<string, HashSet<ElementId>> CollectSystemsByPhysicalConnectivity(
            Document doc,
            List<Element> allCandidates)
        {
            // Result keys ignore case; each value is the set of element ids reached by
            // breadth-first expansion from that system's sources.
            var result = new Dictionary<string, HashSet<ElementId>>(StringComparer.OrdinalIgnoreCase);

            var idToElem = allCandidates.ToDictionary(x => x.Id, x => x);
            // With a selection, sources are elements whose system name is selected; without one,
            // fire-protection elements.
            bool hasSelection = _selectedLower != null && _selectedLower.Count > 0;

            // Source elements
            var sourceIds = new List<ElementId>();
            foreach (var e in allCandidates)
            {
                string name = (GetSystemName(e) ?? "").Trim().ToLowerInvariant();
                if (hasSelection && _selectedLower.Contains(name))
                    sourceIds.Add(e.Id);
                else if (!hasSelection && IsFireProtection(e))
                    sourceIds.Add(e.Id);
            }

            // BFS expansion
            foreach (var id in sourceIds)
            {
                if (!idToElem.TryGetValue(id, out var srcElem)) continue;

                // Elements are grouped under their source's own system name, while the expansion
                // adds connected neighbours whatever their system name.
                string sysName = GetSystemName(srcElem) ?? "";
                if (string.IsNullOrWhiteSpace(sysName))
                    sysName = "<NO_SYSTEM>";

                // Sources with the same name share one visited set.
                if (!result.TryGetValue(sysName, out var visited))
                {
                    visited = new HashSet<ElementId>();
                    result[sysName] = visited;
                }

                var queue = new Queue<ElementId>();
                // A source already reached from an earlier source of the same name is not expanded
                // again.
                if (visited.Add(id))
                    queue.Enqueue(id);

                while (queue.Count > 0)
                {
                    var curId = queue.Dequeue();
                    if (!idToElem.TryGetValue(curId, out var cur)) continue;

                    // Each connector's linked connectors are followed when both origins can be
                    // read.
                    foreach (var c in SafeConnectorsOf(cur))
                    {
                        ConnectorSet allRefs = null;
                        try { allRefs = c.AllRefs; }
                        catch { allRefs = null; }
                        if (allRefs == null) continue;

                        XYZ cOrigin;
                        try { cOrigin = c.Origin; }
                        catch { continue; }

                        foreach (Connector other in allRefs)
                        {
                            if (other == null) continue;

                            var otherElem = other.Owner;
                            if (otherElem == null) continue;
                            // Only neighbours in the same document and among the candidates are
                            // followed.
                            if (!otherElem.Document.Equals(doc)) continue;
                            if (!idToElem.ContainsKey(otherElem.Id)) continue;

                            XYZ otherOrigin;
                            try { otherOrigin = other.Origin; }
                            catch { continue; }
                            
                            // Linked connectors must lie within 2 mm to count as connected.
                            if (!SamePoint(cOrigin, otherOrigin)) continue;

                            if (visited.Add(otherElem.Id))
                                queue.Enqueue(otherElem.Id);
                        }
                    }
                }
            }

            return result;
        }

    }
}
