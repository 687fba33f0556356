/*
 * Declares ProjectItem, a public class with no members of its own.
 */
namespace Ax.ProjectManage
{
    public class ProjectItem
    {
    }
}
