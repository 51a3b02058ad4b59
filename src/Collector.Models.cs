using Autodesk.Revit.DB;
using MechanicalHangers;

namespace MechanicalHangers
{
    /// <summary>Bir owner'a (model host ya da RVT link) dayalı benzersiz referans.</summary>
    public sealed class OwnerLocator
    {
        public bool IsHost;
        public ElementId ElementId;
        public string UniqueId;
        public string DocTitle;
        public ElementId LinkInstanceId;
    }
}
