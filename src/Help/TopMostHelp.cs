/*
 * Brings the application's main window to the front from any thread by marshalling to the UI
 * dispatcher, showing the window if it is hidden, restoring it and asking Windows to focus it.
 */
namespace ScreeRecSetup.Help
{
	using System.Runtime.InteropServices;
	using System.Windows;
	using System.Windows.Interop;

	public class TopMostHelp
	{
		[DllImport("User32.dll", EntryPoint = "ShowWindowAsync")]
		public static extern bool ShowWindowAsync(System.IntPtr hWnd, int cmdShow);
		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
		public static extern int SetForegroundWindow(System.IntPtr hWnd);

		public static void TopMostWindows()
		{
			// Invoke runs synchronously on the UI thread; without a current Application nothing
			// happens.
			Application.Current?.Dispatcher.Invoke(() =>
			{
				if (Application.Current?.MainWindow != null)
				{
					if (!Application.Current.MainWindow.IsVisible)
					{
						Application.Current.MainWindow.Show();
					}

					// 获取主窗口的句柄
					nint hWnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
					// 激活主窗口
					ShowWindowAsync(hWnd, 1);
					// 将主窗口置于前台
					SetForegroundWindow(hWnd);
				}
			});
		}
	}
}
