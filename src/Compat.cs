namespace System.Runtime.CompilerServices
{
    /// <summary>Mono's mscorlib lacks this marker; records' init accessors need it.</summary>
    internal static class IsExternalInit { }
}

namespace SnapMark
{
    /// <summary>Mono's Control has no DeviceDpi: the screen's DPI stands in for it.</summary>
    internal static class ControlDpi
    {
        extension(Control c)
        {
            public int DeviceDpi
            {
                get
                {
                    using var g = Graphics.FromHwnd(IntPtr.Zero);
                    return (int)g.DpiX;
                }
            }
        }
    }
}
