using Autodesk.Revit.DB;
using System;

namespace MechanicalHangers.HangerGeometry
{
    /// <summary>
    /// Aski elemanı bounds bilgisi.
    /// Family'den okunan referans değerler.
    /// </summary>
    public class HangerBounds
    {
        // === ANA BOUNDING BOX'LAR ===

        /// <summary>
        /// Sıkıştırma mekanizması (clamp) bounds - Insertion point'e göre relative
        /// </summary>
        public BoundingBoxXYZ ClampBounds { get; set; }

        /// <summary>
        /// Ray (threaded rod) bounds - Insertion point'e göre relative
        /// </summary>
        public BoundingBoxXYZ RodBounds { get; set; }

        // === GEOMETRİ BİLGİSİ ===

        /// <summary>
        /// Bounds geçerli mi?
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Hata veya bilgi mesajı
        /// </summary>
        public string Message { get; set; }

        // === COMPUTED PROPERTIES ===

        /// <summary>
        /// Clamp genişliği (X ekseni)
        /// </summary>
        public double ClampWidth => ClampBounds != null 
            ? ClampBounds.Max.X - ClampBounds.Min.X 
            : 0;

        /// <summary>
        /// Clamp derinliği (Y ekseni)
        /// </summary>
        public double ClampDepth => ClampBounds != null 
            ? ClampBounds.Max.Y - ClampBounds.Min.Y 
            : 0;

        /// <summary>
        /// Clamp yüksekliği (Z ekseni)
        /// </summary>
        public double ClampHeight => ClampBounds != null 
            ? ClampBounds.Max.Z - ClampBounds.Min.Z 
            : 0;

        /// <summary>
        /// Rod çapı/genişliği (X ekseni)
        /// </summary>
        public double RodWidth => RodBounds != null 
            ? RodBounds.Max.X - RodBounds.Min.X 
            : 0;

        /// <summary>
        /// Rod derinliği (Y ekseni)
        /// </summary>
        public double RodDepth => RodBounds != null 
            ? RodBounds.Max.Y - RodBounds.Min.Y 
            : 0;

        /// <summary>
        /// Rod uzunluğu (Z ekseni)
        /// </summary>
        public double RodHeight => RodBounds != null 
            ? RodBounds.Max.Z - RodBounds.Min.Z 
            : 0;

        /// <summary>
        /// Toplam yükseklik (clamp + rod)
        /// </summary>
        public double TotalHeight
        {
            get
            {
                if (ClampBounds == null && RodBounds == null) return 0;
                
                double minZ = double.MaxValue;
                double maxZ = double.MinValue;

                if (ClampBounds != null)
                {
                    minZ = Math.Min(minZ, ClampBounds.Min.Z);
                    maxZ = Math.Max(maxZ, ClampBounds.Max.Z);
                }

                if (RodBounds != null)
                {
                    minZ = Math.Min(minZ, RodBounds.Min.Z);
                    maxZ = Math.Max(maxZ, RodBounds.Max.Z);
                }

                return maxZ - minZ;
            }
        }

        /// <summary>
        /// Insertion point'e göre World-coordinate clamp outline hesapla
        /// </summary>
        public Outline GetClampOutlineAtPoint(XYZ insertionPoint)
        {
            if (ClampBounds == null || insertionPoint == null) return null;

            XYZ worldMin = new XYZ(
                insertionPoint.X + ClampBounds.Min.X,
                insertionPoint.Y + ClampBounds.Min.Y,
                insertionPoint.Z + ClampBounds.Min.Z);

            XYZ worldMax = new XYZ(
                insertionPoint.X + ClampBounds.Max.X,
                insertionPoint.Y + ClampBounds.Max.Y,
                insertionPoint.Z + ClampBounds.Max.Z);

            return new Outline(worldMin, worldMax);
        }

        /// <summary>
        /// Insertion point'e göre World-coordinate rod outline hesapla
        /// </summary>
        public Outline GetRodOutlineAtPoint(XYZ insertionPoint)
        {
            if (RodBounds == null || insertionPoint == null) return null;

            XYZ worldMin = new XYZ(
                insertionPoint.X + RodBounds.Min.X,
                insertionPoint.Y + RodBounds.Min.Y,
                insertionPoint.Z + RodBounds.Min.Z);

            XYZ worldMax = new XYZ(
                insertionPoint.X + RodBounds.Max.X,
                insertionPoint.Y + RodBounds.Max.Y,
                insertionPoint.Z + RodBounds.Max.Z);

            return new Outline(worldMin, worldMax);
        }

        public override string ToString()
        {
            if (!IsValid)
                return $"HangerBounds [INVALID]: {Message}";

            return $"HangerBounds [Valid]: " +
                   $"Clamp({ClampWidth * 304.8:F0}x{ClampDepth * 304.8:F0}x{ClampHeight * 304.8:F0}mm), " +
                   $"Rod({RodWidth * 304.8:F0}x{RodDepth * 304.8:F0}x{RodHeight * 304.8:F0}mm)";
        }
    }
}
