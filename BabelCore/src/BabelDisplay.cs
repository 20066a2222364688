/*
 * A scrollable, zoomable Windows Forms control for editing a tower of connectors on a grid of
 * nodes and for showing its simulation. Every frame is drawn in design units into a back-buffer
 * bitmap by PaintOnGraphics, and OnPaint then scales that bitmap by zoom onto the screen at the
 * scroll offset. Right-button releases add connectors between grid nodes, delete points or
 * connectors, toggle const points, or finish a rectangle selection or a drag that moves or copies
 * it. While Simulating is true, all mouse editing is skipped. As an IHistoryRecorder, the control
 * is passed to tower calls as `this` so they can record actions through AddAction and
 * AddConnector(s), and Undo replays the inverse of the last action with no recorder. The back
 * buffer only exists once FullSize is set to a positive size, and OnPaint draws through it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Threading;
using System.Collections;

namespace Babel
{
	public class BabelDisplay : System.Windows.Forms.ScrollableControl, IHistoryRecorder
	{
		/// <summary>
		/// Move shifts the selected connectors when the drag ends and Copy duplicates them;
		/// OnMouseUp passes `dragMode == Move` to MoveCopyConnectors.
		/// </summary>
		protected enum DragMode
		{
			Move,
			Copy,
			None
		}
		/// <summary>
		/// Decides what a right click does when the environment has no active tool (ActualTool is
		/// null).
		/// </summary>
		private enum Modes
		  {
		  DeletePointMode,
		  DeleteConnectorMode,
		  ConstPointMode
		  }

		/// <summary>
		/// Extra pixels added to each axis of the back buffer. OnMouseUp also uses it as a size
		/// threshold: a selection rectangle smaller than this in both width and height counts as a
		/// click.
		/// </summary>
		protected const int backMargin = 10;
		/// <summary>
		/// Distance in client pixels from an edge within which a right-button drag starts
		/// auto-scrolling.
		/// </summary>
		protected const int scrollMargin = 20;
		/// <summary>
		/// Grid node under the cursor for the hover highlight, or the node a drag is measured from;
		/// -1 means none.
		/// </summary>
		protected int mousePosX = -1;
		protected int mousePosY = -1;
		/// <summary>
		/// Grid node picked as the first end of a new connector; -1 means no node is picked.
		/// </summary>
		protected int selX = -1;
		protected int selY = -1;
		/// <summary>
		/// Holds clones of origSelConns; these clones are moved during a drag as a preview.
		/// origSelConns holds the tower's own connectors and is what gets committed or deleted.
		/// </summary>
		protected ArrayList selConns = new ArrayList();
		protected ArrayList origSelConns = new ArrayList();
		protected DragMode dragMode = DragMode.None;
		/// <summary>
		/// Connector under the cursor in DeleteConnectorMode; it is drawn dashed red.
		/// </summary>
		protected Connector selConn = null;
		protected BabelTower tower;
		protected EditEnvironment editEnvironment = new EditEnvironment(true);
		/// <summary>
		/// The selection rectangle in design units; it is empty when no rectangle is being dragged.
		/// </summary>
		protected Rectangle selRect;
		protected Point selRectStart;
		/// <summary>
		/// Passed to InitComputingCore and CalculateMaxHeight. When BabelHelper finds nothing (0),
		/// it falls back to fullSize.Height.
		/// </summary>
		protected float lowestEnvironmentPoint = 0;
		/// <summary>
		/// Total offset of the current drag in design units, built up one grid step at a time in
		/// OnMouseMove.
		/// </summary>
		protected int dragX;
		protected int dragY;
		/// <summary>
		/// Undo stack of Action entries. AddConnector(s) append to its last entry, so an action
		/// must be added first.
		/// </summary>
		protected ArrayList ActionHistory = new ArrayList();
		protected Bitmap backBuffer;
		/// <summary>
		/// Created disabled; OnMouseMove arms it near the edges and OnMouseUp stops it.
		/// </summary>
		protected System.Threading.Timer scrollTimer;
		protected ScrollDirections scrollDirection;

		public float MaxHeight;
		/// <summary>
		/// Step subtracts from this value and stops once it reaches zero or less; OnPaint shows it
		/// while simulating.
		/// </summary>
		public float SimulationTimeLeft;
		private float zoom = 1f;
		private OnScrollChangedDelegate scrollChangedHandlers=null;
		private Modes Mode;
		private Color pointColor;
		private float designGridSize;
		protected Size fullSize;
		private bool showNumbers;
		private bool showMaterials;
		private bool simulating = false;
		protected bool chainEditMode = false;
		protected bool copyMode = false;

		public event OnScrollChangedDelegate OnScrollChanged
		{
			add
			{
				scrollChangedHandlers += value;
			}
			remove
			{
				scrollChangedHandlers -= value;
			}
		}
		/// <summary>
		/// Changing the tower wires in the environment provider, recomputes the height and drops
		/// selections that belonged to the previous tower. Setting null skips the wiring but still
		/// clears the selections.
		/// </summary>
		public BabelTower Tower {get{return tower;}
										set
										{
											tower = value;
											if (tower != null)
											{
												tower.EnvInfoProvider=editEnvironment;
												CalculateMaxHeight();
											}
											selConns.Clear();
											origSelConns.Clear();
											Invalidate();
										}
				}
		/// <summary>
		/// The lowest point is found before the tower is told about the environment, and the
		/// context menu is rebuilt from the new environment's tools.
		/// </summary>
		public EditEnvironment EditEnvironment {get{return editEnvironment;}
										set
										{
											editEnvironment=value;
											FindLowestEnvPoint();
											if (Tower != null)
												Tower.EnvInfoProvider=value;
											CreateContextMenu();
											Invalidate();
										}
				}
		public Color PointColor
		{
			get{return pointColor;}
			set{pointColor = value;
				Invalidate();
			}
		}
		public float DesignGridSize
		{
			get{return designGridSize;}
			set{designGridSize = value;
				Invalidate();
			}
		}
		/// <summary>
		/// Hides the base property so that every assignment repaints and raises OnScrollChanged. As
		/// in WinForms, the getter returns negative offsets while the setter takes positive ones,
		/// which is why callers negate it.
		/// </summary>
		public System.Drawing.Point AutoScrollPosition
		{
			get { return base.AutoScrollPosition; }
			set 
			{	base.AutoScrollPosition = value;
				Invalidate();
				if (scrollChangedHandlers!=null)scrollChangedHandlers();
			}
		}
		/// <summary>
		/// Size of the drawing area in design units. A positive size replaces the back buffer with
		/// one of that size plus backMargin; a zero or negative size keeps the old buffer.
		/// </summary>
		public Size FullSize
		{
			get { return fullSize; }
			set 
			{	fullSize = value;
				if (lowestEnvironmentPoint == 0)
					lowestEnvironmentPoint = fullSize.Height;
				if (value.Width > 0 && value.Height > 0)
				{
					if (backBuffer != null)
						backBuffer.Dispose();
					using (Graphics g = CreateGraphics())
						backBuffer = new Bitmap(fullSize.Width + backMargin, fullSize.Height + backMargin, g);
				}
			}
		}
		/// <summary>
		/// Scales AutoScrollMinSize by the ratio of the new zoom to the old, so it must run before
		/// zoom is overwritten. For example, a minimum width of 1000 at zoom 1 becomes 2000 when
		/// the zoom is set to 2.
		/// </summary>
		public float Zoom
		{
			get { return zoom; }
			set 
			{	base.AutoScrollMinSize = new Size((int)(AutoScrollMinSize.Width * 
											(value / zoom)), 
											(int)(AutoScrollMinSize.Height * 
											(value / zoom)));
				zoom = value;
				Invalidate();
			}
		}
		public bool ShowNumbers
		{
			get	{ return showNumbers;  }
			// Refresh repaints at once, unlike the Invalidate used by the other setters.
			set	{showNumbers = value; Refresh(); }	
		}

		public bool ShowMaterials
		{
			get	{ return showMaterials;  }
			set	{ showMaterials = value; Refresh(); }	
		}
		/// <summary>
		/// Only a false-to-true change initializes the computing core and only true-to-false calls
		/// Cleanup; both need Tower to be non-null. Any assignment clears the picked node and
		/// repaints.
		/// </summary>
		public bool Simulating
		{
			get	{return simulating;}
			set 
			{
				if (!simulating && value)
				{
					FindLowestEnvPoint();
					Tower.InitComputingCore(lowestEnvironmentPoint);
				}
				if (simulating && (!value))
				{
					Tower.Cleanup();
				}
	
				simulating = value;
				selX = -1;
				selY = -1;
				Refresh();
			}
		}
		public bool ChainEditMode {get{return chainEditMode;}
								   set{chainEditMode = value;}
		}
		public bool CopyMode {get{return copyMode;}
							  set{copyMode = value;}
		}
		/// <summary>
		/// The timer is built with a due time of -1, so it never fires until OnMouseMove changes
		/// it. Assigning EditEnvironment to itself runs its setter, which finds the lowest point
		/// and builds the context menu.
		/// </summary>
		public BabelDisplay()
		{
			TabStop=true;
			SetStyle(ControlStyles.Selectable,true);
			scrollTimer = new System.Threading.Timer(new TimerCallback(ScrollCallback), null, -1, 200);
			this.EditEnvironment = editEnvironment;
		}
		/// <summary>
		/// A result of 0 is treated as "nothing found" and replaced by the bottom of the drawing
		/// area.
		/// </summary>
		protected void FindLowestEnvPoint()
		{
			lowestEnvironmentPoint = BabelHelper.FindLowestEnvPoint(this.EditEnvironment);
			if (lowestEnvironmentPoint == 0)
				lowestEnvironmentPoint = fullSize.Height;
		}

		public void CalculateMaxHeight()
		{
			MaxHeight = BabelHelper.CalculateMaxHeight(Tower, lowestEnvironmentPoint);
		}
		/// <summary>
		/// Runs up to Count steps and stops early once the time left reaches zero. For example,
		/// with Step 0.1, Count 10 and 0.25 left, it runs three steps and leaves -0.05. The tower
		/// data and height are updated once after the loop, and the method returns true in every
		/// case.
		/// </summary>
		public bool Step(float Step, int Count)
		{
			for (int a = 0; a < Count; a++)
			{
				tower.Step(Step);
				SimulationTimeLeft -= Step;
				if (SimulationTimeLeft <= 0)
					break;
			}
			Tower.UpdateData();
			CalculateMaxHeight();
			Invalidate();
			return true;
		}
		
		/// <summary>
		/// Draws in design units only; zoomFactor stays 1 because OnPaint scales the whole bitmap
		/// by zoom.
		/// </summary>
		public void PaintOnGraphics(Graphics g)
		{
			Pen blue = new Pen(Color.Blue, 1);
			Pen seaGreen = new Pen(Color.LightSeaGreen, 1);
			Pen firebrick = new Pen(Color.Firebrick, 2);
			Pen red = new Pen(Color.Red, 2);
			red.DashStyle = DashStyle.Dot;
			Pen yellow = new Pen(Color.Yellow, 2);
			float actualGridSize;
			float zoomFactor = 1;
			SolidBrush br = new SolidBrush(Color.WhiteSmoke);
			Font font = new Font("Arial", 9, FontStyle.Bold);

			//Clear the backgroung
			using (SolidBrush back = new SolidBrush(BackColor))
				g.FillRectangle(back, 0, 0, fullSize.Width + backMargin, fullSize.Height + backMargin);
			// A 5-pixel shift keeps nodes at coordinate 0 inside the margin; OnPaint offsets
			// destRect by -5 to match.
			g.TranslateTransform(5, 5);
			actualGridSize = designGridSize * zoomFactor;
			// Nodes per axis, counting both edges; for example, a width of 400 with a grid of 20
			// gives 21. When a tool is active and a node is picked, nodes within the tool's reach
			// of it are drawn sea green.
			int Width = (int)((fullSize.Width) / actualGridSize) + 1;
			int Height = (int)((fullSize.Height) / actualGridSize) + 1;

			//Draw reference grid
			if (!simulating)
			for (int x = 0 ; x < Width ; x++)
				for (int y = 0 ; y < Height ; y++)
					if (editEnvironment.ActualTool != null && selX != -1 && selY != -1 && CheckMaxLen(selX , selY, x , y))
						g.DrawEllipse(seaGreen, (int)(x * actualGridSize - 1), (int)(y * actualGridSize - 1), 3, 3);
					else
						g.DrawEllipse(blue, (int)(x * actualGridSize - 1), (int)(y * actualGridSize - 1), 3, 3);

			//Draw the tower
			if (Tower != null)
				BabelPainter.DrawTower(g, tower, editEnvironment, zoomFactor, ShowMaterials, ShowNumbers);

			//Draw connector for deletion
			if (!simulating)
			{
			// In delete-connector mode, the connector under the cursor is drawn dashed red.
			if (selConn != null)
				g.DrawLine(red, (int)selConn.A.State.X, (int)selConn.A.State.Y, (int)selConn.B.State.X, (int)selConn.B.State.Y);
			}
			//Draw selection rectangle
			if ((!simulating) && (!selRect.IsEmpty))
				g.DrawRectangle(red, selRect);

			//Draw highlight point
			if (!simulating)
			{
			// The cursor highlight shows only when the cursor node is within the tool's reach of
			// the picked node, or when no node is picked. It is hidden during a rectangle
			// selection or a drag, and its label is the tool name or the name of the current mode.
			if (CheckMaxLen() || selX == -1 && selY == -1)
			{
			if (selRect.IsEmpty && dragMode == DragMode.None)
	        {
			g.DrawEllipse(firebrick, (int)(mousePosX * designGridSize - 4), (int)(mousePosY * designGridSize - 4), 9, 9);
			string draw = "";
			if (this.EditEnvironment.ActualTool == null)
				switch(Mode)
					{
					case Modes.ConstPointMode:
						draw = "Const point";
						break;
					case Modes.DeletePointMode:
						draw = "Delete point";
						break;
					case Modes.DeleteConnectorMode:
						draw = "Delete connector";
						break;
					}
			else
				draw = this.EditEnvironment.ActualTool;
			g.DrawString(draw, font , br,(int)(mousePosX * actualGridSize), (int)(mousePosY * actualGridSize));
			}
			}
			}
			//Draw selected point
			if ((!simulating) && selX != -1 && selY != -1  && selRect.IsEmpty)
				g.DrawEllipse(yellow, (int)(selX * actualGridSize - 4), (int)(selY * actualGridSize - 4), 9, 9);

			// Selections are drawn from the clones, so they follow the drag preview before
			// anything is committed.
			if ((!simulating) && (selConns.Count > 0))
			{
				foreach(Connector conn in selConns)
					g.DrawLine(red, (int)conn.A.State.X, (int)conn.A.State.Y, (int)conn.B.State.X, (int)conn.B.State.Y);
			}
			if ((!simulating) && (selConns.Count > 0))
			{
				foreach(Connector conn in selConns)
				{
					g.DrawEllipse(yellow, (int)(conn.A.State.X - 4), (int)(conn.A.State.Y - 4), 9, 9);
					g.DrawEllipse(yellow, (int)(conn.B.State.X - 4), (int)(conn.B.State.Y - 4), 9, 9);
				}
			}
			blue.Dispose();
			seaGreen.Dispose();
			firebrick.Dispose();
			red.Dispose();
			yellow.Dispose();
			br.Dispose();
			font.Dispose();
		}
		
		/// <summary>
		/// Background erasing is left empty: OnPaint fills everything outside the buffer itself,
		/// and the buffer covers the rest.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
		}
		/// <summary>
		/// Builds the frame in backBuffer and overlays MaxHeight, plus the time left while
		/// simulating, then draws the buffer scaled by zoom. The font size is 30/zoom, so after
		/// scaling the text is about 30 points on screen; at zoom 2 it is 15 points in the buffer.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics backGraph = Graphics.FromImage(backBuffer);
			SolidBrush br = new SolidBrush(Color.FromArgb(200,Color.RoyalBlue.R, Color.RoyalBlue.G, Color.RoyalBlue.B));
			Font font = new Font("Arial", (int)(30/zoom), FontStyle.Bold);
			PaintOnGraphics(backGraph);
			SizeF size = backGraph.MeasureString(String.Format("{0:0.00}", MaxHeight), font);
			// Dividing the negated scroll offset by zoom gives the buffer position of the visible
			// top-left corner, so the number stays pinned there while scrolling.
			backGraph.DrawString(String.Format("{0:0.00}", MaxHeight), font , br,(int)(-AutoScrollPosition.X / zoom), (int)((-AutoScrollPosition.Y + 6) / zoom));

			if (simulating)
			   backGraph.DrawString(String.Format("{0:0.00}", SimulationTimeLeft), font , br,(int)(-AutoScrollPosition.X / zoom), (int)((-AutoScrollPosition.Y + 6) / zoom + size.Height));

			Rectangle destRect = new Rectangle(AutoScrollPosition.X - 5, 
											AutoScrollPosition.Y - 5, 
											(int)((fullSize.Width + backMargin) * zoom), 
											(int)((fullSize.Height + backMargin) * zoom));
			// Only the area outside the scaled buffer is filled with BackColor; the clip is reset
			// before the buffer is drawn.
			e.Graphics.SetClip(destRect, CombineMode.Exclude);
			using (SolidBrush back = new SolidBrush(BackColor))
				e.Graphics.FillRectangle(back, e.ClipRectangle);
			e.Graphics.ResetClip();
			e.Graphics.DrawImage(backBuffer,destRect , 0, 0, fullSize.Width + backMargin, fullSize.Height + backMargin, GraphicsUnit.Pixel);
			backGraph.Dispose();
			br.Dispose();
			font.Dispose();
		}
		/// <summary>
		/// Converts client pixels to design units. For example, e.X 100 with scroll X -50 and zoom
		/// 2 gives (100 + 50) / 2 = 75.
		/// </summary>
		protected void TranslateCoords(ref float X, ref float Y)
		{
			X = (X - AutoScrollPosition.X) / zoom;
			Y = (Y - AutoScrollPosition.Y) / zoom;
		}
		/// <summary>
		/// The inverse of TranslateCoords for rectangles; it gives client pixels for Invalidate.
		/// </summary>
		protected Rectangle ReTranslateRect(Rectangle Rect)
		{
			return new Rectangle((int)(Rect.X * zoom + AutoScrollPosition.X),
								 (int)(Rect.Y * zoom + AutoScrollPosition.Y),
								 (int)(Rect.Width * zoom), 
								 (int)(Rect.Height * zoom));
		}

		/// <summary>
		/// Compares the Euclidean distance between two grid nodes, in design units, with the tool's
		/// maximum length. For example, with a grid of 10, nodes (0,0) and (3,4) are 50 apart.
		/// </summary>
		protected bool CheckMaxLen(int gridX1,int gridY1, int gridX2, int gridY2)
		{
			float x1 = gridX1 * designGridSize, x2 = gridX2 * designGridSize, y1 = gridY1 * designGridSize, y2 = gridY2 * designGridSize;
			return ((Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2)) 
				<= EditEnvironment.ActualToolMaxLen));
		}
		/// <summary>
		/// With no tool this is always true, so in delete or const modes the highlight is never
		/// limited by distance.
		/// </summary>
		protected bool CheckMaxLen()
		{
			if (editEnvironment.ActualTool == null)
				return true;
			else
				return CheckMaxLen(selX, selY, mousePosX, mousePosY);
		}

		/// <summary>
		/// A right press on the selection starts dragging it (a copy in copy mode); any other
		/// right press starts a selection rectangle. Both are in design units.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (!simulating && e.Button == MouseButtons.Right)
			{
				float mouseX = e.X, mouseY = e.Y;
				TranslateCoords(ref mouseX, ref mouseY);
				// The hit test uses the clones, with a tolerance of 10 design units.
				if (selConns.Count > 0 && Tower.FindConnector(mouseX, mouseY, 10, selConns) != null)
				{
					dragMode = copyMode ? DragMode.Copy : DragMode.Move;
					dragX = dragY = 0;
					// OnMouseMove measures the drag in grid steps from this node.
					mousePosX = (int)Math.Round(mouseX / designGridSize);
					mousePosY = (int)Math.Round(mouseY / designGridSize);
				}
				else
					selRectStart = new Point((int)mouseX, (int)mouseY);
			}
			base.OnMouseDown(e);
		}

		/// <summary>
		/// All editing happens on right-button release, and the first thing done is to stop
		/// auto-scrolling.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (!simulating)
			{
			switch((e.Button))
			{
			case MouseButtons.Right:
				scrollTimer.Change(-1, 0);
				if (dragMode != DragMode.None)
				{
					// The originals are committed with the accumulated offset, and `this` records
					// the change in history. If too many connectors are used, the error is shown
					// and the preview clones are dropped.
					try
					{	Tower.MoveCopyConnectors(origSelConns, dragX, dragY, dragMode == DragMode.Move, this, null);
					}
					catch (Babel.TooManyConnectorsUsed excep)
					{
						MessageBox.Show(excep.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
						selConns.Clear();
					}
					CalculateMaxHeight();
					Invalidate();
					dragMode = DragMode.None;
					// A drag that moved ends here; a drag with zero offset falls through and is
					// handled as a click.
					if (dragX != 0 || dragY != 0)
					{
						base.OnMouseUp(e);
						return;
					}
				}
				// A rectangle smaller than backMargin on both sides counts as a click; a larger
				// one becomes a selection.
				if (selRect.Width < backMargin && selRect.Height < backMargin)	//perform the adding of point or connector
				{
					float mouseX = e.X, mouseY = e.Y;
					TranslateCoords(ref mouseX, ref mouseY);
					// Clicks beyond the drawing area do nothing except clear the selection.
					if (mouseX < fullSize.Width && mouseY < fullSize.Height)
					{
						// Snaps to the nearest node; with a grid of 20, mouseX 29 gives node 1 and
						// 31 gives node 2.
						int x = (int)Math.Round(mouseX / designGridSize), y = (int)Math.Round(mouseY / designGridSize);
						// With a tool, the first click picks the start node and a click on another
						// node adds a connector. Clicking the picked node again unpicks it.
						if (this.EditEnvironment.ActualTool != null)	//making point		
							if (x != selX || y != selY)
							{
								if (selX == -1 && selY == -1)
								{
									selX = x;
									selY = y;
								}
								else
								{
									try
									{
										// mousePosX/Y are set so that CheckMaxLen measures to the
										// clicked node. An out-of-reach click returns at once and
										// keeps the start node picked.
										mousePosX = x; mousePosY = y;
										if (CheckMaxLen())
										{
											// Node coordinates become design units by multiplying
											// by the grid size.
											Tower.AddConnector(this.EditEnvironment.GetConnector(new ConnectionPoint(selX * designGridSize, selY * designGridSize, false), new ConnectionPoint(x * designGridSize, y * designGridSize, false)), this, true);
											CreateContextMenu();
										}
										else
											return;
									}
									catch (Babel.TooManyConnectorsUsed exc)
									{
										MessageBox.Show(exc.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
									}
									// In chain mode the end node becomes the next start node, so
									// successive clicks draw a connected line of connectors.
									if (chainEditMode)
									{
										selX = x;
										selY = y;
									}
									else
									{
										selX = selY = -1; 
									}
								}
								CalculateMaxHeight();
								Invalidate();
							}
							else
							{
								selX = selY = -1; 
								Invalidate();
							}
						else
							switch (Mode)
							{
							 case Modes.DeletePointMode:	//deleting point
									// A point is found within 10 design units of the click.
									ConnectionPoint point = Tower.FindConnectionPoint(mouseX, mouseY, 10);
									if (point != null)
									{
									Tower.RemovePoint(point, this);
									CreateContextMenu();
									CalculateMaxHeight();
									Invalidate();
									}
								break;
							 case Modes.DeleteConnectorMode:	//deleting connector
								Connector connector = Tower.FindConnector(mouseX, mouseY, 10);
								if (connector != null)
								{
								Tower.RemoveConnector(connector, this, true);
								CreateContextMenu();
								CalculateMaxHeight();
								Invalidate();
								}
								break;
							 // Const points are stored in design units, and each click toggles
							 // whether the point is in the list.
							 case Modes.ConstPointMode:
								x = (int)(x * designGridSize);
								y = (int)(y * designGridSize);

								if (!this.EditEnvironment.ConstPoints.Contains(new System.Drawing.Point(x, y)))
									this.EditEnvironment.ConstPoints.Add(new System.Drawing.Point(x, y));
								else
									this.EditEnvironment.ConstPoints.Remove(new System.Drawing.Point(x, y));
								Invalidate();
								break;
							}
					}
					selConns.Clear();
				}
				else
					if (selRectStart != Point.Empty)
					{
						// The tower's connectors are kept for committing, and clones are made so a
						// drag can move them without touching the tower.
						origSelConns = Tower.GetConnectorsInRect(selRect);
						selConns = new ArrayList(origSelConns.Count);
						foreach (Connector conn in origSelConns)
							selConns.Add(conn.Clone());

						Invalidate();
						selX = selY = -1;
					}
				// Both reset so the next right press starts a fresh selection.
				selRect = Rectangle.Empty;
				selRectStart = Point.Empty;
				break;
			}
			}
			base.OnMouseUp(e);
		}

		/// <summary>
		/// Lists the environment's tool items, then a separator and three fixed items whose checks
		/// show the current mode. Each item's Text goes back into SelectTool, so these texts must
		/// match its cases.
		/// </summary>
		protected void CreateContextMenu()
		{
			ContextMenu = this.EditEnvironment.CreateContextMenu(new EventHandler(ToolSelected));
			MenuItem sep = new MenuItem();
			sep.Text = "-";
			this.ContextMenu.MenuItems.Add(sep);
			MenuItem menuItem = new MenuItem();
			menuItem.Text = "Delete point";
			menuItem.Click += new EventHandler(ToolSelected);
			menuItem.Checked = editEnvironment.ActualTool == null && Mode == Modes.DeletePointMode;
			this.ContextMenu.MenuItems.Add(menuItem);
			MenuItem menuItem1 = new MenuItem();
			menuItem1.Text = "Delete connector";
			menuItem1.Click += new EventHandler(ToolSelected);
			menuItem1.Checked = editEnvironment.ActualTool == null && Mode == Modes.DeleteConnectorMode;
			this.ContextMenu.MenuItems.Add(menuItem1);

			MenuItem menuItem2 = new MenuItem();
			menuItem2.Text = "Chain mode";
			menuItem2.Click += new EventHandler(ToolSelected);
			menuItem2.Checked = chainEditMode;
			this.ContextMenu.MenuItems.Add(menuItem2);
		}

		/// <summary>
		/// Fixed names switch mode or toggle chain editing; any other text is a tool item, and the
		/// tool name is the text up to the first "(". Text without "(" makes Substring throw.
		/// </summary>
		private void SelectTool(string ToolName)
		{
		switch (ToolName)
			{
				case "Delete point":
					this.EditEnvironment.ActualTool = null;
					Mode = Modes.DeletePointMode;
					selX = -1; selY = -1;	//if we were making some connection
					selConn = null;
					break;
				case "Delete connector":
					this.EditEnvironment.ActualTool = null;
					Mode = Modes.DeleteConnectorMode;
					selX = selY = -1; //if we were making some connection
					mousePosX = mousePosY = -1;
					break;
				case "Chain mode":
					chainEditMode = !chainEditMode;
					break;
				case "Const point":
				  this.EditEnvironment.ActualTool = null;
				  Mode = Modes.ConstPointMode;
				  break;
				default:
					this.EditEnvironment.ActualTool = ToolName.Substring(0, ToolName.IndexOf("("));
					selConn = null; //when adding connection
					break;
			}
			CreateContextMenu();
			Invalidate();
		}
		/// <summary>
		/// Shared Click handler for every menu item; it passes on the item's text.
		/// </summary>
		private void ToolSelected(Object sender, EventArgs e)
		{
			SelectTool(((MenuItem)sender).Text);
		}

		/* History actions */
		public void Clear()
		{
			// Empties the tower and the whole undo history together.
			Tower.Clear();
			ActionHistory.Clear();
		}
		/// <summary>
		/// Starts a new history entry; the AddConnector(s) calls that follow append to it. With an
		/// empty history those calls would index -1.
		/// </summary>
		public void AddAction(Action.ActionType Type)
		{
			ActionHistory.Add(new Action(Type));
		}
		/// <summary>
		/// Starts a move entry that keeps the offset Undo will negate.
		/// </summary>
		public void AddAction(float dX, float dY)
		{
			ActionHistory.Add(new Action(dX, dY));
		}
		public void AddConnectors(Queue Connectors)
		{
			foreach (Connector conn in Connectors)
			  ((Action)ActionHistory[ActionHistory.Count - 1]).Connectors.Enqueue(conn.Clone());
		}
		public void AddConnector(Connector Connector)
		{
			((Action)ActionHistory[ActionHistory.Count - 1]).Connectors.Enqueue(Connector.Clone());
		}
		/// <summary>
		/// The original connector, not its clone, is the key stored in Overwritten.
		/// </summary>
		public void AddConnector(Connector Connector, bool Overwritten)
		{
			((Action)ActionHistory[ActionHistory.Count - 1]).Connectors.Enqueue(Connector.Clone());
			if (Overwritten)
			  ((Action)ActionHistory[ActionHistory.Count - 1]).Overwritten.Add(Connector, true);
		}
		/// <summary>
		/// Pops the last action and applies its inverse with a null recorder, so the undo itself is
		/// not recorded. Returns whether any actions remain, and false when there was nothing to
		/// undo.
		/// </summary>
		public bool Undo()
		{
		if (ActionHistory.Count > 0) 
		{
			Action act = (Action)ActionHistory[ActionHistory.Count - 1];
			ActionHistory.RemoveAt(ActionHistory.Count - 1);
			switch (act.Type)
			{
				case Action.ActionType.Add:

					foreach (Connector cont in act.Connectors)
						Tower.RemoveConnector(cont, null, false);
					break;
				case Action.ActionType.Delete:
					foreach (Connector cont in act.Connectors)
						Tower.AddConnector(cont, null, true);
					break;
				case Action.ActionType.Move:
					// A move is undone by moving the stored clones back by the negated offset,
					// with the overwritten connectors passed along.
					Tower.MoveCopyConnectors(new ArrayList(act.Connectors), -act.DX, -act.DY, true, null, act.Overwritten);
					break;
			}
			selConns.Clear();
			CalculateMaxHeight();
			CreateContextMenu();
			Invalidate();
			return ActionHistory.Count != 0;
		}
		return false;
		}

		protected enum ScrollDirections{Left, Right, Up, Down
		};

		/// <summary>
		/// One step scrolls one grid cell in screen pixels. The synthetic mouse move lets a drag or
		/// selection follow the content as it scrolls.
		/// The timer calls it off the control's thread, so it hands itself on to that thread.
		/// </summary>
		protected void ScrollCallback(Object Arg)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new TimerCallback(ScrollCallback), new object[] {Arg});
				return;
			}
			// One grid cell in screen pixels; for example, a grid of 20 at zoom 1.5 gives 30.
			int delta = (int)(designGridSize * zoom);
			switch (scrollDirection)
			{
				case ScrollDirections.Left:
					// The getter is negative, so it is negated to form the positive value the
					// setter expects.
					AutoScrollPosition = new Point(-AutoScrollPosition.X - delta, -AutoScrollPosition.Y);
					break;
				case ScrollDirections.Right:
					AutoScrollPosition = new Point(-AutoScrollPosition.X + delta, -AutoScrollPosition.Y);
					break;
				case ScrollDirections.Up:
					AutoScrollPosition = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y - delta);
					break;
				case ScrollDirections.Down:
					AutoScrollPosition = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y + delta);
					break;
			}
			OnMouseMove(new MouseEventArgs(MouseButtons.Right, 0, 
													PointToClient(Cursor.Position).X, 
													PointToClient(Cursor.Position).Y, 0));
			Invalidate();
		}
		/// <summary>
		/// With no button, hovering updates the node highlight or the connector under the cursor.
		/// With the right button, it moves the drag preview or grows the selection rectangle, then
		/// checks the edges for auto-scrolling.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
		Rectangle oldRect;
		Connector oldSelConn;
		if (!simulating)
		{
		float mouseX = e.X, mouseY = e.Y;
		TranslateCoords(ref	mouseX, ref mouseY);
		if (e.Button == MouseButtons.None)
		{
			if ((editEnvironment.ActualTool != null) || (Mode == Modes.ConstPointMode) || (Mode == Modes.DeletePointMode))
			{
			if     (mouseX >= 0 && mouseY >= 0 && mouseX < fullSize.Width && mouseY < fullSize.Height)
			{
				int gridX = (int)Math.Round(mouseX / designGridSize), gridY = (int)Math.Round(mouseY / designGridSize);
				if (gridX != mousePosX || gridY != mousePosY)
				{
					// Repaints a 130 by 70 area, scaled by zoom, at the old node and at the new
					// one, which covers the highlight circle and its label.
					int oldX = (int)(mousePosX * designGridSize * zoom + AutoScrollPosition.X);
					int oldY = (int)(mousePosY * designGridSize * zoom + AutoScrollPosition.Y);
					Invalidate(new Rectangle(oldX - 15, oldY - 15, (int)(130 * zoom), (int)(70 * zoom)));
					mousePosX = gridX;
					mousePosY = gridY;
					int newX = (int)(mousePosX * designGridSize * zoom + AutoScrollPosition.X);
					int newY = (int)(mousePosY * designGridSize * zoom + AutoScrollPosition.Y);
					Invalidate(new Rectangle(newX - 15, newY - 15, (int)(130 * zoom), (int)(70 * zoom)));
				}
			}
			}
			else if (Mode == Modes.DeleteConnectorMode)
			{
				// Only a change of the hovered connector repaints, and only the bounding boxes of
				// the old and new connectors, converted to client pixels.
				oldSelConn = selConn;
				selConn = Tower.FindConnector(mouseX, mouseY, 10);
				if (selConn != oldSelConn)
				{
					if (oldSelConn != null) {
						Invalidate(ReTranslateRect(Rectangle.FromLTRB(
													(int)Math.Min(oldSelConn.A.State.X - 3, oldSelConn.B.State.X), 
													(int)Math.Min(oldSelConn.A.State.Y - 3, oldSelConn.B.State.Y), 
													(int)Math.Max(oldSelConn.A.State.X + 3, oldSelConn.B.State.X), 
													(int)Math.Max(oldSelConn.A.State.Y + 3, oldSelConn.B.State.Y))));
					}
					if (selConn != null) {
						Invalidate(ReTranslateRect(Rectangle.FromLTRB(
													(int)Math.Min(selConn.A.State.X - 3, selConn.B.State.X), 
													(int)Math.Min(selConn.A.State.Y - 3, selConn.B.State.Y), 
													(int)Math.Max(selConn.A.State.X + 3, selConn.B.State.X), 
													(int)Math.Max(selConn.A.State.Y + 3, selConn.B.State.Y))));
					}
				}
			}
		}
		else
			switch (e.Button)
			{
			case MouseButtons.Right:
			if (dragMode != DragMode.None)
			{
				if     (mouseX >= 0 && mouseY >= 0 && mouseX < fullSize.Width && mouseY < fullSize.Height)
				{
					// A drag moves in whole grid steps; with a grid of 20, going from node 2 to
					// node 5 gives changeX 60.
					int gridX = (int)Math.Round(mouseX / designGridSize), gridY = (int)Math.Round(mouseY / designGridSize);
					if (gridX != mousePosX || gridY != mousePosY)
					{
						int changeX = (int)((gridX - mousePosX) * designGridSize), changeY = (int)((gridY - mousePosY) * designGridSize);
						bool overflow = false;
						// A step is refused if any endpoint would leave the drawing area.
						// mousePosX/Y then stay the same, so the next move is measured from the
						// same node.
						Rectangle bounds = new Rectangle(0, 0, fullSize.Width, fullSize.Height);
						foreach(Connector conn in selConns)
							if (!bounds.Contains((int)(conn.A.State.X + changeX), (int)(conn.A.State.Y + changeY))
								||
								!bounds.Contains((int)(conn.B.State.X + changeX), (int)(conn.B.State.Y + changeY)))
							{
								overflow = true;
								break;
							}
						
						if (!overflow)
						{
							foreach(Connector conn in selConns)
							{
								conn.A.State.X += changeX;
								conn.A.State.Y += changeY;
								conn.B.State.X += changeX;
								conn.B.State.Y += changeY;
							}
							mousePosX = gridX; mousePosY = gridY;
							dragX += changeX;
							dragY += changeY;
							Invalidate();
						}
					}
				}
			}
			else
			{
				// Both rectangles are inflated by one so their outline pixels are repainted.
				oldRect = selRect;
				oldRect.Inflate(1, 1);
				selRect = Rectangle.FromLTRB(Math.Min(selRectStart.X, (int)mouseX), 
											Math.Min(selRectStart.Y, (int)mouseY), 
											Math.Max(selRectStart.X, (int)mouseX), 
											Math.Max(selRectStart.Y, (int)mouseY));
				Rectangle newRect = selRect;
				newRect.Inflate(1, 1);
				Invalidate(ReTranslateRect(Rectangle.Union(oldRect, newRect)));
			}

			//if the mousepointer moves over the edge of the box scoll it
			bool Scroll = false;
			// Tested in client pixels. Later tests overwrite the direction, so in a corner the
			// horizontal direction wins.
			if (e.Y < scrollMargin)
			{
				scrollDirection = ScrollDirections.Up;
				Scroll = true;
			}
			if (e.Y > Bounds.Height - scrollMargin)
			{
				scrollDirection = ScrollDirections.Down;
				Scroll = true;
			} 
			if (e.X < scrollMargin)
			{
				scrollDirection = ScrollDirections.Left;
				Scroll = true;
			}
			if (e.X > Bounds.Width - scrollMargin)
			{
				scrollDirection = ScrollDirections.Right;
				Scroll = true;
			}
			if (Scroll)
			{
				// Fires every 100 ms while the cursor is near an edge; leaving the edge disables
				// it.
				scrollTimer.Change(100, 100);
			}
			else
			{
					scrollTimer.Change(-1, 200);
			}
		break;
			}
		}
		base.OnMouseMove(e);
		}
		/// <summary>
		/// Arrow keys scroll by designGridSize pixels, PageUp and PageDown scroll by a client
		/// height, and Home and End jump to the top or bottom. Only scrolling returns true here;
		/// the edit keys still fall through to the base handler.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Negated to positive offsets, which is what the setter expects.
			PointF point = AutoScrollPosition;
			point.X = -point.X;
			point.Y = -point.Y;
			PointF oldPoint = point;
			switch (keyData)
			{
				case Keys.Down:
					point.Y += designGridSize;
					break;
				case Keys.Up:
					point.Y -= designGridSize;
					break;
				case Keys.Left:
					point.X -= designGridSize;
					break;
				case Keys.Right:
					point.X += designGridSize;
					break;
				case Keys.PageUp:
					point.Y -= ClientSize.Height;
					break;
				case Keys.PageDown:
					point.Y += ClientSize.Height;
					break;
				case Keys.Home:
					point.Y = 0;
					break;
				case Keys.End:
					point.Y = AutoScrollMinSize.Height - ClientSize.Height;
					break;
				case Keys.Delete:
					// With a selection, the tower's originals are removed and recorded; without
					// one, Delete switches to delete-connector mode.
					if (selConns.Count != 0)
					{
						Tower.RemoveConnectors(origSelConns, this);
						selConns.Clear();
						Invalidate();
					}
					else
						SelectTool("Delete connector");
					break;
				case Keys.Shift | Keys.Delete:
					SelectTool("Delete point");
					break;
				case Keys.Insert:
					SelectTool("Chain mode");
					break;
				default:
					break;
			}
			if (point != oldPoint)
			{
				AutoScrollPosition = new Point((int)point.X, (int)point.Y);
				return true;
			}
			return base.ProcessCmdKey (ref msg, keyData);
		}
		/// <summary>
		/// Digit keys pick context menu items, with 1 for the first and 0 for the tenth, and
		/// separators are skipped by shifting the index. For example, with items [A, B, -, Delete
		/// point], key 3 gives index 2; the separator there bumps it to 3, which selects "Delete
		/// point".
		/// </summary>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
					int value;
					int i;

					value = int.Parse(e.KeyChar.ToString());
					value = (value == 0 ? 9 : value - 1);
					for(i = 0; i <= value; i++)
						{
						if (i >=  ContextMenu.MenuItems.Count)
							break;
						
						if (ContextMenu.MenuItems[i].Text == "-")
							value++;
						}
					if (value < ContextMenu.MenuItems.Count)
						SelectTool(ContextMenu.MenuItems[value].Text);
					break;
			}
			base.OnKeyPress (e);
		}
		protected override void WndProc(ref Message m)
		{
			// WM_HSCROLL (276), WM_VSCROLL (277) and WM_MOUSEWHEEL (522) trigger a full repaint
			// before the base handling runs.
			if (m.Msg == 276 || m.Msg == 277 || m.Msg == 522)
				Invalidate();
			base.WndProc (ref m);
		}
	}
}
