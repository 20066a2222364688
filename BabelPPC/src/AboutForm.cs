/*
 * A modal about box with a picture loaded from the form's resources, two fixed text labels and an
 * OK button. Clicking OK closes the form, which returns control to whoever called ShowDialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;

namespace Babel
{
	public class AboutForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Label labelAuthor;
		private System.Windows.Forms.Label labelDistributor;
		private System.Windows.Forms.Button buttonOk;



		/// <summary>
		/// All layout and text come from InitializeComponent; the form keeps no other state.
		/// </summary>
		public AboutForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose( disposing );
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			ResourceManager resources = new ResourceManager(typeof(AboutForm));
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.labelAuthor = new System.Windows.Forms.Label();
			this.labelDistributor = new System.Windows.Forms.Label();
			this.buttonOk = new System.Windows.Forms.Button();
			this.pictureBox.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox.Image")));
			this.pictureBox.Size = new System.Drawing.Size(240, 168);
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.labelAuthor.Location = new System.Drawing.Point(8, 176);
			this.labelAuthor.Size = new System.Drawing.Size(232, 16);
			this.labelAuthor.Text = "The Tower of Babel by Marek Nowicki";
			this.labelDistributor.Location = new System.Drawing.Point(8, 192);
			this.labelDistributor.Size = new System.Drawing.Size(232, 32);
			this.labelDistributor.Text = "Distributed via PocketGear www.PocketGear.com";
			this.buttonOk.Location = new System.Drawing.Point(84, 232);
			this.buttonOk.Text = "OK";
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.labelDistributor);
			this.Controls.Add(this.labelAuthor);
			this.Controls.Add(this.pictureBox);
			this.Text = "About";
		}
		#endregion

		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
