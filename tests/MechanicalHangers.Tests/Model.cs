/*
 * Builds Revit test documents out of pipes and piping fittings, then wires them together. The
 * constructor creates a level and one wet fire-protection piping system type, and every pipe,
 * system and fitting made afterwards uses them. System creates a piping system the first time a
 * name is asked for, and Pipe and Place register each new element's connectors with it. ConnectAll
 * must run after all elements are placed, because it only joins connectors that already exist. The
 * static helpers find the newest log file and capture dialog text by swapping the process-wide
 * Console.Out, so test parallelization is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MechanicalHangers.Tests
{
    /// <summary>Builds small stand-in models: wet fire-protection systems by name, pipes, fittings, connections.</summary>
    internal sealed class Model
    {
        public readonly Document Doc;
        public readonly Level Level;
        private readonly PipingSystemType _wet;
        /// <summary>
        /// Keyed by the exact name with the default case-sensitive comparer, so "FP-1" and "fp-1"
        /// would be two systems.
        /// </summary>
        private readonly Dictionary<string, PipingSystem> _systems = new Dictionary<string, PipingSystem>();

        public Model(string title = "Host")
        {
            Doc = new Document(title);
            Level = Level.Create(Doc, 0);
            _wet = PipingSystemType.Create(Doc, MEPSystemClassification.FireProtectWet, "Wet Fire");
        }

        public static XYZ P(double x, double y, double z) => new XYZ(x, y, z);

        public PipingSystem System(string name)
        {
            // Creates the system on first use, so later elements with the same name join that
            // system.
            if (!_systems.TryGetValue(name, out var s)) _systems[name] = s = PipingSystem.Create(Doc, _wet.Id, name);
            return s;
        }

        public Pipe Pipe(string system, XYZ a, XYZ b)
        {
            var p = Autodesk.Revit.DB.Plumbing.Pipe.Create(Doc, _wet.Id, ElementId.InvalidElementId, Level.Id, a, b);
            // A null system name leaves the pipe outside every system.
            if (system != null) System(system).Add(p.ConnectorManager.Connectors);
            return p;
        }

        /// <summary>A family instance at a point whose connectors sit at the given offsets, each pointing away from the point.</summary>
        public FamilyInstance Place(string system, BuiltInCategory category, PartType part, XYZ at, params XYZ[] ends)
        {
            // Makes a new symbol on each call, so connectors added below never pile up on symbols
            // from earlier placements.
            var sym = Symbol(category, part.ToString(), part);
            // The offset is also the connector's direction, so (-0.25, 0, 0) sits 0.25 to -X of
            // the point and faces -X.
            foreach (var e in ends) sym.AddConnector(e, e);
            // Unlike pipes, the family instance is created inside a committed transaction.
            var fi = InTransaction(() => Doc.Create.NewFamilyInstance(at, sym, StructuralType.NonStructural));
            if (system != null) System(system).Add(fi.MEPModel.ConnectorManager.Connectors);
            return fi;
        }

        public FamilyInstance Fitting(string system, PartType part, XYZ at, params XYZ[] ends) =>
            Place(system, BuiltInCategory.OST_PipeFitting, part, at, ends);

        public FamilySymbol Symbol(BuiltInCategory category, string name, PartType part = PartType.Undefined)
        {
            var sym = FamilySymbol.Create(Doc, name, name, category, part);
            sym.Activate();
            return sym;
        }

        public T InTransaction<T>(Func<T> action)
        {
            using (var t = new Transaction(Doc, "Model"))
            {
                t.Start();
                var r = action();
                t.Commit();
                return r;
            }
        }

        /// <summary>Connects every two connectors of different elements that stand at the same point.</summary>
        public Model ConnectAll()
        {
            // Elements that are neither MEP curves nor family instances with an MEP model add no
            // connectors.
            var all = new FilteredElementCollector(Doc).SelectMany(Connectors).ToList();
            // With j starting at i + 1, each pair is visited once, and a pair is only joined when
            // the owners differ and the origins lie closer than 1e-6.
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                    if (all[i].Owner != all[j].Owner && all[i].Origin.DistanceTo(all[j].Origin) < 1e-6)
                        all[i].ConnectTo(all[j]);
            return this;
        }

        /// <summary>
        /// Pipes expose their connectors directly, while family instances expose them through
        /// MEPModel.
        /// </summary>
        public static IEnumerable<Connector> Connectors(Element e) =>
            ((e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager)?.Connectors.Cast<Connector>()
            ?? Enumerable.Empty<Connector>();

        public static string LogsFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MechanicalHangers", "Logs");

        /// <summary>
        /// Picks the file with the latest write time and breaks ties by path order; Last throws
        /// when no file matches the prefix.
        /// </summary>
        public static string NewestLog(string prefix) =>
            Directory.GetFiles(LogsFolder, prefix + "*").OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f).Last();

        /// <summary>What the action's dialogs (TaskDialog) print.</summary>
        public static string Dialogs(Action action)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // The finally block restores the previous writer even when the action throws.
            try { action(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }
    }
}
