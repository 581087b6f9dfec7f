/*
 * Modal log of update steps. AddMessage appends a line and scrolls it into view, and the user
 * cannot close the window until Completed enables the Close button.
 */
using System;
using System.Windows.Forms;

namespace SetIPTool
{
	/// <summary>
	/// Lists the steps of an update. It cannot be closed until Completed is called.
	/// </summary>
	public class UpdateProgress : System.Windows.Forms.Form
	{
		private bool completed_;

		private System.Windows.Forms.ListBox messageList_;
		private System.Windows.Forms.Button closeButton_;

		public UpdateProgress()
		{
			InitializeComponent();
		}

		public void AddMessage(string text)
		{
			messageList_.Items.Add(text);
			// Keeps the newest message visible.
			messageList_.TopIndex = messageList_.Items.Count - 1;
		}

		public void Completed()
		{
			completed_ = true;
			closeButton_.Enabled = true;
		}

		private void closeButton__Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void UpdateProgress_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Before Completed, only closes with the reason UserClosing are cancelled; others,
			// such as Windows shutting down, still go through.
			e.Cancel = !completed_ && e.CloseReason == CloseReason.UserClosing;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.messageList_ = new System.Windows.Forms.ListBox();
			this.closeButton_ = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// messageList_
			//
			this.messageList_.HorizontalScrollbar = true;
			this.messageList_.Location = new System.Drawing.Point(12, 12);
			this.messageList_.Name = "messageList_";
			this.messageList_.Size = new System.Drawing.Size(456, 238);
			this.messageList_.TabIndex = 0;
			//
			// closeButton_
			//
			this.closeButton_.Enabled = false;
			this.closeButton_.Location = new System.Drawing.Point(393, 259);
			this.closeButton_.Name = "closeButton_";
			this.closeButton_.Size = new System.Drawing.Size(75, 23);
			this.closeButton_.TabIndex = 1;
			this.closeButton_.Text = "Close";
			this.closeButton_.UseVisualStyleBackColor = true;
			this.closeButton_.Click += new System.EventHandler(this.closeButton__Click);
			//
			// UpdateProgress
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(480, 294);
			this.ControlBox = false;
			this.Controls.Add(this.messageList_);
			this.Controls.Add(this.closeButton_);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "UpdateProgress";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Updating configuration";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdateProgress_FormClosing);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
