// Stand-in for the CODESYS host program: the engine and its services (projects, frame, command
// line, primary thread, temporary folders, progress, messages, device update, online state), the
// component model that loads a plug-in assembly, and the UI thread that runs batch lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.ComponentModel;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Messages;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.Online;
using _3S.CoDeSys.Core.Views;
using _3S.CoDeSys.DeviceEditor;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.NavigatorControl;
using _3S.CoDeSys.OnlineCommands;
using _3S.CoDeSys.OnlineUI;

namespace CodesysStandIn
{
    /// <summary>
    /// Runs a WinForms window on a background STA thread that takes batch lines from a queue, with
    /// a 10 ms timeout, and pumps UI events between them. Run hands a line to that thread and
    /// blocks for the printed text. Each line gets a fresh output buffer. Errors are unwrapped from
    /// TargetInvocationException and printed. The thread then keeps pumping until the activity
    /// counter has not changed for the quiet period, up to 15 seconds. Services are looked up first
    /// among the plug-in system instances, then in the host, object manager and repository.
    /// </summary>
    internal sealed class SharedProvider<T> : ISharedSingleInstanceProvider<T>
    {
        public T Value => (T)Host.Current.GetService(typeof(T));
    }

    internal sealed class FactoryProvider<T> : ISingleInstanceProvider<T>
    {
        public T Create() => (T)(object)new DeviceObjectFactory();
    }

    public sealed partial class Host : IEngine11, IProjectManager, ICommandLineManager, ITemporaryFileService, IMessageStorage,
        IDeviceManager5, IOnlineUIServices5, ILoginOptionsAccessor, IWinFormWrapperProxy, IWinFormWrapper
    {
        private readonly BlockingCollection<Tuple<string, TaskCompletionSource<string>>> _queue = new BlockingCollection<Tuple<string, TaskCompletionSource<string>>>();
        private readonly string[] _switches;
        private readonly Dictionary<Type, object> _systemInstances = new Dictionary<Type, object>();
        private readonly List<object> _components = new List<object>();
        private readonly string _tempRoot = Path.Combine(Path.GetTempPath(), "codesys-standin-" + Guid.NewGuid().ToString("N"));
        private Thread _thread;
        private Form _mainWindow;
        private StringBuilder _out = new StringBuilder();
        private long _activity;
        private Project _project;
        private int _nextHandle = 1;

        private Host(string[] switches)
        {
            _switches = switches;
            ObjectMgr = new ObjectManager(this);
            Repository = new DeviceRepository(Path.Combine(ComponentManager.Singleton.RootFolder, "devices.xml"));
        }

        public static Host Current { get; private set; }

        internal ObjectManager ObjectMgr { get; }
        internal DeviceRepository Repository { get; }
        internal List<Tuple<IMessageCategory, IMessage>> Messages { get; } = new List<Tuple<IMessageCategory, IMessage>>();

        /// <summary>Starts the host on its own UI thread; switches are the program's "-name" arguments.</summary>
        public static Host Start(IEnumerable<string> switches)
        {
            var host = new Host(switches.Select(s => s.TrimStart('-', '/')).ToArray());
            var ready = new ManualResetEventSlim();
            host._thread = new Thread(() =>
            {
                host._mainWindow = new Form { Text = "CODESYS stand-in", Width = 800, Height = 600 };
                host._mainWindow.Show();
                Current = host;
                ready.Set();
                while (true)
                {
                    if (host._queue.TryTake(out var item, 10)) item.Item2.SetResult(host.Execute(item.Item1));
                    else Application.DoEvents();
                }
            }) { IsBackground = true };
            host._thread.SetApartmentState(ApartmentState.STA);
            host._thread.Start();
            ready.Wait();
            return host;
        }

        /// <summary>Runs one batch line on the UI thread and returns what it printed.</summary>
        public string Run(string line)
        {
            if (Thread.CurrentThread == _thread) return Execute(line);
            var done = new TaskCompletionSource<string>();
            _queue.Add(Tuple.Create(line, done));
            return done.Task.Result;
        }

        internal void Print(string text) => _out.AppendLine(text);

        internal void Touch() => Interlocked.Increment(ref _activity);

        internal object GetService(Type type) =>
            _systemInstances.Values.FirstOrDefault(type.IsInstanceOfType)
            ?? new object[] { this, ObjectMgr, Repository }.FirstOrDefault(type.IsInstanceOfType)
            ?? throw new InvalidOperationException("no service " + type);

        private string Execute(string line)
        {
            _out = new StringBuilder();
            try
            {
                Dispatch(line);
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                if (!(ex is SilentOperationCancelledException)) Print("error: " + ex.Message);
            }
            Pump(250);
            return _out.ToString();
        }

        /// <summary>Lets the UI thread work (timers, invokes) until nothing has touched the host for a while.</summary>
        private void Pump(int quietMs)
        {
            var start = DateTime.Now;
            long seen = -1;
            var lastChange = DateTime.Now;
            while ((DateTime.Now - lastChange).TotalMilliseconds < quietMs && (DateTime.Now - start).TotalSeconds < 15)
            {
                Application.DoEvents();
                Thread.Sleep(5);
                long now = Interlocked.Read(ref _activity);
                if (now != seen)
                {
                    seen = now;
                    lastChange = DateTime.Now;
                }
            }
        }

        // ---- component model ----

        /// <summary>Registers the [TypeGuid] classes of a plug-in assembly and starts its system instances.</summary>
        internal void LoadPlugIn(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.IsDefined(typeof(TypeGuidAttribute), false)))
            {
                object component = Activator.CreateInstance(type);
                if (component is ISystemInstanceRequiresInitialization) _systemInstances[type] = component;
                _components.Add(component);
            }
            foreach (var customized in _components.OfType<ICustomizedStandardCommand>())
            {
                int i = _commands.FindIndex(c => CommandGuid(c) == customized.OriginalCommandGuid);
                if (i >= 0) _commands[i] = new CustomizedCommand(customized, (IStandardCommand)_commands[i]);
            }
            _commands.AddRange(_components.OfType<ICommand>());
            foreach (ISystemInstanceRequiresInitialization instance in _systemInstances.Values)
            {
                instance.OnAllSystemInstancesAvailable();
            }
            Print($"loaded {assembly.GetName().Name}: {_components.Count} components, {_systemInstances.Count} system instances started");
        }

        internal IEnumerable<T> Components<T>() => _components.OfType<T>();

        // ---- IEngine ----

        IProjectManager IEngine.Projects => this;
        public IFrame Frame => this;
        public IEditorManager EditorManager => this;
        public ICommandManager CommandManager => this;
        public ICommandLineManager CommandLineManager => this;
        public ITemporaryFileService TemporaryFileService => this;

        public object InvokeInPrimaryThread(Delegate method, object[] args, bool bWait)
        {
            if (Thread.CurrentThread == _thread) return method.DynamicInvoke(args);
            if (bWait) return _mainWindow.Invoke(method, args ?? new object[0]);
            _mainWindow.BeginInvoke(method, args ?? new object[0]);
            return null;
        }

        public IProgressCallback StartLengthyOperation() => new Progress(this);

        private sealed class Progress : IProgressCallback
        {
            private readonly Host _host;
            private string _task;

            internal Progress(Host host) { _host = host; }
            public bool Abortable { get; set; }
            public bool Aborting => false;

            public void TaskProgress(string stTask, int nIncrement)
            {
                if (stTask != _task) _host.Print("progress: " + stTask);
                _task = stTask;
            }

            public void Finish() { }
        }

        public bool HasSwitch(string stSwitch) => _switches.Contains(stSwitch, StringComparer.OrdinalIgnoreCase);

        public string GetTempFolder(string stSubFolder) => Directory.CreateDirectory(Path.Combine(_tempRoot, stSubFolder)).FullName;

        // ---- projects ----

        public IProject PrimaryProject => _project;
        public event PrimaryProjectSwitchedEventHandler PrimaryProjectSwitched;

        internal Project Get(int handle) => _project != null && _project.Handle == handle ? _project : null;

        internal Project Current_ => _project ?? throw new InvalidOperationException("no project is open");

        /// <summary>The device of the open project at the path, to read back what the plug-in stored.</summary>
        public IDeviceObject Device(string path) => (IDeviceObject)Current_.Find(path).Object;

        internal void OpenProject(string path)
        {
            foreach (var editor in _editors.ToList()) CloseEditor(editor);
            var old = _project;
            var project = new Project(_nextHandle++);
            ProjectFile.Load(this, project, path);
            _project = project;
            _online = null;
            Messages.Clear();
            PrimaryProjectSwitched?.Invoke(old, project);
            ObjectMgr.RaiseLoadFinished(project.Handle);
            Print($"opened {Path.GetFileName(path)}");
        }

        // ---- messages ----

        public void AddMessage(IMessageCategory category, IMessage message)
        {
            Touch();
            Messages.Add(Tuple.Create(category, message));
        }

        internal void PrintMessages()
        {
            foreach (var m in Messages)
            {
                string obj = _project != null && _project.Handle == m.Item2.ProjectHandle && _project.Nodes.TryGetValue(m.Item2.ObjectGuid, out var node)
                    ? $" ({_project.FullName(node)})" : string.Empty;
                Print($"[{m.Item1.Text}] {m.Item2.Severity}: {m.Item2.Text}{obj}");
            }
            if (Messages.Count == 0) Print("no messages");
        }

        // ---- device update ----

        public event EventHandler<DeviceCancelEventArgs> DeviceUpdating;
        public event EventHandler<DeviceEventArgs> DeviceUpdated;

        /// <summary>Replaces a device by another description: connectors and custom items come new from the repository.</summary>
        internal void UpdateDevice(Node node, int type, string id, string version)
        {
            var device = (DeviceObject)node.Object;
            var description = Repository.Find(new Identification(type, id, version)) ?? throw new ArgumentException($"no device description {type} {id} {version}");
            DeviceUpdating?.Invoke(this, new DeviceCancelEventArgs(node.ProjectHandle, node.ObjectGuid));
            var old = device.DeviceIdentification;
            device.DeviceIdentification = description.Identification;
            device.SetConnectors(description.ConnectorList);
            device.Items.Clear();
            Print($"updated {node.Name}: {old} -> {description.Identification}");
            DeviceUpdated?.Invoke(this, new DeviceEventArgs2(node.ProjectHandle, node.ObjectGuid, description.Identification, old));
        }

        // ---- online ----

        private Node _online;

        public bool IsUsedOnline(IMetaObjectStub mos)
        {
            if (_online == null || mos == null) return false;
            for (var n = _project.Nodes[mos.ObjectGuid]; ; n = _project.Nodes[n.ParentObjectGuid])
            {
                if (n == _online) return true;
                if (n.ParentObjectGuid == Guid.Empty) return false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal void SetOnline(Node plc)
        {
            _online = plc;
            foreach (var page in _editors.Where(e => plc == null || IsUsedOnline(e.Node)).SelectMany(e => e.Pages).OfType<IEditorPageAppearance3>())
            {
                page.IsOnline = plc != null;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OnlineState"));
            Print(plc != null ? $"logged in to {plc.Name}, controller files in {ControllerFolder(plc)}" : "logged out");
        }

        internal string ControllerFolder(Node plc) =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "codesys-standin-controller", plc.Name)).FullName;

        // ---- main window ----

        public IWinFormWrapper FrameForm => this;
        public IntPtr Handle => _mainWindow.Handle;
    }
}
