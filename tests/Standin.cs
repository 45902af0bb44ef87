using System;
using System.IO;
using System.Linq;
using CodesysStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvitec.DeviceManager.Tests
{
    /// <summary>The host stand-in with the plug-in loaded, as the start runs it; one per test run.</summary>
    internal static class Standin
    {
        private static readonly Lazy<Host> s_host = new Lazy<Host>(() =>
        {
            var host = Host.Start(new[] { "-supportTaskSynchronization" });
            host.Run("load " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galvitec.DeviceManager.dll"));
            return host;
        });

        /// <summary>Opens a project file text (the sample's lines when none is given) and runs the lines.</summary>
        internal static string Open(string project, params string[] lines)
        {
            string file = Path.Combine(Path.GetTempPath(), "standin-test-" + Guid.NewGuid().ToString("N") + ".project");
            File.WriteAllText(file, project);
            return s_host.Value.Run($"project \"{file}\"") + Run(lines);
        }

        internal static string Run(params string[] lines) => string.Concat(lines.Select(s_host.Value.Run));

        internal static string Sample => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.project"));

        /// <summary>A file in a fresh temporary folder.</summary>
        internal static string TempFile(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, name);
    }
}
