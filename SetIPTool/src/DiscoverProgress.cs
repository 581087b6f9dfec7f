/*
 * Dialog that starts device discovery when it loads, queries each device's factory settings and
 * lists those whose deviceType starts with Commands.NS_SERVER_PREFIX. Pressing OK records the
 * chosen server, looks for the panel whose settings match it, and closes the dialog with OK.
 * Cancel closes it without setting the public fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using DorteTia;

namespace SetIPTool
{
	/// <summary>
	/// Discovers the devices, lists the servers among them and lets the user choose one. The front
	/// panel whose type and serial number match the chosen server's comes with it.
	/// </summary>
	public class DiscoverProgress : System.Windows.Forms.Form
	{
		/// <summary>
		/// These three fields are filled by okButton__Click and hold values only after the dialog
		/// returns OK; matchingPanelAddr_ stays null when no panel matches.
		/// </summary>
		public IPAddress chosenServerAddr_;
		public string chosenServerName_;
		public IPAddress matchingPanelAddr_;

		/// <summary>
		/// Holds the settings of every device found, not only the servers; servers_ lines up index
		/// for index with the entries in serverList_.
		/// </summary>
		private Dictionary<IPAddress, SortedDictionary<string, string>> deviceSettings_ = new Dictionary<IPAddress, SortedDictionary<string, string>>();
		private List<IPAddress> servers_ = new List<IPAddress>();

		private System.Windows.Forms.Label progressLabel_;
		private System.Windows.Forms.ListBox serverList_;
		private System.Windows.Forms.Button okButton_;
		private System.Windows.Forms.Button cancelButton_;

		public DiscoverProgress()
		{
			InitializeComponent();
		}

		private void DiscoverProgress_Load(object sender, System.EventArgs e)
		{
			Commands.DiscoverDevicesAsync(new Commands.InvokedCall<string>(DiscoveryProgress),
				new Commands.InvokedCall<List<IPAddress>>(DiscoveryComplete));
		}

		private void DiscoveryProgress(string message)
		{
			progressLabel_.Text = message;
		}

		private void DiscoveryComplete(List<IPAddress> devices)
		{
			// A failed discovery completes with null: nothing was found.
			if (devices != null)
			{
				foreach (IPAddress addr in devices)
				{
					// Each device is queried in turn, and every query's progress text also goes to
					// progressLabel_.
					SortedDictionary<string, string> settings = Commands.QueryFactorySettings(addr, new Commands.InvokedCall<string>(DiscoveryProgress));
					deviceSettings_[addr] = settings;
					// Setting gives "" for a missing key, so a device that reports no deviceType
					// is never listed.
					if (Setting(settings, "deviceType").StartsWith(Commands.NS_SERVER_PREFIX))
					{
						servers_.Add(addr);
						serverList_.Items.Add(Setting(settings, "deviceName") + " (" + addr + ")");
					}
				}
			}
			progressLabel_.Text = servers_.Count == 0 ? "No server was found." : "Choose a server and press OK.";
		}

		private static string Setting(SortedDictionary<string, string> settings, string key)
		{
			return settings.ContainsKey(key) ? settings[key] : "";
		}

		private void serverList__SelectedIndexChanged(object sender, System.EventArgs e)
		{
			okButton_.Enabled = serverList_.SelectedIndex >= 0;
		}

		private void okButton__Click(object sender, System.EventArgs e)
		{
			// OK is enabled only while SelectedIndex is 0 or more, so the index is valid here.
			chosenServerAddr_ = servers_[serverList_.SelectedIndex];
			SortedDictionary<string, string> server = deviceSettings_[chosenServerAddr_];
			chosenServerName_ = Setting(server, "deviceName");
			// The server's panel has the type "TS" + the server's type (NS03 and TSNS03) and the
			// server's serial number.
			matchingPanelAddr_ = null;
			foreach (KeyValuePair<IPAddress, SortedDictionary<string, string>> device in deviceSettings_)
			{
				// A server of type NS03 with serial S1234 matches a TSNS03 with serial S1234; when
				// several devices match, the last one enumerated wins, and two empty serials also
				// count as equal.
				if (Setting(device.Value, "deviceType") == "TS" + Setting(server, "deviceType") &&
				    Setting(device.Value, "serialNum") == Setting(server, "serialNum"))
				{
					matchingPanelAddr_ = device.Key;
				}
			}
			// Setting DialogResult closes the modal dialog.
			DialogResult = DialogResult.OK;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.progressLabel_ = new System.Windows.Forms.Label();
			this.serverList_ = new System.Windows.Forms.ListBox();
			this.okButton_ = new System.Windows.Forms.Button();
			this.cancelButton_ = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// progressLabel_
			//
			this.progressLabel_.Location = new System.Drawing.Point(12, 9);
			this.progressLabel_.Name = "progressLabel_";
			this.progressLabel_.Size = new System.Drawing.Size(336, 30);
			this.progressLabel_.TabIndex = 0;
			this.progressLabel_.Text = "Discovering devices...";
			//
			// serverList_
			//
			this.serverList_.Location = new System.Drawing.Point(12, 42);
			this.serverList_.Name = "serverList_";
			this.serverList_.Size = new System.Drawing.Size(336, 134);
			this.serverList_.TabIndex = 1;
			this.serverList_.SelectedIndexChanged += new System.EventHandler(this.serverList__SelectedIndexChanged);
			//
			// okButton_
			//
			this.okButton_.Enabled = false;
			this.okButton_.Location = new System.Drawing.Point(192, 188);
			this.okButton_.Name = "okButton_";
			this.okButton_.Size = new System.Drawing.Size(75, 23);
			this.okButton_.TabIndex = 2;
			this.okButton_.Text = "OK";
			this.okButton_.UseVisualStyleBackColor = true;
			this.okButton_.Click += new System.EventHandler(this.okButton__Click);
			//
			// cancelButton_
			//
			this.cancelButton_.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton_.Location = new System.Drawing.Point(273, 188);
			this.cancelButton_.Name = "cancelButton_";
			this.cancelButton_.Size = new System.Drawing.Size(75, 23);
			this.cancelButton_.TabIndex = 3;
			this.cancelButton_.Text = "Cancel";
			this.cancelButton_.UseVisualStyleBackColor = true;
			//
			// DiscoverProgress
			//
			this.AcceptButton = this.okButton_;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton_;
			this.ClientSize = new System.Drawing.Size(360, 223);
			this.Controls.Add(this.progressLabel_);
			this.Controls.Add(this.serverList_);
			this.Controls.Add(this.okButton_);
			this.Controls.Add(this.cancelButton_);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DiscoverProgress";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Connect to a server";
			this.Load += new System.EventHandler(this.DiscoverProgress_Load);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
