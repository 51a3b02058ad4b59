/*
 * Declares an empty internal class whose constructor does nothing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MechanicalHangers
{
    internal class temp
    {
        public temp()
        {
        }
    }
}
