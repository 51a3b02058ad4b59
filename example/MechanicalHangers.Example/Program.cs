using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MechanicalHangers.Example
{
    /// <summary>
    /// Does Revit's part on the Revit stand-in: opens a sample model, then what the Main window does when a user ticks
    /// systems and clicks Run Extraction (StartOp, J2) and Collect &amp; Preview (StartOpHandler, J3). Dialogs print here.
    /// Usage: MechanicalHangers.Example.exe [system name ...]   (no names: the sample's; "" alone: an empty list)
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var names = args.Length == 0
                ? new List<string> { "FP-Wet-1", "FP-Wet-Link" }
                : args.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();

            var app = new UIApplication(SampleModel());
            StartOp.Init(app);
            var handler = new StartOpHandler();
            var evt = ExternalEvent.Create(handler);

            Console.WriteLine("== Run Extraction: " + string.Join(", ", names));
            StartOp.Start(app.ActiveUIDocument, names, null, true, true, 10.0, false);

            Console.WriteLine("== Collect & Preview: " + string.Join(", ", names));
            handler.SelectedSystemNames = names;
            evt.Raise();
            return 0;
        }

        // Host: wet system FP-Wet-1, a main (pipe, tee, pipe, reducer, pipe) and from the tee a branch with an inline
        // sprinkler, an elbow and an end sprinkler. Link (moved 30 ft in Y, 12 ft up): system FP-Wet-Link, two pipes.
        private static Document SampleModel()
        {
            var host = new Document("Sample Host");
            var wet = PipingSystemType.Create(host, MEPSystemClassification.FireProtectWet, "Wet Fire Protection");
            var sys = PipingSystem.Create(host, wet.Id, "FP-Wet-1");
            var level = Level.Create(host, 0);

            Pipe(host, sys, level, P(0, 0, 10), P(9.75, 0, 10));
            Place(host, sys, BuiltInCategory.OST_PipeFitting, PartType.Tee, P(10, 0, 10), P(-0.25, 0, 0), P(0.25, 0, 0), P(0, 0.25, 0));
            Pipe(host, sys, level, P(10.25, 0, 10), P(19.8, 0, 10));
            Place(host, sys, BuiltInCategory.OST_PipeFitting, PartType.Transition, P(20, 0, 10), P(-0.2, 0, 0), P(0.2, 0, 0));
            Pipe(host, sys, level, P(20.2, 0, 10), P(40, 0, 10));
            Pipe(host, sys, level, P(10, 0.25, 10), P(10, 4, 10));
            Place(host, sys, BuiltInCategory.OST_Sprinklers, PartType.Undefined, P(10, 4.1, 10), P(0, -0.1, 0), P(0, 0.1, 0));
            Pipe(host, sys, level, P(10, 4.2, 10), P(10, 8, 10));
            Place(host, sys, BuiltInCategory.OST_PipeFitting, PartType.Elbow, P(10, 8.25, 10), P(0, -0.25, 0), P(0.25, 0, 0));
            Pipe(host, sys, level, P(10.25, 8.25, 10), P(16, 8.25, 10));
            Place(host, sys, BuiltInCategory.OST_Sprinklers, PartType.Undefined, P(16.1, 8.25, 10), P(-0.1, 0, 0));
            ConnectCoincident(host);

            var link = new Document("Sample Link");
            var linkWet = PipingSystemType.Create(link, MEPSystemClassification.FireProtectWet, "Wet Fire Protection");
            var linkSys = PipingSystem.Create(link, linkWet.Id, "FP-Wet-Link");
            var linkLevel = Level.Create(link, 0);
            Pipe(link, linkSys, linkLevel, P(0, 0, 0), P(30, 0, 0));
            Pipe(link, linkSys, linkLevel, P(30, 0, 0), P(90, 0, 0));
            ConnectCoincident(link);
            RevitLinkInstance.Create(host, link, Transform.CreateTranslation(P(0, 30, 12)));

            return host;
        }

        private static XYZ P(double x, double y, double z) => new XYZ(x, y, z);

        private static void Pipe(Document doc, PipingSystem sys, Level level, XYZ a, XYZ b) =>
            sys.Add(Autodesk.Revit.DB.Plumbing.Pipe.Create(doc, sys.GetTypeId(), ElementId.InvalidElementId, level.Id, a, b).ConnectorManager.Connectors);

        // A family instance whose connectors stand at the given offsets from its point, each facing away from it.
        private static void Place(Document doc, PipingSystem sys, BuiltInCategory category, PartType part, XYZ at, params XYZ[] ends)
        {
            var symbol = FamilySymbol.Create(doc, part + " " + category, "Standard", category, part);
            foreach (var end in ends) symbol.AddConnector(end, end);
            symbol.Activate();
            using (var t = new Transaction(doc, "Place " + part))
            {
                t.Start();
                sys.Add(doc.Create.NewFamilyInstance(at, symbol, StructuralType.NonStructural).MEPModel.ConnectorManager.Connectors);
                t.Commit();
            }
        }

        private static void ConnectCoincident(Document doc)
        {
            var connectors = new FilteredElementCollector(doc).OfClass(typeof(PipingSystem)).Cast<PipingSystem>()
                .SelectMany(s => s.Elements.Cast<Element>())
                .SelectMany(e => ((e as MEPCurve)?.ConnectorManager ?? ((FamilyInstance)e).MEPModel.ConnectorManager).Connectors.Cast<Connector>())
                .ToList();
            foreach (var a in connectors)
                foreach (var b in connectors)
                    if (a.Owner != b.Owner && a.Origin.DistanceTo(b.Origin) < 1e-6) a.ConnectTo(b);
        }
    }
}
