// Stand-in for the CODESYS host: its own device commands (add device, add folder, disable,
// insert, plug, replace, scan, build, rebuild, generate code), the command manager with
// customized commands, the batch lines of the start, the tree print and the project file format.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.NavigatorControl;
using _3S.CoDeSys.OnlineCommands;
using _3S.CoDeSys.TaskConfig;

namespace CodesysStandIn
{
    /// <summary>
    /// A batch line is split into words, keeping quoted text as one word. Built-in keywords are
    /// handled directly. Any other line runs the command whose BatchCommand is the longest
    /// case-insensitive prefix of the words, and that command receives the remaining words. A
    /// plug-in command customizing a host command takes its place by GUID and forwards each call
    /// with the original. Project files are read line by line, with each two leading spaces of
    /// indentation making the object a child of the last object one level up.
    /// </summary>
    internal sealed class HostCommand : IStandardCommand2
    {
        private readonly Action<string[]> _run;

        internal HostCommand(string guid, string words, Action<string[]> run)
        {
            Guid = new Guid(guid);
            BatchCommand = words.Split(' ');
            _run = run;
        }

        internal Guid Guid { get; }
        public string[] BatchCommand { get; }
        public string Name => string.Join(" ", BatchCommand);
        public string Description => Name;
        public Guid Category => Guid.Empty;
        public string ToolTipText => Name;
        public Icon SmallIcon => null;
        public Icon LargeIcon => null;
        public bool Enabled => true;
        public bool IsVisible(bool bContextMenu) => true;
        public void ExecuteBatch(string[] arguments) => _run(arguments);
        public string[] CreateBatchArguments() => new string[0];
        public string[] CreateBatchArguments(bool bInvokedByContextMenu) => new string[0];
        public void AddedToUI() { }
        public void RemovedFromUI() { }
    }

    /// <summary>A host command as a plug-in's customized command changes it.</summary>
    internal sealed class CustomizedCommand : IStandardCommand2
    {
        internal CustomizedCommand(ICustomizedStandardCommand customized, IStandardCommand original) { Customized = customized; Original = original; }

        internal ICustomizedStandardCommand Customized { get; }
        internal IStandardCommand Original { get; }
        public string[] BatchCommand => Customized.GetBatchCommand(Original);
        public string Name => Customized.GetName(Original);
        public string Description => Customized.GetDescription(Original);
        public Guid Category => Customized.GetCategory(Original);
        public string ToolTipText => Customized.GetToolTipText(Original);
        public Icon SmallIcon => Customized.GetSmallIcon(Original);
        public Icon LargeIcon => Customized.GetLargeIcon(Original);
        public bool Enabled => Customized.GetEnabled(Original);
        public bool IsVisible(bool bContextMenu) => Customized.IsVisible(bContextMenu, Original);
        public void ExecuteBatch(string[] arguments) => Customized.ExecuteBatch(arguments, Original);
        public string[] CreateBatchArguments() => Customized.CreateBatchArguments(false, Original);
        public string[] CreateBatchArguments(bool bInvokedByContextMenu) => Customized.CreateBatchArguments(bInvokedByContextMenu, Original);
        public void AddedToUI() => Customized.AddedToUI(Original);
        public void RemovedFromUI() => Customized.RemovedFromUI(Original);
    }

    public sealed partial class Host : ICommandManager
    {
        private List<ICommand> _commandList;
        private List<Node> _clipboard = new List<Node>();

        public event EventHandler<CommandExecutingEventArgs> CommandExecuting;
        public event EventHandler<CommandExecutedEventArgs> CommandExecuted;

        private List<ICommand> _commands => _commandList ?? (_commandList = new List<ICommand>
        {
            new HostCommand("{B3FFC7BE-394A-4e9c-8E85-2FE445849EF6}", "adddevice", a => AddDevice(a, Selected, -1)),
            new HostCommand("{10DE7ED7-34FE-4ac3-97D1-97ED66E7874E}", "addfolder", a => Added(ObjectMgr.AddObject(_project.Handle, Selected.ObjectGuid, Guid.Empty, new FolderObject(), a.FirstOrDefault() ?? "Folder", -1))),
            new HostCommand("{53bb412d-8007-4439-9af9-5708da68aa48}", "disable", a => Print($"{Selected.Name} disabled: " + (((DeviceObject)Selected.Object).Disabled ^= true))),
            new HostCommand("{99c26731-71f6-42cd-8184-434991a5bbc2}", "insert", a => AddDevice(a, _project.Nodes[Selected.ParentObjectGuid], _project.ChildList(Selected.ParentObjectGuid).IndexOf(Selected.ObjectGuid))),
            new HostCommand("{3c9bacd6-cc7d-4ae7-90a6-d35fe7685028}", "plug", a => AddDevice(a, Selected, 0)),
            new HostCommand("{361c88a2-559e-4893-9fc5-c2fc635dcbc4}", "replace", a => UpdateDevice(Selected, int.Parse(a[0]), a[1], a[2])),
            new HostCommand("{73B2CA6F-8B4E-45cb-9533-EAA108AAF7F7}", "scan", a => Print($"scan {Selected.Name}: " + string.Join(", ", Selected.Children.Select(c => _project.Nodes[c]).Where(n => n.Object is DeviceObject).Select(n => $"{n.Name} [{((DeviceObject)n.Object).DeviceIdentification}]")))),
            new HostCommand("{A0DA4287-64ED-459e-81F0-98AB3667A58F}", "build", a => Compile()),
            new HostCommand("{50dc8f97-9e21-4b15-a504-ea2549ab61e0}", "rebuild", a => Compile()),
            new HostCommand("{095EB048-7E69-4a49-8C7C-3B3EFB494BC5}", "generatecode", a => Compile()),
        });

        private Node Selected => _project.Selection.FirstOrDefault() ?? throw new InvalidOperationException("nothing is selected");

        private static Guid CommandGuid(ICommand command) =>
            command is HostCommand h ? h.Guid
            : command is CustomizedCommand c ? CommandGuid(c.Original)
            : command.GetType().GetCustomAttribute<TypeGuidAttribute>()?.Guid ?? Guid.Empty;

        private void AddDevice(string[] a, Node parent, int index)
        {
            var device = Repository.CreateDevice(int.Parse(a[0]), a[1], a[2]);
            string name = a.Length > 3 ? a[3] : Repository.Find(device.DeviceIdentification)?.Info.DefaultInstanceName ?? "Device";
            Added(ObjectMgr.AddObject(_project.Handle, parent.ObjectGuid, Guid.Empty, device, name, index));
        }

        private void Added(Guid guid) => Print("added " + _project.FullName(_project.Nodes[guid]));

        private bool RunCommand(string[] words)
        {
            var command = _commands.Where(c => c.BatchCommand.Length <= words.Length && c.BatchCommand.SequenceEqual(words.Take(c.BatchCommand.Length), StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(c => c.BatchCommand.Length).FirstOrDefault();
            if (command == null) return false;
            Guid guid = CommandGuid(command);
            bool visible = command.IsVisible(false), enabled = command.Enabled;
            if (!visible || !enabled) Print($"{string.Join(" ", command.BatchCommand)}: {(visible ? "visible" : "hidden")}, {(enabled ? "enabled" : "disabled")}");
            CommandExecuting?.Invoke(this, new CommandExecutingEventArgs(guid));
            command.ExecuteBatch(words.Skip(command.BatchCommand.Length).ToArray());
            CommandExecuted?.Invoke(this, new CommandExecutedEventArgs(guid));
            return true;
        }

        internal static string[] Split(string line) =>
            Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

        /// <summary>One batch line: what a user does in the host (README lists the forms).</summary>
        private void Dispatch(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            var w = Split(line);
            Project p = w[0] == "load" || w[0] == "project" ? null : Current_;
            Node Arg(int i) => p.Find(w[i]);
            int Index(int i) => w.Length > i ? int.Parse(w[i]) : -1;
            switch (w[0])
            {
                case "load": LoadPlugIn(Assembly.LoadFrom(w[1])); break;
                case "project": OpenProject(w[1]); break;
                case "tree": foreach (var root in _project.Roots) PrintTree(_project.Nodes[root], ""); break;
                case "params": PrintParameters(Arg(1)); break;
                case "select": p.Selection.Clear(); p.Selection.Add(Arg(1)); Print("selected " + p.FullName(Arg(1))); break;
                case "active": p.ActiveApplication = Arg(1).ObjectGuid; break;
                case "open": OpenEditorView(Arg(1), Guid.Empty, null); break;
                case "close": CloseEditor(Editor(Arg(1))); break;
                case "rename": ObjectMgr.RenameObject(p.Handle, Arg(1).ObjectGuid, w[2]); Print("renamed to " + p.FullName(Arg(2))); break;
                case "remove": ObjectMgr.UserRemove(p, Arg(1)); Print("removed " + w[1]); break;
                case "move": ObjectMgr.UserDragDrop(p, Arg(1), Arg(2).ObjectGuid, Index(3)); Print($"moved {w[1]} to {w[2]}"); break;
                case "copy": _clipboard = w.Skip(1).Select(p.Find).ToList(); Print("copied " + string.Join(", ", w.Skip(1))); break;
                case "paste": ObjectMgr.UserPaste(p, _clipboard, Arg(1).ObjectGuid, Index(2)); Print("pasted into " + w[1]); break;
                case "undo": Print(p.UndoManager.Undo() ? "undone" : "nothing to undo"); break;
                case "update":
                    var ident = ((DeviceObject)Arg(1).Object).DeviceIdentification;
                    UpdateDevice(Arg(1), w.Length > 4 ? int.Parse(w[4]) : ident.Type, w.Length > 3 ? w[3] : ident.Id, w[2]);
                    break;
                case "task": TaskLine(p, w); break;
                case "login": SetOnline(p.Find(p.FullName(p.Nodes[p.ActiveApplication]).Split('.')[0])); break;
                case "logout": SetOnline(null); break;
                case "download": Download(); break;
                case "bootapp": BootApplication(p, w[1]); break;
                case "messages": PrintMessages(); break;
                case "tool": Print(PageBrowser(Arg(1), int.Parse(w[2])).ExecuteScriptAsync(Regex.Replace(line, @"^tool\s+\S+\s+\d+\s+", "")).Result); break;
                case "wait": Pump(int.Parse(w[1])); break;
                default:
                    if (!RunCommand(w)) throw new ArgumentException("unknown line: " + line);
                    break;
            }
        }

        private void TaskLine(Project p, string[] w)
        {
            switch (w[1])
            {
                case "add":
                    Added(ObjectMgr.AddObject(p.Handle, p.Find(w[2]).ObjectGuid, Guid.Empty, new TaskNode { Interval = w[4] }, w[3], -1));
                    break;
                case "remove":
                    ObjectMgr.UserRemove(p, p.Find(w[2]));
                    Print("removed " + w[2]);
                    break;
                case "interval":
                case "calls":
                    var mo = ObjectMgr.GetObjectToModify(p.Handle, p.Find(w[2]).ObjectGuid);
                    var task = (TaskNode)mo.Object;
                    if (w[1] == "interval") task.Interval = w[3];
                    else
                    {
                        task.POUs.Clear();
                        foreach (var pou in w.Skip(3)) task.POUs.Add(new Pou(pou));
                    }
                    ObjectMgr.SetObject(mo, true, null);
                    Print(mo.Name + ": " + task.Describe());
                    break;
                default: throw new ArgumentException("unknown task line");
            }
        }

        /// <summary>Writes the application's boot files into the folder, with the plug-ins' files beside them.</summary>
        private void BootApplication(Project p, string folder)
        {
            var app = p.Nodes[p.ActiveApplication];
            string path = Path.Combine(Directory.CreateDirectory(folder).FullName, app.Name + ".app");
            File.WriteAllText(path, "boot application " + p.FullName(app));
            foreach (var provider in Components<IOfflineBootApplicationFilesProvider>())
            {
                provider.CreateOfflineBootApplicationFiles(p.Handle, app.ObjectGuid, path);
            }
            Print("boot application files: " + string.Join(", ", Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f)));
        }

        private void PrintTree(Node node, string indent)
        {
            string icon = string.Empty;
            if (node.Object is DeviceObject device)
            {
                Image image = HostIcon;
                foreach (var extension in Components<INavigatorControlExtension2>())
                {
                    extension.GetAdditionalIconCallback(null)?.Invoke(null, node, null, ref image);
                }
                icon = "  icon=" + image.Tag;
            }
            Print($"{indent}{node.Name}  {node.Object.Describe()}{icon}");
            if (node.Object is DeviceObject d)
            {
                foreach (var item in d.Items) Print($"{indent}    item {item.Data}");
            }
            foreach (var child in node.Children) PrintTree(_project.Nodes[child], indent + "  ");
        }

        private static readonly Image HostIcon = new Bitmap(16, 16) { Tag = "host" };

        private void PrintParameters(Node node)
        {
            foreach (var connector in ((DeviceObject)node.Object).ConnectorList)
            {
                Print($"{connector.ConnectorRole} {connector.Interface}");
                foreach (var parameter in connector.Parameters.Parameters.Values) Print("  " + parameter);
            }
        }
    }

    /// <summary>
    /// The stand-in's own project file: one object a line, children indented by two spaces.
    /// device NAME TYPE "ID" VERSION | plclogic NAME | application NAME [io] | taskconfig NAME |
    /// task NAME KIND [INTERVAL] | call POU | folder NAME | item XML (a custom item of the device above)
    /// </summary>
    internal static class ProjectFile
    {
        internal static void Load(Host host, Project project, string path)
        {
            var parents = new List<Node>();
            foreach (var raw in File.ReadAllLines(path))
            {
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                int depth = (raw.Length - raw.TrimStart().Length) / 2;
                string line = raw.Trim();
                var w = Host.Split(line);
                Node parent = depth > 0 ? parents[depth - 1] : null;
                if (w[0] == "item")
                {
                    ((DeviceObject)parent.Object).Items.Add(line.Substring(5).Trim(), -1);
                    continue;
                }
                if (w[0] == "call")
                {
                    ((TaskNode)parent.Object).POUs.Add(new Pou(w[1]));
                    continue;
                }
                HostObject obj;
                switch (w[0])
                {
                    case "device": obj = host.Repository.CreateDevice(int.Parse(w[2]), w[3], w[4]); break;
                    case "plclogic": obj = new PlcLogic(); break;
                    case "application": obj = new ApplicationNode(); break;
                    case "taskconfig": obj = new TaskConfigNode(); break;
                    case "task": obj = new TaskNode { KindOf = (KindOfTask)Enum.Parse(typeof(KindOfTask), w[2], true), Interval = w.Length > 3 ? w[3] : string.Empty }; break;
                    case "folder": obj = new FolderObject(); break;
                    default: throw new FormatException($"{path}: unknown line '{line}'");
                }
                var node = new Node(project, Guid.NewGuid(), w[1], obj) { ParentObjectGuid = parent?.ObjectGuid ?? Guid.Empty };
                project.ChildList(node.ParentObjectGuid).Add(node.ObjectGuid);
                project.Nodes[node.ObjectGuid] = node;
                if (obj is ApplicationNode)
                {
                    if (project.ActiveApplication == Guid.Empty) project.ActiveApplication = node.ObjectGuid;
                    if (w.Contains("io")) ((DriverInfo)((DeviceObject)parents[0].Object).DriverInfo).IoApplication = node.ObjectGuid;
                }
                if (parents.Count > depth) parents.RemoveRange(depth, parents.Count - depth);
                parents.Add(node);
            }
        }
    }
}
