namespace Ax.Windows.Forms
{
    public enum SizeChangedMode
    {
        All,
        TopDown,
        LeftRight,
        None,
    }
}
