using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace QuadeDex.Utilities
{
    public enum ScreenEdge
    {
        Left = 0,
        Top = 1,
        Right = 2,
        Bottom = 3
    }

    /// <summary>
    /// The taskbar's edge and area, and the work area beside it, through SHAppBarMessage and SystemParametersInfo.
    /// </summary>
    public class AppBarInfo
    {
        private const int ABM_GETTASKBARPOS = 0x00000005;
        private const int SPI_GETWORKAREA = 0x0030;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, ref RECT pvParam, int fWinIni);

        public ScreenEdge Edge { get; private set; }

        public Rectangle TaskbarArea { get; private set; }

        public Rectangle WorkArea { get; private set; }

        public void GetSystemTaskBarPosition()
        {
            APPBARDATA data = new APPBARDATA();
            data.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            SHAppBarMessage(ABM_GETTASKBARPOS, ref data);
            Edge = (ScreenEdge)data.uEdge;
            TaskbarArea = Rectangle.FromLTRB(data.rc.left, data.rc.top, data.rc.right, data.rc.bottom);

            RECT work = new RECT();
            SystemParametersInfo(SPI_GETWORKAREA, 0, ref work, 0);
            WorkArea = Rectangle.FromLTRB(work.left, work.top, work.right, work.bottom);
        }
    }
}
