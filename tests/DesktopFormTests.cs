/*
 * Drives the desktop edition's BabelForm as a user would, clicking its private menu items and
 * answering its file dialogs and message boxes through the Private, Forms and Dialogs helpers.
 * Most tests write their files to a new temporary folder with Data.TowerFile: test.xgr with 10
 * Steel and 10 Steel rope, beside test.xtw holding the three-bar triangle. Dialogs.Seen is cleared
 * by each Answer call, so its indexes count the dialogs of that call alone, file dialogs included.
 * Browser puts a script named iexplore.exe first on PATH and reads back the address it was given.
 */
extern alias Desktop;
using System;
using System.IO;
using System.Windows.Forms;
using Babel;
using Xunit;
using DesktopForm = Desktop::Babel.BabelForm;

namespace BabelTests
{
	/// <summary>
	/// The desktop program's form, through its menus, handlers and dialogs.
	/// </summary>
	public class DesktopFormTests
	{
		[Fact]
		public void StartOpensTheArgumentsTowerOrEnvironment()
		{
			string tower = Data.TowerFile(Data.Folder());
			// The tower file loads all 3 connectors and, through its Environment element, the 2
			// const points of test.xgr.
			using (DesktopForm form = Forms.Open(new DesktopForm(tower)))
			{
				Assert.Equal(6, form.Menu.MenuItems.Count);
				Assert.Equal(3, Forms.Display(form).Tower.Connectors.Count);
				Assert.Equal(2, Forms.Display(form).EditEnvironment.ConstPoints.Count);
			}
			using (DesktopForm form = Forms.Open(new DesktopForm(Path.ChangeExtension(tower, ".xgr"))))
			{
				Assert.Empty(Forms.Display(form).Tower.Connectors);
				// Starting from the .xgr gives an empty tower and all 10 Steel, since no bar has
				// been placed.
				Assert.Equal(10, Forms.Display(form).EditEnvironment.FindToolByName("Steel").Count);
				// A save names the environment given at the start.
				string saved = Path.Combine(Path.GetDirectoryName(tower), "started.xtw");
				Forms.ThroughDialog(form, "menuItemSaveAs", "saveTowerFileDialog", saved, "Save");
				Assert.Contains("<Environment>test.xgr</Environment>", File.ReadAllText(saved));
			}
			// The .txt path is never written; starting with it loads no environment and opens no
			// dialog.
			using (DesktopForm form = Forms.Open(new DesktopForm(Path.ChangeExtension(tower, ".txt"))))
			{
				Assert.Empty(Forms.Display(form).EditEnvironment.ConstPoints);
			}
			// A missing tower is reported, and the window opens all the same.
			DesktopForm missing = null;
			// The error box comes up inside the constructor, so the constructor runs within
			// Answer, and the form is shown only afterwards.
			Dialogs.Answer(() => missing = new DesktopForm(Path.Combine(Data.Folder(), "missing.xtw")), "OK");
			Assert.StartsWith("Error: System.IO.FileNotFoundException", Dialogs.Seen[0]);
			using (Forms.Open(missing))
			{
				Assert.Empty(Forms.Display(missing).Tower.Connectors);
			}
		}

		[Fact]
		public void SaveNewAndOpenTower()
		{
			string folder = Data.Folder();
			string saved = Path.Combine(folder, "saved.xtw");
			using (DesktopForm form = Forms.Open(new DesktopForm(Data.TowerFile(folder))))
			{
				// The tower has no file of its own yet, so Save asks where.
				Forms.ThroughDialog(form, "menuItemSave", "saveTowerFileDialog", saved, "Save");
				// New Tower asks before erasing; Yes clears the connectors and the Steel count is
				// back to 10.
				Dialogs.Answer(() => Private.Click(form, "menuItemNewTower"), "Yes");
				Assert.Equal("Warning: Do you want to erase this tower?", Dialogs.Seen[0]);
				Assert.Empty(Forms.Display(form).Tower.Connectors);
				Assert.Equal(10, Forms.Display(form).EditEnvironment.FindToolByName("Steel").Count);

				Forms.ThroughDialog(form, "menuItemOpenTower", "openTowerFileDialog", saved, "Open");
				Assert.Equal(3, Forms.Display(form).Tower.Connectors.Count);
				// Reopening saved.xtw rebuilds the triangle, so 3 of the 10 Steel are in use and 7
				// are left.
				Assert.Equal(7, Forms.Display(form).EditEnvironment.FindToolByName("Steel").Count);

				// A tower whose environment is not beside it is not opened.
				string lost = Path.Combine(Data.Folder(), "lost.xtw");
				File.Copy(saved, lost);
				// lost.xtw sits in another folder with no test.xgr beside it; Seen[0] is the open
				// dialog and Seen[1] the error box that OK closes.
				Forms.ThroughDialog(form, "menuItemOpenTower", "openTowerFileDialog", lost, "Open", "OK");
				Assert.Equal("Error: Environment not found. Environment and tower must be in the same folder.", Dialogs.Seen[1]);
				// The triangle already loaded is kept after the failed open.
				Assert.Equal(3, Forms.Display(form).Tower.Connectors.Count);

				// After Save As, Save writes to the file saved as, not to the one opened.
				Forms.ThroughDialog(form, "menuItemOpenTower", "openTowerFileDialog", saved, "Open");
				string opened = File.ReadAllText(saved);
				string other = Path.Combine(folder, "other.xtw");
				Forms.ThroughDialog(form, "menuItemSaveAs", "saveTowerFileDialog", other, "Save");
				BabelTower tower = Forms.Display(form).Tower;
				// Removing the apex at (140,340) within 1 unit also removes its two bars, so any
				// write shows in the file's text.
				tower.RemovePoint(tower.FindConnectionPoint(140, 340, 1), null);
				// No answers are given; the checks below show the write went to other.xtw and left
				// saved.xtw as it was opened.
				Dialogs.Answer(() => Private.Click(form, "menuItemSave"));
				Assert.Equal(opened, File.ReadAllText(saved));
				Assert.NotEqual(opened, File.ReadAllText(other));
				// Nor does it write to a tower that failed to open: it asks where (cancelled here).
				Forms.ThroughDialog(form, "menuItemOpenTower", "openTowerFileDialog", lost, "Open", "OK");
				// Save opens a dialog here, and with no answers left Answer cancels it, so
				// lost.xtw keeps its copied text.
				Dialogs.Answer(() => Private.Click(form, "menuItemSave"));
				Assert.Equal(opened, File.ReadAllText(lost));
			}
		}

		[Fact]
		public void SavedEnvironmentOpensAgain()
		{
			string folder = Data.Folder();
			string saved = Path.Combine(folder, "saved.xgr");
			using (DesktopForm form = Forms.Open(new DesktopForm(Data.TowerFile(folder))))
			{
				// Saving the environment leaves the tower in place; opening it afterwards replaces
				// the tower with an empty one.
				Forms.ThroughDialog(form, "menuItemSaveEditEnvironment", "saveEditEnvironmentFileDialog", saved, "Save");
				Assert.Equal(3, Forms.Display(form).Tower.Connectors.Count);
				Forms.ThroughDialog(form, "menuItemOpenEditEnvironment", "openEditEnvironmentFileDialog", saved, "Open");
				Assert.Empty(Forms.Display(form).Tower.Connectors);
				Assert.Equal(2, Forms.Display(form).EditEnvironment.ConstPoints.Count);
				Assert.Equal(10, Forms.Display(form).EditEnvironment.FindToolByName("Steel").Count);
				// OriginalCount of Steel rope also reads 10 back from the saved file.
				Assert.Equal(10, Forms.Display(form).EditEnvironment.FindToolByName("Steel rope").OriginalCount);

				// Tools come only from assemblies in the program's folder, not from one the file
				// names elsewhere.
				string elsewhere = Path.Combine(folder, "BabelCore.dll");
				File.Copy(typeof(BabelTower).Assembly.Location, elsewhere);
				string outside = Path.Combine(folder, "outside.xgr");
				// The copy names the core assembly by its full path in the temporary folder
				// instead of the bare file name.
				File.WriteAllText(outside, File.ReadAllText(saved).Replace(">BabelCore.dll<", ">" + elsewhere + "<"));
				Forms.ThroughDialog(form, "menuItemOpenEditEnvironment", "openEditEnvironmentFileDialog", outside, "Open", "OK");
				// The load fails with FileLoadException, and the environment loaded before, with
				// its 10 Steel, is kept.
				Assert.StartsWith("Error: System.IO.FileLoadException", Dialogs.Seen[1]);
				Assert.Equal(10, Forms.Display(form).EditEnvironment.FindToolByName("Steel").Count);
			}
		}

		[Fact]
		public void SimulationRunsAndGivesTheBuiltTowerBack()
		{
			using (DesktopForm form = Forms.Open(new DesktopForm("")))
			{
				Private.Click(form, "menuItemUltraFast");
				// With an empty tower, UltraFast starts no simulation.
				Assert.False(Forms.Display(form).Simulating);
			}
			using (DesktopForm form = Forms.Open(new DesktopForm(Data.TowerFile(Data.Folder()))))
			{
				BabelDisplay display = Forms.Display(form);
				Private.Click(form, "menuItemUltraFast");
				Assert.True(display.Simulating);
				// One tick is run by hand rather than by the timer; afterwards the apex is within
				// 10 units of (140,340) but not within 0.0001.
				Private.Call(form, "timerMain_Tick", null, EventArgs.Empty);
				Assert.Equal(146, display.SimulationTimeLeft, 1);
				Assert.NotNull(display.Tower.FindConnectionPoint(140, 340, 10));
				Assert.Null(display.Tower.FindConnectionPoint(140, 340, 0.0001f));

				Private.Click(form, "menuItemPause");
				// Pause stops the timer, and a tick called anyway leaves the time left at 146.
				Assert.False(Private.Get<Timer>(form, "timerMain").Enabled);
				Private.Call(form, "timerMain_Tick", null, EventArgs.Empty);
				Assert.Equal(146, display.SimulationTimeLeft, 1);

				Private.Click(form, "menuItemNormal");
				// With no time left, the next tick ends the run, shows the result and puts back
				// the tower as built, apex again exactly at (140,340).
				display.SimulationTimeLeft = 0;
				Dialogs.Answer(() => Private.Call(form, "timerMain_Tick", null, EventArgs.Empty), "OK");
				Assert.StartsWith("Simulation result: Tower height 5", Dialogs.Seen[0]);
				Assert.False(display.Simulating);
				Assert.NotNull(display.Tower.FindConnectionPoint(140, 340, 0.0001f));

				// Stop ends a run early the same way.
				Private.Click(form, "menuItemSlow");
				Private.Call(form, "timerMain_Tick", null, EventArgs.Empty);
				Private.Click(form, "menuItemStop");
				Assert.False(display.Simulating);
				Assert.NotNull(display.Tower.FindConnectionPoint(140, 340, 0.0001f));
			}
		}

		[Fact]
		public void ShowMaterialsAndZoom()
		{
			using (DesktopForm form = Forms.Open(new DesktopForm("")))
			{
				Private.Click(form, "menuItemMaterials");
				// Materials is a toggle, and its toolbar button is kept pushed in step with it.
				Assert.True(Forms.Display(form).ShowMaterials);
				Assert.True(Private.Get<ToolBarButton>(form, "toolBarButtonShowMaterials").Pushed);
				Private.Click(form, "menuItemMaterials");
				Assert.False(Forms.Display(form).ShowMaterials);

				Private.Click(form, "menuItemZoom150");
				Assert.Equal(1.5f, Forms.Display(form).Zoom);
				// The toolbar's drop-down holds copies of the zoom items.
				ToolBarButton zoom = Private.Get<ToolBarButton>(form, "toolBarButtonZoom");
				((ContextMenu)zoom.DropDownMenu).MenuItems[0].PerformClick();
				// The drop-down's first copy is the 30 % item; clicking it checks menuItemZoom30
				// and unchecks menuItemZoom150, as the menu itself would.
				Assert.Equal(0.3f, Forms.Display(form).Zoom);
				Assert.True(Private.Get<MenuItem>(form, "menuItemZoom30").Checked);
				Assert.False(Private.Get<MenuItem>(form, "menuItemZoom150").Checked);
			}
		}

		[Fact]
		public void AboutBoxOpensAndOkClosesIt()
		{
			using (DesktopForm form = Forms.Open(new DesktopForm("")))
			{
				Dialogs.Answer(() => Private.Click(form, "menuItemAbout"), "OK");
				// The About box's title is About and it has no msgbox_text, or an empty one, so
				// Seen holds "About: ".
				Assert.Equal("About: ", Dialogs.Seen[0]);
			}
		}

		[Fact]
		public void BabelWebOpensTheSiteInTheBrowser()
		{
			using (DesktopForm form = Forms.Open(new DesktopForm("")))
			{
				// Browser.Opened returns what the script on PATH noted when the menu item started
				// it.
				Assert.Equal("http://towers.example/Babel.aspx", Browser.Opened(() => Private.Click(form, "menuItemBabelWeb")));
			}
		}

		[Fact]
		public void UploadSendsTheTowerXml()
		{
			string uploads = Data.Folder();
			// The upload is written as a file into this folder.
			System.Environment.SetEnvironmentVariable("BABEL_UPLOAD_DIR", uploads);
			using (DesktopForm form = Forms.Open(new DesktopForm("")))
			{
				Dialogs.Answer(() => Private.Click(form, "menuItemUpload"), "OK");
				// An empty tower is not uploaded, and a box says so.
				Assert.Equal("Upload: Please add connectors first", Dialogs.Seen[0]);
			}
			using (DesktopForm form = Forms.Open(new DesktopForm(Data.TowerFile(Data.Folder()))))
			{
				Private.Click(form, "menuItemUpload");
			}
			// The upload is read back as UNNAMED.xtw: it names test.xgr and holds one Steel
			// element for each of the 3 bars.
			string sent = File.ReadAllText(Path.Combine(uploads, "UNNAMED.xtw"));
			Assert.Contains("<Environment>test.xgr</Environment>", sent);
			// Splitting on <Steel> gives one piece more than the number of elements: 4 pieces for
			// 3 bars.
			Assert.Equal(3, sent.Split(new string[] { "<Steel>" }, StringSplitOptions.None).Length - 1);
		}

		[Fact]
		public void QuitAsksToSaveTheTower()
		{
			// The same check runs on the Pocket PC form.
			Forms.QuitAsksToSaveTheTower(Forms.Open(new DesktopForm(Data.TowerFile(Data.Folder()))));
		}
	}

	/// <summary>
	/// A browser in place of the stand-in for one call: an iexplore.exe first on PATH that notes
	/// the address it is given.
	/// </summary>
	static class Browser
	{
		/// <summary>
		/// Writes a shell script named iexplore.exe that echoes its arguments into the file
		/// "opened", marks it executable and puts its folder first on PATH, so a process started by
		/// that name finds the script.
		/// </summary>
		public static string Opened(System.Action Call)
		{
			string folder = Data.Folder();
			string noted = Path.Combine(folder, "opened");
			File.WriteAllText(Path.Combine(folder, "iexplore.exe"), "#!/bin/sh\necho \"$*\" > " + noted + "\n");
			System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "iexplore.exe")).WaitForExit();
			string path = System.Environment.GetEnvironmentVariable("PATH");
			System.Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
			try
			{
				Call();
				// The script runs on its own, so the file is polled up to 100 times at 50 ms, 5
				// seconds in all.
				for (int i = 0; i < 100 && !File.Exists(noted); i++)
					System.Threading.Thread.Sleep(50);
				return File.ReadAllText(noted).Trim();
			}
			finally
			{
				// PATH is put back even when the call throws, so later tests find the usual
				// programs.
				System.Environment.SetEnvironmentVariable("PATH", path);
			}
		}
	}
}
