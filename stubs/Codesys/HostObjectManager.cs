// Stand-in for the CODESYS host: the object manager (tree changes with their cancellable events in
// the host's order, paste and drag-drop interceptions) and the undo manager with compound actions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using _3S.CoDeSys.Core.Objects;

namespace CodesysStandIn
{
    internal sealed class UndoManager : IUndoManager4
    {
        private readonly Stack<List<Action>> _history = new Stack<List<Action>>();
        private List<Action> _current;
        private int _depth;

        public bool InUndo { get; private set; }
        public event EventHandler BeforeBeginCompoundAction;
        public event EventHandler AfterEndCompoundAction2;

        public void BeginCompoundAction(string stDescription)
        {
            if (_depth++ == 0)
            {
                _current = new List<Action>();
                BeforeBeginCompoundAction?.Invoke(this, EventArgs.Empty);
            }
        }

        public void EndCompoundAction()
        {
            if (--_depth == 0)
            {
                if (_current.Count > 0 && !InUndo) _history.Push(_current);
                _current = null;
                AfterEndCompoundAction2?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Records how to reverse one tree change.</summary>
        internal void Record(Action undo)
        {
            if (InUndo) return;
            if (_current != null) _current.Add(undo);
            else _history.Push(new List<Action> { undo });
        }

        internal bool Undo()
        {
            if (_history.Count == 0) return false;
            var actions = _history.Pop();
            InUndo = true;
            try
            {
                BeginCompoundAction("Undo");
                for (int i = actions.Count - 1; i >= 0; i--) actions[i]();
                EndCompoundAction();
            }
            finally
            {
                InUndo = false;
            }
            return true;
        }
    }

    internal sealed class PastedObject : IPastedObject2
    {
        public IObject Object { get; internal set; }
        public string Name { get; internal set; }
        public Guid ObjectGuid { get; internal set; }
        public Guid ParentSVNodeGuid { get; internal set; }
        public Guid OldParentSVNodeGuid { get; internal set; }
        public int PastePosition { get; internal set; }
        public void ChangeName(string stNewName) => Name = stNewName;
    }

    internal sealed class ObjectManager : IObjectManager10, ISVInterceptionProvider4
    {
        private readonly Host _host;

        internal ObjectManager(Host host) { _host = host; }

        public event EventHandler<ProjectLoadFinishedEventArgs> ProjectLoadFinished;
        public event EventHandler<ObjectAddingEventArgs> ObjectAdding;
        public event EventHandler<ObjectEventArgs> ObjectAdded;
        public event EventHandler<ObjectMovedEventArgs> ObjectMoved;
        public event EventHandler<ObjectCancelEventArgs> ObjectRemoving;
        public event EventHandler<ObjectRemovingEventArgs> ObjectRemoving2;
        public event EventHandler<ObjectRemovedEventArgs> ObjectRemoved;
        public event EventHandler<ObjectRenamingEventArgs> ObjectRenaming;
        public event EventHandler<ObjectRenamedEventArgs> ObjectRenamed;
        public event EventHandler<ObjectModifiedEventArgs> ObjectModified;
        public event EventHandler<SVNodesDragDropEventArgs> SVNodesDragDropInterception;
        public event EventHandler<SVNodesPastingEventArgs> SVNodesPastingInterception;
        public event EventHandler<SVNodesRemovingEventArgs> SVNodesRemovingInterception;

        private Project P(int handle)
        {
            _host.Touch();
            return _host.Get(handle);
        }

        private Node N(int handle, Guid guid) =>
            P(handle).Nodes.TryGetValue(guid, out var node) ? node : throw new ArgumentException($"no object {guid}");

        public IMetaObject GetObjectToRead(int nProjectHandle, Guid objectGuid) => new MetaView(N(nProjectHandle, objectGuid), false);
        public IMetaObject GetObjectToModify(int nProjectHandle, Guid objectGuid) => new MetaView(N(nProjectHandle, objectGuid), true);
        public IMetaObjectStub GetMetaObjectStub(int nProjectHandle, Guid objectGuid) => N(nProjectHandle, objectGuid);
        public bool ExistsObject(int nProjectHandle, Guid objectGuid) => P(nProjectHandle)?.Nodes.ContainsKey(objectGuid) == true;
        public Guid[] GetAllObjects(int nProjectHandle) => P(nProjectHandle).Nodes.Keys.ToArray();
        public Guid[] GetAllObjects(int nProjectHandle, string stName) => P(nProjectHandle).Nodes.Values.Where(n => n.Name == stName).Select(n => n.ObjectGuid).ToArray();
        public string GetFullName(int nProjectHandle, Guid objectGuid) => P(nProjectHandle).FullName(N(nProjectHandle, objectGuid));
        public IUndoManager GetUndoManager(int nProjectHandle) => P(nProjectHandle).UndoManager;

        /// <summary>
        /// In this stub SetObject stores nothing and only raises ObjectModified when bSave is true.
        /// GetObjectToModify returns a view of the live node, so edits show at once, before
        /// SetObject is called. CODESYS instead hands out a copy, and only SetObject writes it
        /// back.
        /// </summary>
        public void SetObject(IMetaObject mo, bool bSave, object oTag)
        {
            _host.Touch();
            if (bSave) ObjectModified?.Invoke(this, new ObjectModifiedEventArgs(mo.ProjectHandle, mo.ObjectGuid));
        }

        internal void RaiseLoadFinished(int handle) => ProjectLoadFinished?.Invoke(this, new ProjectLoadFinishedEventArgs(handle));

        public Guid AddObject(int nProjectHandle, Guid parentObjectGuid, Guid objectGuid, IObject obj, string stName, int nIndex)
        {
            var e = new ObjectAddingEventArgs2(nProjectHandle, parentObjectGuid, obj, stName, null, nIndex);
            ObjectAdding?.Invoke(this, e);
            if (e.Reason != null) throw e.Reason;
            return Insert(P(nProjectHandle), parentObjectGuid, objectGuid, (HostObject)obj, stName, nIndex, null);
        }

        /// <summary>Puts an object into the tree, records its undo and raises ObjectAdded.</summary>
        internal Guid Insert(Project project, Guid parent, Guid guid, HostObject obj, string name, int index, IPastedObject pasted)
        {
            var node = new Node(project, guid == Guid.Empty ? Guid.NewGuid() : guid, name, obj) { ParentObjectGuid = parent };
            Attach(project, node, index, new[] { node });
            project.UndoManager.Record(() => Detach(project, node, true));
            ObjectAdded?.Invoke(this, new ObjectAddedEventArgs2(project.Handle, node.ObjectGuid, pasted, index));
            return node.ObjectGuid;
        }

        /// <summary>Puts the node among its parent's children at the index (appended when out of range) and returns where it went.</summary>
        private int Attach(Project project, Node node, int index, IEnumerable<Node> subtree)
        {
            var siblings = project.ChildList(node.ParentObjectGuid);
            index = index < 0 || index > siblings.Count ? siblings.Count : index;
            siblings.Insert(index, node.ObjectGuid);
            foreach (var n in subtree) project.Nodes[n.ObjectGuid] = n;
            return index;
        }

        private List<Node> Detach(Project project, Node node, bool raise)
        {
            project.ChildList(node.ParentObjectGuid).Remove(node.ObjectGuid);
            var removed = node.Subtree().ToList();
            foreach (var n in removed) project.Nodes.Remove(n.ObjectGuid);
            if (raise)
            {
                foreach (var n in removed) ObjectRemoved?.Invoke(this, new ObjectRemovedEventArgs(new MetaView(n, false)));
            }
            return removed;
        }

        public void RemoveObject(int nProjectHandle, Guid objectGuid)
        {
            var project = P(nProjectHandle);
            var node = N(nProjectHandle, objectGuid);
            foreach (var n in node.Subtree().ToList())
            {
                var e = new ObjectCancelEventArgs(nProjectHandle, n.ObjectGuid);
                ObjectRemoving?.Invoke(this, e);
                var e2 = new ObjectRemovingEventArgs(nProjectHandle, n.ObjectGuid);
                if (e.Reason == null) ObjectRemoving2?.Invoke(this, e2);
                if ((e.Reason ?? e2.Reason) != null) throw e.Reason ?? e2.Reason;
            }
            int index = project.ChildList(node.ParentObjectGuid).IndexOf(objectGuid);
            var removed = Detach(project, node, true);
            project.UndoManager.Record(() =>
            {
                Attach(project, node, index, removed);
                foreach (var n in removed)
                {
                    ObjectAdded?.Invoke(this, new ObjectAddedEventArgs2(nProjectHandle, n.ObjectGuid, null, project.ChildList(n.ParentObjectGuid).IndexOf(n.ObjectGuid)));
                }
            });
        }

        public void MoveObject(int nProjectHandle, Guid objectGuid, Guid newParentObjectGuid, int nNewIndex)
        {
            var project = P(nProjectHandle);
            var node = N(nProjectHandle, objectGuid);
            Guid oldParent = node.ParentObjectGuid;
            int oldIndex = project.ChildList(oldParent).IndexOf(objectGuid);
            Move(project, node, newParentObjectGuid, nNewIndex);
            project.UndoManager.Record(() => Move(project, node, oldParent, oldIndex));
        }

        private void Move(Project project, Node node, Guid parent, int index)
        {
            project.ChildList(node.ParentObjectGuid).Remove(node.ObjectGuid);
            node.ParentObjectGuid = parent;
            index = Attach(project, node, index, new Node[0]);
            ObjectMoved?.Invoke(this, new ObjectMovedEventArgs(project.Handle, node.ObjectGuid, index));
        }

        public void RenameObject(int nProjectHandle, Guid objectGuid, string stNewName)
        {
            var project = P(nProjectHandle);
            var node = N(nProjectHandle, objectGuid);
            var e = new ObjectRenamingEventArgs(nProjectHandle, objectGuid);
            ObjectRenaming?.Invoke(this, e);
            if (e.Reason != null) throw e.Reason;
            string oldName = node.Name;
            Rename(node, stNewName);
            project.UndoManager.Record(() => Rename(node, oldName));
        }

        private void Rename(Node node, string name)
        {
            string oldName = node.Name;
            node.Name = name;
            ObjectRenamed?.Invoke(this, new ObjectRenamedEventArgs(node.ProjectHandle, node.ObjectGuid, oldName));
        }

        // ---- what the user does in the device tree ----

        /// <summary>Deletes the nodes as the tree's delete command does.</summary>
        internal void UserRemove(Project project, Node node)
        {
            project.UndoManager.BeginCompoundAction("Delete");
            try
            {
                SVNodesRemovingInterception?.Invoke(this, new SVNodesRemovingEventArgs(new ArrayList { node }));
                RemoveObject(project.Handle, node.ObjectGuid);
            }
            finally
            {
                project.UndoManager.EndCompoundAction();
            }
        }

        /// <summary>Pastes copies of the clipboard nodes under the parent at the index (-1 appends).</summary>
        internal void UserPaste(Project project, IList<Node> clipboard, Guid parent, int index)
        {
            project.UndoManager.BeginCompoundAction("Paste");
            try
            {
                AddPasted(project, Pasted(clipboard, parent, index));
            }
            finally
            {
                project.UndoManager.EndCompoundAction();
            }
        }

        /// <summary>Drops a node under another parent: the original is removed and a copy added there.</summary>
        internal void UserDragDrop(Project project, Node node, Guid parent, int index)
        {
            project.UndoManager.BeginCompoundAction("Drag and drop");
            try
            {
                SVNodesDragDropInterception?.Invoke(this, new SVNodesDragDropEventArgs(parent));
                var pasted = Pasted(new[] { node }, parent, index);
                SVNodesRemovingInterception?.Invoke(this, new SVNodesRemovingEventArgs(new ArrayList { node }));
                RemoveObject(project.Handle, node.ObjectGuid);
                AddPasted(project, pasted);
            }
            finally
            {
                project.UndoManager.EndCompoundAction();
            }
        }

        private ArrayList Pasted(IEnumerable<Node> nodes, Guid parent, int index)
        {
            var list = new ArrayList();
            void Add(Node source, Guid newParent, int position)
            {
                var pasted = new PastedObject
                {
                    Object = source.Object.Clone(), Name = source.Name, ObjectGuid = Guid.NewGuid(),
                    ParentSVNodeGuid = newParent, OldParentSVNodeGuid = source.ParentObjectGuid, PastePosition = position,
                };
                list.Add(pasted);
                int i = 0;
                foreach (var child in source.Children) Add(source.Project.Nodes[child], pasted.ObjectGuid, i++);
            }
            foreach (var node in nodes) Add(node, parent, index < 0 ? -1 : index++);
            SVNodesPastingInterception?.Invoke(this, new SVNodesPastingEventArgs(list));
            return list;
        }

        private void AddPasted(Project project, ArrayList pasted)
        {
            var skipped = new HashSet<Guid>();
            foreach (PastedObject p in pasted)
            {
                if (skipped.Contains(p.ParentSVNodeGuid) || !project.Nodes.ContainsKey(p.ParentSVNodeGuid) && p.ParentSVNodeGuid != Guid.Empty)
                {
                    skipped.Add(p.ObjectGuid);
                    continue;
                }
                var e = new ObjectAddingEventArgs2(project.Handle, p.ParentSVNodeGuid, p.Object, p.Name, p, p.PastePosition);
                ObjectAdding?.Invoke(this, e);
                if (e.Reason is SilentOperationCancelledException)
                {
                    skipped.Add(p.ObjectGuid);
                    continue;
                }
                if (e.Reason != null) throw e.Reason;
                Insert(project, p.ParentSVNodeGuid, p.ObjectGuid, (HostObject)p.Object, p.Name, p.PastePosition, p);
            }
        }
    }
}
