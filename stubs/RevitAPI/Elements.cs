// Stand-in for Revit's API (Autodesk.Revit.DB element kinds, MEP, families, views, links): Revit can't run here.
// Family types are made of boxes and connector definitions that an instance places at its location.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2 }

    public enum PartType { Undefined, Normal, Elbow, Tee, Cross, Cap, Union, Transition, Offset }

    public enum MEPSystemClassification
    {
        UndefinedSystemClassification, SupplyAir, ReturnAir, ExhaustAir, DomesticHotWater, DomesticColdWater, Sanitary,
        FireProtectWet, FireProtectDry, FireProtectPreaction, FireProtectOther, OtherPipe
    }

    public class Connector
    {
        private readonly List<Connector> _refs = new List<Connector>();
        private readonly Func<XYZ> _origin, _out;

        internal Connector(Element owner, Func<XYZ> origin, Func<XYZ> outward) { Owner = owner; _origin = origin; _out = outward; }

        public Element Owner { get; }
        public int Id { get; internal set; }
        public XYZ Origin => _origin();
        /// <summary>
        /// Every connector here reports End, whereas Revit reports each connector's actual type,
        /// such as Curve for a tap connector along a duct or pipe.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        public MEPSystem MEPSystem { get; internal set; }

        /// <summary>Origin at the connector; BasisZ points out of its owner.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                var z = _out().Normalize();
                var x = Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
                return new Transform { Origin = Origin, BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
            }
        }

        public ConnectorSet AllRefs
        {
            get { var s = new ConnectorSet(); foreach (var c in _refs) s.Insert(c); return s; }
        }

        public void ConnectTo(Connector connector)
        {
            if (connector == null || connector == this || _refs.Contains(connector)) return;
            _refs.Add(connector);
            connector._refs.Add(this);
        }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items = new List<Connector>();
        public bool Insert(Connector c) { if (_items.Contains(c)) return false; _items.Add(c); return true; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ConnectorManager
    {
        internal ConnectorManager(Element owner, IEnumerable<Connector> connectors) { Owner = owner; int id = 0; foreach (var c in connectors) { c.Id = id++; Connectors.Insert(c); } }
        public Element Owner { get; }
        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class MEPModel
    {
        internal MEPModel(ConnectorManager cm) { ConnectorManager = cm; }
        public ConnectorManager ConnectorManager { get; }
    }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(ConnectorManager cm, PartType partType) : base(cm) { PartType = partType; }
        public PartType PartType { get; }
    }

    /// <summary>Connectors report the system they were added to; an element's system name is its first system's name.</summary>
    internal static class MepParameters
    {
        internal static Parameter Get(Element e, IEnumerable<Connector> connectors, ElementId systemTypeId, BuiltInParameter p)
        {
            MEPSystem Sys() => connectors.Select(c => c.MEPSystem).FirstOrDefault(s => s != null);
            switch (p)
            {
                case BuiltInParameter.RBS_SYSTEM_NAME_PARAM:
                    return new Parameter(StorageType.String, () => Sys()?.Name);
                case BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM:
                case BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM:
                    return new Parameter(StorageType.ElementId, () => Sys()?.GetTypeId() ?? systemTypeId ?? ElementId.InvalidElementId);
                default:
                    return null;
            }
        }
    }

    /// <summary>A straight MEP curve; its geometry is the box around its centerline grown by half its diameter.</summary>
    public class MEPCurve : Element
    {
        internal ElementId SystemTypeId;
        internal ElementId TypeId = ElementId.InvalidElementId;

        internal static T Create<T>(Document doc, T curve, BuiltInCategory category, ElementId systemTypeId, ElementId typeId, XYZ start, XYZ end)
            where T : MEPCurve
        {
            curve.Init(systemTypeId, typeId, start, end);
            return doc.AddElement(curve, category);
        }

        private void Init(ElementId systemTypeId, ElementId typeId, XYZ start, XYZ end)
        {
            SystemTypeId = systemTypeId; TypeId = typeId ?? ElementId.InvalidElementId;
            Location = new LocationCurve(Line.CreateBound(start, end));
            Line L() => (Line)((LocationCurve)Location).Curve;
            ConnectorManager = new ConnectorManager(this, new[]
            {
                new Connector(this, () => L().GetEndPoint(0), () => L().GetEndPoint(0) - L().GetEndPoint(1)),
                new Connector(this, () => L().GetEndPoint(1), () => L().GetEndPoint(1) - L().GetEndPoint(0))
            });
        }

        public ConnectorManager ConnectorManager { get; private set; }
        /// <summary>
        /// A fixed two-inch default that only the setter changes, whereas Revit sizes a new pipe or
        /// duct from its type and routing settings.
        /// </summary>
        public double Diameter { get; set; } = 2.0 / 12.0;
        public override ElementId GetTypeId() => TypeId;

        public override Parameter get_Parameter(BuiltInParameter parameterId) =>
            MepParameters.Get(this, ConnectorManager.Connectors.Cast<Connector>(), SystemTypeId, parameterId) ?? base.get_Parameter(parameterId);

        /// <summary>
        /// The geometry is one axis-aligned box around the centerline, padded by half the diameter
        /// on every axis, whereas Revit returns the real round or rectangular swept solid. A sloped
        /// or diagonal run therefore gets a much larger box here.
        /// </summary>
        internal override IEnumerable<GeometryObject> GetGeometryObjects()
        {
            var c = ((LocationCurve)Location).Curve;
            var r = new XYZ(Diameter / 2, Diameter / 2, Diameter / 2);
            var b = new Box(c.GetEndPoint(0), c.GetEndPoint(1));
            return new[] { new Solid(new[] { new Box(b.Min - r, b.Max + r) }) };
        }
    }

    public class MEPSystemType : ElementType
    {
        public MEPSystemClassification SystemClassification { get; internal set; }
    }

    public class MEPSystem : Element
    {
        internal ElementId TypeId = ElementId.InvalidElementId;
        private readonly List<Connector> _connectors = new List<Connector>();

        public override ElementId GetTypeId() => TypeId;

        /// <summary>The elements whose connectors were added to this system.</summary>
        public ElementSet Elements
        {
            get
            {
                var s = new ElementSet();
                foreach (var c in _connectors) if (c.Owner.IsValidObject) s.Insert(c.Owner);
                return s;
            }
        }

        public void Add(ConnectorSet connectors)
        {
            foreach (Connector c in connectors) { c.MEPSystem = this; if (!_connectors.Contains(c)) _connectors.Add(c); }
        }
    }

    public class Family : Element
    {
        public Category FamilyCategory { get; internal set; }
        internal PartType PartType;
    }

    /// <summary>A family type: boxes and connector definitions in the type's own coordinates.</summary>
    public class FamilySymbol : ElementType
    {
        internal readonly List<Box> Boxes = new List<Box>();
        internal readonly List<(XYZ origin, XYZ outward)> ConnectorDefs = new List<(XYZ, XYZ)>();

        public Family Family { get; internal set; }
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;

        /// <summary>Model building (a family is loaded from a file in Revit): a new family with one type.</summary>
        public static FamilySymbol Create(Document doc, string familyName, string typeName, BuiltInCategory category, PartType partType = PartType.Undefined)
        {
            var fam = doc.AddElement(new Family { Name = familyName, PartType = partType }, null);
            fam.FamilyCategory = doc.Settings.Categories[category];
            var sym = doc.AddElement(new FamilySymbol { Name = typeName, Family = fam }, category);
            return sym;
        }

        public FamilySymbol AddBox(XYZ min, XYZ max) { Boxes.Add(new Box(min, max)); return this; }
        public FamilySymbol AddConnector(XYZ origin, XYZ outward) { ConnectorDefs.Add((origin, outward)); return this; }
    }

    public class Instance : Element
    {
        public virtual Transform GetTotalTransform() => Transform.Identity;
    }

    /// <summary>A placed family type: at a point (its boxes moved there) or along a line (its boxes swept along it).</summary>
    public class FamilyInstance : Instance
    {
        public FamilySymbol Symbol { get; internal set; }
        public MEPModel MEPModel { get; internal set; }
        public StructuralType StructuralType { get; internal set; }
        public override string Name { get => Symbol?.Name ?? string.Empty; set { } }
        public override ElementId GetTypeId() => Symbol.Id;

        public override Transform GetTotalTransform() =>
            Location is LocationPoint lp ? Transform.CreateTranslation(lp.Point) : Transform.Identity;

        internal void Init(FamilySymbol symbol, Location location, StructuralType st)
        {
            Symbol = symbol; Location = location; StructuralType = st;
            if (symbol.ConnectorDefs.Count == 0) return;
            var cm = new ConnectorManager(this, symbol.ConnectorDefs.Select(d =>
                new Connector(this, () => GetTotalTransform().OfPoint(d.origin), () => d.outward)));
            MEPModel = Category?.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting || Category?.Id.IntegerValue == (int)BuiltInCategory.OST_DuctFitting
                ? new MechanicalFitting(cm, symbol.Family.PartType) : new MEPModel(cm);
        }

        public override Parameter get_Parameter(BuiltInParameter parameterId) =>
            (MEPModel == null ? null : MepParameters.Get(this, MEPModel.ConnectorManager.Connectors.Cast<Connector>(), null, parameterId))
            ?? base.get_Parameter(parameterId);

        internal override IEnumerable<GeometryObject> GetGeometryObjects()
        {
            if (Symbol.Boxes.Count == 0) return null;
            Func<Solid, Solid> place;
            if (Location is LocationCurve lc)
            {
                var span = new Box(lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1));
                place = s => new Solid(s.Boxes.Select(b => new Box(span.Min + b.Min, span.Max + b.Max)));
            }
            else
            {
                var at = ((LocationPoint)Location).Point;
                place = s => new Solid(s.Boxes.Select(b => b.Offset(at)));
            }
            return new[] { new GeometryInstance(new List<Solid> { new Solid(Symbol.Boxes) }, place) };
        }
    }

    public class Level : Element
    {
        public static Level Create(Document document, double elevation) =>
            document.AddElement(new Level { Name = "Level " + elevation.ToString("0.###") }, null);
    }

    public class RevitLinkInstance : Instance
    {
        private Document _linkDoc;
        private Transform _transform;

        /// <summary>Model building (Revit loads a link from a file): places a loaded model in the host with a transform.</summary>
        public static RevitLinkInstance Create(Document hostDoc, Document linkDoc, Transform transform)
        {
            linkDoc.IsLinked = true;
            return hostDoc.AddElement(new RevitLinkInstance { _linkDoc = linkDoc, _transform = transform, Name = linkDoc.Title + ".rvt : 1" }, null);
        }

        public Document GetLinkDocument() => _linkDoc;
        public override Transform GetTotalTransform() => _transform;
    }

    public enum GraphicsStyleType { Projection, Cut }

    public class GraphicsStyle : Element { }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        public static ElementId Create(Document document, string name) => document.AddElement(new Material { Name = name }, null).Id;
    }

    public class OverrideGraphicSettings
    {
        private Color _lineColor;
        private int _lineWeight = -1;
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { _lineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { _lineWeight = weight; return this; }
    }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, EngineeringPlan, AreaPlan, Section, Elevation, ThreeD, DraftingView }

    public class View : Element
    {
        private readonly Dictionary<long, OverrideGraphicSettings> _overrides = new Dictionary<long, OverrideGraphicSettings>();
        public ViewType ViewType { get; internal set; }
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrides) => _overrides[elementId.Value] = overrides;
    }

    public class ViewPlan : View
    {
        /// <summary>
        /// The view family type and level are ignored, so the plan is tied to no level, unlike
        /// Revit, where a new plan uses the given type and cuts at the given level.
        /// </summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId) =>
            document.AddElement(new ViewPlan { ViewType = ViewType.FloorPlan, Name = "Plan" }, null);
    }

    public class View3D : View
    {
        /// <summary>
        /// The view family type is ignored, unlike Revit, which creates the view from that type.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
            document.AddElement(new View3D { ViewType = ViewType.ThreeD, Name = "{3D}" }, null);
    }

    public class SketchPlane : Element
    {
        private Plane _plane;
        public Plane GetPlane() => _plane;
        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane { _plane = plane }, null);
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; internal set; }
        public Element LineStyle { get; set; }
        internal override IEnumerable<GeometryObject> GetGeometryObjects() => new[] { GeometryCurve };
    }

    public class DetailCurve : CurveElement { public View OwnerView { get; internal set; } }
    public class ModelCurve : CurveElement { public SketchPlane SketchPlane { get; internal set; } }

    public class DirectShape : Element
    {
        private List<GeometryObject> _shape = new List<GeometryObject>();
        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }

        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.AddElement(new DirectShape(), (BuiltInCategory)categoryId.IntegerValue);

        public void SetShape(IList<GeometryObject> shape) => _shape = shape.ToList();
        internal override IEnumerable<GeometryObject> GetGeometryObjects() => _shape;
    }

    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

    public class TessellatedFace
    {
        /// <summary>
        /// The material id is ignored, whereas in Revit each tessellated face carries its material
        /// into the built geometry.
        /// </summary>
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId) { Vertices = outerLoopVertices.ToList(); }
        internal List<XYZ> Vertices { get; }
        public bool IsValidObject => Vertices.Count >= 3;
    }

    /// <summary>Collects faces per connected face set; Build turns each set into a mesh of triangles (a fan per face).</summary>
    public class TessellatedShapeBuilder
    {
        private readonly List<List<TessellatedFace>> _sets = new List<List<TessellatedFace>>();
        private List<TessellatedFace> _open;
        private TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// The isSolid flag is ignored, and so are Target and Fallback.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (_open != null) throw new InvalidOperationException("A face set is already open.");
            _open = new List<TessellatedFace>();
        }

        public void AddFace(TessellatedFace face) => (_open ?? throw new InvalidOperationException("No face set is open.")).Add(face);

        public void CloseConnectedFaceSet()
        {
            if (_open == null) throw new InvalidOperationException("No face set is open.");
            _sets.Add(_open);
            _open = null;
        }

        /// <summary>
        /// Build always produces one mesh per face set, even when Target asks for a solid, whereas
        /// Revit tries to build a closed solid first and falls back only as Fallback allows.
        /// </summary>
        public void Build()
        {
            var objects = new List<GeometryObject>();
            foreach (var set in _sets.Where(s => s.Count > 0))
            {
                var tris = new List<XYZ[]>();
                foreach (var f in set)
                    for (int i = 1; i + 1 < f.Vertices.Count; i++) tris.Add(new[] { f.Vertices[0], f.Vertices[i], f.Vertices[i + 1] });
                objects.Add(new Mesh(tris, GraphicsStyleId));
            }
            _result = new TessellatedShapeBuilderResult(objects);
        }

        public TessellatedShapeBuilderResult GetBuildResult() => _result ?? throw new InvalidOperationException("Build has not been called.");
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> _objects;
        internal TessellatedShapeBuilderResult(List<GeometryObject> objects) { _objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() => _objects.ToList();
    }

    public class ForgeTypeId
    {
        internal ForgeTypeId(double feetPerUnit) { FeetPerUnit = feetPerUnit; }
        internal double FeetPerUnit { get; }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId(1.0 / 304.8);
    }

    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.FeetPerUnit;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        /// <summary>
        /// The level id is ignored, unlike Revit, which gives the new pipe that reference level.
        /// </summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Create(document, new Pipe(), BuiltInCategory.OST_PipeCurves, systemTypeId, pipeTypeId, startPoint, endPoint);
    }

    public class PipingSystemType : MEPSystemType
    {
        public static PipingSystemType Create(Document document, MEPSystemClassification systemClassification, string name) =>
            document.AddElement(new PipingSystemType { SystemClassification = systemClassification, Name = name }, null);
    }

    public class PipingSystem : MEPSystem
    {
        public static PipingSystem Create(Document document, ElementId pipingSystemTypeId, string name) =>
            document.AddElement(new PipingSystem { TypeId = pipingSystemTypeId, Name = name }, null);
    }

    /// <summary>Insulation hosted on a pipe: no location, no connectors.</summary>
    public class PipeInsulation : Element
    {
        /// <summary>
        /// The host element, the insulation type and the thickness are all ignored, so the
        /// insulation is tied to nothing, whereas Revit hosts it on the given pipe or fitting with
        /// that type and thickness.
        /// </summary>
        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double thickness) =>
            document.AddElement(new PipeInsulation(), BuiltInCategory.OST_PipeInsulations);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        /// <summary>
        /// The level id is ignored, unlike Revit, which gives the new duct that reference level.
        /// </summary>
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Create(document, new Duct(), BuiltInCategory.OST_DuctCurves, systemTypeId, ductTypeId, startPoint, endPoint);
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalSystem : MEPSystem { }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>doc.Create: the document's creation methods.</summary>
    public class Document
    {
        private readonly DB.Document _doc;
        internal Document(DB.Document doc) { _doc = doc; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(symbol, new LocationPoint(location), structuralType);

        /// <summary>
        /// The level is ignored and the instance is placed exactly like the overload without a
        /// level, whereas Revit associates the instance with that level.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, new LocationPoint(location), structuralType);

        /// <summary>
        /// The level is ignored here, whereas Revit associates the curve-driven instance with it.
        /// </summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, new LocationCurve(curve), structuralType);

        private FamilyInstance Place(FamilySymbol symbol, Location location, StructuralType st)
        {
            if (symbol == null) throw new ArgumentNullException(nameof(symbol));
            if (!symbol.IsActive) throw new InvalidOperationException("The family type is not active.");
            var fi = _doc.AddElement(new FamilyInstance(), (BuiltInCategory)symbol.Family.FamilyCategory.Id.IntegerValue);
            fi.Init(symbol, location, st);
            return fi;
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view.ViewType == ViewType.ThreeD) throw new ArgumentException("Detail curves can't be drawn in a 3D view.");
            return _doc.AddElement(new DetailCurve { GeometryCurve = geometryCurve, OwnerView = view }, BuiltInCategory.OST_Lines);
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            var n = sketchPlane.GetPlane().Normal;
            var o = sketchPlane.GetPlane().Origin;
            if (Math.Abs((geometryCurve.GetEndPoint(0) - o).DotProduct(n)) > 1e-6 || Math.Abs((geometryCurve.GetEndPoint(1) - o).DotProduct(n)) > 1e-6)
                throw new ArgumentException("The curve doesn't lie in the sketch plane.");
            return _doc.AddElement(new ModelCurve { GeometryCurve = geometryCurve, SketchPlane = sketchPlane }, BuiltInCategory.OST_Lines);
        }
    }
}
