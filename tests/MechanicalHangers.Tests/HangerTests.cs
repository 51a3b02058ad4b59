/*
 * Checks hanger geometry and clash detection. HangerGeometryCache.GetBounds measures a hanger
 * type's clamp and rod boxes by placing a temporary instance and removing it, both outside and
 * inside an open transaction, and keeps the results per type. HangerClashDetector.CheckClash tests
 * a hanger placed at At against ducts, a beam, boxes of various categories and a linked model,
 * splitting hits into horizontal clashes around the clamp and vertical clashes along the rod. The
 * cache and the ignored category list are static, so tests clear or reset them where their results
 * depend on it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using MechanicalHangers.HangerGeometry;
using Xunit;
using static MechanicalHangers.Tests.Model;

namespace MechanicalHangers.Tests
{
    /// <summary>J8: HangerGeometryCache / HangerGeometryAnalyzer on a hanger type. J9: HangerClashDetector.</summary>
    public class HangerTests
    {
        // A hanger type, left inactive: clamp 0.6 (X) x 0.2 (Y) x 0.3 ft, a Ø0.06 ft rod 2 ft tall standing on it.
        private static FamilySymbol Hanger(Document doc, string type) =>
            FamilySymbol.Create(doc, "Hanger", type, BuiltInCategory.OST_GenericModel)
                .AddBox(P(-0.3, -0.1, 0), P(0.3, 0.1, 0.3))
                .AddBox(P(-0.03, -0.03, 0.3), P(0.03, 0.03, 2.3));

        /// <summary>
        /// Counts every family instance in the document, used to show that the temporary measuring
        /// instance is gone.
        /// </summary>
        private static int Instances(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Count();

        /// <summary>
        /// Compares each coordinate to two decimal places.
        /// </summary>
        private static void AssertBox(BoundingBoxXYZ b, XYZ min, XYZ max)
        {
            Assert.Equal(min.X, b.Min.X, 2); Assert.Equal(min.Y, b.Min.Y, 2); Assert.Equal(min.Z, b.Min.Z, 2);
            Assert.Equal(max.X, b.Max.X, 2); Assert.Equal(max.Y, b.Max.Y, 2); Assert.Equal(max.Z, b.Max.Z, 2);
        }

        [Fact]
        public void GetBoundsMeasuresClampAndRodOfTheTypeAndRemovesTheTemporaryInstance()
        {
            var m = new Model("J8-measure");
            var sym = Hanger(m.Doc, "M10");

            var b = HangerGeometryCache.GetBounds(m.Doc, sym);

            // b.Message is shown when the bounds come back invalid.
            Assert.True(b.IsValid, b.Message);
            // as built: the rod's top, hit by the scan near the centre, is not taken for the clamp's top
            AssertBox(b.ClampBounds, P(-0.3, -0.1, 0), P(0.3, 0.1, 0.3));
            AssertBox(b.RodBounds, P(-0.03, -0.03, 0.3), P(0.03, 0.03, 2.3));
            // After measuring, the type is active, no instance remains and no transaction is left
            // open.
            Assert.True(sym.IsActive);
            Assert.Equal(0, Instances(m.Doc));
            Assert.False(m.Doc.IsModifiable);
        }

        [Fact]
        public void InsideAnOpenTransactionASubTransactionIsRolledBackAndTheTransactionStaysOpen()
        {
            var m = new Model("J8-sub");
            var sym = Hanger(m.Doc, "M12");
            using (var t = new Transaction(m.Doc, "Outer"))
            {
                t.Start();
                // The outer transaction activates the type and places its own instance before
                // measuring, so GetBounds must leave that work in place.
                sym.Activate();
                m.Doc.Create.NewFamilyInstance(P(5, 5, 0), sym, StructuralType.NonStructural);

                var b = HangerGeometryCache.GetBounds(m.Doc, sym);

                Assert.True(b.IsValid, b.Message);
                // Clamp width 0.6 ft is the clamp box's X extent, from -0.3 to 0.3.
                Assert.Equal(0.6, b.ClampWidth, 2);
                Assert.Equal(1, Instances(m.Doc)); // the outer transaction's own instance stays
                Assert.True(m.Doc.IsModifiable);
                t.Commit();
            }
            Assert.Equal(1, Instances(m.Doc));
        }

        [Fact]
        public void SecondCallIsServedFromTheCachePerTypeUntilInvalidatedOrTheDocumentChanges()
        {
            // The cache is static, so it is cleared first to make the counts below start from
            // nothing.
            HangerGeometryCache.ClearCache();
            Assert.Equal("Cache boş", HangerGeometryCache.GetCacheDebugInfo(null));
            var m = new Model("J8-cache");
            var sym = Hanger(m.Doc, "M8");
            var log = new List<string>();

            // log.Add receives the cache's messages; the count after the first call is kept to
            // show the second call adds none.
            var first = HangerGeometryCache.GetBounds(m.Doc, sym, log.Add);
            int calls = log.Count;
            Assert.Contains("[CACHE] M8 analiz ediliyor...", log);
            Assert.Same(first, HangerGeometryCache.GetBounds(m.Doc, sym, log.Add));
            Assert.Equal(calls, log.Count);
            Assert.True(HangerGeometryCache.IsCached(sym));
            Assert.Equal(1, HangerGeometryCache.CacheCount);
            string info = HangerGeometryCache.GetCacheDebugInfo(m.Doc);
            Assert.Contains($"[{sym.Id.Value}] Hanger : M8", info);
            // Sizes are in millimetres: 0.6, 0.2 and 0.3 ft are about 183, 61 and 91 mm, and the
            // rod's 0.06 x 0.06 x 2 ft about 18 x 18 x 610 mm.
            Assert.Contains("Clamp(183x61x91mm), Rod(18x18x610mm)", info);

            HangerGeometryCache.InvalidateType(sym.Id);
            Assert.False(HangerGeometryCache.IsCached(sym));
            // After InvalidateType the type is analysed again, giving a new object and more log
            // lines.
            Assert.NotSame(first, HangerGeometryCache.GetBounds(m.Doc, sym, log.Add));
            Assert.True(log.Count > calls);

            var other = new Model("J8-other");
            // Measuring in a second document leaves the count at one, and the first document's
            // type is no longer cached.
            HangerGeometryCache.GetBounds(other.Doc, Hanger(other.Doc, "M8"));
            Assert.Equal(1, HangerGeometryCache.CacheCount);
            Assert.False(HangerGeometryCache.IsCached(sym));
        }

        [Fact]
        public void NullInputOrATypeWithoutGeometryGivesInvalidBounds()
        {
            var m = new Model("J8-null");
            // Either argument being null gives the same message, checked once with each.
            Assert.Equal("Document veya FamilySymbol null", HangerGeometryCache.GetBounds(null, Hanger(m.Doc, "A")).Message);
            var b = HangerGeometryCache.GetBounds(m.Doc, null);
            Assert.False(b.IsValid);
            Assert.Equal("Document veya FamilySymbol null", b.Message);

            // A type with no boxes has no solid, and its temporary instance is still removed.
            var empty = HangerGeometryCache.GetBounds(m.Doc, FamilySymbol.Create(m.Doc, "Hanger", "Empty", BuiltInCategory.OST_GenericModel));
            Assert.False(empty.IsValid);
            Assert.Equal("Solid bulunamadı", empty.Message);
            Assert.Equal(0, Instances(m.Doc));
        }

        // ---------------- J9: clash check ----------------

        // Clamp 0.6 x 0.2 x 0.3 ft at the insertion point, rod Ø0.06 ft up to 3 ft above it.
        private static readonly HangerBounds Bounds = new HangerBounds
        {
            ClampBounds = new BoundingBoxXYZ { Min = P(-0.3, -0.1, 0), Max = P(0.3, 0.1, 0.3) },
            RodBounds = new BoundingBoxXYZ { Min = P(-0.03, -0.03, 0.3), Max = P(0.03, 0.03, 3) },
            IsValid = true
        };

        private static readonly XYZ At = P(10, 10, 8); // clamp X 9.7..10.3, Y 9.9..10.1, Z 8..8.3; rod Z 8.3..11

        private static Duct Duct(Model m, XYZ a, XYZ b) =>
            Autodesk.Revit.DB.Mechanical.Duct.Create(m.Doc, ElementId.InvalidElementId, ElementId.InvalidElementId, m.Level.Id, a, b);

        private static FamilyInstance Box(Model m, BuiltInCategory category, XYZ min, XYZ max)
        {
            var sym = m.Symbol(category, category.ToString()).AddBox(min, max);
            return m.InTransaction(() => m.Doc.Create.NewFamilyInstance(XYZ.Zero, sym, StructuralType.NonStructural));
        }

        [Fact]
        public void ADuctThroughTheClampClashesHorizontallyAndANearMissDoesNot()
        {
            var m = new Model("J9-clamp");
            // This duct runs at Y 0, far from the clamp at Y 9.9 to 10.1, so it never clashes.
            Duct(m, P(0, 0, 8.1), P(5, 0, 8.1));
            // Ø1/6 ft duct 0.005 ft beside the clamp: its box is within the 0.01 ft search margin, its solid misses
            Duct(m, P(10.3 + 1.0 / 12 + 0.005, 5, 8.15), P(10.3 + 1.0 / 12 + 0.005, 15, 8.15));

            // With only the two distant ducts the check finds no clash.
            var free = HangerClashDetector.CheckClash(m.Doc, At, Bounds);
            Assert.False(free.HasClash);
            Assert.Equal("Çakışma yok", free.Message);

            // This duct runs along Y at X 10 and Z 8.15, through the middle of the clamp.
            var duct = Duct(m, P(10, 5, 8.15), P(10, 15, 8.15));
            var r = HangerClashDetector.CheckClash(m.Doc, At, Bounds);
            Assert.True(r.HasClash);
            Assert.False(r.HasVerticalClash);
            Assert.Equal(new[] { duct.Id }, r.HorizontalClashElements);
            Assert.Equal("Çakışma: Yatay(1 eleman)", r.Message);
            // Turning off the horizontal check, or excluding the duct's id, removes the only
            // clash.
            Assert.False(HangerClashDetector.HasClash(m.Doc, At, Bounds, checkHorizontal: false));
            Assert.False(HangerClashDetector.HasClash(m.Doc, At, Bounds, new[] { duct.Id }));
        }

        [Fact]
        public void ABeamOverTheRodClashesOnlyInItsEndZonesAndTheRodReachesTheUpperLevel()
        {
            var m = new Model("J9-beam");
            // The profile box is 0.5 ft wide and 1 ft deep below the beam line, so a beam at Z 10
            // spans Z 9 to 10, across the rod above the clamp top at 8.3.
            var sym = m.Symbol(BuiltInCategory.OST_StructuralFraming, "Beam 0.5x1").AddBox(P(0, -0.25, -1), P(0, 0.25, 0));
            // 20 ft beam at Z 9..10: end zones are the first and last 2 ft
            var beam = m.InTransaction(() => m.Doc.Create.NewFamilyInstance(Line.CreateBound(P(0, 10, 10), P(20, 10, 10)), sym, m.Level, StructuralType.Beam));

            // At X 10 and X 2.5 the rod passes the beam outside its 2 ft end zones, which is not a
            // clash.
            Assert.False(HangerClashDetector.HasClash(m.Doc, At, Bounds));
            Assert.False(HangerClashDetector.HasClash(m.Doc, P(2.5, 10, 8), Bounds));
            // X 1.5 and 18.5 lie within 2 ft of the beam ends at 0 and 20, so the rod clashes
            // vertically there.
            foreach (var x in new[] { 1.5, 18.5 })
            {
                var r = HangerClashDetector.CheckClash(m.Doc, P(x, 10, 8), Bounds);
                Assert.False(r.HasHorizontalClash);
                Assert.Equal(new[] { beam.Id }, r.VerticalClashElements);
            }

            // The box at Z 11.5 to 12 is above the rod top at 11, so it only clashes once
            // upperLevelZ 12 extends the rod to the upper level.
            var slab = Box(m, BuiltInCategory.OST_GenericModel, P(9, 9, 11.5), P(11, 11, 12));
            Assert.False(HangerClashDetector.HasClash(m.Doc, At, Bounds));
            Assert.Equal(new[] { slab.Id }, HangerClashDetector.CheckClash(m.Doc, At, Bounds, upperLevelZ: 12).VerticalClashElements);
        }

        [Fact]
        public void IgnoredCategoriesPassAndCriticalCategoriesClashWithoutTheSolidCheck()
        {
            var m = new Model("J9-categories");
            // The floor box at Z 10 to 10.5 crosses the rod, but floors are ignored by default, so
            // only the duct clashes until floors leave the ignored list.
            var floor = Box(m, BuiltInCategory.OST_Floors, P(0, 0, 10), P(20, 20, 10.5));
            var duct = Duct(m, P(10, 5, 8.15), P(10, 15, 8.15));
            try
            {
                Assert.Equal(new[] { duct.Id }, HangerClashDetector.CheckClash(m.Doc, At, Bounds).HorizontalClashElements);
                Assert.False(HangerClashDetector.CheckClash(m.Doc, At, Bounds).HasVerticalClash);
                HangerClashDetector.RemoveIgnoredCategory(BuiltInCategory.OST_Floors);
                Assert.Equal(new[] { floor.Id }, HangerClashDetector.CheckClash(m.Doc, At, Bounds).VerticalClashElements);
                // Ignoring duct curves drops the duct's horizontal clash.
                HangerClashDetector.AddIgnoredCategory(BuiltInCategory.OST_DuctCurves);
                Assert.False(HangerClashDetector.CheckClash(m.Doc, At, Bounds).HasHorizontalClash);
                // Reset restores the default list, with floors ignored and ducts checked; the
                // finally block resets again so the static list does not carry into other tests.
                HangerClashDetector.ResetIgnoredCategories();
                var r = HangerClashDetector.CheckClash(m.Doc, At, Bounds);
                Assert.Equal(new[] { duct.Id }, r.HorizontalClashElements);
                Assert.False(r.HasVerticalClash);
            }
            finally { HangerClashDetector.ResetIgnoredCategories(); }

            // a sprinkler 0.005 ft beside the clamp (a duct there passes, see above) clashes as a critical category
            var head = Box(m, BuiltInCategory.OST_Sprinklers, P(10.305, 9.95, 8.1), P(10.4, 10.05, 8.2));
            Assert.Equal(new[] { duct.Id, head.Id }, HangerClashDetector.CheckClash(m.Doc, At, Bounds).HorizontalClashElements);
        }

        [Fact]
        public void CheckClashWithLinksFindsAnElementOfALinkedModel()
        {
            var host = new Model("J9-host");
            var link = new Model("J9-link");
            // The link's shift of (0,50,2) moves the duct to host Y 5 to 15 at Z 8.15, through the
            // clamp.
            var duct = Duct(link, P(10, -45, 6.15), P(10, -35, 6.15)); // host (10, 5..15, 8.15) through the clamp
            RevitLinkInstance.Create(host.Doc, link.Doc, Transform.CreateTranslation(P(0, 50, 2)));

            // The host-only check does not see linked elements; CheckClashWithLinks does and
            // reports the element's id from the link.
            Assert.False(HangerClashDetector.HasClash(host.Doc, At, Bounds));
            var r = HangerClashDetector.CheckClashWithLinks(host.Doc, At, Bounds);
            Assert.True(r.HasClash);
            Assert.Equal(new[] { duct.Id }, r.HorizontalClashElements);
            Assert.Empty(r.VerticalClashElements);
            Assert.Equal("Çakışma: Yatay(1 eleman)", r.Message);
        }

        [Fact]
        public void InvalidBoundsOrNullInputCountAsAClash()
        {
            var m = new Model("J9-invalid");
            var invalid = new HangerBounds { IsValid = false, Message = "x" };
            // Invalid bounds, null bounds and a null document all count as a clash, each with a
            // message naming the problem.
            Assert.True(HangerClashDetector.HasClash(m.Doc, At, invalid));
            Assert.Equal("HangerBounds invalid", HangerClashDetector.CheckClash(m.Doc, At, null).Message);
            var links = HangerClashDetector.CheckClashWithLinks(m.Doc, At, invalid);
            Assert.True(links.HasClash);
            Assert.Equal("HangerBounds invalid", links.Message);
            var r = HangerClashDetector.CheckClash(null, At, Bounds);
            Assert.True(r.HasClash);
            Assert.Equal("Document veya insertion point null", r.Message);
        }
    }
}
