using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MechanicalHangers
{
    /// <summary>The command Revit calls (MechanicalHangers.addin): sets up both handlers and opens the Main window.</summary>
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var app = commandData.Application;
            StartOp.Init(app);

            var handler = new StartOpHandler();
            var evt = ExternalEvent.Create(handler);

            new Main(app.ActiveUIDocument, handler, evt).Show();
            return Result.Succeeded;
        }
    }
}
