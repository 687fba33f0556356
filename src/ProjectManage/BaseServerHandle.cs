/*
 * Declares a callback that reports a ProjectItem's upload state and whether that upload has ended.
 */
using Ax.Net;
using Ax.Tools;

namespace Ax.ProjectManage
{
    public delegate void UploadStateChangedEventHandler(ProjectItem item, bool isEnd);
}
