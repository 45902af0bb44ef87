using System;
using System.IO;
using System.Linq;
using System.Text;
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

        internal static Host Host => s_host.Value;

        /// <summary>Opens the bus editor and adds, in the overview tool, a coupler with an IO-Link master and two ports.</summary>
        internal static readonly string[] SubBus =
        {
            "open System_Bus",
            "tool System_Bus 0 DeviceManagerTool.addModule('16C1 0203', '61442', '1.0.0.0')",
            "tool System_Bus 0 DeviceManagerTool.addModule('16C1 0301', '61443', '1.0.0.0', 'Module')",
            "tool System_Bus 0 DeviceManagerTool.addModule('16C1 0401', '61444', '1.0.0.0', 'IoLinkMaster')",
            "tool System_Bus 0 DeviceManagerTool.addModule('16C1 0401', '61444', '1.0.0.0', 'IoLinkMaster')",
        };

        /// <summary>The sample project with a new system bus: no modules, nothing stored.</summary>
        internal static string NewBus => string.Join("\n", Sample.Split('\n').TakeWhile(l => !l.Contains("item ")));

        /// <summary>What the plug-in stored in the system bus: project, configuration, task CRC, I/O application, sync task.</summary>
        internal static (string Project, string Config, uint Crc, Guid IoApp, Guid SyncTask) Stored(string bus = "System_Bus")
        {
            SystemBusDataHelper.GetProject(Host.Device(bus), out var project, out var config, out var crc, out var ioApp, out var syncTask);
            return (project, config, crc, ioApp, syncTask);
        }

        /// <summary>The bytes of a hex pair text.</summary>
        internal static byte[] Bytes(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();

        /// <summary>The text of a project that the tool hands over as hex pairs of its UTF-8 bytes.</summary>
        internal static string Text(string hex) => Encoding.UTF8.GetString(Bytes(hex));

        /// <summary>What the plug-in stored in a module: id, name, setup entry.</summary>
        internal static (string Id, string Name, string SetupEntry) Module(string path)
        {
            ModuleDataHelper.GetIdAndNameAndSetupEntry(Host.Device(path), out var id, out var name, out var setupEntry);
            return (id, name, setupEntry);
        }

        /// <summary>The tool state that a page shows (DeviceManagerTool.status()).</summary>
        internal static Newtonsoft.Json.Linq.JObject Tool(string node, int page = 0) =>
            Newtonsoft.Json.Linq.JObject.Parse(Run($"tool {node} {page} DeviceManagerTool.status()"));

        /// <summary>The names of the children of a node, in tree order, read from the printed tree.</summary>
        internal static string[] Children(string node)
        {
            var lines = Run("tree").Split('\n');
            int i = Array.FindIndex(lines, l => l.TrimStart().StartsWith(node + "  "));
            int indent = lines[i].Length - lines[i].TrimStart().Length + 2;
            return lines.Skip(i + 1).TakeWhile(l => l.Length - l.TrimStart().Length >= indent || l.TrimStart().StartsWith("item "))
                .Where(l => l.Length - l.TrimStart().Length == indent && !l.TrimStart().StartsWith("item ")).Select(l => l.Trim().Split(' ')[0]).ToArray();
        }

        internal static string Sample => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.project"));

        /// <summary>A file in a fresh temporary folder.</summary>
        internal static string TempFile(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, name);
    }
}
