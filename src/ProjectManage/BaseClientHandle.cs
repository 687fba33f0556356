/*
 * Declares callbacks for sync completion with an error flag, reboot, connection changes with a
 * project name, upload errors, per-file sync, connection counts, and progress out of a count. This
 * ConnectChangedEventHandler is distinct from the Ax.Net delegate of the same name.
 */
using Ax.Net;

namespace Ax.ProjectManage
{
    public delegate void SynchroFulfillEventHandler(bool isError);

    public delegate void RebootEventHandler();

    public delegate void ConnectChangedEventHandler(bool isConnect, WorkBase work, string projectName);

    public delegate void UploadErrorEventHandler(string errInfo);

    public delegate void SynchroFileEventHandler(string fileName);

    public delegate void SetConectCountEventHandler(WorkBase work, IpServer ipserver);

    public delegate void ProgressChangedEventHandler(int progress, int count);
}
