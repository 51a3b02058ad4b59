/*
 * Decides whether a hanger placed at a point would collide with model elements, checking its clamp
 * box (horizontal) and its rod box (vertical) separately. CheckClash turns the relative
 * HangerBounds boxes into world outlines and collects elements whose bounding boxes touch a
 * slightly enlarged outline. Each element then passes through exclusion ids, ignored categories, a
 * beam end-zone rule, critical categories and finally a solid boolean intersection.
 * CheckClashWithLinks runs the same test inside every loaded linked document in link coordinates
 * and merges the hits. The ignored-category set is static and mutable, so the public utilities
 * change filtering for all later calls.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MechanicalHangers.HangerGeometry
{
    public static class HangerClashDetector
    {
        private const double Tolerance = 1e-06;

        // Beam uzunluğunun uç bölge oranı
        private const double StructuralFramingEndZoneRatio = 0.1;

        // === PARAMETRİK CHECKER DEĞERLERİ ===
        private static readonly HashSet<BuiltInCategory> IgnoredCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_DuctInsulations,
            BuiltInCategory.OST_Floors,
            (BuiltInCategory)(-2000288),
        };

        /// <summary>
        /// KRİTİK KATEGORİLER - Boundary'ye yakın olsa bile ATLANAMAZ
        /// Bu elemanlar mutlaka clash sayılır
        /// </summary>
        private static readonly HashSet<BuiltInCategory> CriticalCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_PlumbingFixtures,
        };

        /// <summary>
        /// Belirtilen noktada çakışma kontrolü yapar (descriptive API)
        /// </summary>
        /// <param name="doc">Revit dökümanı</param>
        /// <param name="insertionPoint">Aski ekleme noktası</param>
        /// <param name="bounds">Aski bounds bilgisi</param>
        /// <param name="excludeElementIds">Kontrol dışı bırakılacak element ID'leri (yere inenler, ceiling vb.)</param>
        /// <param name="checkHorizontal">Yatay çakışma kontrolü</param>
        /// <param name="checkVertical">Dikey çakışma kontrolü</param>
        /// <param name="pipeDiameterFt">Clash edilecek boru çapı (ft) - family parametresinden (clamp hangi pipe'ı tutacak)</param>
        /// <param name="upperLevelZ">Yukarıdaki level Z (ft) - rod genişliğini doğru belirlemek için</param>
        /// <returns>Çakışma sonucu</returns>
        public static ClashResult CheckClash(
            Document doc,
            XYZ insertionPoint,
            HangerBounds bounds,
            ICollection<ElementId> excludeElementIds = null,
            bool checkHorizontal = true,
            bool checkVertical = true,
            double pipeDiameterFt = 0,
            double upperLevelZ = double.NaN)
        {
            // The result starts with every flag false and empty lists; its DebugInfo list is
            // handed to both private checks, so their log lines all gather here.
            var result = new ClashResult();
            
            // A missing document or point is reported as a clash rather than a pass, so a caller
            // that reads only HasClash will reject the placement.
            if (doc == null || insertionPoint == null)
            {
                result.HasClash = true;
                result.Message = "Document veya insertion point null";
                return result;
            }

            // Invalid bounds also count as a clash and return before any collector runs, so both
            // element lists stay empty and HasHorizontalClash and HasVerticalClash stay false.
            if (bounds == null || !bounds.IsValid)
            {
                result.HasClash = true;
                result.Message = "HangerBounds invalid";
                return result;
            }

            // === YATAY ÇAKIŞMA (Clamp/Mekanizma) ===
            if (checkHorizontal)
            {
                // Ids are appended in collector order with no duplicate removal.
                var horizontalClashes = CheckClampClash(doc, insertionPoint, bounds, excludeElementIds, pipeDiameterFt, result.DebugInfo);
                if (horizontalClashes.Count > 0)
                {
                    result.HasHorizontalClash = true;
                    result.HorizontalClashElements.AddRange(horizontalClashes);
                }
            }

            // === DİKEY ÇAKIŞMA (Ray/Threaded rod) ===
            if (checkVertical)
            {
                // With the default upperLevelZ of NaN, the comparison inside CheckRodClash is
                // false and the rod box keeps the height read from the family bounds.
                var verticalClashes = CheckRodClash(doc, insertionPoint, bounds, excludeElementIds, upperLevelZ, result.DebugInfo);
                if (verticalClashes.Count > 0)
                {
                    result.HasVerticalClash = true;
                    result.VerticalClashElements.AddRange(verticalClashes);
                }
            }

            // If both checks are switched off, nothing is examined and the result reads as no
            // clash.
            result.HasClash = result.HasHorizontalClash || result.HasVerticalClash;
            
            if (result.HasClash)
            {
                var parts = new List<string>();
                if (result.HasHorizontalClash)
                    parts.Add($"Yatay({result.HorizontalClashElements.Count} eleman)");
                if (result.HasVerticalClash)
                    parts.Add($"Dikey({result.VerticalClashElements.Count} eleman)");
                // Example: two clamp hits and one rod hit give "Çakışma: Yatay(2 eleman), Dikey(1
                // eleman)".
                result.Message = $"Çakışma: {string.Join(", ", parts)}";
            }
            else
            {
                result.Message = "Çakışma yok";
            }

            return result;
        }

        /// <summary>
        /// Sadece bool döndüren basit çakışma kontrolü
        /// </summary>
        public static bool HasClash(
            Document doc,
            XYZ insertionPoint,
            HangerBounds bounds,
            ICollection<ElementId> excludeElementIds = null,
            bool checkHorizontal = true,
            bool checkVertical = true)
        {
            // Passes 0 rather than NaN as upperLevelZ, so the rod box is stretched up to Z = 0
            // only when its top lies below zero; linked models are not checked here.
            var result = CheckClash(doc, insertionPoint, bounds, excludeElementIds, checkHorizontal, checkVertical, 0, 0);
            return result.HasClash;
        }

        // =================================================================
        // PRIVATE METHODS
        // =================================================================

        /// <summary>
        /// Clamp bölgesinde çakışma kontrolü (yatay)
        /// DebugInfo ile tüm iç kontroller loglanır
        /// </summary>
        private static List<ElementId> CheckClampClash(
            Document doc, 
            XYZ insertionPoint, 
            HangerBounds bounds, 
            ICollection<ElementId> excludeElementIds,
            double pipeDiameterFt,
            List<string> debugInfo)
        {
            var clashElements = new List<ElementId>();

            // World outline = insertion point + relative clamp min/max; e.g. point (10, 5, 3) ft
            // with clamp min (-0.1, -0.1, -0.2) gives world min (9.9, 4.9, 2.8).
            Outline clampOutline = bounds.GetClampOutlineAtPoint(insertionPoint);
            if (clampOutline == null)
            {
                debugInfo?.Add("        [CLAMP-DBG] clampOutline NULL!");
                return clashElements;
            }

            var mn = clampOutline.MinimumPoint;
            var mx = clampOutline.MaximumPoint;
            // Coordinates are logged in millimetres by multiplying feet by 304.8.
            debugInfo?.Add($"        [CLAMP-DBG] Outline: Min=({mn.X*304.8:F0},{mn.Y*304.8:F0},{mn.Z*304.8:F0}) Max=({mx.X*304.8:F0},{mx.Y*304.8:F0},{mx.Z*304.8:F0}) mm");

            // The collector uses a box grown by 0.01 ft (about 3 mm) on every side so elements
            // that only touch are still collected; the later solid test uses the unexpanded
            // outline, so such near misses can still be rejected there.
            Outline expandedOutline = ExpandOutline(clampOutline, 0.01);

            try
            {
                // Only element instances whose bounding boxes intersect the grown box are visited;
                // type elements are skipped.
                var bboxFilter = new BoundingBoxIntersectsFilter(expandedOutline);
                var collector = new FilteredElementCollector(doc)
                    .WherePasses(bboxFilter)
                    .WhereElementIsNotElementType();

                // These counters feed only the summary log line.
                int totalFound = 0, excluded = 0, ignored = 0;

                // The order of tests matters: a structural framing element is decided by the
                // end-zone rule and never reaches the critical-category or solid tests.
                foreach (Element elem in collector)
                {
                    totalFound++;
                    string catName = elem.Category?.Name ?? "?";

                    // 1. Exclusion kontrolü
                    if (excludeElementIds != null && excludeElementIds.Contains(elem.Id))
                    {
                        excluded++;
                        continue;
                    }

                    // 2. IGNORED CATEGORIES
                    if (ShouldIgnoreElement(elem))
                    {
                        ignored++;
                        continue;
                    }

                    // 3. STRUCTURAL FRAMING (Beam) ÖZEL KONTROL - UÇ BÖLGE KURALI
                    if (IsStructuralFraming(elem))
                    {
                        // The beam info is only logged; the actual decision below recomputes the
                        // same distances in IsInStructuralFramingEndZone.
                        var beamInfo = GetStructuralFramingInfo(elem, insertionPoint);
                        if (beamInfo != null)
                        {
                            debugInfo?.Add($"        [BEAM-DBG] Id={elem.Id.Value}, Length={beamInfo.Length*304.8:F0}mm, Zone={beamInfo.EndZone*304.8:F0}mm, StartDist={beamInfo.DistToStart*304.8:F0}mm, EndDist={beamInfo.DistToEnd*304.8:F0}mm");
                        }

                        // A beam crossed away from its ends is skipped without any solid test, and
                        // here it is not added to the Ignored tally.
                        if (!IsInStructuralFramingEndZone(elem, insertionPoint))
                        {
                            debugInfo?.Add($"        [BEAM-DBG] → CENTER, passable");
                            continue;
                        }
                        
                        debugInfo?.Add($"        [BEAM-DBG] → END ZONE, CLASH!");
                        // A beam end-zone hit is recorded from the bounding-box overlap alone.
                        clashElements.Add(elem.Id);
                        continue;
                    }

                    // 4. CRITICAL CATEGORIES (PipeFitting dahil) - DİREKT CLASH!
                    // Fitting boyutu küçük olduğu için outline veya solid kontrolüne gerek yok
                    if (elem.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting)
                    {
                        // Pipe fittings are only logged here; IsCriticalCategory below is what
                        // records them.
                        debugInfo?.Add($"        [CLAMP-DBG] PipeFitting BULUNDU: Id={elem.Id.Value}, Family={(elem as FamilyInstance)?.Symbol?.Family?.Name ?? "-"}");
                    }

                    // Critical categories are recorded on bounding-box overlap alone, with no
                    // solid check.
                    if (IsCriticalCategory(elem))
                    {
                        debugInfo?.Add($"        [CLAMP-DBG] CRITICAL category, direct clash: Id={elem.Id.Value}, Cat={catName}");
                        clashElements.Add(elem.Id);
                        continue;
                    }

                    // === SOLID-LEVEL DOĞRULAMA ===
                    bool isSolidClash = VerifySolidClash(elem, clampOutline);

                    // Every element that reaches the solid test is logged with its outcome.
                    debugInfo?.Add($"        [CLAMP-DBG] Element Id={elem.Id.Value}, Cat={catName}, SolidClash={isSolidClash}");

                    if (isSolidClash)
                    {
                        clashElements.Add(elem.Id);
                    }
                }

                // Summary line; Clash counts beams, criticals and solid hits together.
                debugInfo?.Add($"        [CLAMP-DBG] Total={totalFound}, Excluded={excluded}, Ignored={ignored}, Clash={clashElements.Count}");
            }
            catch (Exception ex)
            {
                // An exception ends the loop; ids recorded before it are still returned and only
                // the message is logged.
                debugInfo?.Add($"        [CLAMP-DBG] HATA: {ex.Message}");
            }

            return clashElements;
        }

        /// <summary>
        /// Rod bölgesinde çakışma kontrolü (dikey)
        /// DebugInfo ile tüm iç kontroller loglanır
        /// </summary>
        private static List<ElementId> CheckRodClash(
            Document doc, 
            XYZ insertionPoint, 
            HangerBounds bounds, 
            ICollection<ElementId> excludeElementIds,
            double upperLevelZ,
            List<string> debugInfo)
        {
            var clashElements = new List<ElementId>();

            // Null when RodBounds is missing, giving no vertical clashes.
            Outline rodOutline = bounds.GetRodOutlineAtPoint(insertionPoint);
            if (rodOutline == null)
            {
                return clashElements;
            }

            // === UPPER LEVEL'A KADAR UZAT ===
            if (upperLevelZ > rodOutline.MaximumPoint.Z)
            {
                // Only the top is raised; e.g. rod top at 12 ft with upperLevelZ 14 ft makes the
                // box run to 14 ft, while a lower value or NaN leaves it unchanged, so the box
                // never shrinks.
                var extendedMax = new XYZ(rodOutline.MaximumPoint.X, rodOutline.MaximumPoint.Y, upperLevelZ);
                rodOutline = new Outline(rodOutline.MinimumPoint, extendedMax);
            }

            var rodMin = rodOutline.MinimumPoint;
            var rodMax = rodOutline.MaximumPoint;
            debugInfo?.Add($"        [ROD-DBG] Outline: Min=({rodMin.X*304.8:F0},{rodMin.Y*304.8:F0},{rodMin.Z*304.8:F0}) Max=({rodMax.X*304.8:F0},{rodMax.Y*304.8:F0},{rodMax.Z*304.8:F0}) mm");

            // Same 0.01 ft growth as the clamp check, applied after the upward extension.
            Outline expandedOutline = ExpandOutline(rodOutline, 0.01);

            int totalFound = 0, excluded = 0, ignored = 0;

            try
            {
                var bboxFilter = new BoundingBoxIntersectsFilter(expandedOutline);
                var collector = new FilteredElementCollector(doc)
                    .WherePasses(bboxFilter)
                    .WhereElementIsNotElementType();

                foreach (Element elem in collector)
                {
                    totalFound++;

                    // 1. Exclusion kontrolü
                    if (excludeElementIds != null && excludeElementIds.Contains(elem.Id))
                    {
                        excluded++;
                        continue;
                    }

                    // 2. IGNORED CATEGORIES
                    if (ShouldIgnoreElement(elem))
                    {
                        // Unlike the clamp check, each ignored element is logged individually.
                        ignored++;
                        string catName = elem.Category?.Name ?? "?";
                        debugInfo?.Add($"        [ROD-DBG] IGNORED: Id={elem.Id.Value}, Cat={catName}");
                        continue;
                    }

                    // 3. STRUCTURAL FRAMING (Beam) ÖZEL KONTROL - UÇ BÖLGE KURALI
                    if (IsStructuralFraming(elem))
                    {
                        var beamInfo = GetStructuralFramingInfo(elem, insertionPoint);
                        if (beamInfo != null)
                        {
                            debugInfo?.Add($"        [ROD-BEAM-DBG] Id={elem.Id.Value}, Length={beamInfo.Length*304.8:F0}mm, Zone={beamInfo.EndZone*304.8:F0}mm, StartDist={beamInfo.DistToStart*304.8:F0}mm, EndDist={beamInfo.DistToEnd*304.8:F0}mm");
                        }

                        if (!IsInStructuralFramingEndZone(elem, insertionPoint))
                        {
                            debugInfo?.Add($"        [ROD-BEAM-DBG] → CENTER, passable");
                            // A beam crossed in its middle is added to the Ignored tally here,
                            // unlike in the clamp check.
                            ignored++;
                            continue;
                        }
                        
                        debugInfo?.Add($"        [ROD-BEAM-DBG] → END ZONE, CLASH!");
                        clashElements.Add(elem.Id);
                        continue;
                    }

                    // 4. CRITICAL CATEGORIES (PipeFitting dahil) - DİREKT CLASH!
                    if (IsCriticalCategory(elem))
                    {
                        string catName = elem.Category?.Name ?? "?";
                        debugInfo?.Add($"        [ROD-DBG] CRITICAL clash: Id={elem.Id.Value}, Cat={catName}");
                        clashElements.Add(elem.Id);
                        continue;
                    }

                    // === SOLID-LEVEL DOĞRULAMA ===
                    bool isSolidClash = VerifySolidClash(elem, rodOutline);

                    if (isSolidClash)
                    {
                        string catName = elem.Category?.Name ?? "?";
                        debugInfo?.Add($"        [ROD-DBG] SOLID clash: Id={elem.Id.Value}, Cat={catName}");
                        clashElements.Add(elem.Id);
                    }
                }
            }
            catch { }

            debugInfo?.Add($"        [ROD-DBG] Total={totalFound}, Excluded={excluded}, Ignored={ignored}, Clash={clashElements.Count}");
            return clashElements;
        }

        /// <summary>
        /// Bu kategori isimleri çakışma sayılmaz.
        /// </summary>
        private static readonly HashSet<string> IgnoredCategoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Center line",
            "Center Line",
            "Centerline",
            "CenterLines"
        };

        /// <summary>
        /// Element ignored categories içinde mi?
        /// Bu kategoriler çakışma sayılmaz.
        /// </summary>
        private static bool ShouldIgnoreElement(Element elem)
        {
            // A null element or one with no category is always ignored and can never clash.
            if (elem == null) return true;
            
            var category = elem.Category;
            if (category == null) return true;

            // Category.Name ile kontrol
            string catName = category.Name;
            // The set compares case-insensitively, so "Center line" and "Center Line" collapse
            // into one entry and spellings such as "CENTERLINE" also match.
            if (!string.IsNullOrEmpty(catName) && IgnoredCategoryNames.Contains(catName))
                return true;

            // The category id is compared as an integer against each enum value in the static set.
            int catId = category.Id.IntegerValue;
            
            foreach (var ignored in IgnoredCategories)
            {
                if (catId == (int)ignored)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Element kritik kategorilerden mi?
        /// Kritik kategoriler mutlaka clash sayılır.
        /// </summary>
        private static bool IsCriticalCategory(Element elem)
        {
            // Returns false for uncategorised elements, though ShouldIgnoreElement has already
            // skipped those.
            if (elem == null) return false;
            
            var category = elem.Category;
            if (category == null) return false;

            int catId = category.Id.IntegerValue;
            
            foreach (var critical in CriticalCategories)
            {
                if (catId == (int)critical)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Element Structural Framing (Beam) mi?
        /// Structural Framing sadece uç bölgelerde clash sayılır.
        /// </summary>
        private static bool IsStructuralFraming(Element elem)
        {
            if (elem?.Category == null) return false;
            // Only the structural framing category gets the end-zone rule; other structural
            // categories go through the normal path.
            return elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralFraming;
        }

        /// <summary>
        /// Structural Framing (Beam) uç bölgesinde mi?
        /// Beam'in ortasını besleyen askılar clash sayılmaz.
        /// </summary>
        /// <param name="elem">Structural Framing element</param>
        /// <param name="point">Askının konumu</param>
        /// <returns>True: Uç bölgede (clash), False: Ortada (clash değil)</returns>
        private static bool IsInStructuralFramingEndZone(Element elem, XYZ point)
        {
            // Missing input counts as end zone, which the callers record as a clash.
            if (elem == null || point == null) return true;

            try
            {
                // Only curve-driven elements are measured; any other location falls through to
                // true below.
                var locationCurve = elem.Location as LocationCurve;
                if (locationCurve != null)
                {
                    var curve = locationCurve.Curve;
                    if (curve == null) return true;

                    var startPoint = curve.GetEndPoint(0);
                    var endPoint = curve.GetEndPoint(1);
                    // Zone size is 10 % of the curve length, measured along the curve, while the
                    // distances below are straight lines to the endpoints.
                    double length = curve.Length;

                    // Uç bölge mesafesi
                    double endZoneDistance = length * StructuralFramingEndZoneRatio;

                    // Elemanın yükseklik seviyesi
                    double height = startPoint.Z;

                    // Askının nokta konumu
                    var pointAtHeight = new XYZ(point.X, point.Y, height);

                    // Start ve End noktaları aynı yükseklikte
                    var startAtHeight = new XYZ(startPoint.X, startPoint.Y, height);
                    // All three points are flattened to the start point's Z, so the distances are
                    // plan distances and the beam's slope or the hanger's height plays no part.
                    var endAtHeight = new XYZ(endPoint.X, endPoint.Y, height);

                    // Start'a olan mesafeler
                    double distToStart = pointAtHeight.DistanceTo(startAtHeight);
                    // Example: a 10 ft beam gives a 1 ft zone; a hanger 0.8 ft from the start is
                    // in the end zone, one 5 ft from both ends is not. A point beside the beam is
                    // measured to the endpoints too.
                    double distToEnd = pointAtHeight.DistanceTo(endAtHeight);

                    // UÇ BÖLGEDE Mİ?
                    return distToStart <= endZoneDistance || distToEnd <= endZoneDistance;
                }

                // Curve bulunamadı, güvenli tarafta kal (clash kabul et)
                return true;
            }
            catch
            {
                // Any geometry exception is treated as end zone, i.e. a clash.
                return true;
            }
        }

        /// <summary>
        /// Structural Framing'in başlangıç ve bitiş mesafelerini döndür
        /// </summary>
        private static StructuralFramingInfo GetStructuralFramingInfo(Element elem, XYZ point)
        {
            // Returns null on any problem; the callers use this only for logging, so a null just
            // drops the log line.
            if (elem == null || point == null) return null;

            try
            {
                var locationCurve = elem.Location as LocationCurve;
                if (locationCurve != null)
                {
                    var curve = locationCurve.Curve;
                    if (curve == null) return null;

                    var startPoint = curve.GetEndPoint(0);
                    var endPoint = curve.GetEndPoint(1);
                    double length = curve.Length;
                    double endZoneDistance = length * StructuralFramingEndZoneRatio;
                    double height = startPoint.Z;

                    var pointAtHeight = new XYZ(point.X, point.Y, height);
                    var startAtHeight = new XYZ(startPoint.X, startPoint.Y, height);
                    var endAtHeight = new XYZ(endPoint.X, endPoint.Y, height);

                    // Values match those IsInStructuralFramingEndZone computes internally, all in
                    // feet.
                    return new StructuralFramingInfo
                    {
                        Length = length,
                        EndZone = endZoneDistance,
                        DistToStart = pointAtHeight.DistanceTo(startAtHeight),
                        DistToEnd = pointAtHeight.DistanceTo(endAtHeight)
                    };
                }
            }
            catch { }

            return null;
        }

        // === YARDIMCI SINIFLAR ===

        /// <summary>
        /// Çakışma kontrol sonucu
        /// </summary>
        public class ClashResult
        {
            /// <summary>
            /// True when either directional flag is set, or when the input or bounds were rejected.
            /// </summary>
            public bool HasClash { get; set; }
            public bool HasHorizontalClash { get; set; }
            public bool HasVerticalClash { get; set; }
            /// <summary>
            /// Holds either a summary of the counts or the reason the check was rejected.
            /// </summary>
            public string Message { get; set; }
            /// <summary>
            /// After CheckClashWithLinks this list can mix host and link ids, so an ElementId alone
            /// does not tell which document it belongs to.
            /// </summary>
            public List<ElementId> HorizontalClashElements { get; set; } = new List<ElementId>();
            public List<ElementId> VerticalClashElements { get; set; } = new List<ElementId>();
            /// <summary>
            /// Log lines from both checks and from every link, in run order.
            /// </summary>
            public List<string> DebugInfo { get; set; } = new List<string>();
        }

        /// <summary>
        /// Distances for the debug log only, in feet.
        /// </summary>
        private class StructuralFramingInfo
        {
            public double Length { get; set; }
            public double EndZone { get; set; }
            public double DistToStart { get; set; }
            public double DistToEnd { get; set; }
        }

        /// <summary>
        /// Outline'ı genişlet (bounding box check için)
        /// </summary>
        private static Outline ExpandOutline(Outline outline, double expansion)
        {
            XYZ expandVec = new XYZ(expansion, expansion, expansion);
            // The same amount is added on all three axes; e.g. min (1, 1, 1) with 0.01 becomes
            // (0.99, 0.99, 0.99).
            return new Outline(outline.MinimumPoint - expandVec, outline.MaximumPoint + expandVec);
        }

        /// <summary>
        /// SOLID-LEVEL DOĞRULAMA: Element bounding box'ı askı outline'ı ile eşleşse bile,
        /// gerçek geometride (solid/boolean) kesişim var mı kontrol eder.
        /// Sadece gerçek geometrik çakışmalar için true döner.
        /// </summary>
        private static bool VerifySolidClash(Element elem, Outline hangerOutline)
        {
            // Null input gives no clash, unlike the other failure paths in this method, which
            // report one.
            if (elem == null || hangerOutline == null)
                return false;

            try
            {
                // Element'ın 3D geometrisini al
                Options geoOptions = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Coarse
                };

                // Coarse detail keeps the number of solids to intersect small; the geometry comes
                // in model coordinates.
                GeometryElement geomElem = elem.get_Geometry(geoOptions);
                // No geometry at all is counted as a clash.
                if (geomElem == null)
                {
                    // Geometri alınamadıysa güvenli tarafta kal
                    return true;
                }

                // Hanger outline'ı solid'e dönüştür
                Solid hangerSolid = CreateSolidFromOutline(hangerOutline);
                // If the box solid cannot be built, the element is counted as a clash.
                if (hangerSolid == null)
                {
                    // Solid oluşturulamadıysa güvenli tarafta kal
                    return true;
                }

                // Element geometrisinde solid ara ve boolean intersection yap
                foreach (Solid elemSolid in geomElem.SelectMany(GetSolidsFromGeometryObject))
                {
                    // Empty or near-empty solids (below 1e-9 cubic feet) are skipped, which drops
                    // curve-only and degenerate parts.
                    if (elemSolid == null || elemSolid.Volume < 1e-9)
                        continue;

                    try
                    {
                        // Boolean intersection ile gerçek kesişimi kontrol et
                        Solid intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                            hangerSolid,
                            elemSolid,
                            BooleanOperationsType.Intersect);

                        // A positive overlap volume is required, so solids that only share a face
                        // or an edge do not clash.
                        if (intersection != null && intersection.Volume > 1e-9)
                        {
                            // The first overlapping solid decides; the rest are not tested.
                            return true; // Gerçek kesişim bulundu
                        }
                    }
                    catch
                    {
                        // Boolean operation başarısız olduysa güvenli tarafta kal
                        return true;
                    }
                }

                // Also reached when the geometry holds no usable solids at all, e.g. only curves
                // or meshes.
                return false; // Gerçek geometrik çakışma yok
            }
            catch
            {
                // Herhangi bir hata varsa güvenli tarafta kal
                return true;
            }
        }

        /// <summary>
        /// GeometryObject'den solid'leri çıkar (GeometryInstance içindeki tüm solid'ler dahil)
        /// </summary>
        private static IEnumerable<Solid> GetSolidsFromGeometryObject(GeometryObject geomObj)
        {
            // Direkt solid
            if (geomObj is Solid solid)
                yield return solid;

            // GeometryInstance içindeki geometri (family types)
            if (geomObj is GeometryInstance geomInstance)
            {
                // Only one nesting level is unpacked; GeometryInstances nested inside this one are
                // not searched for solids.
                GeometryElement instanceGeom = geomInstance.GetInstanceGeometry();
                if (instanceGeom != null)
                {
                    foreach (GeometryObject instObj in instanceGeom)
                    {
                        // Instance solids are filtered by volume here, while top-level solids are
                        // filtered by the caller.
                        if (instObj is Solid instSolid && instSolid.Volume > 1e-9)
                        {
                            yield return instSolid;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Outline'dan solid oluştur
        /// </summary>
        private static Solid CreateSolidFromOutline(Outline outline)
        {
            try
            {
                // The outline is rebuilt as a box: the bottom rectangle at min Z is extruded
                // straight up.
                XYZ min = outline.MinimumPoint;
                XYZ max = outline.MaximumPoint;

                // Box oluştur
                var p0 = new XYZ(min.X, min.Y, min.Z);
                var p1 = new XYZ(max.X, min.Y, min.Z);
                var p2 = new XYZ(max.X, max.Y, min.Z);
                var p3 = new XYZ(min.X, max.Y, min.Z);

                // Bottom face curve loop
                CurveLoop bottomLoop = new CurveLoop();
                // If the outline has zero width in X or Y, building these lines throws, and the
                // catch returns null, which the caller counts as a clash.
                bottomLoop.Append(Line.CreateBound(p0, p1));
                bottomLoop.Append(Line.CreateBound(p1, p2));
                bottomLoop.Append(Line.CreateBound(p2, p3));
                bottomLoop.Append(Line.CreateBound(p3, p0));

                // Extrude
                double height = max.Z - min.Z;
                // Example: min (0, 0, 0) and max (1, 2, 3) give a 1 × 2 ft footprint extruded 3
                // ft; a flat outline is given 0.01 ft of height.
                if (height < 1e-9) // Çok ince
                    height = 0.01; // Minimum yükseklik

                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { bottomLoop },
                    XYZ.BasisZ,
                    height);
            }
            catch
            {
                // Null tells VerifySolidClash to report a clash.
                return null;
            }
        }

        // =================================================================
        // LINK SUPPORT: Check clash for elements in linked models
        // =================================================================

        /// <summary>
        /// Linkli modeller dahil çakışma kontrolü (descriptive API)
        /// Hanger ana modeldedir, linkli model elementleriyle de çakışma kontrol eder.
        /// </summary>
        /// <param name="doc">Ana Revit dökümanı</param>
        /// <param name="insertionPoint">Aski ekleme noktası (ana model koordinatında)</param>
        /// <param name="bounds">Aski bounds bilgisi</param>
        /// <param name="excludeElementIds">Kontrol dışı bırakılacak element ID'leri (yere inenler, ceiling vb.)</param>
        /// <param name="pipeDiameterFt">Clash edilecek boru çapı (ft)</param>
        /// <param name="upperLevelZ">Yukarıdaki level Z (ft) - rod genişliğini doğru belirlemek için</param>
        /// <returns>Çakışma sonucu</returns>
        public static ClashResult CheckClashWithLinks(
            Document doc,
            XYZ insertionPoint,
            HangerBounds bounds,
            ICollection<ElementId> excludeElementIds = null,
            double pipeDiameterFt = 0,
            double upperLevelZ = double.NaN)
        {
            // Ana modelde çakışma kontrolü
            var result = CheckClash(doc, insertionPoint, bounds, excludeElementIds, true, true, pipeDiameterFt, upperLevelZ);
            // The host counts are kept so that the message is rebuilt only if links add hits.
            int hostHorizontal = result.HorizontalClashElements.Count, hostVertical = result.VerticalClashElements.Count;

            // Linkli modelleri kontrol et
            var linkInstances = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            foreach (var linkInstance in linkInstances)
            {
                // A link whose document is not loaded returns null and is skipped.
                var linkDoc = linkInstance.GetLinkDocument();
                if (linkDoc == null) continue;

                // Linkin transform bilgisi
                var linkTransform = linkInstance.GetTotalTransform();

                // Insertion point'i linkin kendi koordinat sistemine dönüştür
                var linkInsertionPoint = linkTransform.Inverse.OfPoint(insertionPoint);

                // Upper level Z'yi de link koordinatına dönüştür
                double linkUpperLevelZ = double.NaN;
                if (!double.IsNaN(upperLevelZ))
                {
                    // The upper level is mapped by transforming a point directly above the
                    // insertion point and keeping only its Z, so it stays correct for links that
                    // are moved vertically.
                    var upperPt = new XYZ(insertionPoint.X, insertionPoint.Y, upperLevelZ);
                    linkUpperLevelZ = linkTransform.Inverse.OfPoint(upperPt).Z;
                }

                // Linkli dökümanda çakışma kontrolü
                var linkResult = CheckClash(linkDoc, linkInsertionPoint, bounds, null, true, true, pipeDiameterFt, linkUpperLevelZ);

                // The host exclusion ids are not passed to the link check because they belong to
                // the host document, so no link element is ever excluded. The relative hanger
                // boxes are applied along the link's own axes after the point is mapped.
                var linkName = linkInstance.Name;
                // One line per loaded link, even when it has no hits.
                result.DebugInfo.Add($"        [LINK-DBG] {linkName}: H={linkResult.HorizontalClashElements.Count}, V={linkResult.VerticalClashElements.Count}");
                if (linkResult.HasHorizontalClash || linkResult.HasVerticalClash)
                {
                    // Detay debug bilgilerini ekle
                    foreach (var dbg in linkResult.DebugInfo)
                    {
                        // Link log lines are trimmed and re-indented under a LINK prefix so they
                        // nest under this link's line.
                        result.DebugInfo.Add($"          [LINK] {dbg.TrimStart()}");
                    }
                }

                if (linkResult.HasHorizontalClash)
                {
                    result.HasHorizontalClash = true;
                    result.HorizontalClashElements.AddRange(linkResult.HorizontalClashElements);
                }

                if (linkResult.HasVerticalClash)
                {
                    result.HasVerticalClash = true;
                    result.VerticalClashElements.AddRange(linkResult.VerticalClashElements);
                }
            }

            // The flag is recomputed from the directional flags after merging.
            result.HasClash = result.HasClash || result.HasHorizontalClash || result.HasVerticalClash;
            // When links add nothing, the host message is kept as it was; otherwise the counts
            // shown include both host and link hits.
            if (result.HorizontalClashElements.Count > hostHorizontal || result.VerticalClashElements.Count > hostVertical)
            {
                var parts = new List<string>();
                if (result.HasHorizontalClash)
                    parts.Add($"Yatay({result.HorizontalClashElements.Count} eleman)");
                if (result.HasVerticalClash)
                    parts.Add($"Dikey({result.VerticalClashElements.Count} eleman)");
                // Uses the same message format as CheckClash.
                result.Message = $"Çakışma: {string.Join(", ", parts)}";
            }
            return result;
        }

        // =================================================================
        // PUBLIC UTILITIES
        // =================================================================

        /// <summary>
        /// IGNORED kategorisine element ekler
        /// </summary>
        public static void AddIgnoredCategory(BuiltInCategory category)
        {
            // The static set is shared, so this affects every later host and link check;
            // name-based ignores are not affected.
            IgnoredCategories.Add(category);
        }

        /// <summary>
        /// IGNORED kategorisinden element çıkarır
        /// </summary>
        public static void RemoveIgnoredCategory(BuiltInCategory category)
        {
            // Removing a category that is not in the set does nothing.
            IgnoredCategories.Remove(category);
        }

        /// <summary>
        /// IGNORED listesini varsayılanlara döndürür
        /// </summary>
        public static void ResetIgnoredCategories()
        {
            // Restores the same four entries as the field initializer.
            IgnoredCategories.Clear();
            IgnoredCategories.Add(BuiltInCategory.OST_PipeInsulations);
            IgnoredCategories.Add(BuiltInCategory.OST_DuctInsulations);
            IgnoredCategories.Add(BuiltInCategory.OST_Floors);
            IgnoredCategories.Add((BuiltInCategory)(-2000288));
        }
    }
}
