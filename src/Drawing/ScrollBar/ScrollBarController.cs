/*
 * Declares three callbacks: one returns a float distance from a pull flag and the current origin,
 * one paints at an origin and may update the full size by reference, and one reports a DockStyle
 * direction.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ax.Drawing.ScrollBar
{
    public delegate float GetScrollDistanceHandler(bool isPull, float nowOrigin);
    public delegate void MainPaintHandler(Graphics g, float xOrigin, float yOrigin, ref SizeF fullSize);
    public delegate void ScrolledEventHandler(DockStyle direction);
}
