// Stand-in for the CODESYS host: device editors built from the plug-in's connector editor
// factories and shown in windows, the online manager (login, download, a controller whose file
// system is a local folder) and the language model (IEC scanner, compile events).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using _3S.CoDeSys.Core.LanguageModel;
using _3S.CoDeSys.Core.Messages;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.Online;
using _3S.CoDeSys.Core.Views;
using _3S.CoDeSys.DeviceEditor;
using _3S.CoDeSys.DeviceObject;

namespace CodesysStandIn
{
    /// <summary>An open device editor: one window holding the pages of the connector editors.</summary>
    internal sealed class DeviceEditor : IEditor, IEditorView, IDeviceEditorFrame2, IParameterSetEditorFrame2, IConnectorEditorFrame
    {
        internal DeviceEditor(Node node) { Node = node; }

        internal Node Node { get; }
        internal Form Window { get; set; }
        public List<IBaseDeviceEditor> BaseDeviceEditors { get; } = new List<IBaseDeviceEditor>();
        internal IEnumerable<IEditorPage> Pages => BaseDeviceEditors.SelectMany(e => e.Pages);
        public IMetaObject GetObjectToRead() => new MetaView(Node, false);
        public IMetaObject GetObjectToModify() => new MetaView(Node, true);
        public IDeviceObject GetAssociatedDeviceObject(bool bToModify) => (IDeviceObject)Node.Object;
        public IMetaObject GetMonikaObject() => new MetaView(Node, false);
        public IEditorPage[] InputPages => new IEditorPage[0];
        public void UpdatePages(IBaseDeviceEditor editor) => editor.Reload();
    }

    public sealed partial class Host : IFrame4, IEditorManager, IOnlineManager9, ILanguageModelManager16
    {
        private readonly List<DeviceEditor> _editors = new List<DeviceEditor>();

        public IEditorView EditorViewInFront => _editors.LastOrDefault();
        public event EventHandler<ViewCancelEventArgs> ViewClosing;

        public IEditor[] GetEditors(int nProjectHandle, Guid objectGuid) =>
            _editors.Where(e => e.Node.ProjectHandle == nProjectHandle && e.Node.ObjectGuid == objectGuid).Cast<IEditor>().ToArray();

        public IEditorView OpenEditorView(IMetaObjectStub mos, Guid editorFactoryGuid, string stDocumentation)
        {
            var node = Current_.Nodes[mos.ObjectGuid];
            var editor = _editors.FirstOrDefault(e => e.Node == node);
            if (editor != null)
            {
                _editors.Remove(editor);
                _editors.Add(editor);
                Print($"editor {node.Name} in front");
                return editor;
            }
            editor = new DeviceEditor(node);
            if (node.Object is DeviceObject device)
            {
                int connectorId = 0;
                foreach (var connector in device.ConnectorList)
                {
                    var best = Components<IConnectorEditorFactory>().Select(f => (Factory: f, Match: f.GetMatch(device, connector))).OrderByDescending(m => m.Match).FirstOrDefault();
                    if (best.Match > 0)
                    {
                        var connectorEditor = best.Factory.Create(device, connector, null);
                        connectorEditor.ConnectorId = connectorId;
                        connectorEditor.ConnectorEditorFrame = editor;
                        editor.BaseDeviceEditors.Add(connectorEditor);
                    }
                    connectorId++;
                }
            }
            var tabs = new TabControl { Dock = DockStyle.Fill };
            editor.Window = new Form { Text = node.Name, Width = 700, Height = 500 };
            editor.Window.Controls.Add(tabs);
            foreach (var page in editor.Pages)
            {
                var tab = new TabPage(page.PageName);
                page.Control.Dock = DockStyle.Fill;
                tab.Controls.Add(page.Control);
                tabs.TabPages.Add(tab);
            }
            _editors.Add(editor);
            editor.Window.Show();
            foreach (var page in editor.Pages)
            {
                IntPtr handle = page.Control.Handle;
                if (page is IEditorPageAppearance3 online && IsUsedOnline(node)) online.IsOnline = true;
                page.Reload();
            }
            Print($"editor {node.Name}: " + (editor.BaseDeviceEditors.Count == 0 ? "no pages" : string.Join(", ", editor.Pages.Select(p => p.PageName))));
            return editor;
        }

        internal void CloseEditor(DeviceEditor editor)
        {
            ViewClosing?.Invoke(this, new ViewCancelEventArgs(editor));
            _editors.Remove(editor);
            foreach (var page in editor.Pages.OfType<IDisposable>()) page.Dispose();
            editor.Window.Dispose();
            Print($"closed editor {editor.Node.Name}");
        }

        internal DeviceEditor Editor(Node node) => _editors.FirstOrDefault(e => e.Node == node) ?? throw new InvalidOperationException($"no editor open for {node.Name}");

        /// <summary>Finds the WebView2 that a page of an open editor shows.</summary>
        internal Microsoft.Web.WebView2.WinForms.WebView2 PageBrowser(Node node, int pageIndex)
        {
            var page = Editor(node).Pages.ElementAt(pageIndex);
            IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));
            return All(page.Control).OfType<Microsoft.Web.WebView2.WinForms.WebView2>().FirstOrDefault()
                ?? throw new InvalidOperationException($"page {page.PageName} shows no browser");
        }

        // ---- online manager ----

        public event EventHandler<OnlineEventArgs> AfterApplicationDownload2;

        public IOnlineDevice GetOnlineDevice(Guid deviceGuid) =>
            _project.Nodes.TryGetValue(deviceGuid, out var node) ? new OnlineDevice(this, node) : null;

        internal void Download()
        {
            if (_online == null) throw new InvalidOperationException("not logged in");
            Print($"downloaded application {_project.Nodes[_project.ActiveApplication].Name}");
            AfterApplicationDownload2?.Invoke(this, new OnlineEventArgs(_project.ActiveApplication));
        }

        private sealed class OnlineDevice : IOnlineDevice3, IDirectoryFunctionService
        {
            private readonly Host _host;
            private readonly Node _node;

            internal OnlineDevice(Host host, Node node) { _host = host; _node = node; }

            public bool IsConnected => _host._online == _node;
            private string PathOf(string name) => Path.Combine(_host.ControllerFolder(_node), name.TrimStart('/'));
            public IDirectoryFunctionService CreateDirFunctionService() => new OnlineDevice(_host, _node);
            public IFileDownload CreateFileDownload(Stream stream, string stFileName) => new FileDownload(_host, stream, PathOf(stFileName));

            /// <summary>
            /// The file is deleted before this returns and the callback is never called, whereas in
            /// the Begin/End asynchronous pattern the callback runs when the operation completes.
            /// </summary>
            public IAsyncResult BeginDeleteFile(AsyncCallback callback, object asyncState, string stFileName)
            {
                File.Delete(PathOf(stFileName));
                _host.Print("controller: deleted " + stFileName);
                return new Done(asyncState, this);
            }

            public void EndDeleteFile(IAsyncResult asyncResult)
            {
                if (((Done)asyncResult).Owner != this) throw new InvalidOperationException("the operation was not begun on this service");
            }
        }

        private sealed class FileDownload : IFileDownload2, ICheckedFileTransfer
        {
            private readonly Host _host;
            private readonly Stream _stream;
            private readonly string _path;

            internal FileDownload(Host host, Stream stream, string path) { _host = host; _stream = stream; _path = path; }

            public void DisableCheckedFileTransfer() { }

            /// <summary>
            /// The whole stream is written before this returns and the callback is never called,
            /// whereas in the Begin/End asynchronous pattern the callback runs when the download
            /// completes.
            /// </summary>
            public IAsyncResult BeginDownload(bool bOverwrite, AsyncCallback callback, object asyncState)
            {
                if (!bOverwrite && File.Exists(_path)) throw new IOException(_path + " exists");
                using (var file = File.Create(_path)) _stream.CopyTo(file);
                _host.Print($"controller: wrote {Path.GetFileName(_path)} ({_stream.Length} bytes)");
                return new Done(asyncState, this);
            }

            public void GetProgress(IAsyncResult asyncResult, out DownloadProgress progress, out long lDone, out long lSize)
            {
                progress = DownloadProgress.Finished;
                lDone = lSize = _stream.Length;
            }

            public void CancelDownload(IAsyncResult asyncResult) { }
            public void EndDownload(IAsyncResult asyncResult) { }
        }

        /// <summary>An operation that completed when it was begun.</summary>
        private sealed class Done : IAsyncResult
        {
            internal Done(object state, object owner) { AsyncState = state; Owner = owner; }
            internal object Owner { get; }
            public object AsyncState { get; }
            public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
            public bool CompletedSynchronously => true;
            public bool IsCompleted => true;
        }

        // ---- language model ----

        public event EventHandler<CompileEventArgs> BeforeCompile;
        public event EventHandler<CompileEventArgs> AfterCompile;

        public IScanner CreateScanner(string stText, bool bErrors, bool bComment, bool bPragma, bool bText) => new Scanner(stText);

        /// <summary>Compiles the active application: the compile events and the messages they add.</summary>
        internal void Compile()
        {
            var e = new BeforeCompileEventArgs(_project.ActiveApplication);
            BeforeCompile?.Invoke(this, e);
            foreach (var message in e.Messages)
            {
                AddMessage(BuildCategory.Instance, message);
                Print($"compile: {message.Severity}: {message.Text}");
            }
            AfterCompile?.Invoke(this, new CompileEventArgs(_project.ActiveApplication));
            Print($"compile {_project.Nodes[_project.ActiveApplication].Name}: {e.Messages.Count(m => m.Severity == Severity.Error)} errors");
        }

        private sealed class BuildCategory : IMessageCategory
        {
            internal static readonly BuildCategory Instance = new BuildCategory();
            public string Text => "Build";
        }
    }

    /// <summary>Scanner for the IEC literals and identifiers the plug-in reads.</summary>
    internal sealed class Scanner : IScanner
    {
        /// <summary>
        /// IEC 61131-3 reserves many more words than this set, such as VAR_INPUT, END_PROGRAM or
        /// LREAL; here they come back as identifiers.
        /// </summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "IF", "THEN", "ELSE", "ELSIF", "END_IF", "FOR", "TO", "DO", "END_FOR", "WHILE", "END_WHILE", "REPEAT", "UNTIL", "END_REPEAT",
            "CASE", "OF", "END_CASE", "RETURN", "EXIT", "VAR", "END_VAR", "PROGRAM", "FUNCTION", "FUNCTION_BLOCK", "TRUE", "FALSE",
            "AND", "OR", "XOR", "NOT", "MOD", "BOOL", "BYTE", "WORD", "DWORD", "INT", "DINT", "UINT", "UDINT", "REAL", "STRING", "TIME",
        };

        private sealed class Token : IToken
        {
            internal Token(TokenType type, string text) { Type = type; Text = text; }
            public TokenType Type { get; }
            internal string Text { get; }
        }

        private string _text;
        private int _pos;

        internal Scanner(string text) { Initialize(text); }

        public bool AllowMultipleUnderlines { get; set; }

        public void Initialize(string stText)
        {
            _text = stText ?? string.Empty;
            _pos = 0;
        }

        public TokenType GetNext(out IToken token)
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
            int start = _pos;
            TokenType type;
            if (_pos >= _text.Length)
            {
                type = TokenType.EOT;
            }
            else if (char.IsLetter(_text[_pos]) || _text[_pos] == '_')
            {
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_')) _pos++;
                string word = _text.Substring(start, _pos - start);
                if (_pos < _text.Length && _text[_pos] == '#' && (word.Equals("T", StringComparison.OrdinalIgnoreCase) || word.Equals("TIME", StringComparison.OrdinalIgnoreCase)))
                {
                    _pos++;
                    while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_' || _text[_pos] == '.')) _pos++;
                    type = TokenType.Duration;
                }
                else if (word.Any(c => c > 127) || !AllowMultipleUnderlines && word.Contains("__"))
                {
                    type = TokenType.Other;
                }
                else
                {
                    type = Keywords.Contains(word) ? TokenType.Keyword : TokenType.Identifier;
                }
            }
            else if (char.IsDigit(_text[_pos]))
            {
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_' || _text[_pos] == '#')) _pos++;
                type = TokenType.Integer;
            }
            else
            {
                _pos++;
                type = TokenType.Other;
            }
            token = new Token(type, _text.Substring(start, _pos - start));
            return type;
        }

        /// <summary>The duration in milliseconds, e.g. T#1s500ms gives 1500.</summary>
        public void GetDuration(IToken token, ref uint duration, out bool bOverflow)
        {
            string text = ((Token)token).Text;
            text = text.Substring(text.IndexOf('#') + 1).Replace("_", "").ToLowerInvariant();
            double ms = 0;
            var units = new[] { ("ms", 1.0), ("us", 0.001), ("ns", 0.000001), ("d", 86400000.0), ("h", 3600000.0), ("m", 60000.0), ("s", 1000.0) };
            var parts = System.Text.RegularExpressions.Regex.Matches(text, @"(\d+(?:\.\d+)?)(ms|us|ns|d|h|m|s)");
            foreach (System.Text.RegularExpressions.Match part in parts)
            {
                ms += double.Parse(part.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * units.First(u => u.Item1 == part.Groups[2].Value).Item2;
            }
            bOverflow = ms > uint.MaxValue;
            duration = bOverflow ? 0 : (uint)ms;
        }

        /// <summary>A decimal or based (16#FF) integer.</summary>
        public void GetInteger(IToken token, out ulong value, out bool bMinus, out Operator opUnary, out bool bOverflow)
        {
            string text = ((Token)token).Text.Replace("_", "");
            bMinus = false;
            opUnary = Operator.None;
            value = 0;
            int hash = text.IndexOf('#');
            try
            {
                value = hash < 0 ? ulong.Parse(text) : Convert.ToUInt64(text.Substring(hash + 1), int.Parse(text.Substring(0, hash)));
                bOverflow = false;
            }
            catch (OverflowException)
            {
                bOverflow = true;
            }
        }
    }
}
