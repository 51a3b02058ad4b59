/*
 * Measures a hanger family instance by casting lines through its united solid, and turns the
 * results into a clamp box and a rod box relative to the instance's insertion point. Analyze
 * drives a fixed sequence: it collects and unites the solids, takes an axis-aligned box, runs
 * clamp detection, then rod detection (which needs the clamp's top height), and finally
 * CreateBounds. Both detections sweep rings of vertical rays from the box's XY centre inward,
 * retrying with finer angle steps when fewer than two rays hit. They refine edges by stepping
 * outward until a short vertical probe misses, then shooting a horizontal ray back. Progress text
 * goes to the shared static DebugLog, which Analyze clears at the start of each run, and
 * optionally to a caller's callback. Lengths stay in Revit's internal feet and are multiplied by
 * 304.8 into millimetres only for messages.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace MechanicalHangers.HangerGeometry
{
    /// <summary>
    /// Hanger geometrisinden Clamp ve Rod bounds çıkarır.
    ///
    /// CLAMP ALGORİTMASI:
    ///   1. 5° adımlı (gerekirse 1°'ye kadar küçülen) ray ile circular scan
    ///   2. Top ve bottom scan sonuçlarını karşılaştır
    ///   3. İkisi de başarılıysa ortalamayı kullan
    ///
    /// ROD ALGORİTMASI:
    ///   1. Clamp tespitinden sonra çalışır
    ///   2. 5° adımlı (gerekirse 1°'ye kadar küçülen) ray ile circular scan
    ///   3. Merkeze yakın hit'lerden rod merkezini, X/Y taramasından çapı hesapla
    ///   4. Z ekseni: Clamp.TopZ → Max.Z
    /// </summary>
    public static class HangerGeometryAnalyzer
    {
        /// <summary>
        /// Every call appends here, including the detection helpers through their log parameter;
        /// Analyze clears it first, so it holds only the latest run, and a failed clamp detection
        /// copies the whole text into the returned message.
        /// </summary>
        public static StringBuilder DebugLog { get; } = new StringBuilder();
        
        /// <summary>
        /// Volumes at or below this count as empty, both for extracted solids and for union
        /// results.
        /// </summary>
        private const double Tolerance = 1e-9;
        /// <summary>
        /// Pads the bounding box so scan rays begin and end outside the solid, widens the scan
        /// radius, and sets the half-height of the vertical probe in FindPointOutsideSolid.
        /// </summary>
        private const double Offset = 0.1; // feet - ray başlangıç/bitiş offset

        // Circular scan için sabitler
        private const double AngleStepDegrees = 5;

        /// <summary>
        /// FamilyInstance'dan bounds çıkar
        /// ÖNEMLİ: Önce Clamp tespit edilir, sonra Rod tespit edilir
        /// progressCallback: UI'da gösterilecek progress mesajları için
        /// </summary>
        public static HangerBounds Analyze(FamilyInstance hangerInstance, System.Action<string> progressCallback = null)
        {
            // Stamps each message with the local time, appends it to DebugLog and forwards it to
            // the optional callback, so the UI sees the same lines the log keeps.
            void ReportProgress(string message)
            {
                string timestamped = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
                DebugLog.AppendLine(timestamped);
                progressCallback?.Invoke(timestamped);
            }

            // Clearing happens before the null check, so even a rejected call leaves an empty log
            // rather than the previous run's text.
            DebugLog.Clear();
            
            if (hangerInstance == null)
                return new HangerBounds { IsValid = false, Message = "Instance null" };

            try
            {
                // 1. Solid'leri çıkar
                ReportProgress("Solid'ler çıkarılıyor...");
                // Collects every solid with volume above Tolerance, descending into nested
                // instance geometry.
                var solids = ExtractSolids(hangerInstance);
                ReportProgress($"Solid sayısı: {solids.Count}");

                if (solids.Count == 0)
                    return new HangerBounds { IsValid = false, Message = "Solid bulunamadı" };

                // 2. Solid'leri birleştir
                ReportProgress("Solid'ler birleştiriliyor...");
                // Returns null if any union throws, which lands in the failure branch below.
                var unitedSolid = UniteSolids(solids);
                if (unitedSolid == null || unitedSolid.Volume < Tolerance)
                    return new HangerBounds { IsValid = false, Message = "Solid birleştirme başarısız" };
                // Converts cubic feet to cubic millimetres for display only.
                ReportProgress($"United Volume: {unitedSolid.Volume * 2.83168466e+07:F0} mm³");

                // 3. BoundingBox al
                var bb = unitedSolid.GetBoundingBox();
                if (bb == null)
                    return new HangerBounds { IsValid = false, Message = "BoundingBox alınamadı" };

                // Every later step works from these two corners: the XY centre, the scan radius
                // and the ray heights all derive from them.
                var min = bb.Min;
                var max = bb.Max;

                // Transform uygula (varsa)
                if (bb.Transform != null && !bb.Transform.IsIdentity)
                {
                    min = bb.Transform.OfPoint(bb.Min);
                    max = bb.Transform.OfPoint(bb.Max);
                    // Rebuilds the corners axis by axis so Min is at or below Max on each axis
                    // after the transform; for example transformed X values of 2 and −1 become
                    // Min.X −1 and Max.X 2.
                    double xMin = Math.Min(min.X, max.X);
                    double yMin = Math.Min(min.Y, max.Y);
                    double zMin = Math.Min(min.Z, max.Z);
                    double xMax = Math.Max(min.X, max.X);
                    double yMax = Math.Max(min.Y, max.Y);
                    double zMax = Math.Max(min.Z, max.Z);
                    min = new XYZ(xMin, yMin, zMin);
                    max = new XYZ(xMax, yMax, zMax);
                }

                var solidBounds = new BoundingBoxXYZ { Min = min, Max = max };
                ReportProgress($"BB: ({solidBounds.Min.X*304.8:F1}, {solidBounds.Min.Y*304.8:F1}, {solidBounds.Min.Z*304.8:F1}) -> ({solidBounds.Max.X*304.8:F1}, {solidBounds.Max.Y*304.8:F1}, {solidBounds.Max.Z*304.8:F1}) mm");

                // Insertion point
                var insertionPoint = GetInsertionPoint(hangerInstance);
                // The insertion point is later subtracted from every bound, so the returned boxes
                // are offsets from the instance's location rather than model coordinates.
                ReportProgress($"InsertionPoint: ({insertionPoint.X*304.8:F1}, {insertionPoint.Y*304.8:F1}, {insertionPoint.Z*304.8:F1}) mm");

                // 4. CLAMP TESPİTİ - ÖNCE Clamp Tespit Et
                ReportProgress("CLAMP TESPİTİ BAŞLADI...");
                // Clamp detection must come first: DetectRod reads clamp.TopZ for its lower end,
                // and CreateBounds needs the clamp's width, depth and centre.
                var clampResult = DetectClamp(unitedSolid, solidBounds, DebugLog, progressCallback);
                
                // Only a clamp failure aborts the analysis; the message carries the full debug log
                // for diagnosis.
                if (!clampResult.Found)
                {
                    return new HangerBounds
                    {
                        IsValid = false,
                        Message = $"Clamp tespit edilemedi: {clampResult.Message}\n{DebugLog}"
                    };
                }
                ReportProgress($"CLAMP TAMAMLANDI: {clampResult.Width*304.8:F1}x{clampResult.Depth*304.8:F1}mm");

                // 5. ROD TESPİTİ - SONRA Rod Tespit Et
                ReportProgress("ROD TESPİTİ BAŞLADI...");
                // A missing rod does not end the analysis; CreateBounds substitutes a default rod
                // around the clamp centre.
                var rodResult = DetectRod(unitedSolid, solidBounds, clampResult, DebugLog, progressCallback);
                if (rodResult.Found)
                {
                    ReportProgress($"ROD TAMAMLANDI: Ø{rodResult.Radius*2*304.8:F1}mm");
                }
                else
                {
                    ReportProgress("ROD BULUNAMADI");
                }

                // 6. Bounds oluştur
                ReportProgress("Bounds oluşturuluyor...");
                var result = CreateBounds(clampResult, rodResult, solidBounds, insertionPoint);
                ReportProgress("ANALİZ TAMAMLANDI");
                return result;
            }
            catch (System.Exception ex)
            {
                // Any exception in the steps above becomes an invalid result carrying only the
                // exception message; DebugLog still holds what was reported up to that point.
                return new HangerBounds { IsValid = false, Message = "Analiz hatası: " + ex.Message };
            }
        }

        #region Clamp Detection

        /// <summary>
        /// Width is the refined distance across the farthest pair of scan hits, Depth the span
        /// perpendicular to it, both in feet; TopZ and BottomZ are taken from scan hit heights.
        /// </summary>
        private class ClampDetectionResult
        {
            public bool Found { get; set; }
            public string Message { get; set; }
            public double Width { get; set; }
            public double Depth { get; set; }
            /// <summary>
            /// XY midpoint of the refined width ends; Z is the mean height of the two scan points
            /// that defined the width.
            /// </summary>
            public XYZ CenterPoint { get; set; }
            public double TopZ { get; set; }
            public double BottomZ { get; set; }
        }

        /// <summary>
        /// Clamp tespiti:
        /// 1. Circular scan: Merkezden 360° dönerek hit noktalarını topla
        /// 2. Farthest pair analysis: Maksimum mesafeli çifti bul
        /// 3. Hassas genişlik: Çiftin uçlarını yüzeye yeniden ölç
        /// 4. Ortogonal derinlik: Genişliğe dik yönde ölç
        /// </summary>
        private static ClampDetectionResult DetectClamp(Solid solid, BoundingBoxXYZ bb, StringBuilder log, System.Action<string> progressCallback = null)
        {
            // İç fonksiyon: Progress raporlama
            void Report(string message)
            {
                string timestamped = $"[{DateTime.Now:HH:mm:ss.fff}] CLAMP: {message}";
                log.AppendLine(timestamped);
                progressCallback?.Invoke(timestamped);
            }
            
            var result = new ClampDetectionResult();

            // Merkez hesapla (XY düzleminde)
            double centerX = (bb.Min.X + bb.Max.X) / 2;
            // Scan rings are centred on the bounding box's XY centre, not on the insertion point
            // or the rod.
            double centerY = (bb.Min.Y + bb.Max.Y) / 2;
            
            // Max mesafe (diagonal / 2)
            double maxRadius = new XYZ(bb.Min.X - Offset, bb.Min.Y - Offset, bb.Max.Z).DistanceTo(
                               new XYZ(bb.Max.X + Offset, bb.Max.Y + Offset, bb.Max.Z)) / 2;
            
            // maxRadius above is half the XY diagonal of the box padded by Offset on every side,
            // so the first ring encloses the whole footprint; a 1 × 1 ft box pads to 1.2 × 1.2,
            // giving about 0.849 ft. With a step of 5% of that radius, rings shrink from maxRadius
            // to about zero in 20 passes, well under the 100-pass cap.
            double minRadius = 0.001;
            double radiusStep = maxRadius * 0.05;
            
            Report($"BB Center: ({centerX*304.8:F1}, {centerY*304.8:F1}) mm, MaxRadius: {maxRadius*304.8:F1} mm");

            // Default options; the same instance is reused for every ray and probe in clamp
            // detection.
            var options = new SolidCurveIntersectionOptions();
            
            // === ÜSTTEN TARAMA ===
            Report("=== ÜSTTEN TARAMA ===");
            double topWidth;
            XYZ topP1, topP2;
            List<XYZ> topHits;
            // Rays run downward, so the recorded point on each hit ray is the start of its first
            // intersection segment, on a surface met from above.
            bool topSuccess = PerformCircularScan(solid, bb, options, log, progressCallback, centerX, centerY,
                rayStartZ: bb.Max.Z + Offset,
                rayEndZ: bb.Min.Z - Offset,
                maxRadius, minRadius, radiusStep,
                out topHits, out topP1, out topP2, out topWidth);
            
            // === ALTTAN TARAMA ===
            Report("=== ALTTAN TARAMA ===");
            double bottomWidth;
            XYZ bottomP1, bottomP2;
            List<XYZ> bottomHits;
            // Same ring scan with rays reversed to run upward, so hits land on surfaces met from
            // below; the two passes are independent and each may fail on its own.
            bool bottomSuccess = PerformCircularScan(solid, bb, options, log, progressCallback, centerX, centerY,
                rayStartZ: bb.Min.Z - Offset,
                rayEndZ: bb.Max.Z + Offset,
                maxRadius, minRadius, radiusStep,
                out bottomHits, out bottomP1, out bottomP2, out bottomWidth);
            
            // === KARŞILAŞTIRMA ===
            Report("=== KARŞILAŞTIRMA ===");
            Report($"Üstten: {(topSuccess ? $"{topWidth*304.8:F1}mm" : "BAŞARISIZ")}");
            Report($"Alttan: {(bottomSuccess ? $"{bottomWidth*304.8:F1}mm" : "BAŞARISIZ")}");
            
            // Detection fails only when neither pass finds two hit points.
            if (!topSuccess && !bottomSuccess)
            {
                result.Found = false;
                result.Message = "Her iki yönde de clamp tespit edilemedi";
                return result;
            }
            
            // Hangi sonucu kullanacağımıza karar ver
            double finalWidth;
            XYZ finalP1, finalP2;
            List<XYZ> allHits;
            
            if (topSuccess && bottomSuccess)
            {
                // The 10% check only changes the log line; both passes are averaged either way.
                // For example 100 mm and 108 mm differ by 8 mm, under 10.8 mm, so they count as
                // consistent and average to 104 mm.
                double diff = Math.Abs(topWidth - bottomWidth);
                double maxWidth = Math.Max(topWidth, bottomWidth);
                
                // Eğer fark %10'dan fazlaysa uyarı ver ama devam et
                if (diff > maxWidth * 0.10)
                {
                    Report($"⚠ UYARI: Ölçümler tutarsız! Fark: {diff*304.8:F1}mm");
                }
                else
                {
                    Report($"✓ Ölçümler tutarlı. Fark: {diff*304.8:F1}mm");
                }
                
                // Ortalamasını al
                finalWidth = (topWidth + bottomWidth) / 2;
                // Endpoints come from the top pass when both succeed, and the averaged width is
                // only reported: the stored width comes from the refined edges measured below.
                finalP1 = topP1;  // Üstten gelenleri kullan
                finalP2 = topP2;
                // allHits refers to the same list as topHits, so AddRange extends that list with
                // the bottom points; together they feed TopZ and BottomZ.
                allHits = topHits;
                allHits.AddRange(bottomHits);
                Report($"Ortalama genişlik: {finalWidth*304.8:F1}mm");
            }
            else if (topSuccess)
            {
                finalWidth = topWidth;
                finalP1 = topP1;
                finalP2 = topP2;
                allHits = topHits;
                Report($"Sadece üstten ölçüm kullanılıyor");
            }
            else // sadece bottomSuccess
            {
                finalWidth = bottomWidth;
                finalP1 = bottomP1;
                finalP2 = bottomP2;
                allHits = bottomHits;
                Report($"Sadece alttan ölçüm kullanılıyor");
            }
            
            // === CENTER HESABI ===
            XYZ center = new XYZ(
                (finalP1.X + finalP2.X) / 2,
                (finalP1.Y + finalP2.Y) / 2,
                (finalP1.Z + finalP2.Z) / 2); // Üst ve alt noktaların ortası
            
            // center above is the midpoint of the chosen pair, including their mean Z, which
            // becomes the height of every horizontal probe and ray in the refinement.
            log.AppendLine($"        [CLAMP] Merkez: ({center.X*304.8:F1}, {center.Y*304.8:F1}, {center.Z*304.8:F1}) mm");
            
            // === HASSAS GENİŞLİK ===
            // P1 yönünde dış noktayı bul, geri dönerek yüzeye vur
            XYZ dirToP1 = new XYZ(
                finalP1.X - center.X,
                finalP1.Y - center.Y,
                0).Normalize();
            // Refines each end in two steps: walk outward from the centre toward the scan point
            // until a vertical probe misses the solid, then shoot a horizontal ray back inward at
            // center.Z, whose first hit is the outer face at that height. The direction has Z set
            // to zero so the walk stays level.
            XYZ widthStart1 = FindPointOutsideSolid(solid, center, dirToP1, maxRadius, options);
            XYZ widthP1 = null;
            if (widthStart1 != null)
            {
                widthP1 = FindFirstHit(solid, widthStart1, dirToP1.Negate(), maxRadius * 2, options);
                if (widthP1 != null)
                    log.AppendLine($"        [CLAMP] E1 (hassas): ({widthP1.X*304.8:F1}, {widthP1.Y*304.8:F1}) mm");
            }
            // If either step fails, the raw scan point stands in for the refined end.
            if (widthP1 == null)
                widthP1 = finalP1;
            
            // P2 yönünde dış noktayı bul, geri dönerek yüzeye vur
            XYZ dirToP2 = new XYZ(
                finalP2.X - center.X,
                finalP2.Y - center.Y,
                0).Normalize();
            XYZ widthStart2 = FindPointOutsideSolid(solid, center, dirToP2, maxRadius, options);
            XYZ widthP2 = null;
            if (widthStart2 != null)
            {
                widthP2 = FindFirstHit(solid, widthStart2, dirToP2.Negate(), maxRadius * 2, options);
                if (widthP2 != null)
                    log.AppendLine($"        [CLAMP] E2 (hassas): ({widthP2.X*304.8:F1}, {widthP2.Y*304.8:F1}) mm");
            }
            if (widthP2 == null)
                widthP2 = finalP2;
            
            // Hassas mesafe hesapla (genişlik)
            double preciseWidth = Math.Sqrt(
                Math.Pow(widthP1.X - widthP2.X, 2) + 
                Math.Pow(widthP1.Y - widthP2.Y, 2));
            // Width is measured in XY only; any Z difference between the two ends is ignored.
            log.AppendLine($"        [CLAMP] Hassas genişlik: {preciseWidth*304.8:F1} mm");
            
            // Hassas uçların ortası clamp merkezi
            XYZ clampCenter = new XYZ(
                (widthP1.X + widthP2.X) / 2,
                (widthP1.Y + widthP2.Y) / 2,
                center.Z);
            
            // === ORTOGONAL DERİNLİK ===
            // Genişlik yönünü bul (E1 -> E2)
            XYZ widthDir = new XYZ(
                widthP2.X - widthP1.X,
                widthP2.Y - widthP1.Y,
                0).Normalize();
            
            // Derinlik yönü (genişliğe dik)
            XYZ depthDir = new XYZ(-widthDir.Y, widthDir.X, 0);
            
            // depthDir, computed above, is widthDir rotated 90° counterclockwise in XY: (x, y)
            // becomes (−y, x), so a width along (1, 0) gives depth along (0, 1). Depth is measured
            // through clampCenter, the midpoint of the refined width ends.
            log.AppendLine($"        [CLAMP] === DERİNLİK HESABI ===");
            log.AppendLine($"        [CLAMP] Genişlik yönü: ({widthDir.X:F3}, {widthDir.Y:F3})");
            log.AppendLine($"        [CLAMP] Derinlik yönü: ({depthDir.X:F3}, {depthDir.Y:F3})");
            
            // Dış noktaları bul (derinlik yönünde)
            XYZ depthStart = FindPointOutsideSolid(solid, clampCenter, depthDir, maxRadius, options);
            // Walking out along depthDir and shooting back finds the face on that side; the next
            // block repeats the walk in the opposite direction for the other face.
            XYZ depthP1 = null;
            if (depthStart != null)
            {
                depthP1 = FindFirstHit(solid, depthStart, depthDir.Negate(), maxRadius * 2, options);
                if (depthP1 != null)
                    log.AppendLine($"        [CLAMP] E3 (hassas): ({depthP1.X*304.8:F1}, {depthP1.Y*304.8:F1}) mm");
            }
            
            XYZ depthStart2 = FindPointOutsideSolid(solid, clampCenter, depthDir.Negate(), maxRadius, options);
            XYZ depthP2 = null;
            if (depthStart2 != null)
            {
                depthP2 = FindFirstHit(solid, depthStart2, depthDir, maxRadius * 2, options);
                if (depthP2 != null)
                    log.AppendLine($"        [CLAMP] E4 (hassas): ({depthP2.X*304.8:F1}, {depthP2.Y*304.8:F1}) mm");
            }
            
            // Hassas mesafe hesapla (derinlik)
            double preciseDepth = preciseWidth; // default: genişlik
            // Depth is measured only when both faces are found; otherwise it keeps the width value
            // set above, which treats the clamp as square in plan.
            if (depthP1 != null && depthP2 != null)
            {
                preciseDepth = Math.Sqrt(
                    Math.Pow(depthP1.X - depthP2.X, 2) + 
                    Math.Pow(depthP1.Y - depthP2.Y, 2));
                log.AppendLine($"        [CLAMP] Hassas derinlik: {preciseDepth*304.8:F1} mm");
            }
            else
            {
                log.AppendLine($"        [CLAMP] Derinlik hesaplanamadı, genişlik kullanılıyor: {preciseDepth*304.8:F1} mm");
            }

            result.Found = true;
            result.Width = preciseWidth;
            result.Depth = preciseDepth;
            result.CenterPoint = clampCenter;
            // Merkeze yakın hit'ler (DetectRod'un rod bölgesi) rod tepesine çarpar; clamp üstü dışarıdaki hit'lerden
            var clampHits = allHits.Where(p => Math.Sqrt(Math.Pow(p.X - centerX, 2) + Math.Pow(p.Y - centerY, 2)) >= maxRadius * 0.3).ToList();
            // The hits kept above lie at least 30% of maxRadius from the box centre in XY, the
            // same threshold DetectRod uses to pick rod hits, so TopZ comes from the clamp rather
            // than the rod tip; with maxRadius 0.849 ft that cut-off is about 0.255 ft. When no
            // hit lies that far out, all hits are used.
            result.TopZ = (clampHits.Count > 0 ? clampHits : allHits).Max(p => p.Z);
            // BottomZ is the lowest of all hits, top and bottom passes together when both
            // succeeded.
            result.BottomZ = allHits.Min(p => p.Z);
            result.Message = $"OK: {preciseWidth*304.8:F0}x{preciseDepth*304.8:F0}mm";

            return result;
        }

        /// <summary>
        /// Circular scan yaparak hit noktalarını ve çifti bul
        /// </summary>
        private static bool PerformCircularScan(Solid solid, BoundingBoxXYZ bb, SolidCurveIntersectionOptions options,
            StringBuilder log, System.Action<string> progressCallback,
            double centerX, double centerY, double rayStartZ, double rayEndZ,
            double maxRadius, double minRadius, double radiusStep,
            out List<XYZ> hitPoints, out XYZ P1, out XYZ P2, out double width)
        {
            void Report(string message)
            {
                string timestamped = $"[{DateTime.Now:HH:mm:ss.fff}] SCAN: {message}";
                log.AppendLine(timestamped);
                progressCallback?.Invoke(timestamped);
            }
            
            // Outputs are set before any scanning, so a false return leaves an empty hit list,
            // null endpoints and zero width.
            hitPoints = new List<XYZ>();
            P1 = null;
            P2 = null;
            width = 0;
            
            // Fallback mekanizması: Önce büyük açı ile dene
            double[] fallbackAngles = { AngleStepDegrees, 4, 3, 2, 1 };
            
            // Each pass clears the hits and rescans with a finer step; the first pass that gathers
            // at least two hits ends the loop, and if all five fail the method returns false.
            foreach (double angleStep in fallbackAngles)
            {
                hitPoints.Clear();
                double angleRad = angleStep * Math.PI / 180;
                // Truncated ray count per ring: 72, 90, 120, 180 and 360 for steps of 5, 4, 3, 2
                // and 1 degrees.
                int angleCount = (int)(360 / angleStep);
                double currentRadius = maxRadius;
                int iterations = 0;
                
                Report($"Açı adımı: {angleStep}° ({angleCount} ray)");
                
                // Circular scan loop
                while (currentRadius > minRadius && iterations < 100)
                {
                    // Rings start at maxRadius and shrink by radiusStep while they stay above
                    // minRadius, with the iteration count capping the loop at 100 rings.
                    iterations++;
                    int rayHits = 0;
                    
                    // 360° dön
                    for (int i = 0; i < angleCount; i++)
                    {
                        // Ray i sits at angle i × step on the current ring and runs vertically
                        // from rayStartZ to rayEndZ.
                        double angle = i * angleRad;
                        double x = centerX + currentRadius * Math.Cos(angle);
                        double y = centerY + currentRadius * Math.Sin(angle);
                        
                        XYZ rayStart = new XYZ(x, y, rayStartZ);
                        XYZ rayEnd = new XYZ(x, y, rayEndZ);
                        
                        try
                        {
                            // A ray that throws, on creation or intersection, is skipped and
                            // counts as a miss.
                            Line ray = Line.CreateBound(rayStart, rayEnd);
                            SolidCurveIntersection intersection = solid.IntersectWithCurve(ray, options);
                            
                            if (intersection != null && intersection.SegmentCount > 0)
                            {
                                // Only one point per ray is kept: the start of segment 0, where
                                // the ray enters the solid.
                                var segment = intersection.GetCurveSegment(0);
                                XYZ hitPoint = segment.GetEndPoint(0);
                                hitPoints.Add(hitPoint);
                                rayHits++;
                            }
                        }
                        catch
                        {
                            // Ray başarısız
                        }
                    }
                    
                    // Log
                    if (iterations % 5 == 0 || rayHits > 0)
                    {
                        // Logs every fifth ring and any ring that produced hits.
                        Report($"Iter {iterations}: R={currentRadius*304.8:F1}mm, Hits={rayHits}");
                    }
                    
                    currentRadius -= radiusStep;
                }
                
                Report($"Toplam hit ({angleStep}°): {hitPoints.Count}");
                
                // Eğer hit bulunduysa, döngüden çık
                if (hitPoints.Count >= 2)
                {
                    break;
                }
                else
                {
                    Report($"Hit bulunamadı, açı adımı küçültülüyor...");
                }
            }
            
            // FARTHEST PAIR ANALYSIS - En uzak çifti bul
            if (hitPoints.Count < 2)
            {
                return false;
            }
            
            double maxDistance = 0;
            XYZ bestP1 = null, bestP2 = null;
            
            // Compares every pair in XY, so n hits cost n(n−1)/2 distance checks; a 5° pass of 72
            // rays over 20 rings can yield 1440 hits and about a million checks.
            for (int i = 0; i < hitPoints.Count; i++)
            {
                for (int j = i + 1; j < hitPoints.Count; j++)
                {
                    double dist = Math.Sqrt(
                        Math.Pow(hitPoints[i].X - hitPoints[j].X, 2) +
                        Math.Pow(hitPoints[i].Y - hitPoints[j].Y, 2));
                    
                    // Strict comparison keeps the first pair found when several share the maximum
                    // distance.
                    if (dist > maxDistance)
                    {
                        maxDistance = dist;
                        bestP1 = hitPoints[i];
                        bestP2 = hitPoints[j];
                    }
                }
            }
            
            // Still null when every hit shares the same XY position, since no distance then
            // exceeds zero.
            if (bestP1 == null || bestP2 == null)
                return false;
                
            width = maxDistance;
            P1 = bestP1;
            P2 = bestP2;
            
            log.AppendLine($"        [CLAMP] P1: ({P1.X*304.8:F1}, {P1.Y*304.8:F1}) mm");
            log.AppendLine($"        [CLAMP] P2: ({P2.X*304.8:F1}, {P2.Y*304.8:F1}) mm");
            log.AppendLine($"        [CLAMP] Genişlik: {width*304.8:F1} mm");
            
            return true;
        }

        /// <summary>
        /// Belirtilen yönde solid dışında bir nokta bul
        /// </summary>
        private static XYZ FindPointOutsideSolid(Solid solid, XYZ center, XYZ direction, double maxDistance, SolidCurveIntersectionOptions options)
        {
            // Steps outward in 0.01 ft increments, starting one step from the centre, and tests
            // each point with a vertical probe spanning Offset above and below center.Z. A point
            // counts as outside when that probe misses the solid or throws. Returns null if
            // nothing within maxDistance qualifies; with maxDistance 0.849 ft that is about 84
            // tests.
            double scanStep = 0.01; // feet
            double dist = scanStep;
            
            while (dist < maxDistance)
            {
                // The test point keeps center.Z, so the returned point lies in the same horizontal
                // plane as the centre.
                XYZ testPoint = new XYZ(
                    center.X + direction.X * dist,
                    center.Y + direction.Y * dist,
                    center.Z);
                
                // Testpoint'ten ray atarak dışarda olup olmadığını kontrol et
                XYZ testRayStart = new XYZ(testPoint.X, testPoint.Y, center.Z + Offset);
                XYZ testRayEnd = new XYZ(testPoint.X, testPoint.Y, center.Z - Offset);
                
                try
                {
                    Line testRay = Line.CreateBound(testRayStart, testRayEnd);
                    var intersection = solid.IntersectWithCurve(testRay, options);
                    
                    // Ray solid'i kesmediyse, bu nokta dışarda
                    if (intersection == null || intersection.SegmentCount == 0)
                    {
                        return testPoint;
                    }
                }
                catch
                {
                    return testPoint;
                }
                
                dist += scanStep;
            }
            
            return null;
        }

        /// <summary>
        /// Belirtilen yönden solid'e ilk hit noktasını bul
        /// </summary>
        private static XYZ FindFirstHit(Solid solid, XYZ origin, XYZ direction, double maxDistance, SolidCurveIntersectionOptions options)
        {
            XYZ rayStart = origin;
            // The ray is horizontal at origin.Z and reaches maxDistance along direction, which
            // every caller passes as a unit vector; callers also pass twice maxRadius so the ray
            // can cross the whole scan area.
            XYZ rayEnd = new XYZ(
                origin.X + direction.X * maxDistance,
                origin.Y + direction.Y * maxDistance,
                origin.Z);
            
            try
            {
                Line ray = Line.CreateBound(rayStart, rayEnd);
                var intersection = solid.IntersectWithCurve(ray, options);
                
                if (intersection != null && intersection.SegmentCount > 0)
                {
                    // The start of the first segment is taken as the first face the ray meets; a
                    // miss or any exception gives null.
                    var segment = intersection.GetCurveSegment(0);
                    return segment.GetEndPoint(0);
                }
            }
            catch { }
            
            return null;
        }

        #endregion

        #region Rod Detection

        /// <summary>
        /// BaseCenterPoint holds the rod axis position in XY and the height at which its diameter
        /// was measured; TopZ and BottomZ record the rod's vertical span, from clamp.TopZ to the
        /// box top.
        /// </summary>
        private class RodDetectionResult
        {
            public bool Found { get; set; }
            public string Message { get; set; }
            public double Radius { get; set; }
            public XYZ BaseCenterPoint { get; set; }
            public double TopZ { get; set; }
            public double BottomZ { get; set; }
        }

        // Rod detection için hit bilgisi
        private class RodHitInfo
        {
            /// <summary>
            /// Angle and Radius record the ring position that produced the hit; Radius decides
            /// whether the hit counts as a rod hit.
            /// </summary>
            public double Angle { get; set; }
            public XYZ HitPoint { get; set; }
            public double Radius { get; set; }
        }

        /// <summary>
        /// Runs its own downward ring scan instead of reusing the clamp's hits, because each hit
        /// must carry the radius of the ring that produced it. Hits from rings inside 30% of
        /// maxRadius are treated as the rod; their mean XY gives the axis and their highest Z gives
        /// the height at which the diameter is measured by walking out along ±X and ±Y and shooting
        /// back.
        /// </summary>
        private static RodDetectionResult DetectRod(
            Solid solid, 
            BoundingBoxXYZ bb, 
            ClampDetectionResult clamp,
            StringBuilder log,
            System.Action<string> progressCallback = null)
        {
            void Report(string message)
            {
                string timestamped = $"[{DateTime.Now:HH:mm:ss.fff}] ROD: {message}";
                log.AppendLine(timestamped);
                progressCallback?.Invoke(timestamped);
            }
            
            var result = new RodDetectionResult();
            
            Report("=== ROD TESPİTİ ===");
            
            // Centre, padded radius and ring step are computed exactly as in DetectClamp, so both
            // scans visit the same ring radii.
            double centerX = (bb.Min.X + bb.Max.X) / 2;
            double centerY = (bb.Min.Y + bb.Max.Y) / 2;
            
            double rayStartZ = bb.Max.Z + Offset;
            double rayEndZ = bb.Min.Z - Offset;
            
            double maxRadius = new XYZ(bb.Min.X - Offset, bb.Min.Y - Offset, bb.Max.Z).DistanceTo(
                               new XYZ(bb.Max.X + Offset, bb.Max.Y + Offset, bb.Max.Z)) / 2;
            double minRadius = 0.001;
            double radiusStep = maxRadius * 0.05;
            
            Report($"Center: ({centerX*304.8:F1}, {centerY*304.8:F1}) mm, MaxRadius: {maxRadius*304.8:F1} mm");

            var options = new SolidCurveIntersectionOptions();
            
            // Fallback mekanizması: Clamp ile aynı adaptive approach
            double[] fallbackAngles = { AngleStepDegrees, 4, 3, 2, 1 };
            List<RodHitInfo> hits = new List<RodHitInfo>();
            
            foreach (double angleStep in fallbackAngles)
            {
                // Same fallback from 5° down to 1° as the clamp scan; each finer pass clears the
                // hits, and the first pass with at least two hits ends the search.
                hits.Clear();
                
                List<double> angles = new List<double>();
                double angleRad = angleStep * Math.PI / 180;
                int angleCount = (int)(360 / angleStep);
                for (int i = 0; i < angleCount; i++)
                {
                    angles.Add(i * angleRad);
                }
                
                double currentRadius = maxRadius;
                int iterations = 0;
                
                Report($"Açı adımı: {angleStep}° ({angles.Count} ray)");
                
                while (currentRadius > minRadius && iterations < 100)
                {
                    iterations++;
                    int rayHits = 0;
                    
                    foreach (double angle in angles)
                    {
                        double x = centerX + currentRadius * Math.Cos(angle);
                        double y = centerY + currentRadius * Math.Sin(angle);
                        
                        XYZ rayStart = new XYZ(x, y, rayStartZ);
                        XYZ rayEnd = new XYZ(x, y, rayEndZ);
                        
                        try
                        {
                            Line ray = Line.CreateBound(rayStart, rayEnd);
                            SolidCurveIntersection intersection = solid.IntersectWithCurve(ray, options);
                            
                            if (intersection != null && intersection.SegmentCount > 0)
                            {
                                var segment = intersection.GetCurveSegment(0);
                                XYZ hitPoint = segment.GetEndPoint(0);
                                
                                hits.Add(new RodHitInfo { Angle = angle, HitPoint = hitPoint, Radius = currentRadius });
                                rayHits++;
                            }
                        }
                        catch { }
                    }
                    
                    // Unlike the clamp scan, rings are logged only on every fifth pass, hits or
                    // not.
                    if (iterations % 5 == 0)
                    {
                        Report($"Iter {iterations}: R={currentRadius*304.8:F1}mm, Hits={rayHits}");
                    }
                    
                    currentRadius -= radiusStep;
                }
                
                // Eğer hit bulunduysa, döngüden çık
                if (hits.Count >= 2)
                {
                    break;
                }
            }
            
            Report($"Toplam hit: {hits.Count}");

            // Two hits anywhere are enough to stop the fallback, but the rod still needs two
            // near-centre hits below.
            if (hits.Count < 2)
            {
                result.Found = false;
                result.Message = "Yeterli hit bulunamadı";
                return result;
            }

            // Rod merkezi: Merkeze yakın (r < maxRadius * 0.3) hit noktalarının ortalaması
            double rodRadiusThreshold = maxRadius * 0.3;
            // A hit counts toward the rod when its ring radius is under 30% of maxRadius; with
            // maxRadius 0.849 ft that means rings under about 0.255 ft.
            var rodHits = hits.Where(h => h.Radius < rodRadiusThreshold).ToList();
            
            Report($"Merkeze yakın hit (r < {rodRadiusThreshold*304.8:F1}mm): {rodHits.Count}");
            
            if (rodHits.Count < 2)
            {
                result.Found = false;
                result.Message = "Rod hit'leri bulunamadı (merkeze yakın hit yok)";
                return result;
            }

            // The axis is the mean XY of the rod hits, and the measuring height is the highest of
            // them.
            double rodCenterX = rodHits.Average(h => h.HitPoint.X);
            double rodCenterY = rodHits.Average(h => h.HitPoint.Y);
            double rodHitTopZ = rodHits.Max(h => h.HitPoint.Z);

            Report($"Rod merkezi (yaklaşık): ({rodCenterX*304.8:F1}, {rodCenterY*304.8:F1}) mm");
            Report($"Rod TopZ: {rodHitTopZ*304.8:F1} mm");

            // === Çap hesabı ===
            Report("Rod çapı hesaplanıyor...");
            
            XYZ rodCenter = new XYZ(rodCenterX, rodCenterY, rodHitTopZ);
            
            // X ekseni boyunca tara
            XYZ xDir = new XYZ(1, 0, 0);
            // For +X, walk out from the axis until the vertical probe clears the solid, then shoot
            // back along −X to find the +X face; the next block does the same for −X. Their XY
            // distance is the X diameter.
            XYZ xStart = FindPointOutsideSolid(solid, rodCenter, xDir, maxRadius, options);
            XYZ xP1 = null;
            if (xStart != null)
            {
                xP1 = FindFirstHit(solid, xStart, xDir.Negate(), maxRadius * 2, options);
            }
            
            XYZ xDir2 = new XYZ(-1, 0, 0);
            XYZ xStart2 = FindPointOutsideSolid(solid, rodCenter, xDir2, maxRadius, options);
            XYZ xP2 = null;
            if (xStart2 != null)
            {
                xP2 = FindFirstHit(solid, xStart2, xDir2.Negate(), maxRadius * 2, options);
            }
            
            double diameterX = 0;
            if (xP1 != null && xP2 != null)
            {
                diameterX = Math.Sqrt(Math.Pow(xP1.X - xP2.X, 2) + Math.Pow(xP1.Y - xP2.Y, 2));
                Report($"E1: ({xP1.X*304.8:F1}, {xP1.Y*304.8:F1}) mm");
                Report($"E2: ({xP2.X*304.8:F1}, {xP2.Y*304.8:F1}) mm");
                Report($"Rod çapı (X ekseni): {diameterX*304.8:F1} mm");
            }
            
            // Y ekseni boyunca tara
            XYZ yDir = new XYZ(0, 1, 0);
            // The Y pass repeats the X pass along ±Y from the same axis point and height.
            XYZ yStart = FindPointOutsideSolid(solid, rodCenter, yDir, maxRadius, options);
            XYZ yP1 = null;
            if (yStart != null)
            {
                yP1 = FindFirstHit(solid, yStart, yDir.Negate(), maxRadius * 2, options);
            }
            
            XYZ yDir2 = new XYZ(0, -1, 0);
            XYZ yStart2 = FindPointOutsideSolid(solid, rodCenter, yDir2, maxRadius, options);
            XYZ yP2 = null;
            if (yStart2 != null)
            {
                yP2 = FindFirstHit(solid, yStart2, yDir2.Negate(), maxRadius * 2, options);
            }
            
            double diameterY = 0;
            if (yP1 != null && yP2 != null)
            {
                diameterY = Math.Sqrt(Math.Pow(yP1.X - yP2.X, 2) + Math.Pow(yP1.Y - yP2.Y, 2));
                Report($"Rod çapı (Y ekseni): {diameterY*304.8:F1} mm");
            }
            
            // Ortalama çap (X ve Y eksenleri farklı olabilir)
            double diameter = diameterX;
            // With both axes found the diameter is their mean, so 10 mm and 12 mm give 11 mm; with
            // one axis it is that value; with neither it is zero, which fails the check below.
            if (diameterX > 0 && diameterY > 0)
            {
                diameter = (diameterX + diameterY) / 2;
                Report($"Rod çapı (ortalama): {diameter*304.8:F1} mm");
            }
            else if (diameterY > 0)
            {
                diameter = diameterY;
            }
            
            // A diameter under 0.001 ft, about 0.3 mm, counts as no rod.
            if (diameter < 0.001)
            {
                result.Found = false;
                result.Message = "Rod çapı hesaplanamadı";
                return result;
            }

            double radius = diameter / 2;

            result.Found = true;
            result.Radius = radius;
            result.BaseCenterPoint = rodCenter;
            // TopZ runs to the bounding box top and BottomZ to the clamp's detected top;
            // CreateBounds recomputes the joint from the clamp's capped height instead of reading
            // these two.
            result.TopZ = bb.Max.Z;
            result.BottomZ = clamp.TopZ;
            result.Message = $"OK: Ø{diameter*304.8:F0}mm";
            
            Report($"Rod yarıçapı: {radius*304.8:F1} mm");
            Report($"Rod Z aralığı: {result.BottomZ*304.8:F1} -> {result.TopZ*304.8:F1} mm");
            Report($"Birleşme noktası (clamp.TopZ): {clamp.TopZ*304.8:F1} mm");

            return result;
        }

        #endregion

        #region Create Bounds

        private static HangerBounds CreateBounds(
            ClampDetectionResult clamp, 
            RodDetectionResult rod,
            BoundingBoxXYZ bb,
            XYZ insertionPoint)
        {
            // Builds both boxes as axis-aligned extents offset from the insertion point; the
            // clamp's half-width is applied along X and its half-depth along Y, whatever direction
            // the width was measured in.
            double clampHalfWidth = clamp.Width / 2;
            double clampHalfDepth = clamp.Depth / 2;
            // Clamp yükseklik hesabı - TopZ ve BottomZ arasındaki fark
            // Limit: genişlik veya derinlikten büyük olanın 2 katı
            double detectedHeight = Math.Abs(clamp.TopZ - clamp.BottomZ);
            // Caps the clamp height at twice its larger plan size: width 0.3 ft and depth 0.2 ft
            // with a detected height of 1.0 ft give a cap of 0.6 ft, so clampH is 0.6.
            double maxReasonableHeight = Math.Max(clamp.Width, clamp.Depth) * 2;
            double clampH = Math.Min(detectedHeight, maxReasonableHeight);

            // Clamp Z başlangıcı: clampin dibi (BottomZ)
            double clampBottomZ = clamp.BottomZ;
            // The clamp top is derived from BottomZ plus the capped height, so it can sit below
            // clamp.TopZ when the cap applies.
            double clampTopZ = clamp.BottomZ + clampH;

            BoundingBoxXYZ clampBounds = new BoundingBoxXYZ
            {
                Min = new XYZ(
                    clamp.CenterPoint.X - clampHalfWidth - insertionPoint.X,
                    clamp.CenterPoint.Y - clampHalfDepth - insertionPoint.Y,
                    clampBottomZ - insertionPoint.Z),
                Max = new XYZ(
                    clamp.CenterPoint.X + clampHalfWidth - insertionPoint.X,
                    clamp.CenterPoint.Y + clampHalfDepth - insertionPoint.Y,
                    clampTopZ - insertionPoint.Z)
            };

            // Rod bounds - clamp'ın TepeZ'ine BIRLEŞ
            BoundingBoxXYZ rodBounds = new BoundingBoxXYZ();
            // The rod starts at the clamp top just computed, so the two boxes meet in Z with no
            // gap or overlap.
            double rodBottomZ = clampTopZ; // Birleşme noktası - clamp'ın üstü
            double rodTopZ = bb.Max.Z; // Geometrinin en üstüne kadar
            
            // A found rod is boxed around its measured axis with its measured radius.
            if (rod.Found && rod.Radius > 0)
            {
                rodBounds.Min = new XYZ(
                    rod.BaseCenterPoint.X - rod.Radius - insertionPoint.X,
                    rod.BaseCenterPoint.Y - rod.Radius - insertionPoint.Y,
                    rodBottomZ - insertionPoint.Z);
                rodBounds.Max = new XYZ(
                    rod.BaseCenterPoint.X + rod.Radius - insertionPoint.X,
                    rod.BaseCenterPoint.Y + rod.Radius - insertionPoint.Y,
                    rodTopZ - insertionPoint.Z);
            }
            else
            {
                // Default rod: 0.025 ft yarıçap, BIRLEŞME noktasından Max.Z'ye
                double defaultRadius = 0.025;
                // Without a measured rod, a 0.025 ft radius is placed around the clamp centre over
                // the same Z span.
                rodBounds.Min = new XYZ(
                    clamp.CenterPoint.X - defaultRadius - insertionPoint.X,
                    clamp.CenterPoint.Y - defaultRadius - insertionPoint.Y,
                    rodBottomZ - insertionPoint.Z);
                rodBounds.Max = new XYZ(
                    clamp.CenterPoint.X + defaultRadius - insertionPoint.X,
                    clamp.CenterPoint.Y + defaultRadius - insertionPoint.Y,
                    rodTopZ - insertionPoint.Z);
            }

            // The summary shows a fixed 15 in place of a rod diameter when no rod was found; H is
            // the rod box's height.
            return new HangerBounds
            {
                ClampBounds = clampBounds,
                RodBounds = rodBounds,
                IsValid = true,
                Message = $"Clamp: {clamp.Width*304.8:F0}x{clamp.Depth*304.8:F0}x{clampH*304.8:F0}mm, Rod: Ø{(rod.Found ? rod.Radius*2*304.8 : 15):F0}mm, H={(rodTopZ - rodBottomZ)*304.8:F0}mm"
            };
        }

        #endregion

        #region Helper Methods

        private static List<Solid> ExtractSolids(FamilyInstance instance)
        {
            var solids = new List<Solid>();
            // Fine detail requests the most detailed family geometry; references are not needed
            // because the solids are only measured.
            Options opt = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
            
            GeometryElement geomElem = instance.get_Geometry(opt);
            if (geomElem == null) return solids;

            foreach (GeometryObject geomObj in geomElem)
            {
                ExtractSolidsRecursive(geomObj, solids);
            }

            return solids;
        }

        private static void ExtractSolidsRecursive(GeometryObject geomObj, List<Solid> solids)
        {
            // Solids at or below Tolerance volume are skipped, and other geometry objects such as
            // curves are ignored.
            if (geomObj is Solid solid && solid.Volume > Tolerance)
            {
                solids.Add(solid);
            }
            else if (geomObj is GeometryInstance geomInstance)
            {
                // GetInstanceGeometry yields nested geometry already placed by the instance
                // transform, and recursion handles instances inside instances.
                GeometryElement instGeom = geomInstance.GetInstanceGeometry();
                if (instGeom != null)
                {
                    foreach (GeometryObject instGeomObj in instGeom)
                    {
                        ExtractSolidsRecursive(instGeomObj, solids);
                    }
                }
            }
        }

        /// <summary>
        /// Unites the solids left to right into one solid, and a single solid is returned as is. A
        /// union that yields null or a near-zero volume keeps the previous result, so that solid is
        /// left out; any exception abandons the whole union and returns null.
        /// </summary>
        private static Solid UniteSolids(List<Solid> solids)
        {
            if (solids.Count == 0) return null;
            if (solids.Count == 1) return solids[0];

            Solid result = solids[0];
            for (int i = 1; i < solids.Count; i++)
            {
                try
                {
                    Solid united = BooleanOperationsUtils.ExecuteBooleanOperation(
                        result, solids[i], BooleanOperationsType.Union);
                    if (united != null && united.Volume > Tolerance)
                    {
                        result = united;
                    }
                }
                catch { return null; }
            }
            return result;
        }

        private static XYZ GetInsertionPoint(FamilyInstance instance)
        {
            // Point-based families use their location point; otherwise the result is the instance
            // box's XY centre at its top height, and the origin when no box is available.
            if (instance.Location is LocationPoint locPoint)
            {
                return locPoint.Point;
            }

            BoundingBoxXYZ bb = instance.get_BoundingBox(null);
            if (bb != null)
            {
                return new XYZ(
                    (bb.Min.X + bb.Max.X) / 2,
                    (bb.Min.Y + bb.Max.Y) / 2,
                    bb.Max.Z);
            }

            return XYZ.Zero;
        }

        #endregion
    }
}
