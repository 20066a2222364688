/*
 * Draws a tower and its environment with GDI+, scaling every coordinate by Zoom while shape and
 * pen sizes stay fixed. Connectors are drawn first, then ground points, then joints, so dots and
 * labels sit on top of the lines. Broken connectors are skipped.
 */
using System;
using System.Drawing;

namespace Babel
{
    public class BabelPainter
    {
        public static void DrawTower(Graphics g, BabelTower Tower, EditEnvironment EditEnvironment, float Zoom,
            bool ShowMaterials, bool ShowNumbers)
        {
            Pen groundPen = new Pen(Color.LightBlue);
            SolidBrush numberBrush = new SolidBrush(Color.Honeydew);
            SolidBrush jointBrush = new SolidBrush(Color.Red);
            Font numberFont = new Font("Arial", 9, FontStyle.Bold);

            if (Tower != null)
            {
                foreach (Connector c1 in Tower.Connectors)
                {
                    if (!c1.Broken)
                    {
                        if (ShowMaterials)
                        {
                            // Material view uses each connector's own colour.
                            using (Pen p1 = new Pen(c1.Color, 5))
                                g.DrawLine(p1, (int)(c1.A.State.X * Zoom), (int)(c1.A.State.Y * Zoom), (int)(c1.B.State.X * Zoom), (int)(c1.B.State.Y * Zoom));
                        }
                        else
                        {
                            // Strain view shades from green at 100 percent length toward red. For
                            // example, LengthPercent 110 and MaxP 20 give 10 * 255 / 20 = 127, so
                            // the colour is (127, 128, 0). The clamp keeps larger deviations at
                            // pure red.
                            int colorint = (int)(Math.Abs(c1.LengthPercent - 100) * 255 / c1.MaxP);
                            colorint = Math.Min(colorint, 255);

                            Pen p1 = new Pen(Color.FromArgb(colorint, 255 - colorint, 0), 5);

                            g.DrawLine(p1, (int)(c1.A.State.X * Zoom), (int)(c1.A.State.Y * Zoom), (int)(c1.B.State.X * Zoom), (int)(c1.B.State.Y * Zoom));
                            p1.Dispose();
                        }
                    }
                }
            }

            if (EditEnvironment != null)
            {
                foreach (Point p1 in EditEnvironment.ConstPoints)
                {
                    // Offsetting by 4 centres the 9-pixel circle on the zoomed ground point.
                    g.DrawEllipse(groundPen, (int)(p1.X * Zoom) - 4, (int)(p1.Y * Zoom) - 4, 9, 9);
                }
            }

            if (Tower != null)
            {
                foreach (ConnectionPoint p1 in Tower.ConnectionPoints)
                {
                    if (ShowNumbers)
                    {
                        // The label is placed at the zoomed joint, as the dot drawn below it.
                        g.DrawString(p1.State.ToString() + " M:" + p1.M, numberFont, numberBrush, (int)(p1.State.X * Zoom), (int)(p1.State.Y * Zoom));
                    }
                    // Offsetting by 1 centres the 3-pixel dot on the joint.
                    g.FillEllipse(jointBrush, (int)(p1.State.X * Zoom) - 1, (int)(p1.State.Y * Zoom) - 1, 3, 3);
                }
            }
            // Each GDI object created at the top is released here once drawing is done.
            groundPen.Dispose();
            numberBrush.Dispose();
            jointBrush.Dispose();
            numberFont.Dispose();
        }
    }
}
