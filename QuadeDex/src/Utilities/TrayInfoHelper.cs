using System.Drawing;

namespace QuadeDex.Utilities
{
	public class TrayInfoData
	{
		public Point Location { get; set; }

		public ScreenEdge ScreenEdge { get; set; }
	}

	public static class TrayInfoHelper
	{
		/// <summary>
		/// Gets the taskbar screen edge and the tray icon location given the screen edge
		/// </summary>
		/// <returns></returns>
		public static TrayInfoData GetTrayInfo()
		{
			TrayInfoData trayInfoData = new TrayInfoData();

			// get taskbar info/coordinates
			AppBarInfo appBarInfo = new AppBarInfo();
			appBarInfo.GetSystemTaskBarPosition();

			// get the true working area less the taskbar
			var workArea = appBarInfo.WorkArea;

			// coordinates for where the icon should be drawn
			int iconLocationX = 0;
			int iconLocationY = 0;

			// Is the taskbar at the bottom?
			if (appBarInfo.Edge == ScreenEdge.Bottom)
			{
				iconLocationX = workArea.Right;
				iconLocationY = appBarInfo.TaskbarArea.Top;
			}
			// Is the taskbar at the top?
			else if (appBarInfo.Edge == ScreenEdge.Top)
			{
				iconLocationX = workArea.Right;
				iconLocationY = appBarInfo.TaskbarArea.Bottom;
			}
			// Is the taskbar at the left?
			else if (appBarInfo.Edge == ScreenEdge.Left)
			{
				iconLocationX = appBarInfo.TaskbarArea.Right;
				iconLocationY = workArea.Bottom;
			}
			// Is the taskbar at the right?
			else if (appBarInfo.Edge == ScreenEdge.Right)
			{
				iconLocationX = appBarInfo.TaskbarArea.Left;
				iconLocationY = workArea.Bottom;
			}

			// update the trayInfoData object with the screen edge and location of where the icon should be displayed
			trayInfoData.Location = new Point { X = iconLocationX, Y = iconLocationY };
			trayInfoData.ScreenEdge = appBarInfo.Edge;

			return trayInfoData;
		}
	}
}
