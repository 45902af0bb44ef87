// Stand-in for Microsoft.Web.WebView2 (WinForms control and Core types). The real package builds,
// but its browser needs the Windows WebView2 runtime (WebView2Loader), which does not exist on
// Linux/Mono. This control loads a local HTML page and runs its scripts in the Jint interpreter.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string BrowserExecutableFolder { get; set; }
        public string Language { get; set; }
        public string UserDataFolder { get; set; }
    }

    /// <summary>A plain control painted in DefaultBackgroundColor that hosts one page.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public double ZoomFactor { get; set; } = 1;
        /// <summary>
        /// Setting Source does not navigate here, unlike the real control, where it starts a
        /// navigation.
        /// </summary>
        public Uri Source { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Ignores the environment and finishes at once, while the real control starts its browser
        /// process asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 = CoreWebView2 ?? new CoreWebView2();
            return Task.FromResult(0);
        }

        /// <summary>Runs the script in the page; the result is its completion value as JSON, "null" for undefined or an error.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized");
            return Task.FromResult(CoreWebView2.Execute(javaScript));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment { }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebResourceContext { All, Document, Script, XmlHttpRequest }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These flags are stored but nothing reads them, so scripts still run when IsScriptEnabled
        /// is false, while the real settings change the browser's behavior.
        /// </summary>
        public bool IsScriptEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        private readonly System.Collections.Generic.Dictionary<string, object> _hostObjects = new System.Collections.Generic.Dictionary<string, object>();
        private Engine _engine;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// Never raised in this stub.
        /// </summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// Does nothing, unlike the real method, which serves the folder's files under the given
        /// host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

        /// <summary>The object's public methods become callable as window.chrome.webview.hostObjects.NAME.METHOD(...).</summary>
        public void AddHostObjectToScript(string name, object rawObject) => _hostObjects[name] = rawObject;

        /// <summary>Loads a local HTML file into a fresh engine and runs its scripts, then reports the navigation on the UI thread.</summary>
        public void Navigate(string uri)
        {
            bool success;
            try
            {
                string file = Uri.UnescapeDataString(Regex.Replace(uri, "^file:/+", "/")).Replace('\\', '/');
                string folder = Path.GetDirectoryName(file);
                _engine = new Engine();
                _engine.SetValue("__log", new Action<string>(Console.WriteLine));
                _engine.SetValue("__host", new Func<string, string, string, string>(InvokeHost));
                _engine.Execute("var window = globalThis; var console = { log: function () { __log(Array.prototype.join.call(arguments, ' ')); } };" +
                    "window.chrome = { webview: { hostObjects: {} } };");
                foreach (var host in _hostObjects)
                {
                    // Only public methods declared on the object's own type are exposed, not
                    // properties or inherited methods, and calls return their value at once,
                    // whereas real host object proxies return promises unless reached through
                    // hostObjects.sync.
                    foreach (var method in host.Value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => !m.IsSpecialName))
                    {
                        _engine.Execute($"window.chrome.webview.hostObjects['{host.Key}'] = window.chrome.webview.hostObjects['{host.Key}'] || {{}};" +
                            $"window.chrome.webview.hostObjects['{host.Key}']['{method.Name}'] = function () {{ return JSON.parse(__host('{host.Key}', '{method.Name}', JSON.stringify(Array.prototype.slice.call(arguments)))); }};");
                    }
                }
                foreach (Match script in Regex.Matches(File.ReadAllText(file), @"<script(?:\s+src=""([^""]+)"")?[^>]*>(.*?)</script>", RegexOptions.Singleline))
                {
                    _engine.Execute(script.Groups[1].Success ? File.ReadAllText(Path.Combine(folder, script.Groups[1].Value)) : script.Groups[2].Value);
                }
                success = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("WebView2 stand-in: navigation to " + uri + " failed: " + ex.Message);
                success = false;
            }
            var args = new CoreWebView2NavigationCompletedEventArgs(success);
            var context = SynchronizationContext.Current;
            if (context != null) context.Post(_ => NavigationCompleted?.Invoke(this, args), null);
            else NavigationCompleted?.Invoke(this, args);
        }

        private string InvokeHost(string name, string methodName, string argsJson)
        {
            object target = _hostObjects[name];
            var method = target.GetType().GetMethod(methodName);
            var args = JArray.Parse(argsJson);
            var parameters = method.GetParameters().Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType) : null).ToArray();
            object result = method.Invoke(target, parameters);
            return result is Task ? "null" : JsonConvert.SerializeObject(result);
        }

        internal string Execute(string script)
        {
            if (_engine == null) return "null";
            try
            {
                _engine.SetValue("__result", _engine.Evaluate(script));
                var json = _engine.Evaluate("JSON.stringify(__result)");
                return json.IsUndefined() || json.IsNull() ? "null" : json.AsString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("WebView2 stand-in: script failed: " + ex.Message);
                return "null";
            }
        }
    }
}
