namespace Galvitec.DeviceManager
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using System.Windows.Forms;
	using System.Drawing;

	using _3S.CoDeSys.DeviceEditor;
	using _3S.CoDeSys.Core.Objects;
	using _3S.CoDeSys.DeviceObject;
	using _3S.CoDeSys.Utilities;

	public class SystemBusDetailsConnectorEditorPage : UserControl, IEditorPage, IEditorPageAppearance3, IEditorPageAppearance2, IEditorPageAppearance, IVisibleEditor, IDeviceManagerEditorPage, IDeviceManagerErrorPage, IDeviceManagerEditorTestAdapter
	{
		#region Fields

		private readonly SystemBusConnectorEditor _editor;
		private SystemBusWebView2Wrapper _webBrowser;
		private Label _errorLabel;
		private Boolean _isHidden = false;
		private Boolean _isOnline = false;
		private System.ComponentModel.IContainer components;
		private Panel _panelWebView2;

		#endregion

		#region Constructors

		public SystemBusDetailsConnectorEditorPage(SystemBusConnectorEditor editor)
		{
			InitializeComponent();
			_editor = editor;
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);

			IDeviceObject obj = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);

			_webBrowser = new SystemBusWebView2Wrapper(obj.MetaObject.ProjectHandle, obj.MetaObject.ObjectGuid, this);
			_webBrowser.ReloadBrowserAsync();
			_webBrowser.IsOnline = _isOnline;
		}

		protected override void OnHandleDestroyed(EventArgs e)
		{
			if (_webBrowser != null)
			{
				_webBrowser.DeleteTemporaryFiles();
			}
			base.OnHandleDestroyed(e);
		}

		#endregion

		#region Properties

		public Control WebView2ParentControl
		{
			get { return _panelWebView2; }
		}

		public SystemBusConnectorEditor Editor
		{
			get { return _editor; }
		}

		public string PageName
		{
			get { return Properties.Resources.SystemBusDetailsConnectorEditorPageName; }
		}

		public System.Drawing.Icon Icon
		{
			get { return null; }
		}

		public Control Control
		{
			get { return this; }
		}

		public string PageIdentifier
		{
			get { return "GalvitecDeviceManagerModuleEditorPage"; }
		}

		public Boolean IsHidden
		{
			get { return _isHidden; }
			set
			{
				if (_isHidden != value)
				{
					_isHidden = value;
				}
			}
		}

		public IList<Control> OnlineModeExcludeList
		{
			get { return new LList<Control>(); }
		}

		public Boolean IsOnline
		{
			get { return _isOnline; }
			set
			{
				if (_isOnline != value)
				{
					_isOnline = value;
					if (_webBrowser != null)
					{
						_webBrowser.IsOnline = value;
					}
				}
			}
		}

		public Boolean HasOnlineMode
		{
			get { return true; }
		}

		#endregion

		#region Methods

		public void Reload()
		{
		}

		public void Save(bool bCommit)
		{
		}

		public async Task UpdateProject(string project, AbstractWebView2Wrapper webBrowser)
		{
			if (_webBrowser != null)
			{
				await _webBrowser.UpdateProject(project, webBrowser);
			}
		}

		public async Task SetProject(string project)
		{
			if (_webBrowser != null)
			{
				await _webBrowser.SetProject(project, null);
			}
		}

		public async Task SetController(string deviceId)
		{
			if (_webBrowser != null)
			{
				await _webBrowser.SetController(deviceId);
			}
		}

		public async Task SetTaskConfiguration(string taskConfig, Guid guidIoApp)
		{
			if (_webBrowser != null)
			{
				await _webBrowser.SetTaskConfiguration(taskConfig, guidIoApp);
			}
		}

		public async Task PasteSystemBusModule(string setupEntry, String beforeDeviceName)
		{
			if (_webBrowser != null)
			{
				await _webBrowser.PasteSystemBusModule(setupEntry, beforeDeviceName);
			}
		}

		public async Task RemoveSystemBusModule(IDeviceObject moduleDevice)
		{
			if (_webBrowser != null)
			{
				await _webBrowser.RemoveSystemBusModule(moduleDevice);
			}
		}

		public void AddErrorLabel(String error)
		{
			if (_errorLabel == null)
			{
				_errorLabel = new Label
				{
					Text = error,
					BorderStyle = BorderStyle.FixedSingle,
					AutoEllipsis = true,
					TextAlign = ContentAlignment.MiddleLeft,
					Height = 32,
					Dock = DockStyle.Top,
					ForeColor = Color.FromArgb(159, 96, 0),
					BackColor = Color.FromArgb(254, 239, 179),
				};
				Controls.Add(_errorLabel);
			}
		}

		public void RemoveErrorLabel()
		{
			if (_errorLabel != null)
			{
				Controls.Remove(_errorLabel);
				_errorLabel = null;
			}
		}

		public void DumpDeviceManagerProject(string filePath)
		{
			_webBrowser.DumpDeviceManagerProject(filePath);
		}

		public void DumpDeviceManagerConfiguration(string filePath)
		{
			_webBrowser.DumpDeviceManagerConfiguration(filePath);
		}

		public void DumpDeviceManagerDeviceSetup(string filePath)
		{
			_webBrowser.DumpDeviceManagerDeviceSetup(filePath);
		}

		public void DumpDeviceManagerDevice(string filePath)
		{
			_webBrowser.DumpDeviceManagerDevice(filePath);
		}

		public void DumpDeviceManagerCustomItem(string filePath)
		{
			var connectorObj = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
			SystemBusDataHelper.DumpDeviceManagerCustomItem(connectorObj, filePath);
		}

		#endregion

		#region Windows Form Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModuleConnectorEditorPage));
			this._panelWebView2 = new System.Windows.Forms.Panel();
			this.SuspendLayout();
			// 
			// _panelWebView2
			// 
			resources.ApplyResources(this._panelWebView2, "_panelWebView2");
			this._panelWebView2.Name = "_panelWebView2";
			// 
			// ModuleEditorPage
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._panelWebView2);
			this.Name = "ModuleEditorPage";
			this.ResumeLayout(false);
		}

		#endregion
	}
}
