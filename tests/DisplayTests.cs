/*
 * Drives BabelDisplay's editing by mouse and keys: TestDisplay feeds its protected mouse and key
 * handlers synthetic events at client pixels, which with grid 20, zoom 1 and no scroll are design
 * units. The tests place Steel with right clicks, then select, delete, move, copy and undo,
 * checking the connectors and each material's count left in the EditEnvironment. Has asks the
 * connector list whether it contains a new Steel with the given ends. ThreadDisplay records the
 * thread of every mouse move, to show that edge scrolling reaches OnMouseMove only on the test's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Babel;
using Xunit;

namespace BabelTests
{
	/// <summary>
	/// BabelDisplay with its mouse and key handling reachable; grid 20, zoom 1, unscrolled, so
	/// client pixels are design units.
	/// </summary>
	class TestDisplay : BabelDisplay
	{
		public TestDisplay(EditEnvironment Environment)
		{
			// The control is 600 square over a 500 square design, so the tests' points up to 410
			// lie inside.
			Size = new Size(600, 600);
			DesignGridSize = 20;
			FullSize = new Size(500, 500);
			this.Environment = Environment;
			EditEnvironment = Environment;
			Tower = new BabelTower();
		}

		public EditEnvironment Environment;

		public void Down(int X, int Y)
		{
			// Every press and release uses the right button, the one that builds and selects in
			// these tests.
			OnMouseDown(new MouseEventArgs(MouseButtons.Right, 1, X, Y, 0));
		}

		public void Move(int X, int Y, MouseButtons Button)
		{
			OnMouseMove(new MouseEventArgs(Button, 0, X, Y, 0));
		}

		public void Up(int X, int Y)
		{
			OnMouseUp(new MouseEventArgs(MouseButtons.Right, 1, X, Y, 0));
		}

		public void RightClick(int X, int Y)
		{
			Down(X, Y);
			Up(X, Y);
		}

		public void RightDrag(int X1, int Y1, int X2, int Y2)
		{
			Down(X1, Y1);
			// A move to the midpoint comes before the move to the end, so the drag passes through
			// the handler twice with the button held.
			Move((X1 + X2) / 2, (Y1 + Y2) / 2, MouseButtons.Right);
			Move(X2, Y2, MouseButtons.Right);
			Up(X2, Y2);
		}

		public void Key(Keys Key)
		{
			Message m = new Message();
			// Command keys such as Insert, Delete and the arrows go through ProcessCmdKey with an
			// empty Message; characters go through OnKeyPress in Type.
			ProcessCmdKey(ref m, Key);
		}

		public void Type(char Key)
		{
			OnKeyPress(new KeyPressEventArgs(Key));
		}

		public bool Has(float X1, float Y1, float X2, float Y2)
		{
			return Tower.Connectors.Contains(new Steel(new ConnectionPoint(X1, Y1, false), new ConnectionPoint(X2, Y2, false)));
		}

		/// <summary>
		/// A steel triangle on the const points, built with right clicks.
		/// </summary>
		public void BuildTriangle()
		{
			// Key 1 picks Steel; each pair of clicks is one bar, and the three bars share three
			// points.
			Type('1');
			RightClick(100, 400); RightClick(160, 400);
			RightClick(100, 400); RightClick(140, 340);
			RightClick(160, 400); RightClick(140, 340);
		}
	}

	/// <summary>
	/// Keeps the thread of every OnMouseMove, the edge scrolling's synthetic ones included.
	/// </summary>
	class ThreadDisplay : TestDisplay
	{
		public ThreadDisplay(EditEnvironment Environment) : base(Environment)
		{
		}

		public List<int> MoveThreads = new List<int>();

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// The lock guards the list against moves arriving on any thread.
			lock (MoveThreads)
				MoveThreads.Add(Thread.CurrentThread.ManagedThreadId);
			base.OnMouseMove(e);
		}
	}

	public class DisplayTests
	{
		[Fact]
		public void RightClicksBuildWithinTheMaterialsLength()
		{
			// Three of each material.
			TestDisplay display = new TestDisplay(Data.Environment(3));
			// Key 1 picks the first material of the context menu.
			display.Type('1');
			Assert.Equal("Steel", display.Environment.ActualTool);
			Assert.True(display.ContextMenu.MenuItems[0].Checked);
			display.RightClick(100, 400);
			display.RightClick(160, 400);
			Assert.True(display.Has(100, 400, 160, 400));

			// 100 is longer than Steel's 80: nothing is added.
			display.RightClick(100, 400);
			display.RightClick(100, 300);
			Assert.Single(display.Tower.Connectors);

			// Chain mode starts the next connector at the last end.
			display.Key(Keys.Insert);
			// The bars made are (100,400)-(100,340) and then (100,340)-(140,340): the second
			// begins where the first ended, without a new first click.
			display.RightClick(100, 340);
			display.RightClick(140, 340);
			Assert.True(display.Has(100, 400, 100, 340));
			Assert.True(display.Has(100, 340, 140, 340));
			// All 3 Steel are used, so none are left and the material's menu item is disabled.
			Assert.Equal(0, display.Environment.FindToolByName("Steel").Count);
			Assert.False(display.ContextMenu.MenuItems[0].Enabled);

			// A fourth Steel is refused with an error box, and the tower keeps its 3 bars.
			Dialogs.Answer(() => display.RightClick(160, 400), "OK");
			Assert.Equal("Error: There were used too many connectors of type Steel.", Dialogs.Seen[0]);
			Assert.Equal(3, display.Tower.Connectors.Count);
		}

		[Fact]
		public void DeletePointAndDeleteConnectorModes()
		{
			TestDisplay display = new TestDisplay(Data.Environment(5));
			display.BuildTriangle();
			// The triangle uses 3 of the 5 Steel.
			Assert.Equal(2, display.Environment.FindToolByName("Steel").Count);

			// Shift+Delete removes a point: taking the apex also takes both bars on it and gives 2
			// Steel back, 4 in all.
			display.Key(Keys.Shift | Keys.Delete);
			display.RightClick(140, 340);
			Assert.Single(display.Tower.Connectors);
			Assert.Equal(4, display.Environment.FindToolByName("Steel").Count);
			display.Undo();
			Assert.Equal(3, display.Tower.Connectors.Count);

			// The connector under the mouse is marked, then a right click removes it.
			display.Key(Keys.Delete);
			// Delete alone works on connectors; hovering at (130,401), one unit below the base,
			// marks the base bar in the private selConn.
			display.Move(130, 401, MouseButtons.None);
			Assert.NotNull(Private.Get<Connector>(display, "selConn"));
			display.RightClick(130, 401);
			Assert.False(display.Has(100, 400, 160, 400));
			Assert.Equal(2, display.Tower.Connectors.Count);
			display.Undo();
			Assert.True(display.Has(100, 400, 160, 400));
		}

		[Fact]
		public void RectangleSelectionIsDeletedAndUndoBringsItBack()
		{
			TestDisplay display = new TestDisplay(Data.Environment(5));
			display.BuildTriangle();
			display.RightClick(200, 200);
			// Around the left and the top point: only the left side lies inside.
			display.RightDrag(90, 330, 150, 410);
			Assert.Single(Private.Get<System.Collections.ArrayList>(display, "selConns"));
			// The wider box, 90 to 170, holds all three points, and Delete removes both the bars
			// and the points; one Undo restores both.
			display.RightDrag(90, 330, 170, 410);
			display.Key(Keys.Delete);
			Assert.Empty(display.Tower.Connectors);
			Assert.Empty(display.Tower.ConnectionPoints);
			display.Undo();
			Assert.Equal(3, display.Tower.Connectors.Count);
			Assert.Equal(3, display.Tower.ConnectionPoints.Count);
		}

		[Fact]
		public void DraggingTheSelectionMovesIt()
		{
			TestDisplay display = new TestDisplay(Data.Environment(5));
			display.Type('1');
			display.RightClick(200, 200); display.RightClick(260, 200);
			display.RightClick(200, 200); display.RightClick(200, 260);
			display.RightClick(300, 300);
			// The box from (190,190) to (270,270) holds the two bars that meet at (200,200).
			display.RightDrag(190, 190, 270, 270);
			// Two grid steps right and one down, from a press on the upper bar.
			display.RightDrag(230, 200, 270, 220);
			Assert.True(display.Has(240, 220, 300, 220));
			Assert.True(display.Has(240, 220, 240, 280));
			Assert.Equal(2, display.Tower.Connectors.Count);
			// The count stays at 3 of 5, the two bars placed, so a move uses no material.
			Assert.Equal(3, display.Environment.FindToolByName("Steel").Count);
			display.Undo();
			Assert.True(display.Has(200, 200, 260, 200));
			Assert.True(display.Has(200, 200, 200, 260));
			Assert.Equal(2, display.Tower.Connectors.Count);
		}

		[Fact]
		public void CopyModeDragCopiesTheSelection()
		{
			TestDisplay display = new TestDisplay(Data.Environment(5));
			display.Type('1');
			display.RightClick(200, 200); display.RightClick(260, 200);
			display.RightClick(300, 300);
			display.RightDrag(190, 190, 270, 210);
			// In copy mode a drag 60 down keeps the bar and adds a copy at y 260, using a second
			// Steel; Undo removes only the copy and gives the Steel back.
			display.CopyMode = true;
			display.RightDrag(230, 200, 230, 260);
			Assert.True(display.Has(200, 200, 260, 200));
			Assert.True(display.Has(200, 260, 260, 260));
			Assert.Equal(3, display.Environment.FindToolByName("Steel").Count);
			display.Undo();
			Assert.Single(display.Tower.Connectors);
			Assert.Equal(4, display.Environment.FindToolByName("Steel").Count);
		}

		[Fact]
		public void KeysScrollTheView()
		{
			TestDisplay display = new TestDisplay(Data.Environment(5));
			display.AutoScroll = true;
			display.AutoScrollMinSize = new Size(1000, 2000);
			display.Key(Keys.Down);
			display.Key(Keys.Down);
			display.Key(Keys.Right);
			// Each arrow scrolls 20 and AutoScrollPosition reads back negative, so two Downs and
			// one Right give (-20,-40).
			Assert.Equal(new Point(-20, -40), display.AutoScrollPosition);
			display.Key(Keys.End);
			// End scrolls to the bottom: 2000 tall minus the 600-high view leaves 1400.
			Assert.Equal(-1400, display.AutoScrollPosition.Y);
			display.Key(Keys.Home);
			Assert.Equal(0, display.AutoScrollPosition.Y);
		}

		[Fact]
		public void RightDragAtTheTopEdgeScrollsOnTheDisplaysThread()
		{
			ThreadDisplay display = new ThreadDisplay(Data.Environment(5));
			display.AutoScroll = true;
			display.AutoScrollMinSize = new Size(1000, 2000);
			// Starting 400 down leaves room to scroll up; the position is set with positive values
			// and read back negative.
			display.AutoScrollPosition = new Point(0, 400);
			int thread = Thread.CurrentThread.ManagedThreadId;
			// The scrolling's own moves read the pointer, which is held within scrollMargin of the top.
			Cursor.Position = display.PointToScreen(new Point(300, 5));
			display.Down(300, 300);
			display.Move(300, 5, MouseButtons.Right);
			DateTime end = DateTime.Now.AddSeconds(2);
			// Events are pumped until the view has scrolled at least 40 toward the top, Y from
			// -400 to -360, or 2 seconds pass.
			while (DateTime.Now < end && display.AutoScrollPosition.Y < -360)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			display.Up(300, 5);
			Assert.True(display.AutoScrollPosition.Y >= -360);
			// More than the two moves sent here means the scrolling made moves of its own, and
			// each one ran on the test's thread.
			Assert.True(display.MoveThreads.Count > 2);
			Assert.All(display.MoveThreads, id => Assert.Equal(thread, id));
		}
	}
}
