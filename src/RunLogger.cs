/*
 * Writes one UTF-8 log per logger, named by the given name and the local time to the second; the
 * same name in the same second appends to one file. Lines sit in the writer's buffer until it
 * fills or Dispose flushes it.
 */
using System;
using System.IO;
using System.Text;

namespace MechanicalHangers
{
    /// <summary>
    /// Text log of one run: &lt;name&gt;_yyyyMMdd_HHmmss.txt in ApplicationData/MechanicalHangers/Logs (beside StartOp's logs).
    /// </summary>
    public sealed class RunLogger : IDisposable
    {
        private readonly StreamWriter _writer;

        public RunLogger(string name)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MechanicalHangers", "Logs");
            Directory.CreateDirectory(folder);
            _writer = new StreamWriter(Path.Combine(folder, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.txt"), true, Encoding.UTF8);
        }

        public void Log(string line) => _writer.WriteLine(line);

        public void Dispose() => _writer.Dispose();
    }
}
