/*
 * The main window for editing a tower in a display control and simulating it. Menus load edit
 * environments (.xgr) and towers (.xtw) as XML and save towers; a tower file stores only the file
 * name of its environment, so the two must share a folder. The open dialogs' FileName properties
 * double as the remembered current paths. Starting a simulation snapshots the tower into an XML
 * string, a timer then steps the display until its time budget runs out, and stopping restores the
 * snapshot, so the edited tower comes back unchanged. A small coredll interop layer opens a web
 * page through ShellExecuteEx.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Resources;

namespace Babel
{
	public class BabelForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Sequential layout lets this class marshal as the native structure; cbSize 60 is 15
		/// fields of 4 bytes each, which holds when pointers are 32-bit.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal sealed class SHELLEXECUTEEX 
		{
			public UInt32 cbSize = 60;
			public UInt32 fMask = 0;
			public IntPtr hwnd = IntPtr.Zero;
			public IntPtr lpVerb = IntPtr.Zero;
			public IntPtr lpFile = IntPtr.Zero;
			public IntPtr lpParameters = IntPtr.Zero;
			public IntPtr lpDirectory = IntPtr.Zero;
			public Int32 nShow = 0;
			public IntPtr hInstApp = IntPtr.Zero;
			public IntPtr lpIDList = IntPtr.Zero;
			public IntPtr lpClass = IntPtr.Zero;
			public IntPtr hkeyClass = IntPtr.Zero;
			public UInt32 dwHotKey = 0;
			public IntPtr hIcon = IntPtr.Zero;
			public IntPtr hProcess = IntPtr.Zero;
		}



		/// <summary>
		/// Flags for LocalAlloc; LPTR is 0x0040 because LMEM_FIXED is zero.
		/// </summary>
		public enum MemoryAllocFlags : uint 
		{
			LMEM_FIXED = 0x0000,
			LMEM_ZEROINIT = 0x0040,
			LPTR = LMEM_FIXED | LMEM_ZEROINIT
		}

		/// <summary>
		/// SetLastError lets WinAPIException read the failing call's error code through
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("coredll", EntryPoint="LocalFree", SetLastError=true)]
		internal static extern IntPtr LocalFreeCE(IntPtr hMem);
		[DllImport("coredll", EntryPoint="ShellExecuteEx", SetLastError=true)]
		internal static extern Int32 ShellExecuteExCE(SHELLEXECUTEEX ex);
		[DllImport("coredll", EntryPoint="LocalAlloc", SetLastError=true)]
		internal static extern IntPtr LocalAllocCE(
			uint uFlags, uint uBytes);



		/// <summary>
		/// The one-string constructor captures the last Win32 error when it runs, so it must be
		/// built right after the failing call and before any other interop call.
		/// </summary>
		public class WinAPIException : System.Exception
		{
			private Int32 win32Error;

			public WinAPIException(string Message) : base(Message)
			{
				win32Error = Marshal.GetLastWin32Error();
			}

			public WinAPIException(Exception ex) : base(ex.Message)
			{
				win32Error = 0;
			}

			public WinAPIException(string Message, Int32 ErrorCode) : base(Message)
			{
				win32Error = ErrorCode;
			}

			public int Win32Error
			{
				get	{ return win32Error; }
			}
		}

		private System.Windows.Forms.SaveFileDialog saveTowerFileDialog;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuItemFile;
		private System.Windows.Forms.MenuItem menuItemOpenEditEnvironment;
		private System.Windows.Forms.MenuItem menuItemNewTower;
		private System.Windows.Forms.MenuItem menuItemOpenTower;
		private System.Windows.Forms.MenuItem menuItemSave;
		private System.Windows.Forms.MenuItem menuItemSaveAs;
		private System.Windows.Forms.MenuItem menuItemQuit;
		private System.Windows.Forms.MenuItem menuItemSimulate;
		private System.Windows.Forms.MenuItem menuItemUltraFast;
		private System.Windows.Forms.MenuItem menuItemFast;
		private System.Windows.Forms.MenuItem menuItemNormal;
		private System.Windows.Forms.MenuItem menuItemSlow;
		private System.Windows.Forms.MenuItem menuItemPause;
		private System.Windows.Forms.MenuItem menuItemStop;
		private System.Windows.Forms.OpenFileDialog openTowerFileDialog;
		private System.Windows.Forms.SaveFileDialog saveEditEnvironmentFileDialog;
		private System.Windows.Forms.OpenFileDialog openEditEnvironmentFileDialog;
		private System.Windows.Forms.Timer timerMain;
		private System.Windows.Forms.MenuItem menuItemMaterials;
		private System.Windows.Forms.MenuItem menuItemMore;
		private System.Windows.Forms.MenuItem menuItemBabelWeb;
		private System.Windows.Forms.MenuItem menuItemAbout;
		private System.Windows.Forms.MenuItem menuItemUndo;
	
		/// <summary>
		/// Paused keeps the running tower and disables the timer; Stopped means the snapshot has
		/// been restored.
		/// </summary>
		protected enum SimulationSpeed
		{
			UltraFast,
			Fast,
			Normal,
			Slow,
			Paused,
			Stopped
		}
		
		/// <summary>
		/// Time budget given to SimulationTimeLeft whenever a run starts from Stopped; resuming
		/// from Paused or changing speed keeps what is left.
		/// </summary>
		protected const float simulationMax = 150;

		private BabelDisplay BabelDisplay = new BabelDisplay();
		/// <summary>
		/// XML snapshot of the tower taken by SaveState when a run starts; RestoreState rebuilds
		/// the tower from it.
		/// </summary>
		protected string SavedState;
		protected SimulationSpeed Speed = SimulationSpeed.Stopped;

		/// <summary>
		/// Param is the first command-line argument or empty; only .xtw and .xgr extensions,
		/// compared case-insensitively, trigger a load, and anything else starts with an empty
		/// tower.
		/// </summary>
		public BabelForm(string Param)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			BabelDisplay.Bounds = ClientRectangle;
			BabelDisplay.Tower = new BabelTower();
			BabelDisplay.EditEnvironment = new EditEnvironment(true);
			this.BabelDisplay.BackColor = Color.Navy;
			this.BabelDisplay.FullSize = this.ClientRectangle.Size;
			this.BabelDisplay.DesignGridSize = 20;
			this.BabelDisplay.Zoom = 0.5f;
			Controls.Add(BabelDisplay);
			if (Param != "") 
			{
				if (System.IO.Path.GetExtension(Param).ToUpper() == ".XTW") 
				{
					OpenTower(Param);
				} 
				else if (System.IO.Path.GetExtension(Param).ToUpper() == ".XGR") 
				{
					OpenEnvironment(Param);
				}
			}
		}

		protected override void Dispose( bool disposing )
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
			ResourceManager resources = new ResourceManager(typeof(BabelForm));
			this.saveTowerFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuItemFile = new System.Windows.Forms.MenuItem();
			this.menuItemOpenEditEnvironment = new System.Windows.Forms.MenuItem();
			this.menuItemNewTower = new System.Windows.Forms.MenuItem();
			this.menuItemOpenTower = new System.Windows.Forms.MenuItem();
			this.menuItemSave = new System.Windows.Forms.MenuItem();
			this.menuItemSaveAs = new System.Windows.Forms.MenuItem();
			this.menuItemQuit = new System.Windows.Forms.MenuItem();
			this.menuItemSimulate = new System.Windows.Forms.MenuItem();
			this.menuItemUltraFast = new System.Windows.Forms.MenuItem();
			this.menuItemFast = new System.Windows.Forms.MenuItem();
			this.menuItemNormal = new System.Windows.Forms.MenuItem();
			this.menuItemSlow = new System.Windows.Forms.MenuItem();
			this.menuItemPause = new System.Windows.Forms.MenuItem();
			this.menuItemStop = new System.Windows.Forms.MenuItem();
			this.menuItemMaterials = new System.Windows.Forms.MenuItem();
			this.openTowerFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveEditEnvironmentFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.openEditEnvironmentFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.timerMain = new System.Windows.Forms.Timer();
			this.menuItemMore = new System.Windows.Forms.MenuItem();
			this.menuItemBabelWeb = new System.Windows.Forms.MenuItem();
			this.menuItemAbout = new System.Windows.Forms.MenuItem();
			this.menuItemUndo = new System.Windows.Forms.MenuItem();
			this.saveTowerFileDialog.Filter = "Tower files (*.xtw)|*.xtw|All files(*.*)|*.*";
			this.mainMenu.MenuItems.Add(this.menuItemFile);
			this.mainMenu.MenuItems.Add(this.menuItemSimulate);
			this.mainMenu.MenuItems.Add(this.menuItemMore);
			this.mainMenu.MenuItems.Add(this.menuItemUndo);
			this.menuItemFile.MenuItems.Add(this.menuItemOpenEditEnvironment);
			this.menuItemFile.MenuItems.Add(this.menuItemNewTower);
			this.menuItemFile.MenuItems.Add(this.menuItemOpenTower);
			this.menuItemFile.MenuItems.Add(this.menuItemSave);
			this.menuItemFile.MenuItems.Add(this.menuItemSaveAs);
			this.menuItemFile.MenuItems.Add(this.menuItemQuit);
			this.menuItemFile.Text = "&File";
			this.menuItemOpenEditEnvironment.Text = "Open &Edit Environment...";
			this.menuItemOpenEditEnvironment.Click += new System.EventHandler(this.menuItemOpenEditEnvironment_Click);
			this.menuItemNewTower.Text = "&New Tower";
			this.menuItemNewTower.Click += new System.EventHandler(this.menuItemNewTower_Click);
			this.menuItemOpenTower.Text = "&Open Tower...";
			this.menuItemOpenTower.Click += new System.EventHandler(this.menuItemOpenTower_Click);
			this.menuItemSave.Text = "&Save Tower";
			this.menuItemSave.Click += new System.EventHandler(this.menuItemSave_Click);
			this.menuItemSaveAs.Text = "Save Tower &As...";
			this.menuItemSaveAs.Click += new System.EventHandler(this.menuItemSaveAs_Click);
			this.menuItemQuit.Text = "&Quit";
			this.menuItemQuit.Click += new System.EventHandler(this.menuItemQuit_Click);
			this.menuItemSimulate.MenuItems.Add(this.menuItemUltraFast);
			this.menuItemSimulate.MenuItems.Add(this.menuItemFast);
			this.menuItemSimulate.MenuItems.Add(this.menuItemNormal);
			this.menuItemSimulate.MenuItems.Add(this.menuItemSlow);
			this.menuItemSimulate.MenuItems.Add(this.menuItemPause);
			this.menuItemSimulate.MenuItems.Add(this.menuItemStop);
			this.menuItemSimulate.MenuItems.Add(this.menuItemMaterials);
			this.menuItemSimulate.Text = "&Simulate";
			this.menuItemUltraFast.Text = "&Ultra fast";
			this.menuItemUltraFast.Click += new System.EventHandler(this.menuItemSimulate_Click);
			this.menuItemFast.Text = "&Fast";
			this.menuItemFast.Click += new System.EventHandler(this.menuItemSimulate_Click);
			this.menuItemNormal.Text = "&Normal";
			this.menuItemNormal.Click += new System.EventHandler(this.menuItemSimulate_Click);
			this.menuItemSlow.Text = "&Slow";
			this.menuItemSlow.Click += new System.EventHandler(this.menuItemSimulate_Click);
			this.menuItemPause.Text = "&Pause";
			this.menuItemPause.Click += new System.EventHandler(this.menuItemSimulate_Click);
			this.menuItemStop.Text = "S&top";
			this.menuItemStop.Click += new System.EventHandler(this.menuItemSimulate_Click);
			this.menuItemMaterials.Text = "Show &Materials";
			this.menuItemMaterials.Click += new System.EventHandler(this.menuItemMaterials_Click);
			this.openTowerFileDialog.Filter = "Tower files (*.xtw)|*.xtw|All files(*.*)|*.*";
			this.saveEditEnvironmentFileDialog.Filter = "EditEnvironment files(*.xgr)|*.xgr|All files(*.*)|*.*";
			this.openEditEnvironmentFileDialog.Filter = "EditEnvironment files(*.xgr)|*.xgr|All files(*.*)|*.*";
			this.timerMain.Interval = 200;
			this.timerMain.Tick += new System.EventHandler(this.timerMain_Tick);
			this.menuItemMore.MenuItems.Add(this.menuItemBabelWeb);
			this.menuItemMore.MenuItems.Add(this.menuItemAbout);
			this.menuItemMore.Text = "More";
			this.menuItemBabelWeb.Text = "Babel Web!!!";
			this.menuItemBabelWeb.Click += new System.EventHandler(this.menuItemBabelWeb_Click);
			this.menuItemAbout.Text = "&About";
			this.menuItemAbout.Click += new System.EventHandler(this.menuItemAbout_Click);
			this.menuItemUndo.Text = "Undo";
			this.menuItemUndo.Click += new System.EventHandler(this.menuItemUndo_Click);
			this.ClientSize = new System.Drawing.Size(240, 293);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Menu = mainMenu;
			this.MinimizeBox = false;
			this.Text = "The Tower of Babel";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.BabelForm_Closing);
		}
		#endregion

	
		private void menuItemQuit_Click(object sender, System.EventArgs e)
		{
			StopSim();
			Close();
		}

		/// <summary>
		/// The environment is only replaced if Deserialize returns, so a failed load keeps the
		/// previous one. A successful load clears the tower and its paths, because the old tower
		/// was built against the old environment.
		/// </summary>
		private void OpenEnvironment(string EnvironmentPath) 
		{
			System.IO.Stream EnvironmentStream = null;
			try 
			{
				EnvironmentStream = new System.IO.FileStream(EnvironmentPath, System.IO.FileMode.Open,System.IO.FileAccess.Read);
				XmlTextReader XmlReader = new XmlTextReader(EnvironmentStream);
				// With no resolver, no external resources are fetched while reading the XML.
				XmlReader.XmlResolver = null;
				this.BabelDisplay.EditEnvironment = EditEnvironment.Deserialize(XmlReader);
				// Remembering the path lets SaveTower write this environment's file name into the
				// next tower file.
				openEditEnvironmentFileDialog.FileName = EnvironmentPath;
				EnvironmentStream.Close();
				openTowerFileDialog.FileName = "";
				saveTowerFileDialog.FileName = "";
				this.BabelDisplay.Clear();
				this.BabelDisplay.Refresh();
			} 
			catch(Exception ex) 
			{
				if (EnvironmentStream != null) 
				{
					EnvironmentStream.Close();
				}
				MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK, MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
			}
		}

		private void menuItemOpenEditEnvironment_Click(object sender, System.EventArgs e)
		{
			StopSim();
			if (openEditEnvironmentFileDialog.ShowDialog() == DialogResult.OK)
			{
				OpenEnvironment(openEditEnvironmentFileDialog.FileName);
			}
		}

		/// <summary>
		/// Creates or truncates the chosen file and writes the environment as ASCII-encoded XML.
		/// </summary>
		private void menuItemSaveEditEnvironment_Click(object sender, System.EventArgs e)
		{
			StopSim();
			if (saveEditEnvironmentFileDialog.ShowDialog() == DialogResult.OK)
			{
				Stream EnvironmentStream = new System.IO.FileStream(saveEditEnvironmentFileDialog.FileName, System.IO.FileMode.Create,System.IO.FileAccess.Write);
				XmlTextWriter XmlWriter = new XmlTextWriter(EnvironmentStream,Encoding.ASCII);
				XmlWriter.WriteStartDocument();
				this.BabelDisplay.EditEnvironment.Serialize(XmlWriter);
				XmlWriter.WriteEndDocument();
				XmlWriter.Close();
			}
		}

		/// <summary>
		/// The No button is the default, so a careless tap keeps the tower. Max height is
		/// recomputed after clearing so the display reflects the empty tower.
		/// </summary>
		private void menuItemNewTower_Click(object sender, System.EventArgs e)
		{
			StopSim();
			if (MessageBox.Show("Do you want to erase this tower?","Warning",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				openTowerFileDialog.FileName = "";
				saveTowerFileDialog.FileName = "";
				this.BabelDisplay.Clear();
				this.BabelDisplay.CalculateMaxHeight();
				this.BabelDisplay.Refresh();
			}
		}

		/// <summary>
		/// Expects a root element whose first child holds the environment file name, followed by
		/// the tower content. A non-empty name is resolved against the tower's folder and loaded
		/// before the tower, so the tower is read with that environment; an empty name keeps the
		/// current environment.
		/// </summary>
		private void OpenTower(string TowerPath)
		{
			System.IO.Stream TowerStream = null;
			Stream EnvironmentStream = null;
			try 
			{
				TowerStream = new System.IO.FileStream(TowerPath, System.IO.FileMode.Open,System.IO.FileAccess.Read);
				XmlTextReader XmlReader = new XmlTextReader(TowerStream);
				XmlReader.XmlResolver = null;
				// ReadStartElement moves past the declaration and the root start tag, leaving the
				// reader on the environment element, which ReadElementString consumes.
				XmlReader.ReadStartElement();
				string EnvironmentFileName = XmlReader.ReadElementString();
				if (EnvironmentFileName != "") 
				{
					EnvironmentFileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(TowerPath),EnvironmentFileName);
					if (System.IO.File.Exists(EnvironmentFileName)) 
					{
						EnvironmentStream = new System.IO.FileStream(EnvironmentFileName, System.IO.FileMode.Open,System.IO.FileAccess.Read);
						XmlTextReader EnvironmentXmlReader = new XmlTextReader(EnvironmentStream);
						EnvironmentXmlReader.XmlResolver = null;
						this.BabelDisplay.EditEnvironment = EditEnvironment.Deserialize(EnvironmentXmlReader);
						openEditEnvironmentFileDialog.FileName = EnvironmentFileName;
						EnvironmentStream.Close();
					} 
					else 
					{
						MessageBox.Show("Environment not found. Environment and tower must be in the same folder.","Error",MessageBoxButtons.OK, MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
						// The tower shown is not this file's, so a later Save asks where to write.
						openTowerFileDialog.FileName = "";
						TowerStream.Close();
						return;
					}
				}
				this.BabelDisplay.Tower = BabelTower.Deserialize(XmlReader,this.BabelDisplay.EditEnvironment);
			} 
			catch (TooManyConnectorsUsed ex) 
			{
				MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK, MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
				openTowerFileDialog.FileName = "";
			}
			catch(Exception ex) 
			{
				MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK, MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
				openTowerFileDialog.FileName = "";
			}
			// Reached after success and after a caught error; the missing-environment branch
			// closes its own stream and returns before this.
			if (TowerStream != null) 
			{
				TowerStream.Close();
			}
			// The environment stream is still open here only when reading it failed.
			if (EnvironmentStream != null) 
			{
				EnvironmentStream.Close();
			}
			this.BabelDisplay.Refresh();
		}

		private void menuItemOpenTower_Click(object sender, System.EventArgs e)
		{
			StopSim();
			if (openTowerFileDialog.ShowDialog() == DialogResult.OK)
			{
				OpenTower(openTowerFileDialog.FileName);
			}
		}

		/// <summary>
		/// The caller hands over the stream and it is closed on both paths. Output is a standalone
		/// document whose Tower root holds the environment's bare file name and then the tower
		/// content, matching what OpenTower reads.
		/// </summary>
		protected void SaveTower(System.IO.Stream Stream) 
		{
			try 
			{
				XmlTextWriter XmlWriter = new XmlTextWriter(Stream,Encoding.ASCII);
				XmlWriter.WriteStartDocument(true);
				XmlWriter.WriteStartElement("Tower");
				// An empty name here makes OpenTower keep whatever environment is current when the
				// file is loaded.
				XmlWriter.WriteElementString("Environment",System.IO.Path.GetFileName(openEditEnvironmentFileDialog.FileName));
				this.BabelDisplay.Tower.Serialize(XmlWriter,this.BabelDisplay.EditEnvironment);
				XmlWriter.WriteEndElement();
				XmlWriter.WriteEndDocument();
				XmlWriter.Flush();
				Stream.Close();
			}
			catch(Exception ex) 
			{
				Stream.Close();
				MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK, MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// Reuses the last opened or saved tower path; with none, Save As picks one.
		/// </summary>
		private void menuItemSave_Click(object sender, System.EventArgs e)
		{
			StopSim();
			if (openTowerFileDialog.FileName != null && openTowerFileDialog.FileName != "") 
			{
				SaveTower(new System.IO.FileStream(openTowerFileDialog.FileName, System.IO.FileMode.Create,System.IO.FileAccess.Write));
			}
			else 
			{
				menuItemSaveAs_Click(sender, e);
			}
		}

		private void menuItemSaveAs_Click(object sender, System.EventArgs e)
		{
			StopSim();
			if (saveTowerFileDialog.ShowDialog() == DialogResult.OK)
			{
				SaveTower(new System.IO.FileStream(saveTowerFileDialog.FileName, System.IO.FileMode.Create,System.IO.FileAccess.Write));
				// Later Saves go to the file saved as.
				openTowerFileDialog.FileName = saveTowerFileDialog.FileName;
			}
		}

		private void menuItemMaterials_Click(object sender, System.EventArgs e)
		{
			menuItemMaterials.Checked = !menuItemMaterials.Checked;
			this.BabelDisplay.ShowMaterials = menuItemMaterials.Checked;
		}

		private void menuItemButtonZoom_Click(object sender, System.EventArgs e)
		{
			
		}

		/// <summary>
		/// MaxHeight is read before StopSim, because stopping restores the snapshot and refreshes
		/// the display. After StopSim, Speed is Stopped and the switch below does nothing. Faster
		/// speeds pass a larger second argument and also tick more often: Ultra fast passes 80
		/// every 150 ms, Slow 12 every 300 ms.
		/// </summary>
		private void timerMain_Tick(object sender, System.EventArgs e)
		{
			if (BabelDisplay.SimulationTimeLeft <= 0) 
			{
				double result = this.BabelDisplay.MaxHeight;
				StopSim();
				MessageBox.Show(string.Format("Tower height {0:0.00}.",result),"Simulation result",MessageBoxButtons.OK, MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);
			}
			switch (Speed) 
			{
				case SimulationSpeed.UltraFast:
					BabelDisplay.Step(0.05f,80);
					break;
				case SimulationSpeed.Fast:
					BabelDisplay.Step(0.05f,40);
					break;
				case SimulationSpeed.Normal:
					BabelDisplay.Step(0.05f,20);
					break;
				case SimulationSpeed.Slow:
					BabelDisplay.Step(0.05f,12);
					break;
			}
		}

		/// <summary>
		/// Does nothing when already stopped, so it can be called before any file or menu action
		/// without needing a snapshot.
		/// </summary>
		protected void StopSim() 
		{
			if (Speed != SimulationSpeed.Stopped) 
			{
				this.Speed = SimulationSpeed.Stopped;
				this.RestoreState();
				this.BabelDisplay.Simulating = false;
				this.timerMain.Enabled = false;
			}
		}

		/// <summary>
		/// From Stopped a tower without connectors does not start. Otherwise the tower is
		/// snapshotted and at once rebuilt from that snapshot, so the simulated tower is a fresh
		/// copy identical to what StopSim will restore, and the time budget is reset. Pause leaves
		/// the interval unchanged and only disables the timer.
		/// </summary>
		protected void ChangeSpeed(SimulationSpeed NewSpeed) 
		{
			if (Speed == SimulationSpeed.Stopped) 
			{
				if (BabelDisplay.Tower.Connectors.Count == 0) 
				{
					return;
				}
				this.SaveState();
				this.RestoreState();
				BabelDisplay.SimulationTimeLeft = simulationMax;
			}
			Speed = NewSpeed;
			this.BabelDisplay.Simulating = true;
			switch (NewSpeed) 
			{
				case SimulationSpeed.UltraFast:
					this.timerMain.Interval = 150;
					break;
				case SimulationSpeed.Fast:
					this.timerMain.Interval = 100;
					break;
				case SimulationSpeed.Normal:
					this.timerMain.Interval = 200;
					break;
				case SimulationSpeed.Slow:
					this.timerMain.Interval = 300;
					break;
			}
			this.timerMain.Enabled = (NewSpeed != SimulationSpeed.Paused);
		}

		/// <summary>
		/// Dispatches on the menu text, so each case must match the text set in
		/// InitializeComponent, ampersand included.
		/// </summary>
		private void menuItemSimulate_Click(object sender, System.EventArgs e)
		{
			switch (((MenuItem) sender).Text) 
			{
				case "&Ultra fast":
					this.ChangeSpeed(SimulationSpeed.UltraFast);
					break;
				case "&Fast":
					this.ChangeSpeed(SimulationSpeed.Fast);
					break;
				case "&Normal":
					this.ChangeSpeed(SimulationSpeed.Normal);
					break;
				case "&Slow":
					this.ChangeSpeed(SimulationSpeed.Slow);
					break;
				case "&Pause":
					this.ChangeSpeed(SimulationSpeed.Paused);
					break;
				case "S&top":
					this.StopSim();
					break;
			}
		}

		/// <summary>
		/// SavedState is only written here, and RestoreState is only reached after a call from
		/// ChangeSpeed, so it is never null when read.
		/// </summary>
		protected void SaveState() 
		{
			StringBuilder Builder = new StringBuilder();
			StringWriter SW = new StringWriter(Builder);
			XmlTextWriter Writer = new XmlTextWriter(SW);
			Writer.WriteStartDocument();
			this.BabelDisplay.Tower.Serialize(Writer,this.BabelDisplay.EditEnvironment);
			Writer.WriteEndDocument();
			
			SavedState = Builder.ToString();
		}

		/// <summary>
		/// The environment is reset before rebuilding the tower from it; Read moves past the XML
		/// declaration so Deserialize starts at the tower content.
		/// </summary>
		protected void RestoreState() 
		{
			StringReader SR = new StringReader(SavedState);
			XmlTextReader Reader = new XmlTextReader(SR);
			this.BabelDisplay.EditEnvironment.Reset();
			Reader.Read();
			this.BabelDisplay.Tower = BabelTower.Deserialize(Reader,this.BabelDisplay.EditEnvironment);
			this.BabelDisplay.Refresh();
		}

		/// <summary>
		/// Asks only when the tower has connection points. Cancel keeps the window open; Yes saves,
		/// and if Save As is then dismissed the window still closes without saving.
		/// </summary>
		private void BabelForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			StopSim();
			if (this.BabelDisplay.Tower.ConnectionPoints.Count > 0) 
			{
				switch (MessageBox.Show("Save tower?","Save",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question)) 
				{
					case DialogResult.Yes:
						menuItemSave_Click(sender, EventArgs.Empty);
						break;
					case DialogResult.No:
						break;
					case DialogResult.Cancel:
						e.Cancel = true;
						break;
				}
			}
		}

		/// <summary>
		/// Shown modally; the main form waits until it closes.
		/// </summary>
		private void menuItemAbout_Click(object sender, System.EventArgs e)
		{
			AboutForm About = new AboutForm();
			About.ShowDialog();
		}

		private void menuItemUndo_Click(object sender, System.EventArgs e)
		{
			this.BabelDisplay.Undo();
		}

		/// <summary>
		/// Refuses to start after a fixed expiry date; otherwise the first argument, if any, is
		/// passed on as a file to open.
		/// </summary>
		public static void Main(string[] Args) 
		{
			if (DateTime.Now > new DateTime(2004, 02, 28))
			{
				System.Windows.Forms.MessageBox.Show("BETA version period(2004.2.28) expired", "BETA");
				return;
			}
			string param = Args.Length == 0 ? "" : Args[0];
			Application.Run(new BabelForm(param));
		}

		/// <summary>
		/// Converts a null handle from the native call into a WinAPIException carrying the Win32
		/// error code.
		/// </summary>
		public static IntPtr LocalAlloc(MemoryAllocFlags uFlags, uint uBytes)
		{
			IntPtr returned = LocalAllocCE(
				(uint)uFlags, uBytes);
			if (returned == IntPtr.Zero)
				throw new WinAPIException("Allocation Failed");
			return returned;
		}

		/// <summary>
		/// Copies both strings into zero-filled native memory as UTF-16 with a two-byte terminator.
		/// For "abc", Size is 3*2+2 = 8: six bytes are copied and the zeroed last two end the
		/// string. Both buffers are freed in finally even when the call fails, and the structure's
		/// hProcess field is returned.
		/// </summary>
		public static IntPtr ShellExecute(string FileName, string Parameters) 
		{
			int Size;
			SHELLEXECUTEEX ex = new SHELLEXECUTEEX();
			Size = FileName.Length * 2 + 2;
			IntPtr File = LocalAlloc(MemoryAllocFlags.LMEM_ZEROINIT, (uint) Size);
			Marshal.Copy(Encoding.Unicode.GetBytes(FileName), 0, File, Size - 2);
			Size = Parameters.Length * 2 + 2;
			IntPtr Parameter = LocalAlloc(MemoryAllocFlags.LMEM_ZEROINIT, (uint) Size);
			Marshal.Copy(Encoding.Unicode.GetBytes(Parameters), 0, Parameter, Size - 2);
			ex.lpFile = File;
			ex.lpParameters = Parameter;
			try 
			{
				if (ShellExecuteExCE(ex) == 0) throw new WinAPIException("Cannot Execute File");
			}
			finally 
			{
				LocalFreeCE(File);
				LocalFreeCE(Parameter);
			}
			return ex.hProcess;
		}

		/// <summary>
		/// Asks the shell to open the web address with its default handler.
		/// </summary>
		private void menuItemBabelWeb_Click(object sender, EventArgs e)
		{
			ShellExecute("http://towergame.example/Babel.aspx","");
		}
	}
}
