/*
 * Fixed dialog that shows the application's product name and version. Its one OK button is both
 * the accept and the cancel button, so Enter and Escape both close it.
 */
using System;
using System.Windows.Forms;

namespace SetIPTool
{
	/// <summary>
	/// The product's name and version.
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label productLabel_;
		private System.Windows.Forms.Button okButton_;

		public About()
		{
			InitializeComponent();
			productLabel_.Text = Application.ProductName + "\nVersion " + Application.ProductVersion;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.productLabel_ = new System.Windows.Forms.Label();
			this.okButton_ = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// productLabel_
			//
			this.productLabel_.Location = new System.Drawing.Point(12, 12);
			this.productLabel_.Name = "productLabel_";
			this.productLabel_.Size = new System.Drawing.Size(256, 40);
			this.productLabel_.TabIndex = 0;
			//
			// okButton_
			//
			this.okButton_.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton_.Location = new System.Drawing.Point(193, 62);
			this.okButton_.Name = "okButton_";
			this.okButton_.Size = new System.Drawing.Size(75, 23);
			this.okButton_.TabIndex = 1;
			this.okButton_.Text = "OK";
			this.okButton_.UseVisualStyleBackColor = true;
			//
			// About
			//
			this.AcceptButton = this.okButton_;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.okButton_;
			this.ClientSize = new System.Drawing.Size(280, 97);
			this.Controls.Add(this.productLabel_);
			this.Controls.Add(this.okButton_);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "About";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
