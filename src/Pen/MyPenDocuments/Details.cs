/*
 * A COM-visible WinForms control that previews one file in a picture box. For .pen files,
 * LDocument.GetPreview draws onto a bitmap the size of the box. Supported image types are scaled
 * to fit the box with their aspect ratio kept. ShowDetailsView returns whether an image was
 * produced.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Calbelia.Windows.COMClasses;
using Calbelia.Windows.COMDefinition;
using Calbelia.ShellExt;
using IObjectSafety = Calbelia.Windows.Security.IObjectSafety;
using Security = Calbelia.Windows.Security;

namespace Calbelia.Pen.MyPenDocuments
{
	[ClassInterface( ClassInterfaceType.AutoDual ), Guid("CA3DFD5A-A2FE-4435-8FE6-E02132EA4762"), ComVisible( true )]public class Details : System.Windows.Forms.UserControl, IObjectSafety
	{
		const string guidval="{CA3DFD5A-A2FE-4435-8FE6-E02132EA4762}";
		
		private System.Windows.Forms.PictureBox DetailsViewPB;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The comparison lowercases the file's extension, including its dot, and checks it against
		/// this comma-separated list.
		/// </summary>
		const string SUPPORTED = ".jpg,.jpeg,.gif,.bmp,.emf";

		public Details()
		{
			// This call is required by the Windows.Forms Form Designer.
			InitializeComponent();
			Visible = false;
			// This runs after InitializeComponent, so it overrides the designer's background
			// color.
			BackColor = Color.FromArgb(214,223,247);
		}
		
		public bool ShowDetailsView( string pszFileName ) 
		{
			try
			{
				// The previous image is disposed before it is replaced, so repeated calls do not
				// keep old bitmaps alive.
				if( DetailsViewPB.Image != null )
					DetailsViewPB.Image.Dispose();
				DetailsViewPB.Image = null;
				if(System.IO.Path.GetExtension(pszFileName).ToLower() == ".pen")
				{
					DetailsViewPB.Image = new Bitmap(DetailsViewPB.Width,DetailsViewPB.Height);
					Graphics graphic = Graphics.FromImage(DetailsViewPB.Image);
					Document.LDocument.GetPreview(pszFileName,ref graphic,new Rectangle(0,0,DetailsViewPB.Image.Width,DetailsViewPB.Image.Height));
					graphic.Dispose();
				}
				else if( Array.IndexOf( SUPPORTED.Split(','), System.IO.Path.GetExtension(pszFileName).ToLower() ) != -1 )
				{
					// The stream and the source bitmap are disposed when this block exits. The
					// thumbnail is a separate image, so it stays valid.
					using( System.IO.FileStream st = new System.IO.FileStream( pszFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read ) )
					using( Bitmap b = new Bitmap(st) )
					{
						// c'est un thumbnail ...
						float ratioi = (float)b.Size.Width/(float)b.Size.Height;
						float ratioo = (float)DetailsViewPB.Width / (float)DetailsViewPB.Height;
						int widthnew,heightnew;
					
						// The image is fitted on its relatively longer side. For a 200x150 box
						// (ratio 1.33), an 800x400 image (ratio 2) becomes 200x100. A 300x600
						// image (ratio 0.5) becomes 75x150.
						if( ratioi>ratioo )
						{
							widthnew = DetailsViewPB.Width;
							heightnew = (int)( DetailsViewPB.Width / ratioi );
						}
						else
						{
							heightnew = DetailsViewPB.Height;
							widthnew = (int)( DetailsViewPB.Height * ratioi );
						}

						DetailsViewPB.Image = b.GetThumbnailImage(widthnew,heightnew,null,IntPtr.Zero);
					}
				}
				// Returns false for an extension that is neither .pen nor in SUPPORTED, and for
				// any exception.
				return DetailsViewPB.Image!=null;
			}
			catch
			{ return false; }
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region ShellExt
		[ComRegisterFunction]
		private static void RegisterServer(string registryKey)
		{
			ShellAPI.ApproveShellExt(guidval,"Penfile Details");
		}

		[ComUnregisterFunction]
		private static void UnregisterServer(string registryKey)
		{
			ShellAPI.RemoveShellExtApprovale(guidval);
		}

		#endregion
		#region IObjectSafety
		// Not safe for untrusted script: it opens the file that it is given.
		int IObjectSafety.GetInterfaceSafetyOptions(ref Guid riid, ref uint pdwSupportedOptions, ref uint pdwEnabledOptions)
		{
			return Security.GetNoSafetyOptions(ref pdwSupportedOptions, ref pdwEnabledOptions);
		}

		int IObjectSafety.SetInterfaceSafetyOptions(ref Guid riid, uint dwOptionSetMask, uint dwEnabledOptions)
		{
			return Security.RefuseSafetyOptions(dwOptionSetMask, dwEnabledOptions);
		}

		#endregion


		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Details));
			this.DetailsViewPB = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// DetailsViewPB
			// 
			this.DetailsViewPB.AccessibleDescription = ((string)(resources.GetObject("DetailsViewPB.AccessibleDescription")));
			this.DetailsViewPB.AccessibleName = ((string)(resources.GetObject("DetailsViewPB.AccessibleName")));
			this.DetailsViewPB.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("DetailsViewPB.Anchor")));
			this.DetailsViewPB.BackColor = System.Drawing.Color.Transparent;
			this.DetailsViewPB.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("DetailsViewPB.BackgroundImage")));
			this.DetailsViewPB.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("DetailsViewPB.Dock")));
			this.DetailsViewPB.Enabled = ((bool)(resources.GetObject("DetailsViewPB.Enabled")));
			this.DetailsViewPB.Font = ((System.Drawing.Font)(resources.GetObject("DetailsViewPB.Font")));
			this.DetailsViewPB.Image = ((System.Drawing.Image)(resources.GetObject("DetailsViewPB.Image")));
			this.DetailsViewPB.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("DetailsViewPB.ImeMode")));
			this.DetailsViewPB.Location = ((System.Drawing.Point)(resources.GetObject("DetailsViewPB.Location")));
			this.DetailsViewPB.Name = "DetailsViewPB";
			this.DetailsViewPB.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("DetailsViewPB.RightToLeft")));
			this.DetailsViewPB.Size = ((System.Drawing.Size)(resources.GetObject("DetailsViewPB.Size")));
			this.DetailsViewPB.SizeMode = ((System.Windows.Forms.PictureBoxSizeMode)(resources.GetObject("DetailsViewPB.SizeMode")));
			this.DetailsViewPB.TabIndex = ((int)(resources.GetObject("DetailsViewPB.TabIndex")));
			this.DetailsViewPB.TabStop = false;
			this.DetailsViewPB.Text = resources.GetString("DetailsViewPB.Text");
			this.DetailsViewPB.Visible = ((bool)(resources.GetObject("DetailsViewPB.Visible")));
			// 
			// Details
			// 
			this.AccessibleDescription = ((string)(resources.GetObject("$this.AccessibleDescription")));
			this.AccessibleName = ((string)(resources.GetObject("$this.AccessibleName")));
			this.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("$this.Anchor")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackColor = System.Drawing.Color.LightSteelBlue;
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.DetailsViewPB});
			this.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("$this.Dock")));
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.Name = "Details";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.Size = ((System.Drawing.Size)(resources.GetObject("$this.Size")));
			this.TabIndex = ((int)(resources.GetObject("$this.TabIndex")));
			this.Visible = ((bool)(resources.GetObject("$this.Visible")));
			this.ResumeLayout(false);

		}
		#endregion

		public void SetBackground( int Red, int Green, int Blue )
		{
			// Color.FromArgb throws if a component lies outside the range 0 to 255.
			this.BackColor = Color.FromArgb( Red, Green, Blue );
		}


	}
}
