using System.ComponentModel;

namespace Galvitec.DeviceManager
{
    partial class SystemBusConnectorEditorPageControl
    {
        private IContainer components;
        private System.Windows.Forms.Panel _panelWebView2;

        protected override void Dispose(bool disposing)
        {
            RemoveWebView2Control();
            if (disposing && components != null) components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SystemBusConnectorEditorPageControl));
            this._panelWebView2 = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // _panelWebView2
            // 
            resources.ApplyResources(this._panelWebView2, "_panelWebView2");
            this._panelWebView2.Name = "_panelWebView2";
            // 
            // SystemBusConnectorEditorPageControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._panelWebView2);
            this.Name = "DeviceManagerEditorPage";
            this.ResumeLayout(false);

        }

    }

}
