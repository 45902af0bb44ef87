// Stand-in for the CODESYS host: the in-memory project objects (devices with connectors,
// parameters and custom items, folders, applications, tasks) and the device repository that is
// read from devices.xml beside the host program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using _3S.CoDeSys.ApplicationObject;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.PlcLogicObject;
using _3S.CoDeSys.TaskConfig;

namespace CodesysStandIn
{
    /// <summary>One object of the tree: its place, name and content.</summary>
    public sealed class Node : IMetaObjectStub, ISVNode
    {
        internal Node(Project project, Guid guid, string name, HostObject obj)
        {
            Project = project;
            ObjectGuid = guid;
            Name = name;
            Object = obj;
            obj.Node = this;
        }

        internal Project Project { get; set; }
        public Guid ObjectGuid { get; internal set; }
        public Guid ParentObjectGuid { get; internal set; }
        public string Name { get; internal set; }
        public HostObject Object { get; }
        internal List<Guid> Children { get; } = new List<Guid>();
        public int ProjectHandle => Project.Handle;
        public Guid[] SubObjectGuids => Children.ToArray();
        public Type ObjectType => Object.GetType();
        public IMetaObject GetObjectToRead() => new MetaView(this, false);
        internal IEnumerable<Node> Subtree() => new[] { this }.Concat(Children.SelectMany(c => Project.Nodes[c].Subtree()));
    }

    internal sealed class MetaView : IMetaObject
    {
        private readonly Node _node;

        /// <summary>
        /// toModify only sets IsToModify. Either way the view reads the live node, unlike the copy
        /// that CODESYS hands out for modifying.
        /// </summary>
        internal MetaView(Node node, bool toModify) { _node = node; IsToModify = toModify; }

        internal Node Node => _node;
        public IObject Object => _node.Object;
        public Guid ObjectGuid => _node.ObjectGuid;
        public Guid ParentObjectGuid => _node.ParentObjectGuid;
        public int ProjectHandle => _node.ProjectHandle;
        public string Name => _node.Name;
        public Guid[] SubObjectGuids => _node.SubObjectGuids;
        public bool IsToModify { get; }
    }

    public abstract class HostObject : IObject, IOrderedSubObjects
    {
        internal Node Node { get; set; }
        public IMetaObject MetaObject => Node == null ? null : new MetaView(Node, false);
        public int GetChildIndex(Guid childGuid) => Node.Children.IndexOf(childGuid);
        internal abstract HostObject Clone();
        internal virtual string Describe() => GetType().Name.Replace("Object", "").ToLowerInvariant();
    }

    internal sealed class FolderObject : HostObject, IFolderObject
    {
        internal override HostObject Clone() => new FolderObject();
    }

    internal sealed class PlcLogic : HostObject, IPlcLogicObject
    {
        public string DeviceName => Node.Project.Nodes[Node.ParentObjectGuid].Name;
        internal override HostObject Clone() => new PlcLogic();
    }

    internal sealed class ApplicationNode : HostObject, IApplicationObject
    {
        internal override HostObject Clone() => new ApplicationNode();
        internal override string Describe() => "application";
    }

    internal sealed class TaskConfigNode : HostObject, ITaskConfigObject
    {
        internal override HostObject Clone() => new TaskConfigNode();
        internal override string Describe() => "task configuration";
    }

    internal sealed class Pou : IPouObject
    {
        internal Pou(string name) { Name = name; }
        public string Name { get; }
    }

    internal sealed class TaskNode : HostObject, ITaskObject
    {
        public string Name => Node.Name;
        public KindOfTask KindOf { get; set; } = KindOfTask.Cyclic;
        public string Interval { get; set; } = "T#10ms";
        public string IntervalUnit { get; set; } = "ms";
        public IList<IPouObject> POUs { get; } = new List<IPouObject>();
        public IPouObject CreatePOU(string stName) => new Pou(stName);

        internal override HostObject Clone()
        {
            var task = new TaskNode { KindOf = KindOf, Interval = Interval, IntervalUnit = IntervalUnit };
            foreach (var pou in POUs) task.POUs.Add(pou);
            return task;
        }

        internal override string Describe() =>
            $"task {KindOf} {Interval}: {string.Join(", ", POUs.Select(p => p.Name))}";
    }

    internal sealed class Identification : IDeviceIdentification
    {
        internal Identification(int type, string id, string version) { Type = type; Id = id; Version = version; }
        public int Type { get; }
        public string Id { get; }
        public string Version { get; }
        public override string ToString() => $"{Type} {Id} {Version}";
    }

    internal sealed class DriverInfo : IDriverInfo2
    {
        public Guid IoApplication { get; set; }
    }

    internal sealed class Parameter : IParameter10, IDataElement12
    {
        private readonly AccessRight _online;
        private readonly AccessRight _offline;

        internal Parameter(long id, string name, AccessRight online, AccessRight offline, ChannelType channelType, string type)
        {
            Id = id;
            VisibleName = name;
            _online = online;
            _offline = offline;
            ChannelType = channelType;
            ParamType = type;
        }

        public long Id { get; }
        public string VisibleName { get; }
        public string Description { get; internal set; } = string.Empty;
        public ChannelType ChannelType { get; }
        public string ParamType { get; }
        public string BaseType => ParamType.StartsWith("std:") ? ParamType.Substring(4) : ParamType;
        public string Value { get; set; } = string.Empty;
        public IStringRef VisibleNameStringRef => null;
        public IStringRef DescriptionStringRef => null;
        public AccessRight GetAccessRight(bool bOnline) => bOnline ? _online : _offline;

        internal Parameter Clone() => new Parameter(Id, VisibleName, _online, _offline, ChannelType, ParamType) { Description = Description, Value = Value };

        public override string ToString() =>
            $"0x{Id:X8} {VisibleName} {ParamType} {ChannelType} offline={_offline} online={_online}" + (Value.Length > 0 ? $" = {Value}" : "");
    }

    internal sealed class ParameterSet : IParameterSet5
    {
        internal SortedList<long, Parameter> Parameters { get; } = new SortedList<long, Parameter>();
        public bool Contains(long lParameterId) => Parameters.ContainsKey(lParameterId);
        public IParameter GetParameter(long lParameterId) => Parameters.TryGetValue(lParameterId, out var p) ? p : null;
        public void RemoveParameter(long lParameterId) => Parameters.Remove(lParameterId);

        public IParameter AddParameter(long lId, string stName, AccessRight onlineAccess, AccessRight offlineAccess, ChannelType channelType, string stType)
        {
            var parameter = new Parameter(lId, stName, onlineAccess, offlineAccess, channelType, stType);
            Parameters.Add(lId, parameter);
            return parameter;
        }

        public void BeginUpdate() { }
        public void EndUpdate() { }
    }

    internal sealed class Connector : IConnector
    {
        internal Connector(ConnectorRole role, string iface) { ConnectorRole = role; Interface = iface; }
        public ConnectorRole ConnectorRole { get; }
        public string Interface { get; }
        public IParameterSet HostParameterSet => Parameters;
        internal ParameterSet Parameters { get; } = new ParameterSet();

        internal Connector Clone()
        {
            var connector = new Connector(ConnectorRole, Interface);
            foreach (var p in Parameters.Parameters.Values) connector.Parameters.Parameters.Add(p.Id, p.Clone());
            return connector;
        }
    }

    internal sealed class ConnectorCollection : List<Connector>, IConnectorCollection { }

    internal sealed class CustomItem : ICustomItem
    {
        internal CustomItem(string data)
        {
            Data = data;
            try
            {
                var xml = new XmlDocument();
                xml.LoadXml(data);
                Name = xml.DocumentElement.Name;
            }
            catch (XmlException)
            {
                Name = string.Empty;
            }
        }

        public string Name { get; }
        public string Data { get; }
    }

    internal sealed class CustomItemList : List<ICustomItem>, ICustomItemList2
    {
        void ICustomItemList2.Remove(ICustomItem item) => Remove(item);

        public void Add(string stData, int nIndex)
        {
            if (nIndex < 0 || nIndex > Count) Add(new CustomItem(stData));
            else Insert(nIndex, new CustomItem(stData));
        }
    }

    public sealed class DeviceObject : HostObject, IDeviceObject2
    {
        internal DeviceObject(IDeviceIdentification identification, IEnumerable<Connector> connectors)
        {
            DeviceIdentification = identification;
            SetConnectors(connectors);
        }

        public IDeviceIdentification DeviceIdentification { get; internal set; }
        public IConnectorCollection Connectors => ConnectorList;
        public ICustomItemList CustomItems => Items;
        public IDriverInfo DriverInfo { get; internal set; } = new DriverInfo();
        internal ConnectorCollection ConnectorList { get; } = new ConnectorCollection();
        internal CustomItemList Items { get; } = new CustomItemList();
        internal bool Disabled { get; set; }

        /// <summary>Replaces the connectors by copies of the given ones.</summary>
        internal void SetConnectors(IEnumerable<Connector> connectors)
        {
            ConnectorList.Clear();
            ConnectorList.AddRange(connectors.Select(c => c.Clone()));
        }

        internal override HostObject Clone()
        {
            var device = new DeviceObject(DeviceIdentification, ConnectorList) { Disabled = Disabled };
            device.Items.AddRange(Items);
            return device;
        }

        internal override string Describe() => $"device [{DeviceIdentification}]" + (Disabled ? " (disabled)" : "");
    }

    internal sealed class DeviceInfo : IDeviceInfo2
    {
        public string Name { get; set; }
        public Image Image { get; set; }
        public Icon Icon => null;
        public string DefaultInstanceName { get; set; }
    }

    public sealed class DeviceDescription : IDeviceDescription
    {
        internal Identification Identification { get; set; }
        internal DeviceInfo Info { get; } = new DeviceInfo();
        public IDeviceInfo DeviceInfo => Info;
        public IConnectorCollection Connectors => ConnectorList;
        internal ConnectorCollection ConnectorList { get; } = new ConnectorCollection();
    }

    /// <summary>The installed device descriptions, read from devices.xml.</summary>
    internal sealed class DeviceRepository : IDeviceRepository
    {
        private readonly List<DeviceDescription> _devices = new List<DeviceDescription>();

        internal DeviceRepository(string file)
        {
            var xml = new XmlDocument();
            xml.Load(file);
            foreach (XmlElement device in xml.DocumentElement.SelectNodes("Device"))
            {
                var description = new DeviceDescription
                {
                    Identification = new Identification(int.Parse(device.GetAttribute("type")), device.GetAttribute("id"), device.GetAttribute("version")),
                };
                description.Info.Name = device.GetAttribute("name");
                description.Info.DefaultInstanceName = device.GetAttribute("instance");
                string image = device.GetAttribute("image");
                if (image.Length > 0)
                {
                    description.Info.Image = Image.FromFile(Path.Combine(Path.GetDirectoryName(file), image));
                    description.Info.Image.Tag = image;
                }
                foreach (XmlElement c in device.SelectNodes("Connector"))
                {
                    var connector = new Connector((ConnectorRole)Enum.Parse(typeof(ConnectorRole), c.GetAttribute("role")), c.GetAttribute("interface"));
                    foreach (XmlElement p in c.SelectNodes("Parameter"))
                    {
                        connector.Parameters.AddParameter(long.Parse(p.GetAttribute("id")), p.GetAttribute("name"),
                            (AccessRight)Enum.Parse(typeof(AccessRight), p.GetAttribute("online")),
                            (AccessRight)Enum.Parse(typeof(AccessRight), p.GetAttribute("offline")),
                            (ChannelType)Enum.Parse(typeof(ChannelType), p.GetAttribute("channel")), p.GetAttribute("type"));
                    }
                    description.ConnectorList.Add(connector);
                }
                _devices.Add(description);
            }
        }

        public IDeviceDescription GetDevice(IDeviceIdentification deviceId) => Find(deviceId);

        internal DeviceDescription Find(IDeviceIdentification deviceId) => _devices.FirstOrDefault(d =>
            d.Identification.Type == deviceId.Type && d.Identification.Id == deviceId.Id && d.Identification.Version == deviceId.Version);

        public IDeviceIdentification CreateDeviceIdentification(int nType, string stId, string stVersion) => new Identification(nType, stId, stVersion);

        internal DeviceObject CreateDevice(int type, string id, string version)
        {
            var identification = new Identification(type, id, version);
            return new DeviceObject(identification, Find(identification)?.ConnectorList ?? new ConnectorCollection());
        }
    }

    /// <summary>The object factory for devices: arguments type, id, version, ...</summary>
    internal sealed class DeviceObjectFactory : IObjectFactory
    {
        public IObject Create(string[] stBatchArguments) =>
            Host.Current.Repository.CreateDevice(int.Parse(stBatchArguments[0]), stBatchArguments[1], stBatchArguments[2]);

        public void ObjectCreated(int nProjectHandle, Guid objectGuid) { }
    }

    public sealed class Project : IProject
    {
        internal Project(int handle) { Handle = handle; UndoManager = new UndoManager(); }

        public int Handle { get; }
        internal Dictionary<Guid, Node> Nodes { get; } = new Dictionary<Guid, Node>();
        internal List<Guid> Roots { get; } = new List<Guid>();
        internal UndoManager UndoManager { get; }
        internal List<Node> Selection { get; } = new List<Node>();
        public ISVNode[] SelectedSVNodes => Selection.Cast<ISVNode>().ToArray();
        public Guid ActiveApplication { get; internal set; }

        internal List<Guid> ChildList(Guid parent) => parent == Guid.Empty ? Roots : Nodes[parent].Children;

        internal string FullName(Node node) =>
            node.ParentObjectGuid == Guid.Empty ? node.Name : FullName(Nodes[node.ParentObjectGuid]) + "." + node.Name;

        /// <summary>A node by its full dotted name, or else by its own name.</summary>
        internal Node Find(string path)
        {
            var all = Roots.SelectMany(r => Nodes[r].Subtree()).ToList();
            return all.FirstOrDefault(n => FullName(n) == path) ?? all.FirstOrDefault(n => n.Name == path)
                ?? throw new ArgumentException($"no object '{path}'");
        }
    }
}
