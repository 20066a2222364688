using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Babel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BabelTests
{
	/// <summary>
	/// Reaches the forms' private handlers and fields, as the menus and dialogs would.
	/// </summary>
	static class Private
	{
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		public static object Call(object Target, string Name, params object[] Args)
		{
			Type t = Target as Type ?? Target.GetType();
			try
			{
				return t.GetMethod(Name, All).Invoke(Target is Type ? null : Target, Args);
			}
			catch (TargetInvocationException ex)
			{
				throw ex.InnerException;
			}
		}

		public static T Get<T>(object Target, string Name)
		{
			return (T)Target.GetType().GetField(Name, All).GetValue(Target);
		}

		public static void Click(object Form, string MenuItem)
		{
			Get<MenuItem>(Form, MenuItem).PerformClick();
		}
	}

	/// <summary>
	/// Opens the programs' forms and runs their menu items through file dialogs.
	/// </summary>
	static class Forms
	{
		public static T Open<T>(T Form) where T : Form
		{
			Form.Show();
			Application.DoEvents();
			return Form;
		}

		public static BabelDisplay Display(Form Form)
		{
			return Private.Get<BabelDisplay>(Form, "BabelDisplay");
		}

		/// <summary>
		/// Points the named file dialog at a file, then runs the menu item, pressing Button in the
		/// dialog and then the Answers of any message boxes.
		/// </summary>
		public static void ThroughDialog(Form Form, string Item, string Dialog, string File, string Button, params string[] Answers)
		{
			Private.Get<FileDialog>(Form, Dialog).FileName = File;
			string[] buttons = new string[Answers.Length + 1];
			buttons[0] = Button;
			Answers.CopyTo(buttons, 1);
			Dialogs.Answer(() => Private.Click(Form, Item), buttons);
		}

		/// <summary>
		/// Quits a form that holds a tower: Cancel in "Save tower?" keeps it open, No closes it.
		/// </summary>
		public static void QuitAsksToSaveTheTower(Form Form)
		{
			Dialogs.Answer(() => Private.Click(Form, "menuItemQuit"), "Cancel");
			Assert.Equal("Save: Save tower?", Dialogs.Seen[0]);
			Assert.True(Form.Visible);
			Dialogs.Answer(() => Private.Click(Form, "menuItemQuit"), "No");
			Assert.False(Form.Visible);
		}
	}

	/// <summary>
	/// Answers the modal dialogs that a call opens, each with the next button text, and keeps
	/// what each one said.
	/// </summary>
	static class Dialogs
	{
		public static List<string> Seen = new List<string>();

		public static void Answer(System.Action Call, params string[] Buttons)
		{
			Queue<string> answers = new Queue<string>(Buttons);
			Seen.Clear();
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form f in new ArrayList(Application.OpenForms))
				{
					if (!f.Modal || !f.Visible)
						continue;
					FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					string said = f.Text + ": " + (text == null ? "" : text.GetValue(f));
					// A dialog that no answer is left for is cancelled, so the test goes on to fail.
					if (answers.Count == 0)
					{
						Seen.Add(said);
						f.DialogResult = DialogResult.Cancel;
					}
					else if (Press(f, answers.Peek()))
					{
						Seen.Add(said);
						answers.Dequeue();
					}
				}
			};
			timer.Start();
			try
			{
				Call();
			}
			finally
			{
				timer.Dispose();
			}
			Assert.Empty(answers);
		}

		static bool Press(Control Parent, string Text)
		{
			foreach (Control c in Parent.Controls)
			{
				if (c is Button && c.Text.Replace("&", "") == Text)
				{
					((Button)c).PerformClick();
					return true;
				}
				if (Press(c, Text))
					return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Files and towers the tests share: a temporary folder, an environment with const points
	/// and a few towers built on it.
	/// </summary>
	static class Data
	{
		public static string Folder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "babel-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Const points at (100,400) and (160,400); Steel and Steel rope as many as Count.
		/// </summary>
		public static EditEnvironment Environment(int Count)
		{
			EditEnvironment env = new EditEnvironment();
			string core = Path.GetFileName(typeof(BabelTower).Assembly.Location);
			env.AvailableTools.Add(new EditEnvironment.AvailableToolInfo(core, "Babel.Steel", Count));
			env.AvailableTools.Add(new EditEnvironment.AvailableToolInfo(core, "Babel.SteelRope", Count));
			env.ConstPoints.Add(new System.Drawing.Point(100, 400));
			env.ConstPoints.Add(new System.Drawing.Point(160, 400));
			env.FullName = "Test";
			return env;
		}

		public static BabelTower Tower(EditEnvironment Environment)
		{
			BabelTower tower = new BabelTower();
			tower.EnvInfoProvider = Environment;
			return tower;
		}

		public static Connector Add(BabelTower Tower, string Tool, float X1, float Y1, float X2, float Y2)
		{
			EditEnvironment env = (EditEnvironment)Tower.EnvInfoProvider;
			return Tower.AddConnector(env.GetConnector(Tool, new ConnectionPoint(X1, Y1, false), new ConnectionPoint(X2, Y2, false)), null, true);
		}

		/// <summary>
		/// A steel triangle standing on the two const points.
		/// </summary>
		public static BabelTower Triangle(EditEnvironment Environment)
		{
			BabelTower tower = Tower(Environment);
			Add(tower, "Steel", 100, 400, 160, 400);
			Add(tower, "Steel", 100, 400, 140, 340);
			Add(tower, "Steel", 160, 400, 140, 340);
			return tower;
		}

		/// <summary>
		/// Writes the environment as the desktop's Save Edit Environment does, and the triangle as a
		/// .xtw naming it, as SaveTower does; returns the .xtw's path.
		/// </summary>
		public static string TowerFile(string Folder)
		{
			EditEnvironment env = Environment(10);
			string envPath = Path.Combine(Folder, "test.xgr");
			System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(envPath, System.Text.Encoding.ASCII);
			w.Formatting = System.Xml.Formatting.Indented;
			w.WriteStartDocument();
			env.Serialize(w);
			w.WriteEndDocument();
			w.Close();
			string towerPath = Path.Combine(Folder, "test.xtw");
			w = new System.Xml.XmlTextWriter(towerPath, System.Text.Encoding.ASCII);
			w.WriteStartDocument(true);
			w.WriteStartElement("Tower");
			w.WriteElementString("Environment", "test.xgr");
			Triangle(env).Serialize(w, env);
			w.WriteEndElement();
			w.Close();
			return towerPath;
		}
	}
}
