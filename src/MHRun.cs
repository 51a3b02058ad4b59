using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace MechanicalHangers
{
    /// <summary>
    /// Represents a run of pipes between endpoints (valves, elbows, caps, tees, or reducers).
    /// Created by StartOp for use by InsertOp in placing hangers.
    /// </summary>
    public class MHRun
    {
        public int RunId { get; set; }
        public string SystemName { get; set; }
        public List<ElementId> PipeIds { get; set; } = new List<ElementId>();
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        public ElementId StartElementId { get; set; }
        public ElementId EndElementId { get; set; }

        public MHRun() { }
    }

    public static class MHRunStore
    {
        public static List<MHRun> Runs { get; set; } = new List<MHRun>();
        public static List<object> HatRuns { get; set; } = new List<object>();
    }
}
