/*
 * Holds trapeze hanger records, each grouping pipe element ids with a span between two points, in
 * one static list that every caller shares.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MechanicalHangers
{
    // -------------------------------------------------
    // Hat / Trapeze model
    // -------------------------------------------------
    public class MHHat
    {
        public int HatId;
        public List<ElementId> PipeIds = new List<ElementId>();

        public XYZ   StartPoint;
        public XYZ   EndPoint;
        /// <summary>
        /// Stored on its own; nothing here derives it from StartPoint and EndPoint.
        /// </summary>
        public double LengthFt;

        public ElementId StartElementId;
        public ElementId EndElementId;
    }

    // -------------------------------------------------
    // Store for Hats
    // -------------------------------------------------
    public static class MHHatStore
    {
        /// <summary>
        /// The setter lets callers swap the whole list, not only edit it.
        /// </summary>
        public static List<MHHat> Hats { get; set; } = new List<MHHat>();
    }
}
