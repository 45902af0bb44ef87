// Stand-in for the CODESYS host API: the _3S.CoDeSys.* types and members the plug-in calls or
// implements, declared from its callers. The in-memory host in Host*.cs implements them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace _3S.CoDeSys.Core
{
    using _3S.CoDeSys.Core.Commands;
    using _3S.CoDeSys.Core.Objects;
    using _3S.CoDeSys.Core.Views;

    public interface IEngine
    {
        IProjectManager Projects { get; }
        IFrame Frame { get; }
        IEditorManager EditorManager { get; }
        ICommandManager CommandManager { get; }
        ICommandLineManager CommandLineManager { get; }
        object InvokeInPrimaryThread(Delegate method, object[] args, bool bWait);
        IProgressCallback StartLengthyOperation();
    }

    public interface IEngine8 : IEngine
    {
        ITemporaryFileService TemporaryFileService { get; }
    }

    public interface IEngine11 : IEngine8 { }

    public delegate void PrimaryProjectSwitchedEventHandler(IProject oldProject, IProject newProject);

    public interface IProjectManager
    {
        IProject PrimaryProject { get; }
        event PrimaryProjectSwitchedEventHandler PrimaryProjectSwitched;
    }

    public interface IProject
    {
        int Handle { get; }
        ISVNode[] SelectedSVNodes { get; }
        Guid ActiveApplication { get; }
    }

    public interface ICommandLineManager
    {
        bool HasSwitch(string stSwitch);
    }

    public interface ITemporaryFileService
    {
        string GetTempFolder(string stSubFolder);
    }

    public interface IProgressCallback
    {
        bool Abortable { get; set; }
        bool Aborting { get; }
        void TaskProgress(string stTask, int nIncrement);
        void Finish();
    }

    public interface IStringRef { }

    public class CommandExecutingEventArgs : EventArgs
    {
        internal CommandExecutingEventArgs(Guid commandGuid) { CommandGuid = commandGuid; }
        public Guid CommandGuid { get; }
    }

    public class CommandExecutedEventArgs : EventArgs
    {
        internal CommandExecutedEventArgs(Guid commandGuid) { CommandGuid = commandGuid; }
        public Guid CommandGuid { get; }
    }
}

namespace _3S.CoDeSys.Core.Commands
{
    public interface ICommand
    {
        string[] BatchCommand { get; }
        string Name { get; }
        string Description { get; }
        Guid Category { get; }
        string ToolTipText { get; }
        Icon SmallIcon { get; }
        Icon LargeIcon { get; }
        bool Enabled { get; }
        bool IsVisible(bool bContextMenu);
        void ExecuteBatch(string[] arguments);
        void AddedToUI();
        void RemovedFromUI();
    }

    public interface IStandardCommand : ICommand
    {
        string[] CreateBatchArguments();
    }

    public interface IStandardCommand2 : IStandardCommand
    {
        string[] CreateBatchArguments(bool bInvokedByContextMenu);
    }

    public interface ICustomizedStandardCommand
    {
        Guid OriginalCommandGuid { get; }
        void AddedToUI(ICommand originalCommand);
        string[] CreateBatchArguments(bool bInvokedByContextMenu, IStandardCommand originalCommand);
        void ExecuteBatch(string[] arguments, ICommand originalCommand);
        string[] GetBatchCommand(ICommand originalCommand);
        Guid GetCategory(ICommand originalCommand);
        string GetDescription(ICommand originalCommand);
        bool GetEnabled(ICommand originalCommand);
        Icon GetLargeIcon(ICommand originalCommand);
        string GetName(ICommand originalCommand);
        Icon GetSmallIcon(ICommand originalCommand);
        string GetToolTipText(ICommand originalCommand);
        bool IsVisible(bool bContextMenu, ICommand originalCommand);
        void RemovedFromUI(ICommand originalCommand);
    }

    public interface ICommandCategory
    {
        string Text { get; }
        string Description { get; }
    }

    public interface ICommandManager
    {
        event EventHandler<_3S.CoDeSys.Core.CommandExecutingEventArgs> CommandExecuting;
        event EventHandler<_3S.CoDeSys.Core.CommandExecutedEventArgs> CommandExecuted;
    }
}

namespace _3S.CoDeSys.Core.Components
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string stGuid) { Guid = new Guid(stGuid); }
        public Guid Guid { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SystemInterfaceAttribute : Attribute
    {
        public SystemInterfaceAttribute(string stInterface) { }
    }

    public interface ISystemInstanceRequiresInitialization
    {
        void OnAllSystemInstancesAvailable();
    }

    public class ComponentManager
    {
        public static ComponentManager Singleton { get; } = new ComponentManager();
        /// <summary>The folder of the host program.</summary>
        public string RootFolder => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
    }
}

namespace _3S.CoDeSys.Core.ComponentModel
{
    using _3S.CoDeSys.Core.Views;

    public sealed class ComponentModel
    {
        public static ComponentModel Singleton { get; } = new ComponentModel();

        /// <summary>Fills the [InjectSingleInstance] and [InjectFrameForm] properties from the host's services.</summary>
        public void InjectDependencies(object target, Type type)
        {
            foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                object value = null;
                if (property.IsDefined(typeof(InjectFrameFormAttribute), true))
                {
                    value = CodesysStandIn.Host.Current;
                }
                else if (property.IsDefined(typeof(InjectSingleInstanceAttribute), true))
                {
                    Type service = property.PropertyType.GetGenericArguments()[0];
                    Type providerType = property.PropertyType.GetGenericTypeDefinition() == typeof(ISingleInstanceProvider<>)
                        ? typeof(CodesysStandIn.FactoryProvider<>) : typeof(CodesysStandIn.SharedProvider<>);
                    value = Activator.CreateInstance(providerType.MakeGenericType(service));
                }
                if (value != null)
                {
                    property.GetSetMethod(true).Invoke(target, new[] { value });
                }
            }
            (target as IDependencyInjectable)?.InjectionComplete();
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InjectSingleInstanceAttribute : Attribute
    {
        public bool Shared { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InjectFrameFormAttribute : Attribute { }

    public interface ISharedSingleInstanceProvider<T>
    {
        T Value { get; }
    }

    public interface ISingleInstanceProvider<T>
    {
        T Create();
    }

    public interface IDependencyInjectable
    {
        void InjectionComplete();
    }

    public interface IWinFormWrapperProxy
    {
        IWinFormWrapper FrameForm { get; }
    }
}

namespace _3S.CoDeSys.Core.Views
{
    public interface IWinFormWrapper : IWin32Window { }

    public interface IView { }

    public interface IEditorView : IView { }

    public interface IFrame
    {
        IEditorView EditorViewInFront { get; }
        IEditorView OpenEditorView(_3S.CoDeSys.Core.Objects.IMetaObjectStub mos, Guid editorFactoryGuid, string stDocumentation);
    }

    public interface IFrame4 : IFrame
    {
        event EventHandler<ViewCancelEventArgs> ViewClosing;
    }

    public class ViewCancelEventArgs : System.ComponentModel.CancelEventArgs
    {
        internal ViewCancelEventArgs(IView view) { View = view; }
        public IView View { get; }
    }
}

namespace _3S.CoDeSys.Core.Objects
{
    public interface IObject
    {
        IMetaObject MetaObject { get; }
    }

    public interface IMetaObject
    {
        IObject Object { get; }
        Guid ObjectGuid { get; }
        Guid ParentObjectGuid { get; }
        int ProjectHandle { get; }
        string Name { get; }
        Guid[] SubObjectGuids { get; }
        bool IsToModify { get; }
    }

    public interface IMetaObjectStub
    {
        Guid ObjectGuid { get; }
        Guid ParentObjectGuid { get; }
        int ProjectHandle { get; }
        string Name { get; }
        Guid[] SubObjectGuids { get; }
        Type ObjectType { get; }
    }

    public interface IObjectManager
    {
        IMetaObject GetObjectToRead(int nProjectHandle, Guid objectGuid);
        IMetaObject GetObjectToModify(int nProjectHandle, Guid objectGuid);
        void SetObject(IMetaObject mo, bool bSave, object oTag);
        IMetaObjectStub GetMetaObjectStub(int nProjectHandle, Guid objectGuid);
        bool ExistsObject(int nProjectHandle, Guid objectGuid);
        Guid[] GetAllObjects(int nProjectHandle);
        Guid[] GetAllObjects(int nProjectHandle, string stName);
        string GetFullName(int nProjectHandle, Guid objectGuid);
        IUndoManager GetUndoManager(int nProjectHandle);
        Guid AddObject(int nProjectHandle, Guid parentObjectGuid, Guid objectGuid, IObject obj, string stName, int nIndex);
        void RemoveObject(int nProjectHandle, Guid objectGuid);
        void MoveObject(int nProjectHandle, Guid objectGuid, Guid newParentObjectGuid, int nNewIndex);
        void RenameObject(int nProjectHandle, Guid objectGuid, string stNewName);
        event EventHandler<ProjectLoadFinishedEventArgs> ProjectLoadFinished;
        event EventHandler<ObjectAddingEventArgs> ObjectAdding;
        event EventHandler<ObjectEventArgs> ObjectAdded;
        event EventHandler<ObjectMovedEventArgs> ObjectMoved;
        event EventHandler<ObjectCancelEventArgs> ObjectRemoving;
        event EventHandler<ObjectRemovingEventArgs> ObjectRemoving2;
        event EventHandler<ObjectRemovedEventArgs> ObjectRemoved;
        event EventHandler<ObjectRenamingEventArgs> ObjectRenaming;
        event EventHandler<ObjectRenamedEventArgs> ObjectRenamed;
        event EventHandler<ObjectModifiedEventArgs> ObjectModified;
    }

    public interface IObjectManager10 : IObjectManager { }

    public interface ISVInterceptionProvider4
    {
        event EventHandler<SVNodesDragDropEventArgs> SVNodesDragDropInterception;
        event EventHandler<SVNodesPastingEventArgs> SVNodesPastingInterception;
        event EventHandler<SVNodesRemovingEventArgs> SVNodesRemovingInterception;
    }

    public interface IUndoManager
    {
        bool InUndo { get; }
        void BeginCompoundAction(string stDescription);
        void EndCompoundAction();
    }

    public interface IUndoManager4 : IUndoManager
    {
        event EventHandler BeforeBeginCompoundAction;
        event EventHandler AfterEndCompoundAction2;
    }

    public interface IOrderedSubObjects
    {
        int GetChildIndex(Guid childGuid);
    }

    public interface IObjectFactory
    {
        IObject Create(string[] stBatchArguments);
        void ObjectCreated(int nProjectHandle, Guid objectGuid);
    }

    public interface IFolderObject : IObject { }

    public interface ISVNode
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        IMetaObject GetObjectToRead();
    }

    public interface IPastedObject
    {
        IObject Object { get; }
        string Name { get; }
        Guid ObjectGuid { get; }
        Guid ParentSVNodeGuid { get; }
        Guid OldParentSVNodeGuid { get; }
        int PastePosition { get; }
    }

    public interface IPastedObject2 : IPastedObject
    {
        void ChangeName(string stNewName);
    }

    public interface IEditor
    {
        IMetaObject GetObjectToRead();
        IMetaObject GetObjectToModify();
    }

    public interface IEditorManager
    {
        IEditor[] GetEditors(int nProjectHandle, Guid objectGuid);
    }

    public class SilentOperationCancelledException : Exception
    {
        public SilentOperationCancelledException(Exception innerException) : base(innerException?.Message, innerException) { }
    }

    public class ProjectLoadFinishedEventArgs : EventArgs
    {
        internal ProjectLoadFinishedEventArgs(int projectHandle) { ProjectHandle = projectHandle; }
        public int ProjectHandle { get; }
    }

    public class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(int projectHandle, Guid objectGuid) { ProjectHandle = projectHandle; ObjectGuid = objectGuid; }
        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
    }

    public class ObjectCancelEventArgs : ObjectEventArgs
    {
        internal ObjectCancelEventArgs(int projectHandle, Guid objectGuid) : base(projectHandle, objectGuid) { }
        internal Exception Reason { get; private set; }
        public void Cancel(Exception reason) { Reason = reason; }
    }

    public class ObjectRemovingEventArgs : ObjectCancelEventArgs
    {
        internal ObjectRemovingEventArgs(int projectHandle, Guid objectGuid) : base(projectHandle, objectGuid) { }
    }

    public class ObjectRenamingEventArgs : ObjectCancelEventArgs
    {
        internal ObjectRenamingEventArgs(int projectHandle, Guid objectGuid) : base(projectHandle, objectGuid) { }
    }

    public class ObjectRenamedEventArgs : ObjectEventArgs
    {
        internal ObjectRenamedEventArgs(int projectHandle, Guid objectGuid, string oldName) : base(projectHandle, objectGuid) { OldName = oldName; }
        public string OldName { get; }
    }

    public class ObjectMovedEventArgs : ObjectEventArgs
    {
        internal ObjectMovedEventArgs(int projectHandle, Guid objectGuid, int newIndex) : base(projectHandle, objectGuid) { NewIndex = newIndex; }
        public int NewIndex { get; }
    }

    public class ObjectModifiedEventArgs : ObjectEventArgs
    {
        internal ObjectModifiedEventArgs(int projectHandle, Guid objectGuid) : base(projectHandle, objectGuid) { }
    }

    public class ObjectAddedEventArgs2 : ObjectEventArgs
    {
        internal ObjectAddedEventArgs2(int projectHandle, Guid objectGuid, IPastedObject pastedObject, int index) : base(projectHandle, objectGuid)
        {
            PastedObject = pastedObject;
            Index = index;
        }
        public IPastedObject PastedObject { get; }
        public int Index { get; }
    }

    public class ObjectAddingEventArgs : EventArgs
    {
        internal ObjectAddingEventArgs(int projectHandle, Guid parentObjectGuid, IObject obj, string name)
        {
            ProjectHandle = projectHandle;
            ParentObjectGuid = parentObjectGuid;
            Object = obj;
            Name = name;
        }
        public int ProjectHandle { get; }
        public Guid ParentObjectGuid { get; }
        public IObject Object { get; }
        public string Name { get; }
        internal Exception Reason { get; private set; }
        public void Cancel(Exception reason) { Reason = reason; }
    }

    public class ObjectAddingEventArgs2 : ObjectAddingEventArgs
    {
        internal ObjectAddingEventArgs2(int projectHandle, Guid parentObjectGuid, IObject obj, string name, IPastedObject pastedObject, int index)
            : base(projectHandle, parentObjectGuid, obj, name)
        {
            PastedObject = pastedObject;
            Index = index;
        }
        public IPastedObject PastedObject { get; }
        public int Index { get; }
    }

    public class ObjectRemovedEventArgs : EventArgs
    {
        internal ObjectRemovedEventArgs(IMetaObject metaObject) { MetaObject = metaObject; }
        public IMetaObject MetaObject { get; }
    }

    public class SVNodesDragDropEventArgs : EventArgs
    {
        internal SVNodesDragDropEventArgs(Guid destinationGuid) { DestinationGuid = destinationGuid; }
        public Guid DestinationGuid { get; }
    }

    public class SVNodesPastingEventArgs : EventArgs
    {
        internal SVNodesPastingEventArgs(ArrayList objectsToPaste) { ObjectsToPaste = objectsToPaste; }
        public ArrayList ObjectsToPaste { get; }
    }

    public class SVNodesRemovingEventArgs : EventArgs
    {
        internal SVNodesRemovingEventArgs(ArrayList nodes) { SVNodesToDelete = nodes; }
        public ArrayList SVNodesToDelete { get; }
    }
}

namespace _3S.CoDeSys.Core.Messages
{
    public enum Severity { Text, Information, Warning, Error }

    public interface IMessage
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        long Position { get; }
        short PositionOffset { get; }
        short Length { get; }
        string Text { get; }
        Severity Severity { get; }
    }

    public interface IMessageCategory
    {
        string Text { get; }
    }

    public interface IMessageStorage
    {
        void AddMessage(IMessageCategory category, IMessage message);
    }
}

namespace _3S.CoDeSys.Core.LanguageModel
{
    using _3S.CoDeSys.Core.Messages;

    public enum TokenType { EOT, Identifier, Integer, Duration, Keyword, Other }

    public enum Operator { None, Minus, Plus }

    public interface IToken
    {
        TokenType Type { get; }
    }

    public interface IScanner
    {
        bool AllowMultipleUnderlines { get; set; }
        void Initialize(string stText);
        TokenType GetNext(out IToken token);
        void GetDuration(IToken token, ref uint duration, out bool bOverflow);
        void GetInteger(IToken token, out ulong value, out bool bMinus, out Operator opUnary, out bool bOverflow);
    }

    public class CompileEventArgs : EventArgs
    {
        internal CompileEventArgs(Guid applicationGuid) { ApplicationGuid = applicationGuid; }
        public Guid ApplicationGuid { get; }
    }

    public class BeforeCompileEventArgs : CompileEventArgs
    {
        internal BeforeCompileEventArgs(Guid applicationGuid) : base(applicationGuid) { }
        internal List<IMessage> Messages { get; } = new List<IMessage>();
        public void AddMessage(IMessage message) { Messages.Add(message); }
    }

    public interface ILanguageModelManager
    {
        IScanner CreateScanner(string stText, bool bErrors, bool bComment, bool bPragma, bool bText);
        event EventHandler<CompileEventArgs> BeforeCompile;
        event EventHandler<CompileEventArgs> AfterCompile;
    }

    public interface ILanguageModelManager16 : ILanguageModelManager { }
}

namespace _3S.CoDeSys.Core.Online
{
    public interface IOnlineManager
    {
        IOnlineDevice GetOnlineDevice(Guid deviceGuid);
    }

    public interface IOnlineManager8 : IOnlineManager
    {
        event EventHandler<OnlineEventArgs> AfterApplicationDownload2;
    }

    public interface IOnlineManager9 : IOnlineManager8 { }

    public class OnlineEventArgs : EventArgs
    {
        internal OnlineEventArgs(Guid guidObject) { GuidObject = guidObject; }
        public Guid GuidObject { get; }
    }

    public interface IOnlineDevice { }

    public interface IOnlineDevice3 : IOnlineDevice
    {
        bool IsConnected { get; }
        IDirectoryFunctionService CreateDirFunctionService();
        IFileDownload CreateFileDownload(Stream stream, string stFileName);
    }

    public interface IDirInfo { }

    public interface IDirectoryFunctionService
    {
        IAsyncResult BeginDeleteFile(AsyncCallback callback, object asyncState, string stFileName);
        void EndDeleteFile(IAsyncResult asyncResult);
    }

    public enum DownloadProgress { Initializing, Download, Finished }

    public interface IFileDownload { }

    public interface IFileDownload2 : IFileDownload
    {
        IAsyncResult BeginDownload(bool bOverwrite, AsyncCallback callback, object asyncState);
        void GetProgress(IAsyncResult asyncResult, out DownloadProgress progress, out long lDone, out long lSize);
        void CancelDownload(IAsyncResult asyncResult);
        void EndDownload(IAsyncResult asyncResult);
    }

    public interface ICheckedFileTransfer
    {
        void DisableCheckedFileTransfer();
    }

    /// <summary>Login options of the host; PropertyChanged tells when they change.</summary>
    public interface ILoginOptionsAccessor : System.ComponentModel.INotifyPropertyChanged { }
}

namespace _3S.CoDeSys.OnlineUI
{
    public interface IOnlineUIServices5
    {
        bool IsUsedOnline(_3S.CoDeSys.Core.Objects.IMetaObjectStub mos);
    }
}

namespace _3S.CoDeSys.DeviceObject
{
    using _3S.CoDeSys.Core;
    using _3S.CoDeSys.Core.Objects;

    public interface IDeviceObject : IObject
    {
        IDeviceIdentification DeviceIdentification { get; }
        IConnectorCollection Connectors { get; }
        ICustomItemList CustomItems { get; }
    }

    public interface IDeviceObject2 : IDeviceObject
    {
        IDriverInfo DriverInfo { get; }
    }

    public interface IDriverInfo { }

    public interface IDriverInfo2 : IDriverInfo
    {
        Guid IoApplication { get; }
    }

    public interface IDeviceIdentification
    {
        int Type { get; }
        string Id { get; }
        string Version { get; }
    }

    public interface IConnectorCollection : IEnumerable { }

    public enum ConnectorRole { Host, Parent, Child }

    public interface IConnector
    {
        ConnectorRole ConnectorRole { get; }
        string Interface { get; }
        IParameterSet HostParameterSet { get; }
    }

    public enum AccessRight { None, Read, Write, ReadWrite }

    public enum ChannelType { None, Input, Output, OutputReadOnly }

    public interface IParameterSet
    {
        bool Contains(long lParameterId);
        IParameter GetParameter(long lParameterId);
        void RemoveParameter(long lParameterId);
        IParameter AddParameter(long lId, string stName, AccessRight onlineAccess, AccessRight offlineAccess, ChannelType channelType, string stType);
    }

    public interface IParameterSet5 : IParameterSet
    {
        void BeginUpdate();
        void EndUpdate();
    }

    public interface IParameter
    {
        long Id { get; }
        string VisibleName { get; }
        string Description { get; }
        ChannelType ChannelType { get; }
        string BaseType { get; }
        string Value { get; set; }
        AccessRight GetAccessRight(bool bOnline);
    }

    public interface IParameter10 : IParameter
    {
        string ParamType { get; }
    }

    public interface IDataElement12
    {
        IStringRef VisibleNameStringRef { get; }
        IStringRef DescriptionStringRef { get; }
    }

    public interface ICustomItem
    {
        string Name { get; }
        string Data { get; }
    }

    public interface ICustomItemList : IEnumerable { }

    public interface ICustomItemList2 : ICustomItemList
    {
        void Remove(ICustomItem item);
        void Add(string stData, int nIndex);
    }

    public interface IDeviceInfo
    {
        string Name { get; }
        Image Image { get; }
        Icon Icon { get; }
    }

    public interface IDeviceInfo2 : IDeviceInfo
    {
        string DefaultInstanceName { get; }
    }

    public interface IDeviceDescription
    {
        IDeviceInfo DeviceInfo { get; }
        IConnectorCollection Connectors { get; }
    }

    public interface IDeviceRepository
    {
        IDeviceDescription GetDevice(IDeviceIdentification deviceId);
        IDeviceIdentification CreateDeviceIdentification(int nType, string stId, string stVersion);
    }

    public class DeviceEventArgs : EventArgs
    {
        internal DeviceEventArgs(int projectHandle, Guid objectGuid) { ProjectHandle = projectHandle; ObjectGuid = objectGuid; }
        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
    }

    public class DeviceEventArgs2 : DeviceEventArgs
    {
        internal DeviceEventArgs2(int projectHandle, Guid objectGuid, IDeviceIdentification identification, IDeviceIdentification old)
            : base(projectHandle, objectGuid)
        {
            DeviceIdentification = identification;
            DeviceIdentificationOld = old;
        }
        public IDeviceIdentification DeviceIdentification { get; }
        public IDeviceIdentification DeviceIdentificationOld { get; }
    }

    public class DeviceCancelEventArgs : EventArgs
    {
        internal DeviceCancelEventArgs(int projectHandle, Guid objectGuid) { ProjectHandle = projectHandle; ObjectGuid = objectGuid; }
        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
    }

    public interface IDeviceManager5
    {
        event EventHandler<DeviceCancelEventArgs> DeviceUpdating;
        event EventHandler<DeviceEventArgs> DeviceUpdated;
    }

    public delegate bool HideParameterDelegate(long lParameterId, string[] componentPath);
}

namespace _3S.CoDeSys.DeviceEditor
{
    using _3S.CoDeSys.Core.Objects;
    using _3S.CoDeSys.DeviceObject;

    public interface IEditorPage
    {
        string PageName { get; }
        Icon Icon { get; }
        Control Control { get; }
        void Reload();
        void Save(bool bCommit);
    }

    public interface IEditorPageAppearance
    {
        string PageIdentifier { get; }
    }

    public interface IEditorPageAppearance2
    {
        bool HasOnlineMode { get; }
    }

    public interface IEditorPageAppearance3
    {
        IList<Control> OnlineModeExcludeList { get; }
        bool IsOnline { get; set; }
    }

    public interface IVisibleEditor
    {
        bool IsHidden { get; set; }
    }

    public interface IBaseDeviceEditor
    {
        IEditorPage[] Pages { get; }
        void Reload();
        void Save(bool bCommit);
    }

    public interface IConnectorEditor : IBaseDeviceEditor
    {
        int ConnectorId { get; set; }
        IConnectorEditorFrame ConnectorEditorFrame { get; set; }
        bool HideGenericEditor { get; }
        HideParameterDelegate GetParameterFilter();
    }

    public interface ICustomBaseDeviceEditor
    {
        bool SkipReload { get; }
    }

    public interface ICustomBaseDeviceEditor2 : ICustomBaseDeviceEditor
    {
        bool SkipReloadEditor { get; }
    }

    public interface IConnectorEditorFactory
    {
        IConnectorEditor Create(IDeviceObject deviceObject, IConnector connector, HideParameterDelegate paramFilter);
        int GetMatch(IDeviceObject deviceObject, IConnector connector);
    }

    public interface IConnectorEditorFrame
    {
        IDeviceObject GetAssociatedDeviceObject(bool bToModify);
        IMetaObject GetMonikaObject();
        IEditorPage[] InputPages { get; }
    }

    public interface IDeviceEditorFrame2
    {
        List<IBaseDeviceEditor> BaseDeviceEditors { get; }
    }

    public interface IParameterSetEditorFrame2
    {
        void UpdatePages(IBaseDeviceEditor editor);
    }

    public interface IGenericEditorPage
    {
        event EventHandler Apply;
    }
}

namespace _3S.CoDeSys.NavigatorControl
{
    using _3S.CoDeSys.Core.Objects;

    public interface INavigatorControl { }

    public delegate void NavigatorIconCallback(INavigatorControl control, IMetaObjectStub metaObject, object data, ref Image icon);

    public delegate void NavigatorRenderingCallback(INavigatorControl control, IMetaObjectStub metaObject, object data,
        ref string stText, ref Color foreColor, ref Color backColor, ref FontStyle fontStyle, ref Icon[] decoratingIcons);

    public delegate bool NavigatorControlFilterCallback(INavigatorControl control, IMetaObjectStub metaObject, object data);

    public interface INavigatorControlExtension2
    {
        NavigatorControlFilterCallback GetAdditionalFilterCallback(INavigatorControl control);
        NavigatorIconCallback GetAdditionalIconCallback(INavigatorControl control);
        NavigatorRenderingCallback GetAdditionalRenderingCallback(INavigatorControl control);
    }
}

namespace _3S.CoDeSys.TaskConfig
{
    using _3S.CoDeSys.Core.Objects;

    public enum KindOfTask { Cyclic, Freewheeling, Event, ExternalEvent, Status }

    public interface IPouObject
    {
        string Name { get; }
    }

    public interface ITaskObject : IObject
    {
        string Name { get; }
        KindOfTask KindOf { get; }
        string Interval { get; }
        string IntervalUnit { get; }
        IList<IPouObject> POUs { get; }
        IPouObject CreatePOU(string stName);
    }

    public interface ITaskConfigObject : IObject { }

    public interface ITaskPOUCallObject : IObject { }
}

namespace _3S.CoDeSys.PlcLogicObject
{
    public interface IPlcLogicObject : _3S.CoDeSys.Core.Objects.IObject
    {
        string DeviceName { get; }
    }
}

namespace _3S.CoDeSys.ApplicationObject
{
    public interface IApplicationObject : _3S.CoDeSys.Core.Objects.IObject { }
}

namespace _3S.CoDeSys.OnlineCommands
{
    public interface IOfflineBootApplicationFilesProvider
    {
        void CreateOfflineBootApplicationFiles(int projectHandle, Guid applicationGuid, string path);
    }
}

// Namespaces the plug-in imports but takes no type from.
namespace _3S.CoDeSys.Core.Device { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Core.Messages.Implementation { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Core.Projects { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Core.Utilities { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Core.ICON { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Core.SourceControl { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.CoreCommands { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Engine { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Settings { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.ComponentModel { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Controls { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.InstanceMapping { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.DeviceIdentification { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.MessageStorage { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.MessageService { internal class NamespacePlaceholder { } }
namespace _3S.CoDeSys.Online { internal class NamespacePlaceholder { } }
