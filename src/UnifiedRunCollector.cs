/*
 * Walks connected MEP elements outward from chosen seed elements in the host model and in linked
 * models. Each piece becomes a straight centerline in host coordinates, and collinear, touching
 * centerlines are then fused into single run lines, each mapped to the pieces it came from. A
 * breadth-first walk over connector references yields raw lines lazily. It follows a neighbor only
 * when a 3D gate finds both centerlines parallel, level-matched, laterally aligned and near
 * enough. Sprinklers are stepped over rather than emitted, and insulation and equipment neighbors
 * are not followed. As the merge step consumes the walk, the walk fills a shared set of walked
 * piece pairs, which the later chaining step reads to widen its gap allowance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MechanicalHangers
{
    /// <summary>
    /// Unified run collector:
    /// - Seed: host'tan ve/veya linklerden secilen elemanlardan BFS.
    /// - Iletim: her dokuman kendi MEPModel/ConnectorManager'i ile gezilir.
    /// - BFS: link elemanlari RLI.GetTotalTransform() ile host koordinatina tasinir.
    /// - Ozel: Sprinkler (OST_Sprinklers / "-2008099") line uretmez; gecisli (bypass) olarak ele alinir.
    ///   Sprinkler'dan sonra gelen nesne, sprinkler yokmus gibi islenir.
    /// - Gate: yon, egim, z, lateral ve bosluk toleranslariyla 3B test.
    /// - Merge: ayni dogrultudaki ve birbirine yakin segmentler tek bir line'a birlestirilir.
    /// </summary>
    public static class UnifiedRunCollector
    {
        /// <summary>
        /// Report of the most recent CollectAndMergeFromSeeds call. It is replaced at the start of
        /// each such call and its counters grow while the result is built. An empty selection in
        /// CollectAndMerge returns before a new report is made, so the previous report stays here.
        /// </summary>
        public static TraceReport LastTrace { get; private set; }

        /// <summary>
        /// Seed olarak kullanilacak secim. Host'tan ise Doc=hostDoc, LinkInstanceId=InvalidElementId,
        /// IsHost=true, ToHost=Transform.Identity. Linkten ise Doc=linkDoc, LinkInstanceId=RLI.Id,
        /// IsHost=false, ToHost=RLI.GetTotalTransform().
        /// </summary>
        public struct Seed
        {
            public Document Doc;
            /// <summary>
            /// Resolved in Doc, so for a link seed this is an id inside the linked document, not a
            /// host id.
            /// </summary>
            public ElementId Id;
            public Transform ToHost;
            public ElementId LinkInstanceId;
            /// <summary>
            /// IsHost and LinkInstanceId are part of the visited key, so an element reached through
            /// two placements of the same link is walked once per placement.
            /// </summary>
            public bool IsHost;
        }

        /// <summary>
        /// Host secimi uzerinden calistiran yol.
        /// </summary>
        public static Dictionary<Line, List<OwnerLocator>> CollectAndMerge(
            UIDocument uiDoc,
            ICollection<ElementId> selectedElementIds,
            Params p)
        {
            // A null UIDocument, or one with no document, is rejected before anything else.
            if (uiDoc == null || uiDoc.Document == null) throw new ArgumentNullException(nameof(uiDoc));
            // A null or empty selection gives an empty result that still compares keys by
            // endpoints, and LastTrace is not touched.
            if (selectedElementIds == null || selectedElementIds.Count == 0)
                return new Dictionary<Line, List<OwnerLocator>>(new LineRefComparer());

            // Every selected id becomes a host seed with the identity transform and no link
            // instance. Select is lazy, so these seeds are built only when the walk enumerates
            // them.
            var seeds = selectedElementIds.Select(id => new Seed
            {
                Doc = uiDoc.Document,
                Id = id,
                ToHost = Transform.Identity,
                LinkInstanceId = ElementId.InvalidElementId,
                IsHost = true
            });

            return CollectAndMergeFromSeeds(uiDoc, seeds, p);
        }

        /// <summary>
        /// Seed'leri dogrudan alir. Host secimi ve/veya link secimleri ayni anda verilebilir.
        /// Her seed'in kendi document'i (host veya link) kendi MEPModel'i ile gezilir; host koordinatina
        /// ToHost transform'u ile tasinarak birbirleriyle birlestirilir.
        /// </summary>
        public static Dictionary<Line, List<OwnerLocator>> CollectAndMergeFromSeeds(
            UIDocument uiDoc,
            IEnumerable<Seed> seeds,
            Params p)
        {
            if (uiDoc == null || uiDoc.Document == null) throw new ArgumentNullException(nameof(uiDoc));
            if (seeds == null) throw new ArgumentNullException(nameof(seeds));

            // The report is published first. The walk below is an iterator, so its counters fill
            // only while BuildMerged enumerates it.
            var trace = new TraceReport();
            LastTrace = trace;

            var hostDoc = uiDoc.Document;
            var bridged = new HashSet<string>(); // gate'ten gecen komsu parca ciftleri (PieceKey|PieceKey)
            // Nothing runs yet at this point. The walk executes inside BuildMerged's first loop,
            // and that loop completes, filling bridged, before BuildMerged's chaining step reads
            // the set.
            var raw = SegmentCollectorWithExpansion(hostDoc, seeds, p, trace, bridged);
            return BuildMerged(hostDoc, raw, p, trace, bridged);
        }

        // ================== Sinif/dokuman yardimcilari ==================

        private static bool IsSprinklerLike(Element e)
        {
            // True only when the element has a category whose id equals the sprinkler built-in
            // category. Null elements and category-less elements give false.
            var cat = e?.Category;
            return cat != null && cat.Id.IntegerValue == (int)BuiltInCategory.OST_Sprinklers;
        }

        private static bool IsInsulationLike(Element e)
        {
            // Only pipe insulation and duct insulation count. Insulation is skipped wherever
            // connectors or neighbors are read.
            var cat = e?.Category;
            if (cat == null) return false;
            int id = cat.Id.IntegerValue;
            return id == (int)BuiltInCategory.OST_PipeInsulations || id == (int)BuiltInCategory.OST_DuctInsulations;
        }

        private static bool IsFabricationLike(Element e)
        {
            // Firenin fabrication API'si farkli surum-bagimli oldugu icin burada isim/family bazli tespit yok.
            return false;
        }

        private static bool IsEquipment(Element e)
        {
            // Mechanical equipment, electrical equipment, and one further category given by its
            // numeric id count as equipment. Equipment emits no centerline and is not followed as
            // a neighbor.
            var bic = GetBuiltInCategory(e);
            if (bic == null) return false;
            return bic == BuiltInCategory.OST_MechanicalEquipment
                || bic == BuiltInCategory.OST_ElectricalEquipment
                || bic == (BuiltInCategory)(-2008234);
        }

        private static bool IsElbow(Element e)
        {
            // Only pipe and duct fittings can be elbows. The test is a substring match on the
            // upper-cased instance name or family name, taking the English word or the other
            // spelling with either form of its I.
            var bic = GetBuiltInCategory(e);
            if (bic == BuiltInCategory.OST_PipeFitting || bic == BuiltInCategory.OST_DuctFitting)
            {
                string name = (e.Name ?? "").ToUpperInvariant();
                string fam = ((e as FamilyInstance)?.Symbol?.Family?.Name ?? "").ToUpperInvariant();
                if (name.Contains("ELBOW") || name.Contains("DİRSEK") || name.Contains("DIRSEK") || fam.Contains("ELBOW") || fam.Contains("DİRSEK") || fam.Contains("DIRSEK")) return true;
            }
            return false;
        }

        private static bool IsSprinkler(Element e)
        {
            var bic = GetBuiltInCategory(e);
            return bic == BuiltInCategory.OST_Sprinklers;
        }

        private static BuiltInCategory? GetBuiltInCategory(Element e)
        {
            // Null when the element or its category is missing. Otherwise the category id is cast
            // straight to the enum, so a non-built-in category yields an unnamed enum value.
            var cat = e?.Category;
            if (cat == null) return null;
            try { return (BuiltInCategory)cat.Id.IntegerValue; } catch { return null; }
        }

        // ================== BFS + OUTPUT ==================

        private static IEnumerable<(Line line, OwnerLocator owner)> SegmentCollectorWithExpansion(
            Document hostDoc,
            IEnumerable<Seed> seedItems,
            Params p,
            TraceReport trace,
            HashSet<string> bridged)
        {
            // Each item carries the document to read the element from and the transform into host
            // coordinates, so one queue can mix host and linked elements.
            var q = new Queue<(Document doc, ElementId elemId, Transform toHost, ElementId linkInstId, bool isHost)>();
            var visited = new HashSet<string>(); // "uid#docTitle#isHost"
            // Counts dequeues against SafetyVisitLimit. When the limit is reached, whatever
            // remains queued is dropped without error.
            int popCount = 0;

            // Seed'leri kendi document'lari ve host'a tasiyan transform'lari ile enqueue et.
            // Host seed'leri Transform.Identity ile gelir; link seed'leri GetTotalTransform ile.
            foreach (var s in seedItems)
            {
                // Seeds that cannot be resolved, or that are insulation, are skipped silently.
                // Repeated seeds collapse through the visited key.
                Element el = s.Doc?.GetElement(s.Id);
                if (el == null) continue;
                if (IsInsulation(el)) continue;
                EnqueueIfNew(q, visited, s.Doc, el, s.ToHost, s.LinkInstanceId, s.IsHost, trace);
            }

            // Stops when the queue empties or after SafetyVisitLimit dequeues (50000 by default).
            while (q.Count > 0 && popCount < p.SafetyVisitLimit)
            {
                popCount++;
                trace.Popped = popCount;

                var (doc, elemId, toHost, linkInstId, isHost) = q.Dequeue();
                Element cur = doc.GetElement(elemId);
                if (cur == null) continue;
                if (IsInsulation(cur)) continue;

                // 1) Centerline/Line uret ve transform et.
                // Equipment ve sprinkler line uretmez; sprinkler icin yine de komsu taramasi yapilir.
                if (!IsEquipment(cur) && !IsSprinkler(cur))
                {
                    // Centerlines come back in the element's own document coordinates. Each one is
                    // mapped to host coordinates with the transform stored on the queue item.
                    var info = TryGetCenterLinesInfo(cur);
                    foreach (var lraw in info.lines)
                    {
                        if (lraw == null) continue;
                        var l = (Line)lraw.CreateTransformed(toHost);
                        trace.RawSegments++;

                        // Each yield hands control to BuildMerged, which stores the segment before
                        // the walk resumes. The locator records element, unique id, document title
                        // and link instance, so a merged line can be traced back.
                        yield return (l, new OwnerLocator
                        {
                            IsHost = isHost,
                            ElementId = cur.Id,
                            UniqueId = cur.UniqueId,
                            DocTitle = doc.Title ?? string.Empty,
                            LinkInstanceId = linkInstId
                        });
                    }

                    // Counts pieces whose connectors coincide or whose multi-connector search
                    // found no axis. Such pieces add no line, but their neighbors are still
                    // explored below.
                    if (info.degenerate) trace.DegenerateLine++;
                }

                // 2) Komsulari topla/ilerlet - bypass destekli
                foreach (var nb in GetNeighborsWithSprinklerBypass(hostDoc, cur, toHost, linkInstId, p.IncludeAcrossLinks, trace))
                {
                    var other = nb.Element;
                    if (other == null) continue;
                    if (IsInsulation(other)) continue;
                    if (IsEquipment(other)) continue; // Equipment connector'u da olsa ilerleme

                    // A sprinkler seed has no centerline, so the gate would reject every neighbor;
                    // its neighbors are therefore taken ungated. For other pieces the gate maps
                    // cur with its own transform and the neighbor with the neighbor's transform.
                    if (!IsSprinkler(cur) && !PassesGate(cur, other, nb.FromToHost, nb.ToHost, p, trace)) continue;
                    string a = PieceKey(cur.UniqueId, linkInstId), b = PieceKey(other.UniqueId, nb.LinkInstanceId);
                    // The pair is stored in both orders, keyed by unique id plus link instance, so
                    // ChainByGapDynamic finds it whichever piece it meets first. It is stored even
                    // when the neighbor was visited before.
                    bridged.Add(a + "|" + b); bridged.Add(b + "|" + a);

                    // Enqueues with the neighbor's own document, transform and link instance.
                    // After a bypass these can differ from cur's.
                    EnqueueIfNew(q, visited, nb.SourceDoc, other, nb.ToHost, nb.LinkInstanceId, nb.IsHost, trace);
                }
            }

            // Runs only after the walk has been fully enumerated. DebugDrawRawLines draws nothing
            // and returns 0, so RawSegmentsDrawn ends at 0.
            if (p.DebugEmitRawLines && trace.RawSegments > 0)
            {
                try { trace.RawSegmentsDrawn = DebugDrawRawLines(hostDoc, null); } catch { }
            }
        }

        // ================== INSULATION SAYILMAZ ==================

        private static bool IsInsulation(Element e) => IsInsulationLike(e);

        // ================== SPRINKLER BYPASS ==================

        private sealed class Neighbor
        {
            /// <summary>
            /// One element reached from another through connectors, possibly across one or two
            /// sprinklers, with the transforms the gate needs for both sides.
            /// </summary>
            public bool IsHost;
            public Document SourceDoc;
            public Element Element;
            public Transform ToHost;          // komsu doc -> host
            public Transform FromToHost;      // kaynak eleman doc -> host
            public ElementId LinkInstanceId;
        }

        /// <summary>
        /// Sprinkler bypass/geçis komşuları.
        /// </summary>
        /// <remarks>
        /// Komşu sprinkler değilse doğrudan döndürülür.
        /// Komşu sprinkler ise kendisi döndürülmez; onun connector'larına bağlı elemanlar döndürülür
        /// (en fazla iki ardışık sprinkler atlanır, başlangıç elemanına geri dönüş yok sayılır).
        /// Gap testi çağıran tarafta PassesGate ile yapılır.
        /// </remarks>
        private static IEnumerable<Neighbor> GetNeighborsWithSprinklerBypass(
    Document hostDoc,
    Element e,
    Transform eToHost,
    ElementId eLinkInstId,
    bool includeAcrossLinks,
    TraceReport trace)
        {
            // A non-sprinkler neighbor is returned as it is. A sprinkler neighbor is replaced by
            // the elements connected beyond it.
            foreach (var t in RawConnectorNeighbors(hostDoc, e, eToHost, eLinkInstId, includeAcrossLinks))
            {
                var other = t.other;
                var toHost = t.toHost;
                var linkInstId = t.linkInstId;
                var isHost = t.isHost;

                // SPRINKLER durumu: sprinkler'in kendisi komsu olarak verilmez,
                // onun uzerinden bagli elemanlara gecilir.
                if (IsSprinkler(other))
                {
                    // Counts every sprinkler stepped over, including the second of two in a row.
                    trace.SprinklerBypassHits++;

                    // Sprinkler'a bağlanan sonraki eleman(lar): sprinkler'ı atla,
                    // asıl nesneyi bulmak için sprinkler'ın diğer connector'larını tara.
                    foreach (var t2 in RawConnectorNeighbors(hostDoc, other, toHost, linkInstId, includeAcrossLinks))
                    {
                        var other2 = t2.other;
                        var toHost2 = t2.toHost;
                        var linkInstId2 = t2.linkInstId;
                        var isHost2 = t2.isHost;

                        // Stepping back through the sprinkler would find e again, so that route is
                        // dropped.
                        if (SameElementRef(other2, e)) continue; // cycle

                        // Sprinkler hala sprinkler ise: bir sonraki seviyeye bak
                        if (IsSprinkler(other2))
                        {
                            trace.SprinklerBypassHits++;
                            // The second sprinkler's connections are read with the transform and
                            // link instance through which that sprinkler was reached.
                            foreach (var t3 in RawConnectorNeighbors(hostDoc, other2, toHost2, linkInstId2, includeAcrossLinks))
                            {
                                var other3 = t3.other;
                                var toHost3 = t3.toHost;
                                var linkInstId3 = t3.linkInstId;
                                var isHost3 = t3.isHost;

                                if (SameElementRef(other3, e)) continue;
                                // Both e and the first sprinkler are dropped here, so only
                                // elements beyond the second sprinkler come back. A third
                                // sprinkler is ignored rather than crossed.
                                if (SameElementRef(other3, other)) continue; // sprinkler cycle
                                if (IsSprinkler(other3)) continue; // yine sprinkler, yok say

                                // FromToHost stays eToHost at every depth, because the gate
                                // compares e itself, not a sprinkler, with the element found.
                                yield return new Neighbor
                                {
                                    IsHost = isHost3,
                                    SourceDoc = other3.Document,
                                    Element = other3,
                                    ToHost = toHost3,
                                    FromToHost = eToHost,
                                    LinkInstanceId = linkInstId3
                                };
                            }

                            continue;
                        }

                        if (other2 != null)
                        {
                            yield return new Neighbor
                            {
                                IsHost = isHost2,
                                SourceDoc = other2.Document,
                                Element = other2,
                                ToHost = toHost2,
                                FromToHost = eToHost,
                                LinkInstanceId = linkInstId2
                            };
                        }
                    }

                    continue;
                }

                // Normal (non-sprinkler) komsu
                if (other != null)
                {
                    yield return new Neighbor
                    {
                        IsHost = isHost,
                        SourceDoc = other.Document,
                        Element = other,
                        ToHost = toHost,
                        FromToHost = eToHost,
                        LinkInstanceId = linkInstId
                    };
                }
            }
        }

        private static bool SameElementRef(Element a, Element b)
        {
            // Null on either side never matches. A match needs the same integer id and an equal
            // document.
            if (a == null || b == null) return false;
            // Birebir ayni element id'si ve ayni doc
            return a.Id.IntegerValue == b.Id.IntegerValue &&
                   a.Document.Equals(b.Document);
        }

        /// <summary>
        /// Bir elemanın bağlantı connector'larından (host ve cross-document link) komşuları üretir.
        /// Insulation atlanır; sprinkler de dönebilir. Çağıran taraf karar verir.
        /// </summary>
        private static IEnumerable<(Element other, Transform toHost, ElementId linkInstId, bool isHost)>
            RawConnectorNeighbors(Document hostDoc, Element e, Transform eToHost, ElementId eLinkInstId, bool includeAcrossLinks)
        {
            // Reads every connector of e, from a family instance's MEP model or from an MEP curve.
            // The owner of each connected reference becomes a candidate unless it is insulation.
            foreach (var c in GetAllConnectors(e))
            {
                var refs = c?.AllRefs;
                if (refs == null) continue;

                foreach (Connector rc in refs)
                {
                    var other = rc?.Owner;
                    if (other == null) continue;
                    if (IsInsulation(other)) continue;

                    var otherDoc = other.Document;

                    // Owners in the host get the identity transform and no link instance. Owners
                    // in linked documents are kept only when includeAcrossLinks is set, and owners
                    // in any other document are dropped.
                    if (otherDoc.Equals(hostDoc))
                    {
                        yield return (other, Transform.Identity, ElementId.InvalidElementId, true);
                    }
                    else if (includeAcrossLinks && otherDoc.IsLinked)
                    {
                        // e ile ayni link dokumanindaki komsu, e'nin link instance'inda kalir
                        var linkInfo = otherDoc.Equals(e.Document) ? new LinkInfo { RliId = eLinkInstId, ToHost = eToHost } : FindLinkInfo(hostDoc, otherDoc);
                        // If no link instance with a loaded document matches the neighbor's
                        // document, there is no transform for it and the neighbor is dropped.
                        if (linkInfo != null)
                        {
                            yield return (other, linkInfo.ToHost, linkInfo.RliId, false);
                        }
                    }
                }
            }
        }

        internal sealed class LinkInfo
        {
            /// <summary>
            /// Id of the link instance in the host, plus the transform taking that link's
            /// coordinates into host coordinates.
            /// </summary>
            public ElementId RliId;
            public Transform ToHost;
        }

        /// <summary>RevitLinkInstance'i linkDoc ile eslestirip GetTotalTransform + Id doner.</summary>
        internal static LinkInfo FindLinkInfo(Document hostDoc, Document linkDoc)
        {
            // Scans the host's link instances and returns the first one whose loaded document
            // equals linkDoc, or null if none does. A model linked several times resolves to that
            // first placement.
            var rlis = new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance));
            foreach (RevitLinkInstance rli in rlis)
            {
                var ld = rli.GetLinkDocument();
                if (ld != null && ld.Equals(linkDoc))
                {
                    return new LinkInfo { RliId = rli.Id, ToHost = rli.GetTotalTransform() };
                }
            }
            return null;
        }

        private static bool PassesGate(Element a, Element b, Transform aToHost, Transform bToHost, Params p, TraceReport trace)
        {
            // Ham (untransformed) line'lar + degenerate bilgisi
            var infoA = TryGetCenterLinesInfo(a);
            var infoB = TryGetCenterLinesInfo(b);

            var linesA = infoA.lines.Select(l => (Line)l.CreateTransformed(aToHost)).ToList();
            var linesB = infoB.lines.Select(l => (Line)l.CreateTransformed(bToHost)).ToList();

            if (linesA.Count == 0 || linesB.Count == 0)
            {
                trace.DegenerateLine++;
                return false;
            }

            // Any line pair that passes every test admits the neighbor. A failed test bumps its
            // own counter and moves on to the next pair, so one call can add to several counters.
            foreach (var la in linesA)
            {
                foreach (var lb in linesB)
                {
                    var va = NormalizeXY(la.Direction);
                    var vb = NormalizeXY(lb.Direction);
                    // A vertical line has no plan direction and fails here, so a vertical piece is
                    // never admitted by this gate.
                    if (va == null || vb == null) { trace.DegenerateLine++; continue; }

                    // Parallel or antiparallel plan directions within DirTolDeg both pass; the
                    // default is 3 degrees.
                    if (!SameDirection(va, vb, p.DirTolDeg)) { trace.DirFail++; continue; }

                    double lenA = PlanarLength(la);
                    if (lenA < 1e-8) { trace.DegenerateLine++; continue; }
                    double lenB = PlanarLength(lb);
                    if (lenB < 1e-8) { trace.DegenerateLine++; continue; }

                    // Slope is rise per plan length, and b's slope is sign-flipped when b runs the
                    // other way. Example: a from (0,0,0) to (10,0,1) gives 0.1. b from (20,0,2) to
                    // (12,0,1.2) gives -0.8/8 = -0.1, times sign -1, which is also 0.1.
                    double sA = (la.GetEndPoint(1).Z - la.GetEndPoint(0).Z) / lenA;
                    double sB = (lb.GetEndPoint(1).Z - lb.GetEndPoint(0).Z) / lenB * Math.Sign(DotXY(va, vb));
                    if (Math.Abs(sA - sB) > p.SlopeTol) { trace.SlopeFail++; continue; }

                    // Both lines are measured from a's start along a's unit plan direction, so u
                    // is the signed plan distance on one shared axis.
                    var P0 = la.GetEndPoint(0);
                    var T = va;
                    double uA0 = DotXY(la.GetEndPoint(0) - P0, T);
                    double uA1 = DotXY(la.GetEndPoint(1) - P0, T);
                    double uB0 = DotXY(lb.GetEndPoint(0) - P0, T);
                    double uB1 = DotXY(lb.GetEndPoint(1) - P0, T);

                    // Each z is an endpoint's height carried back to u = 0 along a's slope, so
                    // lines on one sloped axis give equal values. In the example above, uA0 = 0,
                    // uA1 = 10, uB0 = 20 and uB1 = 12 all yield 0.
                    double zA0 = la.GetEndPoint(0).Z - sA * uA0;
                    double zA1 = la.GetEndPoint(1).Z - sA * uA1;
                    double zB0 = lb.GetEndPoint(0).Z - sA * uB0;
                    double zB1 = lb.GetEndPoint(1).Z - sA * uB1;

                    // ZTol defaults to 2 mm, about 0.00656 ft. Start is compared with start and
                    // end with end.
                    if (Math.Abs(zA0 - zB0) > p.ZTol || Math.Abs(zA1 - zB1) > p.ZTol) { trace.ZFail++; continue; }

                    // Both of b's endpoints must lie within LateralTol (2 mm by default) of the
                    // infinite line through a.
                    if (!LateralClose3D(la, lb, p.LateralTol)) { trace.LateralFail++; continue; }

                    // The allowance grows with the real 3D separation. For a nearest-endpoint gap
                    // of 0.5 ft it is 0.5 + 0.000328 = 0.500328 ft; for touching ends it falls
                    // back to GapTol, about 0.0328 ft by default.
                    double gapDyn = Math.Max(NearestEndpointGap(la, lb) + MmToFt(0.1), p.GapTol);
                    if (!ContiguousAlongUWithDynamicGap(la, lb, P0, T, gapDyn)) { trace.GapFail++; continue; }

                    return true;
                }
            }

            return false;
        }

        // ================== CENTERLINE ==================

        private static (List<Line> lines, bool degenerate) TryGetCenterLinesInfo(Element e)
        {
            // Returns at most one line. The flag reports a piece whose connector positions gave no
            // usable axis.
            var lines = new List<Line>();
            bool degenerate = false;

            // Null elements, insulation, sprinklers and equipment give no line and no degenerate
            // flag.
            if (e == null || IsInsulation(e) || IsSprinkler(e)) return (lines, degenerate);
            // Equipment asla centerline uretmez.
            if (IsEquipment(e)) return (lines, degenerate);

            // An element located by a straight line returns that line unchanged, in its own
            // document's coordinates. Other location curves fall through to the connector search.
            var lc = e.Location as LocationCurve;
            if (lc != null && lc.Curve is Line l0)
            {
                lines.Add(l0);
                return (lines, degenerate);
            }

            var cs = GetAllConnectors(e).ToList();
            // Fewer than two connectors gives no line, and the piece is not flagged as degenerate.
            if (cs.Count < 2) return (lines, degenerate);

            // With two connectors the line runs between their origins. An elbow gives nothing and
            // is not flagged, while coincident origins are flagged.
            if (cs.Count == 2)
            {
                // Elbow (dirsek) icin sahte ki-cizgi uretme.
                // Elbow'un iki connector'u ayrı noktalarda olsa bile, asıl akiş gerçek
                // pipe/duct segmentlerinden gelir ve merge/gate onları birleştirir.
                if (!IsElbow(e))
                {
                    var p0 = cs[0].Origin; var p1 = cs[1].Origin;
                    if (!p0.IsAlmostEqualTo(p1))
                        lines.Add(Line.CreateBound(p0, p1));
                    else
                        degenerate = true;
                }
                return (lines, degenerate);
            }

            // With three or more connectors, each pair is scored by how closely another connector
            // sits on its axis; the lowest score wins and ties go to the longer pair. Example tee
            // at (-1,0), (1,0), (0,1): every pair scores 45 degrees. The tie goes to (-1,0)-(1,0),
            // length 2 against √2, which is the straight-through run.
            double bestScore = double.MaxValue;
            double bestLen = 0;
            XYZ bp0 = null, bp1 = null;

            for (int i = 0; i < cs.Count; i++)
            {
                var A = cs[i].Origin;
                for (int j = i + 1; j < cs.Count; j++)
                {
                    var B = cs[j].Origin;
                    var d = B - A;
                    double len = d.GetLength();
                    // Pairs closer than 1 mm (about 0.00328 ft) and vertical pairs are not
                    // candidates.
                    if (len < MmToFt(1)) continue;

                    var u = NormalizeXY(d);
                    if (u == null) continue;

                    // Starts at 180 and keeps the smallest plan deviation of any other connector
                    // from the pair's axis, folded so that 170 degrees counts as 10. Connectors
                    // lying exactly at A are skipped.
                    double maxDevDeg = 180;
                    for (int k = 0; k < cs.Count; k++)
                    {
                        if (k == i || k == j) continue;
                        var v = NormalizeXY(cs[k].Origin - A);
                        if (v == null) continue;

                        double dev = AngleDeg(v, u);
                        dev = Math.Min(dev, Math.Abs(180 - dev));
                        if (dev < maxDevDeg) maxDevDeg = dev;
                    }

                    double score = maxDevDeg;
                    if (score < bestScore || (Math.Abs(score - bestScore) < 1e-6 && len > bestLen))
                    {
                        bestScore = score; bestLen = len;
                        bp0 = A; bp1 = B;
                    }
                }
            }

            // If no pair qualified, or the chosen points coincide, the piece is flagged degenerate
            // and gives no line.
            if (bp0 != null && bp1 != null && !bp0.IsAlmostEqualTo(bp1))
                lines.Add(Line.CreateBound(bp0, bp1));
            else
                degenerate = true;

            return (lines, degenerate);
        }

        /// <summary>
        /// Yields a line only if no earlier line had the same endpoints in either order, with
        /// closeness judged by IsAlmostEqualTo through EndpointsComparer.
        /// </summary>
        private static IEnumerable<Line> DedupLinesByEndpoints(IEnumerable<Line> lines)
        {
            var set = new HashSet<(XYZ p0, XYZ p1)>(new EndpointsComparer());

            foreach (var l in lines)
            {
                var p0 = l.GetEndPoint(0);
                var p1 = l.GetEndPoint(1);
                var key = OrderEndpoints(p0, p1);
                if (set.Add(key)) yield return l;
            }
        }

        /// <summary>
        /// Orders two points by X, then Y, then Z, treating differences under 1e-9 as ties.
        /// Example: (1,2,0) and (1,1,0) come back as (1,1,0), (1,2,0).
        /// </summary>
        internal static (XYZ a, XYZ b) OrderEndpoints(XYZ a, XYZ b)
        {
            if (a.X > b.X || (Math.Abs(a.X - b.X) < 1E-9 && (a.Y > b.Y || (Math.Abs(a.Y - b.Y) < 1E-9 && a.Z > b.Z))))
                return (b, a);
            return (a, b);
        }

        /// <summary>
        /// Gathers connectors from a family instance's MEP model and from an MEP curve's own
        /// manager. Null or insulation elements give an empty list.
        /// </summary>
        private static IList<Connector> GetAllConnectors(Element e)
        {
            var list = new List<Connector>();
            if (e == null) return list;
            if (IsInsulation(e)) return list;

            if (e is FamilyInstance fi)
            {
                var mm = fi.MEPModel;
                if (mm != null && mm.ConnectorManager != null)
                    foreach (Connector c in mm.ConnectorManager.Connectors) list.Add(c);
            }

            if (e is MEPCurve mc && mc.ConnectorManager != null)
                foreach (Connector c in mc.ConnectorManager.Connectors) list.Add(c);

            return list;
        }

        // ================== MATH ==================

        private static XYZ NormalizeXY(XYZ v)
        {
            // Drops Z and scales to unit plan length. Returns null when the plan length is under
            // 1e-12, as for vertical or zero vectors.
            var flat = new XYZ(v.X, v.Y, 0);
            double L = flat.GetLength();
            if (L < 1e-12) return null;
            return flat / L;
        }

        /// <summary>
        /// The dot product is clamped to [-1, 1] so that rounding just outside that range cannot
        /// make Acos return NaN. The result lies between 0 and 180 degrees.
        /// </summary>
        private static double AngleDeg(XYZ a, XYZ b)
        {
            double dot = a.Normalize().DotProduct(b.Normalize());
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            return Math.Acos(dot) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Plan distance between the endpoints. Example: (0,0,0) to (3,4,9) gives 5.
        /// </summary>
        private static double PlanarLength(Line L)
        {
            var p0 = L.GetEndPoint(0);
            var p1 = L.GetEndPoint(1);
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double DotXY(XYZ v, XYZ w) => v.X * w.X + v.Y * w.Y;

        /// <summary>
        /// Expects unit plan vectors. Tests the angle, then the angle against the reversed b.
        /// Example: vectors 178 degrees apart are 2 degrees apart once reversed, so they pass at 3.
        /// </summary>
        private static bool SameDirection(XYZ a, XYZ b, double tolDeg)
        {
            double dot = a.X * b.X + a.Y * b.Y;
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            if (Math.Acos(dot) * (180.0 / Math.PI) <= tolDeg) return true;

            double dotFlip = a.X * (-b.X) + a.Y * (-b.Y);
            dotFlip = Math.Max(-1.0, Math.Min(1.0, dotFlip));
            return Math.Acos(dotFlip) * (180.0 / Math.PI) <= tolDeg;
        }

        private static bool LateralCloseToGroup3D(List<Seg> group, Seg s, double lateralTol)
        {
            // Only the group's first member is the reference, measured as an infinite line. Later
            // members do not widen or shift the test.
            var rep = group[0].L;
            double a = DistanceToLine3D(rep, s.L.GetEndPoint(0));
            double b = DistanceToLine3D(rep, s.L.GetEndPoint(1));
            return a <= lateralTol && b <= lateralTol;
        }

        private static bool LateralClose3D(Line a, Line b, double lateralTol)
        {
            // Both endpoints of b are measured against a, not the other way round, so the result
            // can differ if a and b are swapped.
            double d0 = DistanceToLine3D(a, b.GetEndPoint(0));
            double d1 = DistanceToLine3D(a, b.GetEndPoint(1));
            return d0 <= lateralTol && d1 <= lateralTol;
        }

        private static double DistanceToLine3D(Line L, XYZ P)
        {
            // Distance to the infinite line through L, since t is not clamped. Example: for L from
            // (0,0,0) to (1,0,0), point (5,1,0) gives 1. A zero-length L falls back to plain point
            // distance.
            var A = L.GetEndPoint(0);
            var d = L.GetEndPoint(1) - A;

            double d2 = d.DotProduct(d);
            if (d2 < 1e-12) return (P - A).GetLength();

            double t = (P - A).DotProduct(d) / d2;
            var proj = A + t * d;
            return (P - proj).GetLength();
        }

        private static bool ContiguousAlongUWithDynamicGap(Line a, Line b, XYZ P0, XYZ T, double gapTolDyn)
        {
            // Projects both lines onto axis T from P0 and accepts them if the intervals overlap or
            // are apart by at most the tolerance. Example: [0,10] and [10.02,15] pass with 0.0328
            // because 10.02 ≤ 10.0328.
            double a0 = DotXY(a.GetEndPoint(0) - P0, T);
            double a1 = DotXY(a.GetEndPoint(1) - P0, T);
            double b0 = DotXY(b.GetEndPoint(0) - P0, T);
            double b1 = DotXY(b.GetEndPoint(1) - P0, T);

            double aMin = Math.Min(a0, a1), aMax = Math.Max(a0, a1);
            double bMin = Math.Min(b0, b1), bMax = Math.Max(b0, b1);

            if (bMin <= aMax + gapTolDyn && aMin <= bMax + gapTolDyn) return true;
            return false;
        }

        private static double NearestEndpointGap(Line a, Line b)
        {
            // Smallest 3D distance among the four endpoint pairings.
            var A = new[] { a.GetEndPoint(0), a.GetEndPoint(1) };
            var B = new[] { b.GetEndPoint(0), b.GetEndPoint(1) };

            double best = double.MaxValue;
            foreach (var pA in A)
                foreach (var pB in B)
                    best = Math.Min(best, (pA - pB).GetLength());

            return best;
        }

        private static double MaxZpDelta(List<Seg> group, Seg s)
        {
            // Compares start intercepts with start intercepts and end with end, against every
            // member of the group. An empty group gives 0.
            double m = 0;
            foreach (var x in group)
            {
                m = Math.Max(m, Math.Abs(x.Zp0 - s.Zp0));
                m = Math.Max(m, Math.Abs(x.Zp1 - s.Zp1));
            }
            return m;
        }

        private static void SnapU(List<Seg> ordered, double snapTol)
        {
            // Shifts a segment's U values so that its start matches the previous segment's end
            // when they are within snapTol. Only U moves, never the line. Example: previous end
            // 5.0, start 5.01, SnapTol 0.0164 ft, so U shifts by -0.01.
            if (ordered.Count == 0) return;

            ordered.Sort((a, b) =>
                Math.Min(a.U0, a.U1).CompareTo(Math.Min(b.U0, b.U1)));

            double? lastEndU = null;

            foreach (var s in ordered)
            {
                double u0 = Math.Min(s.U0, s.U1);
                double u1 = Math.Max(s.U0, s.U1);

                if (lastEndU.HasValue && Math.Abs(u0 - lastEndU.Value) <= snapTol)
                {
                    double delta = lastEndU.Value - u0;
                    s.U0 += delta;
                    s.U1 += delta;
                }

                lastEndU = u1;
            }
        }

        /// <summary>
        /// Walks segments in U order and opens a new chain when the next start lies beyond the
        /// covered end by more than the allowance. The allowance widens only for pairs that the
        /// walk actually crossed.
        /// </summary>
        private static List<List<Seg>> ChainByGapDynamic(List<Seg> ordered, double gapTolStatic, HashSet<string> bridged)
        {
            var chains = new List<List<Seg>>();
            if (ordered.Count == 0) return chains;

            var cur = new List<Seg> { ordered[0] };
            // curEnd is the furthest U reached so far, so a short piece lying inside a longer one
            // does not pull the chain's end back.
            double curEnd = Math.Max(cur[0].U0, cur[0].U1);
            var lastL = cur[0].L;

            for (int i = 1; i < ordered.Count; i++)
            {
                var s = ordered[i];
                double u0 = Math.Min(s.U0, s.U1);

                // dinamik bosluk yalnizca yuruyuste birbirine gecilen parcalar icin (ornegin aradaki sprinkler)
                double g = NearestEndpointGap(lastL, s.L);
                // Checks whether the last added piece and the candidate were crossed as neighbors
                // during the walk, using the same key format as the walk.
                var prev = cur[cur.Count - 1].Owner;
                bool walked = bridged.Contains(PieceKey(prev.UniqueId, prev.LinkInstanceId) + "|" + PieceKey(s.Owner.UniqueId, s.Owner.LinkInstanceId));
                // Example: two walked pieces 0.5 ft apart allow 0.500328 ft, so they join.
                // Unwalked, the allowance is 0.0328 ft and a new chain starts.
                double gapTolDyn = walked ? Math.Max(gapTolStatic, g + MmToFt(0.1)) : gapTolStatic;

                if (u0 - curEnd <= gapTolDyn)
                {
                    cur.Add(s);
                    curEnd = Math.Max(curEnd, Math.Max(s.U0, s.U1));
                    lastL = s.L;
                }
                else
                {
                    chains.Add(cur);
                    cur = new List<Seg> { s };
                    curEnd = Math.Max(s.U0, s.U1);
                    lastL = s.L;
                }
            }

            chains.Add(cur);
            return chains;
        }

        /// <summary>
        /// Picks the actual 3D endpoints that have the smallest and largest U in the chain. Returns
        /// null for an empty chain.
        /// </summary>
        private static Tuple<XYZ, XYZ> GetChainEndpoints(List<Seg> chain)
        {
            XYZ minP = null, maxP = null;
            double minU = double.MaxValue, maxU = double.MinValue;

            foreach (var s in chain)
            {
                var p0 = s.L.GetEndPoint(0);
                var p1 = s.L.GetEndPoint(1);

                double u0 = s.U0;
                double u1 = s.U1;

                if (u0 < minU) { minU = u0; minP = p0; }
                if (u1 < minU) { minU = u1; minP = p1; }

                if (u0 > maxU) { maxU = u0; maxP = p0; }
                if (u1 > maxU) { maxU = u1; maxP = p1; }
            }

            if (minP == null || maxP == null) return null;
            return Tuple.Create(minP, maxP);
        }

        private static void EnqueueIfNew(
            Queue<(Document doc, ElementId elemId, Transform toHost, ElementId linkInstId, bool isHost)> q,
            HashSet<string> visited,
            Document d, Element e,
            Transform toHost,
            ElementId linkInstanceId,
            bool isHost,
            TraceReport trace)
        {
            // The key is unique id, document title, and either H or L: plus the link instance id.
            // So one linked element placed twice gives two keys.
            string docTitle = d?.Title ?? string.Empty;
            string uid = e?.UniqueId ?? (e?.Id.IntegerValue.ToString() ?? Guid.NewGuid().ToString("N"));
            string key = uid + "#" + docTitle + "#" + (isHost ? "H" : "L:" + linkInstanceId.IntegerValue);

            if (visited.Add(key))
            {
                // Only the id is queued, and the element is read again from its document when it
                // is dequeued.
                q.Enqueue((d, e.Id, toHost, linkInstanceId, isHost));
                trace.Enqueued++;
                trace.VisitedTotal = visited.Count;
            }
        }

        /// <summary>
        /// Unique id plus link instance id text. OwnerLocator values must carry the same two values
        /// that the walk used, or bridged lookups miss.
        /// </summary>
        private static string PieceKey(string uid, ElementId linkInstId) => uid + "#" + linkInstId;

        /// <summary>
        /// Converts millimetres to feet, Revit's internal length unit, at 304.8 mm per foot.
        /// Example: 10 mm is about 0.0328 ft.
        /// </summary>
        public static double MmToFt(double mm) => mm * (1.0 / 304.8);

        /// <summary>
        /// Gate and merge tolerances: lengths in feet, angles in degrees, slope as rise per plan
        /// length.
        /// </summary>
        public sealed class Params
        {
            public double DirTolDeg = 3.0;
            public double SlopeTol = 1e-4;

            public double ZTol = 0.0;
            public double LateralTol = 0.0;
            public double GapTol = 0.0;

            public double SnapTol = 0.0;

            /// <summary>
            /// When false, connector neighbors in linked documents are not followed.
            /// </summary>
            public bool IncludeAcrossLinks = true;
            public int SafetyVisitLimit = 50000;

            // Debug: ham segment cizimi istegi (su an cizim yapilmaz).
            public bool DebugEmitRawLines = false;

            /// <summary>
            /// Defaults are Z and lateral 2 mm (about 0.00656 ft), gap 10 mm (about 0.0328 ft) and
            /// snap 5 mm (about 0.0164 ft).
            /// </summary>
            public Params()
            {
                ZTol = MmToFt(2);
                LateralTol = MmToFt(2);
                GapTol = MmToFt(10);
                SnapTol = MmToFt(5);
            }
        }

        /// <summary>
        /// Counters filled by the walk, the gate and the merge. DegenerateLine is incremented by
        /// all three, and Chains sums over every bucket.
        /// </summary>
        public sealed class TraceReport
        {
            public int Enqueued;
            public int Popped;
            public int RawSegments;
            public int RawSegmentsDrawn;

            public int DirFail;
            public int SlopeFail;
            public int ZFail;
            public int LateralFail;
            public int GapFail;
            public int DegenerateLine;
            public int SprinklerBypassHits;

            public int VisitedTotal;

            public int Buckets;
            public int Chains;
            public int MergedLines;

            /// <summary>
            /// Multi-line text of all counters, grouped by stage.
            /// </summary>
            public string Summary =>
                $"visited={VisitedTotal} enq={Enqueued} pop={Popped}\n" +
                $"raw={RawSegments} rawDrawn={RawSegmentsDrawn}\n" +
                $"fails: dir={DirFail} slope={SlopeFail} z={ZFail} lat={LateralFail} gap={GapFail} deg={DegenerateLine}\n" +
                $"sprBypass={SprinklerBypassHits}\n" +
                $"buckets={Buckets} chains={Chains} merged={MergedLines}";
        }

        // ================== DEBUG RAW CURVE DRAW ==================
        private static int DebugDrawRawLines(Document doc, IEnumerable<Line> thisCollectorRaw)
        {
            // Ham segment cizimi yapilmaz; cizilen sayisi 0 doner.
            return 0;
        }

        // ================== MERGE ==================

        private static Dictionary<Line, List<OwnerLocator>> BuildMerged(
            Document hostDoc,
            IEnumerable<(Line line, OwnerLocator owner)> raw,
            Params p,
            TraceReport trace,
            HashSet<string> bridged)
        {
            // Turns the raw lines into segments measured along plan axes, groups them into
            // buckets, chains each bucket by gap and emits one line per chain.
            var segs = new List<Seg>();
            XYZ anchorP0 = null;
            XYZ anchorU = null;

            // Enumerating raw is what runs the walk. This loop completes, and bridged is full,
            // before the chaining below starts.
            foreach (var item in raw)
            {
                var l = item.line;
                if (l == null) { trace.DegenerateLine++; continue; }

                // Vertical lines and lines with almost no plan length are dropped and counted as
                // degenerate, so they never appear in the result.
                var v = NormalizeXY(l.Direction.Normalize());
                if (v == null) { trace.DegenerateLine++; continue; }

                double len = PlanarLength(l);
                if (len < 1e-6) { trace.DegenerateLine++; continue; }

                double slope = (l.GetEndPoint(1).Z - l.GetEndPoint(0).Z) / len;

                // The first usable segment's start is the shared origin for the U and Zp values
                // computed here.
                if (anchorP0 == null) anchorP0 = l.GetEndPoint(0);
                if (anchorU == null) anchorU = v;

                var p0 = l.GetEndPoint(0);
                var p1 = l.GetEndPoint(1);

                // U is measured along the segment's own plan direction. Zp is the height carried
                // back to U = 0 along its own slope, which lets the bucket test compare levels.
                double uA0 = DotXY(p0 - anchorP0, v);
                double uA1 = DotXY(p1 - anchorP0, v);

                double zpA0 = p0.Z - slope * uA0;
                double zpA1 = p1.Z - slope * uA1;

                segs.Add(new Seg
                {
                    L = l,
                    Owner = item.owner,
                    Vxy = v,
                    Slope = slope,
                    U0 = uA0,
                    U1 = uA1,
                    Zp0 = zpA0,
                    Zp1 = zpA1
                });
            }

            // First-fit grouping: direction, slope and lateral offset are tested against the
            // bucket's first member, Z against all members. Input order therefore decides which
            // bucket a segment joins.
            var buckets = new List<List<Seg>>();
            foreach (var s in segs)
            {
                bool placed = false;

                foreach (var g in buckets)
                {
                    if (!SameDirection(g[0].Vxy, s.Vxy, p.DirTolDeg)) continue;
                    // The slope sign is flipped for antiparallel segments, matching the gate's
                    // rule.
                    if (Math.Abs(g[0].Slope - s.Slope * Math.Sign(DotXY(g[0].Vxy, s.Vxy))) > p.SlopeTol) continue;
                    if (MaxZpDelta(g, s) > p.ZTol) continue;
                    if (!LateralCloseToGroup3D(g, s, p.LateralTol)) continue;

                    g.Add(s);
                    placed = true;
                    break;
                }

                if (!placed) buckets.Add(new List<Seg> { s });
            }

            trace.Buckets = buckets.Count;

            var merged = new Dictionary<Line, List<OwnerLocator>>(new LineRefComparer());

            foreach (var g in buckets)
            {
                // U is recomputed along the first member's plan direction from its start, so every
                // member of the bucket sits on one axis for ordering and chaining.
                foreach (var s in g) { s.U0 = DotXY(s.L.GetEndPoint(0) - g[0].L.GetEndPoint(0), g[0].Vxy); s.U1 = DotXY(s.L.GetEndPoint(1) - g[0].L.GetEndPoint(0), g[0].Vxy); }
                var ordered = g.OrderBy(x => Math.Min(x.U0, x.U1)).ToList();

                SnapU(ordered, p.SnapTol);

                var chains = ChainByGapDynamic(ordered, p.GapTol, bridged);
                trace.Chains += chains.Count;

                foreach (var chain in chains)
                {
                    var endpoints = GetChainEndpoints(chain);
                    if (endpoints == null) continue;

                    var p0 = endpoints.Item1;
                    var p1 = endpoints.Item2;

                    // Chains whose end points coincide produce no line.
                    if (p0.IsAlmostEqualTo(p1)) continue;

                    var run = Line.CreateBound(p0, p1);
                    var owners = new List<OwnerLocator>(chain.Count);
                    foreach (var s in chain) owners.Add(s.Owner);

                    // A later chain with the same endpoints in either order replaces the earlier
                    // one's owners, because of the comparer.
                    merged[run] = owners;
                    trace.MergedLines++;
                }
            }

            return merged;
        }

        private sealed class Seg
        {
            /// <summary>
            /// Host-coordinate line, its owner, unit plan direction and slope. U is the plan
            /// position of each end and Zp the height carried back to U = 0.
            /// </summary>
            public Line L;
            public OwnerLocator Owner;
            public XYZ Vxy;
            public double Slope;
            public double U0;
            public double U1;
            public double Zp0;
            public double Zp1;
        }

        private sealed class EndpointsComparer : IEqualityComparer<(XYZ a, XYZ b)>
        {
            /// <summary>
            /// Order-insensitive match, with points compared by IsAlmostEqualTo.
            /// </summary>
            public bool Equals((XYZ a, XYZ b) x, (XYZ a, XYZ b) y)
            {
                bool sameOrder = x.a.IsAlmostEqualTo(y.a) && x.b.IsAlmostEqualTo(y.b);
                bool flipOrder = x.a.IsAlmostEqualTo(y.b) && x.b.IsAlmostEqualTo(y.a);
                return sameOrder || flipOrder;
            }

            public int GetHashCode((XYZ a, XYZ b) obj)
            {
                int h1 = obj.a.GetHashCode() ^ obj.b.GetHashCode();
                int h2 = obj.b.GetHashCode() ^ obj.a.GetHashCode();
                return h1 ^ h2;
            }
        }

        private sealed class LineRefComparer : IEqualityComparer<Line>
        {
            /// <summary>
            /// Lines match when their endpoints agree within IsAlmostEqualTo in either order, so a
            /// reversed run finds the same dictionary entry.
            /// </summary>
            public bool Equals(Line x, Line y)
            {
                if (x == null || y == null) return false;
                bool sameOrder = x.GetEndPoint(0).IsAlmostEqualTo(y.GetEndPoint(0)) && x.GetEndPoint(1).IsAlmostEqualTo(y.GetEndPoint(1));
                bool flipOrder = x.GetEndPoint(0).IsAlmostEqualTo(y.GetEndPoint(1)) && x.GetEndPoint(1).IsAlmostEqualTo(y.GetEndPoint(0));
                return sameOrder || flipOrder;
            }

            public int GetHashCode(Line obj)
            {
                var p0 = obj.GetEndPoint(0);
                var p1 = obj.GetEndPoint(1);
                int h1 = p0.GetHashCode() ^ p1.GetHashCode();
                int h2 = p1.GetHashCode() ^ p0.GetHashCode();
                return h1 ^ h2;
            }
        }
    }
}
