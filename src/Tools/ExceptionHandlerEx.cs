/*
 * Declares a callback that receives a title, an info text and a flag saying whether the process is
 * terminating.
 */
using System.Windows.Forms;

namespace Ax.Tools
{
    public delegate void ExceptionHandler(string title, string info, bool IsTerminating);
}
