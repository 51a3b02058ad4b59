// Stand-in for Revit's API (Autodesk.Revit.DB documents, elements, collectors, transactions): Revit can't run here.
// A document is an in-memory list of elements; transactions record what they create and delete so RollBack undoes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Sprinklers = -2008099,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_PipeAccessory = -2008055,
        OST_PipeInsulations = -2008122,
        OST_DuctInsulations = -2008123,
        OST_DuctCurves = -2008000,
        OST_DuctFitting = -2008010,
        OST_DuctTerminal = -2008013,
        OST_DuctAccessory = -2008016,
        OST_MechanicalEquipment = -2001140,
        OST_ElectricalEquipment = -2001040,
        OST_PlumbingFixtures = -2001160,
        OST_StructuralFraming = -2001320,
        OST_GenericModel = -2000151,
        OST_Lines = -2000051,
        OST_Floors = -2000032,
    }

    public enum BuiltInParameter { INVALID = -1, RBS_SYSTEM_NAME_PARAM, RBS_PIPING_SYSTEM_TYPE_PARAM, RBS_DUCT_SYSTEM_TYPE_PARAM, ALL_MODEL_MARK }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(int id) { Value = id; }
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }

        public long Value { get; }
        public int IntegerValue => (int)Value;
        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public bool Equals(ElementId other) => other is object && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    /// <summary>A parameter read and written through its element.</summary>
    public class Parameter
    {
        private readonly Func<object> _get;
        private readonly Action<object> _set;
        internal Parameter(StorageType type, Func<object> get, Action<object> set = null) { StorageType = type; _get = get; _set = set; }

        public StorageType StorageType { get; }
        public bool IsReadOnly => _set == null;
        public string AsString() => _get() as string;
        public ElementId AsElementId() => _get() as ElementId ?? ElementId.InvalidElementId;
        public bool Set(string value) { if (IsReadOnly || StorageType != StorageType.String) return false; _set(value); return true; }
        public bool Set(ElementId value) { if (IsReadOnly || StorageType != StorageType.ElementId) return false; _set(value); return true; }
    }

    public abstract class Location { }
    public class LocationPoint : Location { public LocationPoint(XYZ point) { Point = point; } public XYZ Point { get; } }
    public class LocationCurve : Location { public LocationCurve(Curve curve) { Curve = curve; } public Curve Curve { get; } }

    public class Element
    {
        private string _mark;

        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public virtual string Name { get; set; } = string.Empty;
        public Category Category { get; internal set; }
        public Document Document { get; internal set; }
        public virtual Location Location { get; internal set; }
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;

        /// <summary>
        /// Only the mark exists here, and only on non-type elements; every other built-in parameter
        /// gives null from this base class, while Revit returns any parameter the element carries.
        /// </summary>
        public virtual Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.ALL_MODEL_MARK && !(this is ElementType)
                ? new Parameter(StorageType.String, () => _mark, v => _mark = (string)v)
                : null;

        public GeometryElement get_Geometry(Options options)
        {
            var items = GetGeometryObjects();
            return items == null ? null : new GeometryElement(items);
        }

        internal virtual IEnumerable<GeometryObject> GetGeometryObjects() => null;

        /// <summary>
        /// The view argument is ignored in this stub; in Revit the box can depend on the view
        /// passed.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var boxes = AllBoxes().ToList();
            return boxes.Count == 0 ? null : new Solid(boxes).GetBoundingBox();
        }

        internal IEnumerable<Box> AllBoxes() =>
            (GetGeometryObjects() ?? Enumerable.Empty<GeometryObject>()).SelectMany(g =>
                g is Solid s ? s.Boxes :
                g is GeometryInstance gi ? gi.GetInstanceGeometry().OfType<Solid>().SelectMany(x => x.Boxes) :
                g is Curve c ? new[] { new Box(c.GetEndPoint(0), c.GetEndPoint(1)) } :
                g is Mesh m ? new[] { new Box(
                    new XYZ(m.Vertices.Min(v => v.X), m.Vertices.Min(v => v.Y), m.Vertices.Min(v => v.Z)),
                    new XYZ(m.Vertices.Max(v => v.X), m.Vertices.Max(v => v.Y), m.Vertices.Max(v => v.Z))) } :
                Enumerable.Empty<Box>());
    }

    public class ElementType : Element { }

    public class Category
    {
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        private readonly Dictionary<GraphicsStyleType, int> _weights = new Dictionary<GraphicsStyleType, int>();
        private readonly Document _doc;

        internal Category(Document doc, ElementId id, string name) { _doc = doc; Id = id; Name = name; }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public Color LineColor { get; set; } = new Color(0, 0, 0);

        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) => _weights[graphicsStyleType] = lineWeight;
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => _weights.TryGetValue(graphicsStyleType, out var w) ? w : (int?)null;

        /// <summary>
        /// The stub creates a style element on first request; in Revit a category already has its
        /// graphics styles.
        /// </summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            if (!_styles.TryGetValue(graphicsStyleType, out var gs))
            {
                gs = new GraphicsStyle { Name = Name };
                _doc.AddElement(gs, null);
                _styles[graphicsStyleType] = gs;
            }
            return gs;
        }
    }

    public class CategoryNameMap
    {
        private readonly Dictionary<string, Category> _map = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string name) => _map.ContainsKey(name);
        public Category this[string name] => _map[name];
        internal void Add(Category c) => _map[c.Name] = c;
    }

    public class Categories
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_Sprinklers, "Sprinklers" }, { BuiltInCategory.OST_PipeCurves, "Pipes" },
            { BuiltInCategory.OST_PipeFitting, "Pipe Fittings" }, { BuiltInCategory.OST_PipeAccessory, "Pipe Accessories" },
            { BuiltInCategory.OST_PipeInsulations, "Pipe Insulations" }, { BuiltInCategory.OST_DuctInsulations, "Duct Insulations" },
            { BuiltInCategory.OST_DuctCurves, "Ducts" }, { BuiltInCategory.OST_DuctFitting, "Duct Fittings" },
            { BuiltInCategory.OST_DuctTerminal, "Air Terminals" }, { BuiltInCategory.OST_DuctAccessory, "Duct Accessories" },
            { BuiltInCategory.OST_MechanicalEquipment, "Mechanical Equipment" }, { BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment" },
            { BuiltInCategory.OST_PlumbingFixtures, "Plumbing Fixtures" }, { BuiltInCategory.OST_StructuralFraming, "Structural Framing" },
            { BuiltInCategory.OST_GenericModel, "Generic Models" }, { BuiltInCategory.OST_Lines, "Lines" }, { BuiltInCategory.OST_Floors, "Floors" },
        };

        private readonly Dictionary<BuiltInCategory, Category> _cats = new Dictionary<BuiltInCategory, Category>();
        private readonly Document _doc;
        internal Categories(Document doc) { _doc = doc; }

        public Category this[BuiltInCategory category]
        {
            get
            {
                if (!_cats.TryGetValue(category, out var c))
                {
                    if (!Names.TryGetValue(category, out var name)) return null;
                    _cats[category] = c = new Category(_doc, new ElementId(category), name);
                }
                return c;
            }
        }

        /// <summary>
        /// No open transaction is required here; Revit needs one to add a subcategory.
        /// </summary>
        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory.SubCategories.Contains(name)) throw new ArgumentException("The name is already in use for a subcategory.");
            var sub = new Category(_doc, new ElementId(_doc.NextId()), name);
            parentCategory.SubCategories.Add(sub);
            return sub;
        }
    }

    public class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

    public class Document
    {
        /// <summary>
        /// Ids come from one static counter shared by every document, unlike Revit, where each
        /// document numbers its own elements.
        /// </summary>
        private static int _nextId = 100000;
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly List<Frame> _frames = new List<Frame>();
        private readonly List<FailureMessage> _posted = new List<FailureMessage>();
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();

        internal sealed class Frame { public readonly List<Element> Created = new List<Element>(); public readonly List<Element> Deleted = new List<Element>(); }

        /// <summary>A new, empty model (Revit opens one through its Application).</summary>
        public Document(string title)
        {
            Title = title;
            Settings = new Settings(this);
            Create = new Creation.Document(this);
        }

        public string Title { get; }
        public string PathName => string.Empty;
        public bool IsLinked { get; internal set; }
        public bool IsModifiable => _frames.Count > 0;
        public Settings Settings { get; }
        public Creation.Document Create { get; }
        public View ActiveView { get; set; }

        internal int NextId() => _nextId++;

        /// <summary>
        /// Adds elements with no check for an open transaction; Revit throws when a document is
        /// changed outside one.
        /// </summary>
        internal T AddElement<T>(T e, BuiltInCategory? category) where T : Element
        {
            e.Id = new ElementId(NextId());
            e.UniqueId = Guid.NewGuid().ToString() + "-" + e.Id.Value.ToString("x8");
            e.Document = this;
            if (category.HasValue) e.Category = Settings.Categories[category.Value];
            _elements[e.Id.Value] = e;
            if (_frames.Count > 0) _frames[_frames.Count - 1].Created.Add(e);
            return e;
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        internal IEnumerable<Element> Elements => _elements.Values.ToList();

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>
        /// Removes only the listed elements and skips ids it doesn't hold; Revit also deletes
        /// elements that depend on them and returns those ids too.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            if (!IsModifiable) throw new InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
            var deleted = new List<ElementId>();
            foreach (var id in elementIds)
            {
                var e = GetElement(id);
                if (e == null) continue;
                _elements.Remove(id.Value);
                _frames[_frames.Count - 1].Deleted.Add(e);
                deleted.Add(id);
            }
            return deleted;
        }

        /// <summary>
        /// Does nothing in this stub; Revit's Regenerate updates the model's geometry and
        /// parameters.
        /// </summary>
        public void Regenerate() { }

        public void PostFailure(FailureMessage message)
        {
            if (!IsModifiable) throw new InvalidOperationException("Failures can only be posted inside a transaction.");
            _posted.Add(message);
        }

        /// <summary>The warnings that transactions left in the model.</summary>
        public IList<FailureMessage> GetWarnings() => _warnings.ToList();

        internal void PushFrame() => _frames.Add(new Frame());

        internal void PopFrame(bool commit, bool outermost, IFailuresPreprocessor preprocessor)
        {
            var top = _frames[_frames.Count - 1];
            _frames.RemoveAt(_frames.Count - 1);
            if (commit)
            {
                if (_frames.Count > 0) { _frames[_frames.Count - 1].Created.AddRange(top.Created); _frames[_frames.Count - 1].Deleted.AddRange(top.Deleted); }
                if (outermost)
                {
                    var accessor = new FailuresAccessor(_posted.ToList());
                    // The preprocessor's return value is ignored, so the transaction always
                    // commits; in Revit ProceedWithRollBack would roll it back.
                    preprocessor?.PreprocessFailures(accessor);
                    _warnings.AddRange(accessor.Remaining.Where(f => f.GetSeverity() == FailureSeverity.Warning));
                    _posted.Clear();
                }
                return;
            }
            foreach (var e in top.Created) _elements.Remove(e.Id.Value);
            foreach (var e in top.Deleted) _elements[e.Id.Value] = e;
            if (outermost) _posted.Clear();
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name) { _doc = document; Name = name; }
        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_doc.IsModifiable) throw new InvalidOperationException("A transaction is already open in this document.");
            if (_doc.IsLinked) throw new InvalidOperationException("A linked document can't be modified.");
            _doc.PushFrame();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() { End(true); return _status = TransactionStatus.Committed; }
        public TransactionStatus RollBack() { End(false); return _status = TransactionStatus.RolledBack; }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        private void End(bool commit)
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _doc.PopFrame(commit, true, _options.Preprocessor);
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { _doc = document; }

        public TransactionStatus Start()
        {
            if (!_doc.IsModifiable) throw new InvalidOperationException("A sub-transaction needs an open transaction.");
            _doc.PushFrame();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() { End(true); return _status = TransactionStatus.Committed; }
        public TransactionStatus RollBack() { End(false); return _status = TransactionStatus.RolledBack; }

        private void End(bool commit)
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started.");
            _doc.PopFrame(commit, false, null);
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public abstract class ElementFilter { internal abstract bool Passes(Element e); }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = new ElementId(category); }
        internal override bool Passes(Element e) => e.Category?.Id == _category;
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        internal override bool Passes(Element e) => _filters.Any(f => f.Passes(e));
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }
        internal override bool Passes(Element e)
        {
            var bb = e.get_BoundingBox(null);
            return bb != null && _outline.Intersects(bb.Min, bb.Max);
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _doc;
        private readonly List<Func<Element, bool>> _tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { _doc = document ?? throw new ArgumentNullException(nameof(document)); }

        public FilteredElementCollector OfClass(Type type) { _tests.Add(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WherePasses(ElementFilter filter) { _tests.Add(filter.Passes); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _tests.Add(e => !(e is ElementType)); return this; }

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public Element FirstElement() => this.FirstOrDefault();

        /// <summary>
        /// Works with no filter applied; Revit throws when a collector with no filter is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _doc.Elements.Where(e => _tests.All(t => t(e))).OrderBy(e => e.Id.Value).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public bool Insert(Element e) { if (_items.Contains(e)) return false; _items.Add(e); return true; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    // ---------------- failures ----------------

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public class FailureDefinitionId
    {
        private readonly Guid _guid;
        public FailureDefinitionId(Guid guid) { _guid = guid; }
    }

    public static class BuiltInFailures
    {
        public static class InaccurateFailures
        {
            /// <summary>"Line is slightly off axis and may cause inaccuracies."</summary>
            public static FailureDefinitionId InaccurateLine { get; } = new FailureDefinitionId(new Guid("d5a2a3f5-6a3c-4c1a-9f0b-2f6c2b0c1e01"));
        }
    }

    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { FailureDefinitionId = id; }
        public FailureDefinitionId FailureDefinitionId { get; }
        /// <summary>The one failure this stand-in defines is a warning.</summary>
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
    }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage m) { Message = m; }
        internal FailureMessage Message { get; }
        public FailureSeverity GetSeverity() => Message.GetSeverity();
    }

    public class FailuresAccessor
    {
        internal readonly List<FailureMessage> Remaining;
        internal FailuresAccessor(List<FailureMessage> failures) { Remaining = failures; }
        public IList<FailureMessageAccessor> GetFailureMessages() => Remaining.Select(f => new FailureMessageAccessor(f)).ToList();
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new ArgumentException("Only warnings can be deleted.");
            Remaining.Remove(failure.Message);
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    }
}
