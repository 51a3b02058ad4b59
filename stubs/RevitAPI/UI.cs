// Stand-in for Revit's API (RevitAPIUI: Autodesk.Revit.UI, Autodesk.Revit.Attributes): Revit can't run here.
// Dialogs print to standard output; an external event runs its handler with the application the host created.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2 }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    /// <summary>The running host's application, with the document open in it (none: no active document).</summary>
    public class UIApplication
    {
        internal static UIApplication Host;

        public UIApplication(Document activeDocument)
        {
            ActiveUIDocument = activeDocument == null ? null : new UIDocument(activeDocument);
            Host = this;
        }

        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        /// <summary>Revit runs the handler when it is next idle; here that is at once.</summary>
        public ExternalEventRequest Raise()
        {
            if (UIApplication.Host == null) return ExternalEventRequest.Denied;
            _handler.Execute(UIApplication.Host);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "]");
            Console.WriteLine(mainInstruction);
            return TaskDialogResult.Ok;
        }
    }
}
