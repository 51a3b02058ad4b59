// Stand-in for Revit's API (Autodesk.Revit.DB geometry): Revit can't run here.
// Points, vectors, transforms, bound lines, and solids made of axis-aligned boxes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Models Revit geometry with solids that are just lists of axis-aligned boxes. Extrusion turns
    /// each profile loop into one box, union joins the box lists, and intersection keeps the
    /// overlap of each pair of boxes. Volume and curve intersection both work over the union of the
    /// boxes. A Transform maps a point through its three basis columns plus its origin.
    /// GeometryInstance applies a placement function to each type solid when instance geometry is
    /// requested.
    /// </summary>
    public class XYZ
    {
        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => GetLength() < 1e-9;
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) <= 1e-9;
        public XYZ Negate() => new XYZ(-X, -Y, -Z);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);

        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }

    /// <summary>Origin plus three basis vectors (columns); OfPoint = Origin + x*BasisX + y*BasisY + z*BasisZ.</summary>
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };

        /// <summary>Rotation by angle (radians) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            XYZ Rot(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            return new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public bool IsIdentity =>
            Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        /// <summary>Inverse of a rigid transform (orthonormal basis).</summary>
        public Transform Inverse
        {
            get
            {
                var t = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z)
                };
                t.Origin = t.OfVector(Origin).Negate();
                return t;
            }
        }
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Always true in this stub, unlike Revit, where an object can become invalid after its
        /// document changes.
        /// </summary>
        public bool IsValidObject => true;
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public abstract Curve CreateTransformed(Transform t);
    }

    public class Line : Curve
    {
        /// <summary>Revit's short curve tolerance (1/256 ft).</summary>
        internal const double ShortCurveTolerance = 1.0 / 256.0;
        private readonly XYZ _p0, _p1;

        internal Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start == null || end == null) throw new ArgumentNullException(start == null ? nameof(start) : nameof(end));
            if (start.DistanceTo(end) < ShortCurveTolerance)
                throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(start, end);
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? _p0 : index == 1 ? _p1 : throw new ArgumentOutOfRangeException(nameof(index));
        public override double Length => _p0.DistanceTo(_p1);
        public XYZ Direction => (_p1 - _p0).Normalize();
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_p0), t.OfPoint(_p1));
        internal XYZ Evaluate(double u) => _p0 + (_p1 - _p0) * u;
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public void Append(Curve c) => _curves.Add(c);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Plane : GeometryObject
    {
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength()) throw new ArgumentException("The normal is zero length.");
            return new Plane { Normal = normal.Normalize(), Origin = origin };
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        internal bool Intersects(XYZ min, XYZ max) =>
            min.X <= MaximumPoint.X && max.X >= MinimumPoint.X &&
            min.Y <= MaximumPoint.Y && max.Y >= MinimumPoint.Y &&
            min.Z <= MaximumPoint.Z && max.Z >= MinimumPoint.Z;
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A family instance's geometry: the type's solids and the placement that moves them.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly List<Solid> _symbolSolids;
        private readonly Func<Solid, Solid> _place;
        internal GeometryInstance(List<Solid> symbolSolids, Func<Solid, Solid> place) { _symbolSolids = symbolSolids; _place = place; }
        public GeometryElement GetInstanceGeometry() => new GeometryElement(_symbolSolids.Select(_place));
    }

    /// <summary>An axis-aligned box, the one solid shape this stand-in knows.</summary>
    internal struct Box
    {
        public XYZ Min, Max;
        public Box(XYZ a, XYZ b)
        {
            Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
            Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        }
        public Box Offset(XYZ v) => new Box(Min + v, Max + v);
    }

    /// <summary>A solid made of axis-aligned boxes (they may overlap); its volume is the volume of their union.</summary>
    public class Solid : GeometryObject
    {
        internal readonly List<Box> Boxes;
        internal Solid(IEnumerable<Box> boxes) { Boxes = boxes.ToList(); }

        /// <summary>
        /// Cuts space at every box face into a grid and adds each cell whose centre lies strictly
        /// inside any box, so overlaps count once; Revit computes volume from the faces of a real
        /// solid.
        /// </summary>
        public double Volume
        {
            get
            {
                if (Boxes.Count == 0) return 0;
                double[] xs = Cuts(b => b.Min.X, b => b.Max.X), ys = Cuts(b => b.Min.Y, b => b.Max.Y), zs = Cuts(b => b.Min.Z, b => b.Max.Z);
                double v = 0;
                for (int i = 0; i + 1 < xs.Length; i++)
                    for (int j = 0; j + 1 < ys.Length; j++)
                        for (int k = 0; k + 1 < zs.Length; k++)
                        {
                            var c = new XYZ((xs[i] + xs[i + 1]) / 2, (ys[j] + ys[j + 1]) / 2, (zs[k] + zs[k + 1]) / 2);
                            if (Boxes.Any(b => c.X > b.Min.X && c.X < b.Max.X && c.Y > b.Min.Y && c.Y < b.Max.Y && c.Z > b.Min.Z && c.Z < b.Max.Z))
                                v += (xs[i + 1] - xs[i]) * (ys[j + 1] - ys[j]) * (zs[k + 1] - zs[k]);
                        }
                return v;
            }
        }

        private double[] Cuts(Func<Box, double> lo, Func<Box, double> hi) =>
            Boxes.Select(lo).Concat(Boxes.Select(hi)).Distinct().OrderBy(x => x).ToArray();

        public BoundingBoxXYZ GetBoundingBox()
        {
            if (Boxes.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Boxes.Min(b => b.Min.X), Boxes.Min(b => b.Min.Y), Boxes.Min(b => b.Min.Z)),
                Max = new XYZ(Boxes.Max(b => b.Max.X), Boxes.Max(b => b.Max.Y), Boxes.Max(b => b.Max.Z))
            };
        }

        /// <summary>The pieces of a line inside the solid (boundary included), in order along the line.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // Only lines are accepted here, and the options are ignored, so the pieces inside the
            // solid are always returned; Revit takes any bound curve and lets the options ask for
            // the pieces outside instead.
            var line = curve as Line ?? throw new ArgumentException("Only lines are supported.");
            XYZ p = line.GetEndPoint(0), d = line.GetEndPoint(1) - p;
            var spans = new List<(double a, double b)>();
            foreach (var box in Boxes)
            {
                double t0 = 0, t1 = 1;
                if (Clip(p.X, d.X, box.Min.X, box.Max.X, ref t0, ref t1) &&
                    Clip(p.Y, d.Y, box.Min.Y, box.Max.Y, ref t0, ref t1) &&
                    Clip(p.Z, d.Z, box.Min.Z, box.Max.Z, ref t0, ref t1))
                    spans.Add((t0, t1));
            }
            var merged = new List<(double a, double b)>();
            foreach (var s in spans.OrderBy(s => s.a))
            {
                if (merged.Count > 0 && s.a <= merged[merged.Count - 1].b)
                    merged[merged.Count - 1] = (merged[merged.Count - 1].a, Math.Max(merged[merged.Count - 1].b, s.b));
                else merged.Add(s);
            }
            double len = d.GetLength();
            return new SolidCurveIntersection(merged.Where(s => (s.b - s.a) * len > 1e-9)
                .Select(s => (Curve)new Line(line.Evaluate(s.a), line.Evaluate(s.b))).ToList());
        }

        private static bool Clip(double p, double d, double lo, double hi, ref double t0, ref double t1)
        {
            const double eps = 1e-9;
            if (Math.Abs(d) < 1e-15) return p >= lo - eps && p <= hi + eps;
            double a = (lo - p) / d, b = (hi - p) / d;
            if (a > b) { var t = a; a = b; b = t; }
            t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
            return t0 <= t1;
        }
    }

    /// <summary>The pieces inside the solid are what this stand-in gives.</summary>
    public class SolidCurveIntersectionOptions { }

    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments;
        internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType type)
        {
            switch (type)
            {
                case BooleanOperationsType.Union:
                    return new Solid(solid0.Boxes.Concat(solid1.Boxes));
                case BooleanOperationsType.Intersect:
                    var boxes = new List<Box>();
                    foreach (var a in solid0.Boxes)
                        foreach (var b in solid1.Boxes)
                        {
                            var min = new XYZ(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
                            var max = new XYZ(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
                            if (min.X < max.X && min.Y < max.Y && min.Z < max.Z) boxes.Add(new Box(min, max));
                        }
                    return new Solid(boxes);
                // Difference, which Revit supports, throws in this stub.
                default:
                    throw new NotSupportedException("Only union and intersection are supported.");
            }
        }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>Extrudes axis-aligned rectangular profiles along an axis direction.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            // Each loop becomes the box of its curve endpoints swept along the direction, so a
            // non-rectangular profile grows to its bounding rectangle and an inner loop adds
            // material instead of cutting a hole as in Revit.
            var boxes = new List<Box>();
            foreach (var loop in profileLoops)
            {
                var pts = loop.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
                var min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
                var max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
                var off = extrusionDir.Normalize() * extrusionDist;
                boxes.Add(new Box(new XYZ(Math.Min(min.X, min.X + off.X), Math.Min(min.Y, min.Y + off.Y), Math.Min(min.Z, min.Z + off.Z)),
                                  new XYZ(Math.Max(max.X, max.X + off.X), Math.Max(max.Y, max.Y + off.Y), Math.Max(max.Z, max.Z + off.Z))));
            }
            return new Solid(boxes);
        }
    }

    /// <summary>Triangles built by TessellatedShapeBuilder from its faces.</summary>
    public class Mesh : GeometryObject
    {
        private readonly List<XYZ[]> _triangles;
        internal Mesh(List<XYZ[]> triangles, ElementId graphicsStyleId) { _triangles = triangles; GraphicsStyleId = graphicsStyleId; }
        public int NumTriangles => _triangles.Count;
        internal IList<XYZ> Vertices => _triangles.SelectMany(t => t).ToList();
    }
}
