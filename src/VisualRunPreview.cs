/*
 * Draws run lines and later removes them. ShowTriPrisms finds or creates the subcategory and the
 * material, cuts each line into pieces no longer than PrismLengthFt, and has AddPrismFaces build a
 * closed prism per piece, tagging each shape with PreviewMark. ClearRunPreview deletes every
 * DirectShape carrying that mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MechanicalHangers
{
    /// <summary>
    /// Run preview: one DirectShape (Generic Models, subcategory MH_RunPreview) per run line, drawn as triangular prisms.
    /// Runs inside the caller's transaction; opens none.
    /// </summary>
    public static class VisualRunPreview
    {
        /// <summary>
        /// ClearRunPreview finds previews only by this mark, so changing it puts earlier previews
        /// out of its reach.
        /// </summary>
        private const string PreviewMark = "MH_RUN_PREVIEW";
        private const string SubcategoryName = "MH_RunPreview";
        /// <summary>
        /// 40 / 304.8 ≈ 0.131 ft; each side of the triangle is the radius times √3, about 69 mm.
        /// </summary>
        private const double TriRadiusFt = 40.0 / 304.8; // triangle section: circumradius 40 mm

        /// <summary>Deletes the warnings Revit posts while the preview is drawn and lets the transaction go on.</summary>
        public class InaccurateLineSilencer : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes every warning, not only inaccurate-line ones, and keeps errors; always
            /// returns Continue.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (var f in failuresAccessor.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning)
                        failuresAccessor.DeleteWarning(f);
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Returns the number of shapes made: 0 for a null document or no runs, and fewer than
        /// runs.Count when a line throws, since that line is skipped. Only the keys are drawn.
        /// </summary>
        public static int ShowTriPrisms(Document doc, Dictionary<Line, List<OwnerLocator>> runs, double PrismLengthFt, bool inactive)
        {
            if (doc == null || runs == null || runs.Count == 0) return 0;

            var genericModels = doc.Settings.Categories[BuiltInCategory.OST_GenericModel];
            var sub = genericModels.SubCategories.Contains(SubcategoryName)
                ? genericModels.SubCategories[SubcategoryName]
                : doc.Settings.Categories.NewSubcategory(genericModels, SubcategoryName);
            ElementId styleId = sub.GetGraphicsStyle(GraphicsStyleType.Projection).Id;

            ElementId matId = inactive
                ? StartOp.EnsurePreviewMaterial(doc, "MH_RunPreview_Inactive", new Color(160, 160, 160))
                : StartOp.EnsurePreviewMaterial(doc, "MH_RunPreview_Active", new Color(0, 120, 255));

            int drawn = 0;
            foreach (var line in runs.Keys)
            {
                try
                {
                    XYZ a = line.GetEndPoint(0);
                    XYZ b = line.GetEndPoint(1);
                    // A 25 ft line with PrismLengthFt 10 gives ceil(2.5) = 3 pieces of 8.33 ft; a
                    // line shorter than one length gives 1.
                    int pieces = Math.Max(1, (int)Math.Ceiling(line.Length / PrismLengthFt));

                    var tsb = new TessellatedShapeBuilder
                    {
                        Target = TessellatedShapeBuilderTarget.AnyGeometry,
                        Fallback = TessellatedShapeBuilderFallback.Mesh,
                        GraphicsStyleId = styleId
                    };
                    // Piece i runs from fraction i/pieces to (i+1)/pieces of a..b, so neighbours
                    // share end points and the pieces cover the whole line.
                    for (int i = 0; i < pieces; i++)
                    {
                        tsb.OpenConnectedFaceSet(true);
                        AddPrismFaces(tsb, a + (b - a) * ((double)i / pieces), a + (b - a) * ((double)(i + 1) / pieces), matId);
                        tsb.CloseConnectedFaceSet();
                    }
                    tsb.Build();

                    var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    ds.ApplicationId = "MechanicalHangers_RunPreview";
                    ds.ApplicationDataId = Guid.NewGuid().ToString();
                    ds.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(PreviewMark);
                    ds.SetShape(tsb.GetBuildResult().GetGeometricalObjects());
                    drawn++;
                }
                catch { }
            }

            return drawn;
        }

        public static int ClearRunPreview(Document doc)
        {
            var ids = new FilteredElementCollector(doc).OfClass(typeof(DirectShape))
                .Where(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == PreviewMark)
                .Select(e => e.Id)
                .ToList();
            if (ids.Count > 0) doc.Delete(ids);
            return ids.Count;
        }

        // Closed prism along a..b: triangular section around the axis, two end caps and three sides.
        private static void AddPrismFaces(TessellatedShapeBuilder tsb, XYZ a, XYZ b, ElementId matId)
        {
            XYZ axis = (b - a).Normalize();
            XYZ side = axis.CrossProduct(XYZ.BasisZ);
            // A vertical axis is parallel to Z, so the cross product is zero and X is used
            // instead.
            if (side.IsZeroLength()) side = axis.CrossProduct(XYZ.BasisX);
            side = side.Normalize();
            XYZ up = side.CrossProduct(axis);

            // Angles 90°, 210° and 330° place one corner straight along up and two below it, 120°
            // apart, all TriRadiusFt from the axis.
            var offsets = new[] { 90.0, 210.0, 330.0 }
                .Select(deg => deg * Math.PI / 180.0)
                .Select(t => (side * Math.Cos(t) + up * Math.Sin(t)) * TriRadiusFt)
                .ToArray();

            // The start cap lists its corners in reverse so that, with the end cap and the sides
            // a0, a1, b1, b0, every face winds the same way around the closed prism.
            tsb.AddFace(new TessellatedFace(offsets.Select(o => a + o).Reverse().ToList(), matId));
            tsb.AddFace(new TessellatedFace(offsets.Select(o => b + o).ToList(), matId));
            for (int i = 0; i < 3; i++)
            {
                XYZ o0 = offsets[i], o1 = offsets[(i + 1) % 3];
                tsb.AddFace(new TessellatedFace(new List<XYZ> { a + o0, a + o1, b + o1, b + o0 }, matId));
            }
        }
    }
}
