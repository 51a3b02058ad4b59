/*
 * Fills a modeless window with one checkbox per system name found in the document and its loaded
 * links, then sends the ticked names on by either button. Run Extraction calls StartOp.Start
 * straight from the click. Collect & Preview stores the names on the shared handler and raises the
 * external event, so the handler runs when Revit next serves that event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MechanicalHangers
{
    /// <summary>Modeless window: the system names of the document and its links to tick, and the two handlers' buttons.</summary>
    public partial class Main : Window
    {
        private readonly UIDocument _uiDoc;
        private readonly StartOpHandler _handler;
        private readonly ExternalEvent _evt;

        public Main(UIDocument uiDoc, StartOpHandler handler, ExternalEvent evt)
        {
            InitializeComponent();
            _uiDoc = uiDoc;
            _handler = handler;
            _evt = evt;

            // With no document the list stays empty, but UiProgress still gets the window.
            if (uiDoc?.Document != null)
            {
                foreach (var name in SystemNames(uiDoc.Document))
                    SystemList.Items.Add(new CheckBox { Content = name });
            }

            UiProgress.Init(this);
        }

        private static IEnumerable<string> SystemNames(Document doc)
        {
            var docs = new List<Document> { doc };
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
            {
                var linkDoc = li.GetLinkDocument();
                if (linkDoc != null) docs.Add(linkDoc);
            }

            // Distinct compares case-sensitively, so names differing only in case get two boxes,
            // though CollectorBridgeFromSystems matches names ignoring case.
            return docs
                .SelectMany(d => new FilteredElementCollector(d).OfClass(typeof(MEPSystem)).Cast<MEPSystem>())
                .Select(s => s.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => n);
        }

        private List<string> TickedNames() =>
            SystemList.Items.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList();

        private void RunExtraction_Click(object sender, RoutedEventArgs e) =>
            StartOp.Start(_uiDoc, TickedNames(), this, autoPreview: true, clearPreviousPreview: true, previewTriSizeMm: 10.0, runDiagnostic: false);

        private void CollectPreview_Click(object sender, RoutedEventArgs e)
        {
            // Set before Raise so the names are in place when the raised event runs the handler.
            _handler.SelectedSystemNames = TickedNames();
            _evt.Raise();
        }
    }
}
