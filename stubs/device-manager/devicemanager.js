// Stand-in for the Device Manager web configuration tool: window.DeviceManagerProvider, the
// functions the plug-in calls, on the tool's own project model (the system bus root "0001" with
// its device tree, the controller id, the announced tasks and the task management), and
// window.DeviceManagerTool, the edits a user makes by clicking in the tool.
(function () {
    'use strict';

    // A promise that is settled at once, shaped like zone.js: state first, value last.
    function Settled(value) { this.__zone_symbol__state = true; this.__zone_symbol__value = value; }
    Settled.prototype.then = function (onFulfilled) {
        return new Settled(typeof onFulfilled === 'function' ? onFulfilled(this.__zone_symbol__value) : this.__zone_symbol__value);
    };

    var DEFAULT_NAMES = { '61442': 'Module', '61443': 'IoLinkMaster', '61444': 'Port' };
    var project, view, state, communication;

    function newProject() {
        return {
            format: 'galvitec-dm-standin/1', controller: '', tasks: [],
            taskManagement: { operationMode: 'freeRun', taskConfig: null },
            root: { guid: '0001', name: 'System_Bus', id: '16C1 0100', type: '61441', version: '2.0.0.0', children: [] }
        };
    }

    function consumer() { return window.DeviceManagerConsumer; }
    function modified() { consumer().setProjectModified(); }
    function error(message) { consumer().notifyError(message); }

    function nodes(node, list) {
        list = list || [];
        list.push(node);
        (node.children || []).forEach(function (child) { nodes(child, list); });
        return list;
    }
    function find(name) { return nodes(project.root).filter(function (n) { return n.name === name; })[0] || null; }
    function parentOf(node) { return nodes(project.root).filter(function (n) { return (n.children || []).indexOf(node) >= 0; })[0] || null; }
    function newGuid() {
        return 'xxxxxxxx-xxxx-4xxx-8xxx-xxxxxxxxxxxx'.replace(/x/g, function () { return Math.floor(Math.random() * 16).toString(16); });
    }
    function uniqueName(base) {
        if (!find(base)) return base;
        for (var i = 1; ; i++) if (!find(base + '_' + i)) return base + '_' + i;
    }
    function remove(node) {
        var parent = parentOf(node);
        if (parent) parent.children.splice(parent.children.indexOf(node), 1);
    }
    // Inserts before the named device as its sibling, or appends under the parent (default: the root).
    function insert(node, beforeName, parent) {
        var before = beforeName ? find(beforeName) : null;
        var into = before && parentOf(before) || parent || project.root;
        var index = before && into.children.indexOf(before) >= 0 ? into.children.indexOf(before) : into.children.length;
        into.children.splice(index, 0, node);
    }

    // The setup entry of a device: everything needed to create it again, children included.
    function entry(node) {
        var e = { id: node.guid, name: node.name, identification: { id: node.id, type: node.type, version: node.version } };
        if (node.ioChannels) e.ioChannels = node.ioChannels;
        e.children = (node.children || []).map(entry);
        return e;
    }
    function fromEntry(e) {
        var node = { guid: e.id, name: e.name, id: e.identification.id, type: e.identification.type, version: e.identification.version, children: [] };
        if (e.ioChannels) node.ioChannels = e.ioChannels;
        node.children = (e.children || []).map(fromEntry);
        return node;
    }
    // A copy gets a fresh guid and a unique name where its own are taken.
    function rekey(node) {
        if (nodes(project.root).some(function (n) { return n.guid === node.guid; })) node.guid = newGuid();
        node.name = uniqueName(node.name);
    }
    function setupNode(node, isRoot) {
        var s = { guid: node.guid, name: node.name, id: node.id, type: node.type, version: node.version, children: (node.children || []).map(function (c) { return setupNode(c, false); }) };
        if (node.ioChannels) s.ioChannels = node.ioChannels;
        if (isRoot) s.taskManagement = project.taskManagement;
        return s;
    }
    // The tool hands its project and its deploy data over as even-length upper-case hex pairs of the UTF-8 bytes of their JSON text.
    function hex(text) {
        var pairs = '';
        text = unescape(encodeURIComponent(text));
        for (var i = 0; i < text.length; i++) pairs += ('0' + (text.charCodeAt(i) & 0xff).toString(16).toUpperCase()).slice(-2);
        return pairs;
    }
    function unhex(pairs) {
        var text = '';
        for (var i = 0; i < pairs.length; i += 2) text += String.fromCharCode(parseInt(pairs.substr(i, 2), 16));
        return decodeURIComponent(escape(text));
    }
    // Deploy data: the devices and the sync settings.
    function configuration() {
        return hex(JSON.stringify({
            controller: project.controller, taskManagement: project.taskManagement,
            devices: nodes(project.root).slice(1).map(function (n) { return [n.id, n.type, n.version, n.name]; })
        }));
    }

    window.DeviceManagerConsumer = { setDeviceData: function () { }, setProjectModified: function () { }, notifyError: function () { } };

    window.DeviceManagerProvider = {
        initialise: function () { project = newProject(); view = null; state = 'edit'; communication = null; },
        setProject: function (text) {
            project = newProject();
            if (text) {
                try { project = JSON.parse(unhex(text)); } catch (e) { error('The Device Manager project could not be read: ' + e.message); }
            }
            modified();
        },
        getProject: function () { return new Settled(hex(JSON.stringify(project))); },
        getConfiguration: function () { return new Settled(configuration()); },
        getDeviceSetup: function () { return new Settled({ devices: setupNode(project.root, true) }); },
        getDevice: function (name) { var n = find(name); return new Settled(n ? JSON.stringify(entry(n)) : null); },
        setController: function (id) { project.controller = id; },
        announceTasks: function (tasks) {
            project.tasks = tasks.map(function (t) { return t.cycleTime === undefined ? { name: t.name } : { name: t.name, cycleTime: t.cycleTime }; });
        },
        show: function (id) { view = id || 'overview'; return new Settled(view); },
        enableLiveState: function () { state = 'live'; return new Settled(state); },
        enableEditState: function () { state = 'edit'; return new Settled(state); },
        enableDeviceCommunication: function (url) { communication = url; return new Settled(url); },
        disableDeviceCommunication: function () { communication = null; return new Settled(null); },
        addDevice: function (setupEntry, beforeDeviceName) {
            var e;
            try { e = JSON.parse(setupEntry); } catch (x) {
                try { e = JSON.parse(setupEntry.replace(/\\([{}\[\]().*+?|^$# ])/g, '$1')); } catch (y) { error('Invalid setup entry: ' + setupEntry); return; }
            }
            var node = fromEntry(e);
            nodes(node).forEach(rekey);
            insert(node, beforeDeviceName);
            modified();
        },
        deleteDevice: function (name) { var n = find(name); if (n && n !== project.root) remove(n); modified(); },
        setDeviceName: function (oldName, newName) { var n = find(oldName); if (n) n.name = newName; modified(); }
    };

    // What the user does in the tool; each edit ends with setProjectModified() as the tool does.
    window.DeviceManagerTool = {
        addModule: function (id, type, version, parentName, beforeName) {
            var node = { guid: newGuid(), name: uniqueName(DEFAULT_NAMES[type] || 'Device'), id: id, type: String(type), version: version, children: [] };
            if (String(type) === '61444') node.ioChannels = [];
            insert(node, beforeName, parentName ? find(parentName) : null);
            modified();
            return node.name;
        },
        removeModule: function (name) { remove(find(name)); modified(); },
        renameModule: function (oldName, newName) { find(oldName).name = newName; modified(); },
        moveModule: function (name, beforeName) { var n = find(name); var parent = parentOf(n); remove(n); insert(n, beforeName, parent); modified(); },
        setIoChannels: function (name, channels) { find(name).ioChannels = channels; modified(); },
        setSyncTask: function (taskName) {
            var task = project.tasks.filter(function (t) { return t.name === taskName; })[0] || null;
            project.taskManagement = task ? { operationMode: 'sync', taskConfig: task } : { operationMode: 'freeRun', taskConfig: null };
            modified();
        },
        reportError: function (message) { error(message); },
        status: function () {
            return { state: state, view: view, communication: communication, controller: project.controller,
                tasks: project.tasks, taskManagement: project.taskManagement, devices: nodes(project.root).slice(1).map(function (n) { return n.name; }) };
        }
    };
})();
