/*
 * Exercises the Pocket PC edition's BabelForm with the same helpers as the desktop tests. Its Main
 * is called by reflection and stops at the expired-beta message with no form opened, so the other
 * tests construct the form themselves from a tower file path or an empty string. They cover its
 * four top menus, opening, saving and clearing towers, Save after Save As or after a failed open,
 * loading an environment, undo, a short simulation, the materials view, the web and About items,
 * and quitting.
 */
extern alias PocketPC;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Babel;
using Xunit;
using PocketForm = PocketPC::Babel.BabelForm;

namespace BabelTests
{
	/// <summary>
	/// The Pocket PC edition: its start ends at the expired-beta check, so its form is created
	/// directly, behind it.
	/// </summary>
	public class PocketPCTests
	{
		[Fact]
		public void StartEndsAtTheExpiredBetaCheck()
		{
			// Main takes its string array as its one argument; OK closes the beta box, after which
			// no Pocket PC form is open.
			Dialogs.Answer(() => Private.Call(typeof(PocketForm), "Main", new object[] { new string[0] }), "OK");
			Assert.Equal("BETA: BETA version period(2004.2.28) expired", Dialogs.Seen[0]);
			foreach (Form f in Application.OpenForms)
				Assert.IsNotType<PocketForm>(f);
		}

		[Fact]
		public void FileMenuOpensSavesAndClearsTowers()
		{
			string folder = Data.Folder();
			string saved = Path.Combine(folder, "saved.xtw");
			using (PocketForm form = Forms.Open(new PocketForm(Data.TowerFile(folder))))
			{
				// The menu texts keep their & access marks.
				Assert.Equal(new string[] { "&File", "&Simulate", "More", "Undo" }, Array.ConvertAll(form.Menu.MenuItems.Cast<MenuItem>().ToArray(), m => m.Text));
				Assert.Equal(3, Forms.Display(form).Tower.Connectors.Count);
				Forms.ThroughDialog(form, "menuItemSaveAs", "saveTowerFileDialog", saved, "Save");
				Dialogs.Answer(() => Private.Click(form, "menuItemNewTower"), "Yes");
				Assert.Empty(Forms.Display(form).Tower.Connectors);
				Forms.ThroughDialog(form, "menuItemOpenTower", "openTowerFileDialog", saved, "Open");
				Assert.Equal(3, Forms.Display(form).Tower.Connectors.Count);

				// After Save As, Save writes to the file saved as, not to the one opened; nor to a
				// tower that failed to open.
				string opened = File.ReadAllText(saved);
				string other = Path.Combine(folder, "other.xtw");
				Forms.ThroughDialog(form, "menuItemSaveAs", "saveTowerFileDialog", other, "Save");
				BabelTower tower = Forms.Display(form).Tower;
				// Removing the apex within 1 unit takes two bars, so the tower saved differs from
				// the one opened.
				tower.RemovePoint(tower.FindConnectionPoint(140, 340, 1), null);
				Dialogs.Answer(() => Private.Click(form, "menuItemSave"));
				Assert.Equal(opened, File.ReadAllText(saved));
				Assert.NotEqual(opened, File.ReadAllText(other));
				string lost = Path.Combine(Data.Folder(), "lost.xtw");
				File.Copy(saved, lost);
				// As on the desktop, lost.xtw has no environment beside it, and OK closes the
				// error.
				Forms.ThroughDialog(form, "menuItemOpenTower", "openTowerFileDialog", lost, "Open", "OK");
				// With no answers, any dialog is cancelled, so lost.xtw keeps its copied text.
				Dialogs.Answer(() => Private.Click(form, "menuItemSave"));
				Assert.Equal(opened, File.ReadAllText(lost));

				// Opening test.xgr clears the tower and loads its 2 const points.
				Forms.ThroughDialog(form, "menuItemOpenEditEnvironment", "openEditEnvironmentFileDialog", Path.Combine(folder, "test.xgr"), "Open");
				Assert.Empty(Forms.Display(form).Tower.Connectors);
				Assert.Equal(2, Forms.Display(form).EditEnvironment.ConstPoints.Count);
			}
			// A missing tower is reported, and the form opens all the same.
			PocketForm missing = null;
			Dialogs.Answer(() => missing = new PocketForm(Path.Combine(folder, "missing.xtw")), "OK");
			Assert.StartsWith("Error: System.IO.FileNotFoundException", Dialogs.Seen[0]);
			using (Forms.Open(missing))
			{
				Assert.Empty(Forms.Display(missing).Tower.Connectors);
			}
		}

		[Fact]
		public void SimulateShowMaterialsAndUndo()
		{
			using (PocketForm form = Forms.Open(new PocketForm(Data.TowerFile(Data.Folder()))))
			{
				BabelDisplay display = Forms.Display(form);
				// Here the display is passed to RemovePoint, and the Undo menu item brings both
				// removed bars back.
				display.Tower.RemovePoint(display.Tower.FindConnectionPoint(140, 340, 1), display);
				Assert.Single(display.Tower.Connectors);
				Private.Click(form, "menuItemUndo");
				Assert.Equal(3, display.Tower.Connectors.Count);

				Private.Click(form, "menuItemFast");
				Assert.True(display.Simulating);
				Private.Call(form, "timerMain_Tick", null, EventArgs.Empty);
				// One tick at Fast leaves 148, against 146 after one tick at UltraFast in the
				// desktop test.
				Assert.Equal(148, display.SimulationTimeLeft, 1);
				Private.Click(form, "menuItemStop");
				Assert.False(display.Simulating);
				// Stop puts the apex back at exactly (140,340).
				Assert.NotNull(display.Tower.FindConnectionPoint(140, 340, 0.0001f));

				Private.Click(form, "menuItemMaterials");
				Assert.True(display.ShowMaterials);
			}
		}

		[Fact]
		public void MoreMenuOpensBabelWebAndAbout()
		{
			using (PocketForm form = Forms.Open(new PocketForm("")))
			{
				// The web item also goes through the iexplore script on PATH.
				Assert.Equal("http://towergame.example/Babel.aspx", Browser.Opened(() => Private.Click(form, "menuItemBabelWeb")));
				Dialogs.Answer(() => Private.Click(form, "menuItemAbout"), "OK");
				Assert.Equal("About: ", Dialogs.Seen[0]);
			}
		}

		[Fact]
		public void QuitAsksToSaveTheTower()
		{
			Forms.QuitAsksToSaveTheTower(Forms.Open(new PocketForm(Data.TowerFile(Data.Folder()))));
		}
	}
}
