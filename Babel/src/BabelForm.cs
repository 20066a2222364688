/*
 * Hosts a tower editor and simulator around a BabelDisplay, and wires the menu items and toolbar
 * buttons to file handling, zoom, undo and a timer-driven simulation. Towers are saved as XML: a
 * Tower root holds the environment's file name, then the tower body. Environments are separate XML
 * files. The dialogs' FileName properties also hold state. The open-tower name is the current save
 * path, and the open-environment name is the environment written into each tower. ChangeSpeed
 * snapshots the tower into SavedState, timer ticks step the display until its time budget runs
 * out, and StopSim reloads the snapshot. Toolbar buttons forward to menu items through
 * PerformClick, so each action has a single handler.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using Babel;

namespace Babel
{
	public class BabelForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuItemFile;
		private System.Windows.Forms.MenuItem menuItemSave;
		private System.Windows.Forms.MenuItem menuItemSaveAs;
		private System.Windows.Forms.MenuItem menuItemQuit;
		private System.Windows.Forms.MenuItem menuItemAbout;
		private BabelDisplay BabelDisplay;
		private System.Windows.Forms.MenuItem menuItemOpenTower;
		private System.Windows.Forms.MenuItem menuItemOpenEditEnvironment;
		private System.Windows.Forms.OpenFileDialog openEditEnvironmentFileDialog;
		private System.Windows.Forms.MenuItem menuItemSaveEditEnvironment;
		private System.Windows.Forms.SaveFileDialog saveEditEnvironmentFileDialog;
		private System.Windows.Forms.MenuItem menuItemView;
		private System.Windows.Forms.MenuItem menuItemMaterials;
		private System.Windows.Forms.MenuItem menuItemSimulate;
		private System.Windows.Forms.MenuItem menuItemFast;
		private System.Windows.Forms.MenuItem menuItemNormal;
		private System.Windows.Forms.MenuItem menuItemSlow;
		private System.Windows.Forms.MenuItem menuItemPause;
		private System.Windows.Forms.MenuItem menuItemStop;
		private System.Windows.Forms.MenuItem menuItemZoom;
		private System.Windows.Forms.MenuItem menuItemZoom30;
		private System.Windows.Forms.MenuItem menuItemZoom50;
		private System.Windows.Forms.MenuItem menuItemZoom100;
		private System.Windows.Forms.MenuItem menuItemZoom150;
		private System.Windows.Forms.MenuItem menuItemZoom200;
		private System.Windows.Forms.Timer timerMain;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.SaveFileDialog saveTowerFileDialog;
		private System.Windows.Forms.OpenFileDialog openTowerFileDialog;
		private System.Windows.Forms.MenuItem menuItemNewTower;
		private System.Windows.Forms.MenuItem menuItemUltraFast;
		private System.Windows.Forms.MenuItem menuItemUpload;
		private System.Windows.Forms.MenuItem menuItemBabelWeb;
		private System.Windows.Forms.ImageList imageListIcons;
		private System.Windows.Forms.ToolBar toolBar;
		private System.Windows.Forms.ToolBarButton toolBarButtonOpenEditEnvironment;
		private System.Windows.Forms.ToolBarButton toolBarButtonOpenTower;
		private System.Windows.Forms.ToolBarButton toolBarButtonSaveTower;
		private System.Windows.Forms.ToolBarButton toolBarButtonNewTower;
		private System.Windows.Forms.ToolBarButton toolBarButtonShowMaterials;
		private System.Windows.Forms.ToolBarButton toolBarButtonSepearator;
		private System.Windows.Forms.ToolBarButton toolBarButtonZoom;
		private System.Windows.Forms.ToolBarButton toolBarButtonSimulate;
		private System.Windows.Forms.ToolBarButton toolBarButtonMaterials;
		private System.Windows.Forms.ToolBarButton toolBarButtonUndo;
		private System.Windows.Forms.MenuItem menuItemUndo;
		private System.Windows.Forms.MenuItem menuItemCopyMode;

		/// <summary>
		/// Paused keeps a run alive with its snapshot and remaining time. Stopped means no run is
		/// active and no snapshot is pending.
		/// </summary>
		protected enum SimulationSpeed
		{
			UltraFast,
			Fast,
			Normal,
			Slow,
			Paused,
			Stopped,
		};
	
		/// <summary>
		/// Time budget copied into SimulationTimeLeft whenever a run starts from Stopped. Ticks
		/// keep stepping until that value reaches zero or below.
		/// </summary>
		protected const float simulationMax=150.0F;

		/// <summary>
		/// Only ChangeSpeed and StopSim change this. Most file and edit handlers call StopSim
		/// first, so they act on the pre-simulation tower.
		/// </summary>
		protected SimulationSpeed Speed=SimulationSpeed.Stopped;
		/// <summary>
		/// XML snapshot written by SaveState and read by RestoreState. It is empty until the first
		/// run starts.
		/// </summary>
		private string SavedState="";

		public BabelForm(string Param)
		{
			InitializeComponent();

			// The designer code sets Tower to null, so an empty tower is assigned before anything
			// reads Tower.Connectors or ConnectionPoints.
			BabelDisplay.Tower=new BabelTower();
			BabelDisplay.Select();

			// Starts the view scrolled to the bottom of the display's scroll area.
			BabelDisplay.AutoScrollPosition=new Point(0,BabelDisplay.AutoScrollMinSize.Height);

			// The toolbar drop-downs are built from clones of the menu items, so each can belong
			// to its own menu. The clones keep the same text and Click handlers.
			MenuItem miZoom=menuItemZoom.CloneMenu();
			MenuItem[] miArrayZoom=new MenuItem[miZoom.MenuItems.Count];
			miZoom.MenuItems.CopyTo(miArrayZoom,0);
			toolBarButtonZoom.DropDownMenu=new ContextMenu(miArrayZoom);

			MenuItem miSimulate=menuItemSimulate.CloneMenu();
			MenuItem[] miArraySimulate=new MenuItem[miSimulate.MenuItems.Count];
			miSimulate.MenuItems.CopyTo(miArraySimulate,0);
			toolBarButtonSimulate.DropDownMenu=new ContextMenu(miArraySimulate);

			// The Materials button shares the display's own ContextMenu object rather than a
			// clone, and toolBar_ButtonDropDown assigns it again on each drop-down.
			toolBarButtonMaterials.DropDownMenu=BabelDisplay.ContextMenu;

			if ((Param!=null) && (Param!="")) 
			{
				// The extension is matched case-insensitively. Any other extension is ignored.
				string ParamExt=Path.GetExtension(Param).ToUpper();
				if (ParamExt==".XTW")
				{
					// A tower opened from the command line does not set
					// openTowerFileDialog.FileName, so the first Save goes through Save As.
					OpenTower(Param);
				}
				else if (ParamExt==".XGR")
				{
					OpenEnvironment(Param);
				}
			}
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		public static void Main(string[] Args)
		{
			// Only the first argument is used. With no arguments the constructor receives "" and
			// opens nothing.
			string Param=Args.Length==0 ? "" : Args[0];
			Application.Run(new BabelForm(Param));
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer-built layout. Other methods depend on these literal values: toolBar_ButtonClick
		/// switches on the button Tag strings, menuItemSimulate_Click matches the simulate captions
		/// including '&amp;', and menuItemZoom_Click parses the "NN%" zoom captions. The Save Edit
		/// Environment and Upload items are created with Visible set to false. Changing these
		/// literals without updating the matching handlers breaks the dispatch.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources=new System.Resources.ResourceManager(typeof(BabelForm));
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuItemFile = new System.Windows.Forms.MenuItem();
			this.menuItemOpenEditEnvironment = new System.Windows.Forms.MenuItem();
			this.menuItemSaveEditEnvironment = new System.Windows.Forms.MenuItem();
			this.menuItemNewTower = new System.Windows.Forms.MenuItem();
			this.menuItemOpenTower = new System.Windows.Forms.MenuItem();
			this.menuItemSave = new System.Windows.Forms.MenuItem();
			this.menuItemSaveAs = new System.Windows.Forms.MenuItem();
			this.menuItemQuit = new System.Windows.Forms.MenuItem();
			this.menuItemView = new System.Windows.Forms.MenuItem();
			this.menuItemMaterials = new System.Windows.Forms.MenuItem();
			this.menuItemZoom = new System.Windows.Forms.MenuItem();
			this.menuItemZoom30 = new System.Windows.Forms.MenuItem();
			this.menuItemZoom50 = new System.Windows.Forms.MenuItem();
			this.menuItemZoom100 = new System.Windows.Forms.MenuItem();
			this.menuItemZoom150 = new System.Windows.Forms.MenuItem();
			this.menuItemZoom200 = new System.Windows.Forms.MenuItem();
			this.menuItemUndo = new System.Windows.Forms.MenuItem();
			this.menuItemSimulate = new System.Windows.Forms.MenuItem();
			this.menuItemUltraFast = new System.Windows.Forms.MenuItem();
			this.menuItemFast = new System.Windows.Forms.MenuItem();
			this.menuItemNormal = new System.Windows.Forms.MenuItem();
			this.menuItemSlow = new System.Windows.Forms.MenuItem();
			this.menuItemPause = new System.Windows.Forms.MenuItem();
			this.menuItemStop = new System.Windows.Forms.MenuItem();
			this.menuItemUpload = new System.Windows.Forms.MenuItem();
			this.menuItemAbout = new System.Windows.Forms.MenuItem();
			this.menuItemBabelWeb = new System.Windows.Forms.MenuItem();
			this.BabelDisplay = new BabelDisplay();
			this.openEditEnvironmentFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveEditEnvironmentFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.timerMain = new System.Windows.Forms.Timer(this.components);
			this.saveTowerFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.openTowerFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.imageListIcons = new System.Windows.Forms.ImageList(this.components);
			this.toolBar = new System.Windows.Forms.ToolBar();
			this.toolBarButtonOpenEditEnvironment = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonNewTower = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonOpenTower = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonSaveTower = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonSepearator = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonUndo = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonShowMaterials = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonZoom = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonSimulate = new System.Windows.Forms.ToolBarButton();
			this.toolBarButtonMaterials = new System.Windows.Forms.ToolBarButton();
			this.menuItemCopyMode = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuItemFile,
																					 this.menuItemView,
																					 this.menuItemSimulate,
																					 this.menuItemUpload,
																					 this.menuItemAbout,
																					 this.menuItemBabelWeb});
			// 
			// menuItemFile
			// 
			this.menuItemFile.Index = 0;
			this.menuItemFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItemOpenEditEnvironment,
																						 this.menuItemSaveEditEnvironment,
																						 this.menuItemNewTower,
																						 this.menuItemOpenTower,
																						 this.menuItemSave,
																						 this.menuItemSaveAs,
																						 this.menuItemQuit});
			this.menuItemFile.Text = "&File";
			// 
			// menuItemOpenEditEnvironment
			// 
			this.menuItemOpenEditEnvironment.Index = 0;
			this.menuItemOpenEditEnvironment.Shortcut = System.Windows.Forms.Shortcut.CtrlE;
			this.menuItemOpenEditEnvironment.Text = "Open &Edit Environment...";
			this.menuItemOpenEditEnvironment.Click += new System.EventHandler(this.menuItemOpenEditEnvironment_Click);
			// 
			// menuItemSaveEditEnvironment
			// 
			this.menuItemSaveEditEnvironment.Index = 1;
			this.menuItemSaveEditEnvironment.Text = "Save Edit Environment...";
			this.menuItemSaveEditEnvironment.Visible = false;
			this.menuItemSaveEditEnvironment.Click += new System.EventHandler(this.menuItemSaveEditEnvironment_Click);
			// 
			// menuItemNewTower
			// 
			this.menuItemNewTower.Index = 2;
			this.menuItemNewTower.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
			this.menuItemNewTower.Text = "&New Tower";
			this.menuItemNewTower.Click += new System.EventHandler(this.menuItemNewTower_Click);
			// 
			// menuItemOpenTower
			// 
			this.menuItemOpenTower.Index = 3;
			this.menuItemOpenTower.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
			this.menuItemOpenTower.Text = "&Open Tower...";
			this.menuItemOpenTower.Click += new System.EventHandler(this.menuItemOpenTower_Click);
			// 
			// menuItemSave
			// 
			this.menuItemSave.Index = 4;
			this.menuItemSave.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.menuItemSave.Text = "&Save Tower";
			this.menuItemSave.Click += new System.EventHandler(this.menuItemSave_Click);
			// 
			// menuItemSaveAs
			// 
			this.menuItemSaveAs.Index = 5;
			this.menuItemSaveAs.Text = "Save Tower &As...";
			this.menuItemSaveAs.Click += new System.EventHandler(this.menuItemSaveAs_Click);
			// 
			// menuItemQuit
			// 
			this.menuItemQuit.Index = 6;
			this.menuItemQuit.Shortcut = System.Windows.Forms.Shortcut.CtrlQ;
			this.menuItemQuit.Text = "&Quit";
			this.menuItemQuit.Click += new System.EventHandler(this.menuItemQuit_Click);
			// 
			// menuItemView
			// 
			this.menuItemView.Index = 1;
			this.menuItemView.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItemMaterials,
																						 this.menuItemZoom,
																						 this.menuItemUndo,
																						 this.menuItemCopyMode});
			this.menuItemView.Text = "View&&Edit";
			// 
			// menuItemMaterials
			// 
			this.menuItemMaterials.Index = 0;
			this.menuItemMaterials.Shortcut = System.Windows.Forms.Shortcut.CtrlM;
			this.menuItemMaterials.Text = "Show &Materials";
			this.menuItemMaterials.Click += new System.EventHandler(this.menuItemMaterials_Click);
			// 
			// menuItemZoom
			// 
			this.menuItemZoom.Index = 1;
			this.menuItemZoom.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						  this.menuItemZoom30,
																						  this.menuItemZoom50,
																						  this.menuItemZoom100,
																						  this.menuItemZoom150,
																						  this.menuItemZoom200});
			this.menuItemZoom.Text = "Zoom";
			// 
			// menuItemZoom30
			// 
			this.menuItemZoom30.Index = 0;
			this.menuItemZoom30.Shortcut = System.Windows.Forms.Shortcut.Alt1;
			this.menuItemZoom30.Text = "30%";
			this.menuItemZoom30.Click += new System.EventHandler(this.menuItemZoom_Click);
			// 
			// menuItemZoom50
			// 
			this.menuItemZoom50.Index = 1;
			this.menuItemZoom50.Shortcut = System.Windows.Forms.Shortcut.Alt2;
			this.menuItemZoom50.Text = "50%";
			this.menuItemZoom50.Click += new System.EventHandler(this.menuItemZoom_Click);
			// 
			// menuItemZoom100
			// 
			this.menuItemZoom100.Checked = true;
			this.menuItemZoom100.Index = 2;
			this.menuItemZoom100.Shortcut = System.Windows.Forms.Shortcut.Alt3;
			this.menuItemZoom100.Text = "100%";
			this.menuItemZoom100.Click += new System.EventHandler(this.menuItemZoom_Click);
			// 
			// menuItemZoom150
			// 
			this.menuItemZoom150.Index = 3;
			this.menuItemZoom150.Shortcut = System.Windows.Forms.Shortcut.Alt4;
			this.menuItemZoom150.Text = "150%";
			this.menuItemZoom150.Click += new System.EventHandler(this.menuItemZoom_Click);
			// 
			// menuItemZoom200
			// 
			this.menuItemZoom200.Index = 4;
			this.menuItemZoom200.Shortcut = System.Windows.Forms.Shortcut.Alt5;
			this.menuItemZoom200.Text = "200%";
			this.menuItemZoom200.Click += new System.EventHandler(this.menuItemZoom_Click);
			// 
			// menuItemUndo
			// 
			this.menuItemUndo.Index = 2;
			this.menuItemUndo.Shortcut = System.Windows.Forms.Shortcut.CtrlZ;
			this.menuItemUndo.Text = "Undo";
			this.menuItemUndo.Click += new System.EventHandler(this.menuItemUndo_Click);
			// 
			// menuItemSimulate
			// 
			this.menuItemSimulate.Index = 2;
			this.menuItemSimulate.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							 this.menuItemUltraFast,
																							 this.menuItemFast,
																							 this.menuItemNormal,
																							 this.menuItemSlow,
																							 this.menuItemPause,
																							 this.menuItemStop});
			this.menuItemSimulate.Text = "&Simulate";
			// 
			// menuItemUltraFast
			// 
			this.menuItemUltraFast.Index = 0;
			this.menuItemUltraFast.Shortcut = System.Windows.Forms.Shortcut.Ctrl4;
			this.menuItemUltraFast.Text = "&Ultra fast";
			this.menuItemUltraFast.Click += new System.EventHandler(this.menuItemSimulate_Click);
			// 
			// menuItemFast
			// 
			this.menuItemFast.Index = 1;
			this.menuItemFast.Shortcut = System.Windows.Forms.Shortcut.Ctrl3;
			this.menuItemFast.Text = "&Fast";
			this.menuItemFast.Click += new System.EventHandler(this.menuItemSimulate_Click);
			// 
			// menuItemNormal
			// 
			this.menuItemNormal.Index = 2;
			this.menuItemNormal.Shortcut = System.Windows.Forms.Shortcut.Ctrl2;
			this.menuItemNormal.Text = "&Normal";
			this.menuItemNormal.Click += new System.EventHandler(this.menuItemSimulate_Click);
			// 
			// menuItemSlow
			// 
			this.menuItemSlow.Index = 3;
			this.menuItemSlow.Shortcut = System.Windows.Forms.Shortcut.Ctrl1;
			this.menuItemSlow.Text = "&Slow";
			this.menuItemSlow.Click += new System.EventHandler(this.menuItemSimulate_Click);
			// 
			// menuItemPause
			// 
			this.menuItemPause.Index = 4;
			this.menuItemPause.Shortcut = System.Windows.Forms.Shortcut.Ctrl0;
			this.menuItemPause.Text = "&Pause";
			this.menuItemPause.Click += new System.EventHandler(this.menuItemSimulate_Click);
			// 
			// menuItemStop
			// 
			this.menuItemStop.Index = 5;
			this.menuItemStop.Shortcut = System.Windows.Forms.Shortcut.AltBksp;
			this.menuItemStop.Text = "S&top";
			this.menuItemStop.Click += new System.EventHandler(this.menuItemSimulate_Click);
			// 
			// menuItemUpload
			// 
			this.menuItemUpload.Index = 3;
			this.menuItemUpload.Text = "Upload!";
			this.menuItemUpload.Visible = false;
			this.menuItemUpload.Click += new System.EventHandler(this.menuItemUpload_Click);
			// 
			// menuItemAbout
			// 
			this.menuItemAbout.Index = 4;
			this.menuItemAbout.Text = "&About";
			this.menuItemAbout.Click += new System.EventHandler(this.menuItemAbout_Click);
			// 
			// menuItemBabelWeb
			// 
			this.menuItemBabelWeb.Index = 5;
			this.menuItemBabelWeb.Shortcut = System.Windows.Forms.Shortcut.CtrlW;
			this.menuItemBabelWeb.Text = "Babel Web!!!";
			this.menuItemBabelWeb.Click += new System.EventHandler(this.menuItemBabelWeb_Click);
			// 
			// BabelDisplay
			// 
			this.BabelDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.BabelDisplay.AutoScroll = true;
			this.BabelDisplay.AutoScrollMinSize = new System.Drawing.Size(1000, 2000);
			this.BabelDisplay.BackColor = System.Drawing.Color.Navy;
			this.BabelDisplay.ChainEditMode = false;
			this.BabelDisplay.CopyMode = false;
			this.BabelDisplay.DesignGridSize = 20F;
			this.BabelDisplay.ForeColor = System.Drawing.Color.DarkBlue;
			this.BabelDisplay.FullSize = new System.Drawing.Size(1000, 2000);
			this.BabelDisplay.Location = new System.Drawing.Point(0, 34);
			this.BabelDisplay.Name = "BabelDisplay";
			this.BabelDisplay.PointColor = System.Drawing.Color.MediumTurquoise;
			this.BabelDisplay.ShowMaterials = false;
			this.BabelDisplay.ShowNumbers = false;
			this.BabelDisplay.Simulating = false;
			this.BabelDisplay.Size = new System.Drawing.Size(584, 232);
			this.BabelDisplay.TabIndex = 1;
			this.BabelDisplay.TabStop = false;
			this.BabelDisplay.Tower = null;
			this.BabelDisplay.Zoom = 1F;
			// 
			// openEditEnvironmentFileDialog
			// 
			this.openEditEnvironmentFileDialog.DefaultExt = "xgr";
			this.openEditEnvironmentFileDialog.Filter = "EditEnvironment files(*.xgr)|*.xgr|All files(*.*)|*.*";
			this.openEditEnvironmentFileDialog.InitialDirectory = ".";
			this.openEditEnvironmentFileDialog.Title = "Open EditEnvironment";
			// 
			// saveEditEnvironmentFileDialog
			// 
			this.saveEditEnvironmentFileDialog.DefaultExt = "xgr";
			this.saveEditEnvironmentFileDialog.Filter = "EditEnvironment files(*.xgr)|*.xgr|All files(*.*)|*.*";
			this.saveEditEnvironmentFileDialog.InitialDirectory = ".";
			this.saveEditEnvironmentFileDialog.Title = "Save EditEnvironment";
			// 
			// timerMain
			// 
			this.timerMain.Interval = 200;
			this.timerMain.Tick += new System.EventHandler(this.timerMain_Tick);
			// 
			// saveTowerFileDialog
			// 
			this.saveTowerFileDialog.Filter = "Tower files (*.xtw)|*.xtw|All files(*.*)|*.*";
			this.saveTowerFileDialog.InitialDirectory = ".";
			this.saveTowerFileDialog.Title = "Save tower";
			// 
			// openTowerFileDialog
			// 
			this.openTowerFileDialog.Filter = "Tower files (*.xtw)|*.xtw|All files(*.*)|*.*";
			this.openTowerFileDialog.InitialDirectory = ".";
			this.openTowerFileDialog.Title = "Open tower";
			// 
			// imageListIcons
			// 
			this.imageListIcons.ImageSize = new System.Drawing.Size(24, 24);
			this.imageListIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListIcons.ImageStream")));
			this.imageListIcons.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// toolBar
			// 
			this.toolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																					   this.toolBarButtonOpenEditEnvironment,
																					   this.toolBarButtonNewTower,
																					   this.toolBarButtonOpenTower,
																					   this.toolBarButtonSaveTower,
																					   this.toolBarButtonSepearator,
																					   this.toolBarButtonUndo,
																					   this.toolBarButtonShowMaterials,
																					   this.toolBarButtonZoom,
																					   this.toolBarButtonSimulate,
																					   this.toolBarButtonMaterials});
			this.toolBar.ButtonSize = new System.Drawing.Size(32, 32);
			this.toolBar.Divider = false;
			this.toolBar.DropDownArrows = true;
			this.toolBar.ImageList = this.imageListIcons;
			this.toolBar.Location = new System.Drawing.Point(0, 0);
			this.toolBar.Name = "toolBar";
			this.toolBar.ShowToolTips = true;
			this.toolBar.Size = new System.Drawing.Size(584, 34);
			this.toolBar.TabIndex = 2;
			this.toolBar.ButtonDropDown += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar_ButtonDropDown);
			this.toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar_ButtonClick);
			// 
			// toolBarButtonOpenEditEnvironment
			// 
			this.toolBarButtonOpenEditEnvironment.ImageIndex = 6;
			this.toolBarButtonOpenEditEnvironment.Tag = "OE";
			this.toolBarButtonOpenEditEnvironment.ToolTipText = "Open edit environment";
			// 
			// toolBarButtonNewTower
			// 
			this.toolBarButtonNewTower.ImageIndex = 2;
			this.toolBarButtonNewTower.Tag = "NT";
			this.toolBarButtonNewTower.ToolTipText = "New tower";
			// 
			// toolBarButtonOpenTower
			// 
			this.toolBarButtonOpenTower.ImageIndex = 3;
			this.toolBarButtonOpenTower.Tag = "OT";
			this.toolBarButtonOpenTower.ToolTipText = "Open tower";
			// 
			// toolBarButtonSaveTower
			// 
			this.toolBarButtonSaveTower.ImageIndex = 5;
			this.toolBarButtonSaveTower.Tag = "ST";
			this.toolBarButtonSaveTower.ToolTipText = "Save tower";
			// 
			// toolBarButtonSepearator
			// 
			this.toolBarButtonSepearator.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarButtonUndo
			// 
			this.toolBarButtonUndo.ImageIndex = 8;
			this.toolBarButtonUndo.Tag = "U";
			this.toolBarButtonUndo.ToolTipText = "Undo";
			// 
			// toolBarButtonShowMaterials
			// 
			this.toolBarButtonShowMaterials.ImageIndex = 0;
			this.toolBarButtonShowMaterials.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
			this.toolBarButtonShowMaterials.Tag = "SM";
			this.toolBarButtonShowMaterials.ToolTipText = "Show materials";
			// 
			// toolBarButtonZoom
			// 
			this.toolBarButtonZoom.ImageIndex = 7;
			this.toolBarButtonZoom.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.toolBarButtonZoom.Tag = "Z";
			this.toolBarButtonZoom.ToolTipText = "Zoom";
			// 
			// toolBarButtonSimulate
			// 
			this.toolBarButtonSimulate.ImageIndex = 4;
			this.toolBarButtonSimulate.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.toolBarButtonSimulate.Tag = "S";
			this.toolBarButtonSimulate.ToolTipText = "Simulate";
			// 
			// toolBarButtonMaterials
			// 
			this.toolBarButtonMaterials.ImageIndex = 1;
			this.toolBarButtonMaterials.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.toolBarButtonMaterials.Tag = "M";
			this.toolBarButtonMaterials.ToolTipText = "Materials";
			// 
			// menuItemCopyMode
			// 
			this.menuItemCopyMode.Index = 3;
			this.menuItemCopyMode.Shortcut = System.Windows.Forms.Shortcut.CtrlC;
			this.menuItemCopyMode.Text = "&Copy Mode";
			this.menuItemCopyMode.Click += new System.EventHandler(this.menuItemCopyMode_Click);
			// 
			// BabelForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(584, 265);
			this.Controls.Add(this.toolBar);
			this.Controls.Add(this.BabelDisplay);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu;
			this.Name = "BabelForm";
			this.Text = "The Tower of Babel";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.BabelForm_Closing);
			this.ResumeLayout(false);

		}

		private void menuItemQuit_Click(object sender, System.EventArgs e)
		{
			// Closing calls StopSim again, which does nothing once the simulation is stopped.
			StopSim();
			// Close raises Closing, which may ask to save and may cancel the close.
			Close();
		}

        /// <summary>
        /// Replaces the display's environment and clears the tower. EditEnvironment is assigned
        /// only after Deserialize returns, so a failed read leaves the previous environment and
        /// tower as they were.
        /// </summary>
        private void OpenEnvironment(string EnvironmentPath)
        {
            Stream EnvironmentStream=null;
        
            try 
            {
                EnvironmentStream=new FileStream(EnvironmentPath,FileMode.Open,FileAccess.Read);

                System.Xml.XmlTextReader TextReader=new System.Xml.XmlTextReader(EnvironmentStream);
                // Stops the reader from resolving external references, the same as for tower
                // files.
                TextReader.XmlResolver=null;
                BabelDisplay.EditEnvironment=EditEnvironment.Deserialize(TextReader);
                // Recorded so a later save or upload writes this environment's name into
                // the tower.
                openEditEnvironmentFileDialog.FileName=EnvironmentPath;

                EnvironmentStream.Close();

                // A new environment starts with an empty tower and no tower file name, so the next
                // Save goes through Save As.
                openTowerFileDialog.FileName="";
                saveTowerFileDialog.FileName="";
                BabelDisplay.Clear();
                BabelDisplay.Refresh();    
            }
            catch (Exception ex) 
            {
                if (EnvironmentStream!=null) 
                {
                    EnvironmentStream.Close();
                }
                // The message shows the full exception text, and the form stays usable.
                MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }

        private void menuItemOpenEditEnvironment_Click(object sender, System.EventArgs e)
        {
            // Stopping first restores the snapshot against the environment it was taken with,
            // because RestoreState rebuilds the tower against whatever EditEnvironment is current.
            StopSim();
            if (openEditEnvironmentFileDialog.ShowDialog(this)==DialogResult.OK) 
            {
                OpenEnvironment(openEditEnvironmentFileDialog.FileName);
            }
        }

        private void menuItemSaveEditEnvironment_Click(object sender, System.EventArgs e)
        {
            StopSim();
            if (saveEditEnvironmentFileDialog.ShowDialog(this)==DialogResult.OK) 
            {
                // FileMode.Create replaces any existing file. The environment is written as
                // indented ASCII XML with a declaration.
                FileStream EnvironmentStream=new FileStream(saveEditEnvironmentFileDialog.FileName,FileMode.Create,FileAccess.Write); 
                System.Xml.XmlTextWriter TextWriter=new System.Xml.XmlTextWriter(EnvironmentStream,Encoding.ASCII); 
                TextWriter.Formatting=System.Xml.Formatting.Indented;
                TextWriter.WriteStartDocument(); 
                BabelDisplay.EditEnvironment.Serialize(TextWriter);
                TextWriter.WriteEndDocument();
                TextWriter.Close();
            }
        }

        private void menuItemNewTower_Click(object sender, System.EventArgs e)
        {
            StopSim();
            // The default button is No, so pressing Enter keeps the tower.
            if (MessageBox.Show("Do you want to erase this tower?","Warning",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes)
            {
                openTowerFileDialog.FileName="";
                saveTowerFileDialog.FileName="";

                BabelDisplay.Clear();
                // Recomputes the display's maximum height for the now-empty tower before the
                // repaint.
                BabelDisplay.CalculateMaxHeight();

                BabelDisplay.Refresh();
            }
        }

        /// <summary>
        /// Reads the Environment element, loads that environment from the tower's folder when it is
        /// named, and then reads the tower body from the same reader. Every path except the
        /// missing-environment return ends with closing the streams and repainting.
        /// </summary>
        private void OpenTower(string TowerPath)
        {
            Stream TowerStream=null;
            FileStream EnvironmentStream=null;
        
            try 
            {
                TowerStream=new FileStream(TowerPath,FileMode.Open,FileAccess.Read);
                System.Xml.XmlTextReader TextReader=new System.Xml.XmlTextReader(TowerStream);
                // Stops the reader from resolving external references such as DTDs in the file.
                TextReader.XmlResolver=null;

                // The file layout is a Tower root with an Environment element first, matching what
                // SaveTower writes.
                TextReader.ReadStartElement();
                // Reads the Environment element's text and moves past it, so the reader sits on
                // the tower body that BabelTower.Deserialize reads at the end.
                string EnvironmentFileName=TextReader.ReadElementString(); 

                // An empty environment name keeps the currently loaded environment.
                if (EnvironmentFileName!="") 
                {
                    // Only the file name is stored, so the environment is looked up in the tower's
                    // own folder.
                    EnvironmentFileName=Path.Combine(Path.GetDirectoryName(TowerPath),EnvironmentFileName);
                    // If the environment file is missing, the tower is not loaded at all and the
                    // current tower stays on screen.
                    if (File.Exists(EnvironmentFileName)) 
                    {
                        EnvironmentStream=new FileStream(EnvironmentFileName,FileMode.Open,FileAccess.Read);

                        System.Xml.XmlTextReader EnvironmentReader=new System.Xml.XmlTextReader(EnvironmentStream);
                        EnvironmentReader.XmlResolver=null;
                        BabelDisplay.EditEnvironment=EditEnvironment.Deserialize(EnvironmentReader);
                        // Recorded so a later save or upload writes this environment's name into
                        // the tower.
                        openEditEnvironmentFileDialog.FileName=EnvironmentFileName;

                        EnvironmentStream.Close(); 
                    }
                    else
                    {
                        // The stream is closed here because this early return skips the close at
                        // the end.
                        MessageBox.Show("Environment not found. Environment and tower must be in the same folder.","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
                        // The tower shown is not this file's, so a later Save asks where to write.
                        openTowerFileDialog.FileName="";
                        TowerStream.Close();
                        return; 
                    }              
                }

                // The tower is built against the environment just loaded or, when none was named,
                // against the current one. If this throws, the previous Tower object stays in
                // place.
                BabelDisplay.Tower=BabelTower.Deserialize(TextReader,BabelDisplay.EditEnvironment);
            }
            catch (Babel.TooManyConnectorsUsed ex) 
            {
                // Both handlers clear the current tower path, so a later Save asks for a file
                // instead of overwriting the one that failed to load.
                MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
                openTowerFileDialog.FileName="";
            }
            catch (Exception ex) 
            {
                MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
                openTowerFileDialog.FileName="";
            }

            if (TowerStream!=null)
            {
                TowerStream.Close();
            }
            // The environment stream is still open here only when reading it failed.
            if (EnvironmentStream!=null)
            {
                EnvironmentStream.Close();
            }
            BabelDisplay.Refresh();        
        }

        private void menuItemOpenTower_Click(object sender, System.EventArgs e)
        {
            StopSim();
            if (openTowerFileDialog.ShowDialog(this)==DialogResult.OK) 
            {
                OpenTower(openTowerFileDialog.FileName);
            }
        }

        /// <summary>
        /// Takes ownership of the stream and closes it on both success and failure.
        /// </summary>
        protected void SaveTower(Stream Stream)
        {
            try 
            {
                System.Xml.XmlTextWriter TextWriter=new System.Xml.XmlTextWriter(Stream,Encoding.ASCII); 
                // Writes an XML declaration marked standalone, before the Tower root element.
                TextWriter.WriteStartDocument(true); 
                TextWriter.WriteStartElement("Tower"); 
                // Only the file name is written, and OpenTower resolves it against the tower's
                // folder.
                TextWriter.WriteElementString("Environment",Path.GetFileName(openEditEnvironmentFileDialog.FileName));
                BabelDisplay.Tower.Serialize(TextWriter,BabelDisplay.EditEnvironment);
                TextWriter.WriteEndElement();
                TextWriter.WriteEndDocument();
                // The writer is never closed, so flushing before the stream closes is what pushes
                // buffered XML into the file.
                TextWriter.Flush();
                Stream.Close();
            }               
            catch (Exception ex) 
            {
                Stream.Close();
                MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }

        private void menuItemSave_Click(object sender, System.EventArgs e)
        {
            StopSim();
            // The open-dialog file name acts as the current tower path. If it is empty, the save
            // falls back to Save As.
            if ((openTowerFileDialog.FileName!=null) && (openTowerFileDialog.FileName!=""))
            {
                // FileMode.Create truncates the existing file before SaveTower writes to it.
                SaveTower(new FileStream(openTowerFileDialog.FileName,FileMode.Create,FileAccess.Write));
            }
            else
            {
                menuItemSaveAs_Click(sender,e);
            }
        }

        private void menuItemSaveAs_Click(object sender, System.EventArgs e)
        {
            StopSim();
            if (saveTowerFileDialog.ShowDialog(this)==DialogResult.OK) 
            {
                SaveTower(new FileStream(saveTowerFileDialog.FileName,FileMode.Create,FileAccess.Write)); 
                // Later Saves go to the file saved as.
                openTowerFileDialog.FileName=saveTowerFileDialog.FileName;
            }                       
        }

        /// <summary>
        /// Toggles the menu check and then copies it to the display flag and the toolbar button.
        /// The toolbar's SM button comes here through PerformClick, so all three stay in step.
        /// </summary>
        private void menuItemMaterials_Click(object sender, System.EventArgs e)
        {
            menuItemMaterials.Checked=!menuItemMaterials.Checked;
            BabelDisplay.ShowMaterials=menuItemMaterials.Checked;
            toolBarButtonShowMaterials.Pushed=menuItemMaterials.Checked;
        }

		private void menuItemZoom_Click(object sender, System.EventArgs e)
		{
			// The sender may be a main-menu item or its clone in the toolbar drop-down. Both lists
			// are searched by position, and both are kept checked in step. A sender in neither
			// list leaves the index at -1 and throws.
			MenuItem mSender=(MenuItem)sender;

			int i=0;
			int MenuZoomIndex=-1;
			foreach (MenuItem item in menuItemZoom.MenuItems)
			{
				if (item==mSender) MenuZoomIndex=i;
				item.Checked=false;
				i++;
			}

			i=0;
			foreach (MenuItem item in toolBarButtonZoom.DropDownMenu.MenuItems)
			{
				if (item==mSender) MenuZoomIndex=i;
				item.Checked=false;
				i++;
			}

			// For example, the toolbar clone of "50%" is at position 1 in its own list, so item 1
			// is checked in both the main menu and the drop-down.
			menuItemZoom.MenuItems[MenuZoomIndex].Checked=true;
			toolBarButtonZoom.DropDownMenu.MenuItems[MenuZoomIndex].Checked=true;
			// The item text must be an integer followed by one '%' character, for example "150%"
			// becomes 150, and 150 / 100 gives a zoom of 1.5.
			BabelDisplay.Zoom=(int.Parse(mSender.Text.Substring(0,mSender.Text.Length-1))/100.0f);
		}

		private void menuItemButtonZoom_Click(object sender, System.EventArgs e)
		{
		}

		private void timerMain_Tick(object sender, System.EventArgs e)
		{
			// The budget check runs before stepping, so the run ends on the first tick after
			// SimulationTimeLeft reaches zero or below.
			if (BabelDisplay.SimulationTimeLeft<=0)
			{
				// Read the height before StopSim, because StopSim replaces the tower with the
				// pre-simulation snapshot.
				double Height=BabelDisplay.MaxHeight;
				StopSim();
				// StopSim has already disabled the timer, so no ticks fire while this modal result
				// box is open.
				MessageBox.Show(this,String.Format("Tower height {0:0.00}.",Height),"Simulation result",MessageBoxButtons.OK,MessageBoxIcon.Information);
			}

			// After StopSim above, Speed is Stopped and no step runs. Only the second argument to
			// Step differs between speeds, and it pairs with the tick interval set in ChangeSpeed
			// (for example UltraFast is 80 every 150 ms, Slow is 12 every 300 ms).
			switch (Speed)
			{
				case SimulationSpeed.UltraFast : BabelDisplay.Step(0.05f,80); break;
				case SimulationSpeed.Fast : BabelDisplay.Step(0.05f,40); break;
				case SimulationSpeed.Normal : BabelDisplay.Step(0.05f,20); break;
				case SimulationSpeed.Slow : BabelDisplay.Step(0.05f,12); break;
				default:break;
			}
		}

		/// <summary>
		/// Ends a run by restoring the snapshot taken in ChangeSpeed, clearing the display's
		/// Simulating flag and stopping the timer.
		/// </summary>
		protected void StopSim()
		{
			// This is a no-op unless a simulation was started, so RestoreState is never reached
			// here before SaveState has filled SavedState.
			if (Speed!=SimulationSpeed.Stopped) 
			{
				Speed=SimulationSpeed.Stopped;
				RestoreState();
				BabelDisplay.Simulating=false;
				timerMain.Enabled=false;
			} 			
		}

		/// <summary>
		/// Starts, retimes, pauses or resumes a run. From Stopped, a tower with connectors is
		/// snapshotted and reloaded, and its budget is reset before the new speed applies. For
		/// example, Normal then ticks every 200 ms, calling Step(0.05f,20).
		/// </summary>
		protected void ChangeSpeed(SimulationSpeed NewSpeed)
		{
			if (Speed==SimulationSpeed.Stopped) 
			{
				// A tower with no connectors is never simulated. Speed stays Stopped and no
				// snapshot is taken.
				if (BabelDisplay.Tower.Connectors.Count==0) 
				{
					return;
				}
				SaveState();
				// The snapshot is loaded straight back, so the simulation always runs on a tower
				// rebuilt from the saved XML. StopSim later reloads the same snapshot to bring
				// back the pre-simulation tower.
				RestoreState();
				// Only a start from Stopped resets the time budget. Switching speeds or resuming
				// from Pause keeps the remaining time.
				BabelDisplay.SimulationTimeLeft=simulationMax;
			}
			// Choosing Paused from Stopped still takes the snapshot and sets Simulating, but
			// leaves the timer off.
			Speed=NewSpeed;
            BabelDisplay.Simulating=true;

			// Paused and Stopped leave the interval unchanged.
			switch (NewSpeed)
			{
				case SimulationSpeed.UltraFast : timerMain.Interval=150; break;
				case SimulationSpeed.Fast : timerMain.Interval=100; break;
				case SimulationSpeed.Normal : timerMain.Interval=200; break;
				case SimulationSpeed.Slow : timerMain.Interval=300; break;
				default:break;
			}
			// Pause keeps Simulating true and the snapshot intact, but stops ticks until another
			// speed is chosen.
			timerMain.Enabled=!(NewSpeed==SimulationSpeed.Paused);
		}

		private void menuItemSimulate_Click(object sender, System.EventArgs e)
		{
			// The handler dispatches on the item text, including the '&' marker, so the menu and
			// toolbar clones behave alike. Changing a menu caption breaks this match.
			switch (((MenuItem)sender).Text)
			{
				case "&Ultra fast" : ChangeSpeed(SimulationSpeed.UltraFast); break;
				case "&Fast" : ChangeSpeed(SimulationSpeed.Fast); break;
				case "&Normal" : ChangeSpeed(SimulationSpeed.Normal); break;
				case "&Slow" : ChangeSpeed(SimulationSpeed.Slow); break;
				case "&Pause" : ChangeSpeed(SimulationSpeed.Paused); break;
				case "S&top" : StopSim(); break;
				default: break;
			}
		}

		/// <summary>
		/// Writes the tower without the Tower and Environment wrapper that SaveTower adds.
		/// RestoreState reads this bare form, so the two formats are not interchangeable.
		/// </summary>
		protected void SaveState()
		{
			StringBuilder TowerString=new StringBuilder();
			System.IO.StringWriter SW = new System.IO.StringWriter(TowerString);
			XmlTextWriter XmlWriter = new XmlTextWriter(SW);
			// The declaration is not marked standalone, unlike the one SaveTower writes.
			XmlWriter.WriteStartDocument();
			BabelDisplay.Tower.Serialize(XmlWriter,BabelDisplay.EditEnvironment);
			XmlWriter.WriteEndDocument();
			SavedState=TowerString.ToString();
		}

		protected void RestoreState()
		{
			System.IO.StringReader SR = new System.IO.StringReader(SavedState);
			XmlTextReader XmlReader = new XmlTextReader(SR);
			// The environment is reset before the tower is rebuilt against it from the snapshot.
			BabelDisplay.EditEnvironment.Reset();
			// Moves past the XML declaration written by SaveState so the reader sits on the tower
			// content.
			XmlReader.Read();
			// Each call builds a new tower from the same string, so repeated restores all give the
			// pre-simulation tower.
			BabelDisplay.Tower=Babel.BabelTower.Deserialize(XmlReader,BabelDisplay.EditEnvironment);
			BabelDisplay.Refresh();
		}

		private void BabelForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Stopping first restores the pre-simulation tower, so that is the one offered for
			// saving.
			StopSim();
			// The prompt appears only when the tower has connection points. Cancel keeps the form
			// open.
			if (BabelDisplay.Tower.ConnectionPoints.Count>0) 
			{
				switch (MessageBox.Show("Save tower?","Save",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1))
				{
					// Save can fall through to Save As. Cancelling that dialog saves nothing but
					// still lets the form close, because e.Cancel stays false.
					case DialogResult.Yes : menuItemSave_Click(sender,EventArgs.Empty); break;
					case DialogResult.Cancel : e.Cancel=true; break;
					default : break;
				}
			}
		}

		private void menuItemAbout_Click(object sender, System.EventArgs e)
		{
			AboutForm AboutFormInstance=new AboutForm(); 
			// Shown modally with this form as owner.
			AboutFormInstance.ShowDialog(this); 
		}

		private void menuItemUndo_Click(object sender, System.EventArgs e)
		{
			BabelDisplay.Undo();
		}

		/// <summary>
		/// Builds in memory the same XML that SaveTower writes and sends it through BabelService.
		/// It requires at least one connector and a loaded environment, and reports which one is
		/// missing.
		/// </summary>
		private void menuItemUpload_Click(object sender, System.EventArgs e)
		{
			if (BabelDisplay.Tower.Connectors.Count==0) 
			{
				MessageBox.Show("Please add connectors first","Upload",MessageBoxButtons.OK,MessageBoxIcon.Information);
				return;
			}

			if ((openEditEnvironmentFileDialog.FileName==null) || (openEditEnvironmentFileDialog.FileName==""))
			{
				MessageBox.Show("Please select environment","Upload",MessageBoxButtons.OK,MessageBoxIcon.Information);
				return;
			}

			string FileName;
			// The upload name prefers the Save As path, then the opened path, then "UNNAMED".
			if ((saveTowerFileDialog.FileName!=null) && (saveTowerFileDialog.FileName!=""))
			{
				FileName=saveTowerFileDialog.FileName;
			}
			else if ((openTowerFileDialog.FileName!=null) && (openTowerFileDialog.FileName!=""))
			{
				FileName=openTowerFileDialog.FileName;
			}
			else
			{
				FileName="UNNAMED";
			}

			StringBuilder TowerString=new StringBuilder();
			System.IO.StringWriter SW = new System.IO.StringWriter(TowerString);
			XmlTextWriter XmlWriter = new XmlTextWriter(SW);
			XmlWriter.WriteStartDocument(true); 
			XmlWriter.WriteStartElement("Tower"); 
			XmlWriter.WriteElementString("Environment",Path.GetFileName(openEditEnvironmentFileDialog.FileName));
			BabelDisplay.Tower.Serialize(XmlWriter,BabelDisplay.EditEnvironment);
			XmlWriter.WriteEndElement();
			XmlWriter.WriteEndDocument();
			XmlWriter.Flush();

            string TowerSource=TowerString.ToString();
			BabelService Service=new BabelService();
			// The tower and environment names are sent without folder or extension. For example, a
			// save path ending in "spire.xtw" uploads as "spire".
			Service.UploadTower("USERNAME","PASSWORD",Path.GetFileNameWithoutExtension(FileName),TowerSource,Path.GetFileNameWithoutExtension(openEditEnvironmentFileDialog.FileName));
		}

		private void menuItemBabelWeb_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Opens the web page through the shell's default handler.
				ProcessStartInfo StartInfo=new ProcessStartInfo("http://towers.example/Babel.aspx");
				StartInfo.UseShellExecute=true;
				Process.Start(StartInfo);
			}
			catch (Exception)
			{
				// If the shell start throws, the same address is passed to iexplore.exe instead.
				ProcessStartInfo StartInfo=new ProcessStartInfo("iexplore.exe","http://towers.example/Babel.aspx");
				StartInfo.UseShellExecute=true;
				Process.Start(StartInfo);
			}
		}

		private void toolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			// A button whose Tag matches no case, such as the separator, does nothing.
			switch ((string)e.Button.Tag)
			{
                case "OE": menuItemOpenEditEnvironment.PerformClick(); break;
				case "NT": menuItemNewTower.PerformClick(); break;
				case "OT": menuItemOpenTower.PerformClick(); break;
				case "ST": menuItemSave.PerformClick(); break;
				case "SM": menuItemMaterials.PerformClick(); break;
				case "CM": menuItemCopyMode.PerformClick(); break;
				// Clicking the zoom button itself resets to 100%.
				case "Z" : menuItemZoom100.PerformClick(); break;
				// The simulate button toggles between stopping and a Normal-speed start.
				case "S" : if (BabelDisplay.Simulating) menuItemStop.PerformClick(); else menuItemNormal.PerformClick(); break;
				// The display's context menu is shown at the mouse position, converted to this
				// form's client coordinates.
				case "M" : ((ContextMenu)toolBarButtonMaterials.DropDownMenu).Show(this,this.PointToClient(Control.MousePosition)); break;
				case "U" : BabelDisplay.Undo(); break;
			}
		}

		private void toolBar_ButtonDropDown(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if (e.Button==toolBarButtonMaterials)
			{
				// Re-read on each drop-down so the button always shows the display's current
				// ContextMenu.
				toolBarButtonMaterials.DropDownMenu=BabelDisplay.ContextMenu;
			}
		}

		/// <summary>
		/// Toggles the menu check and copies it to the display's CopyMode flag. Ctrl+C is bound to
		/// this item as its shortcut.
		/// </summary>
		private void menuItemCopyMode_Click(object sender, System.EventArgs e)
		{
			menuItemCopyMode.Checked=!menuItemCopyMode.Checked;
			BabelDisplay.CopyMode=menuItemCopyMode.Checked;
		}
	}



}
