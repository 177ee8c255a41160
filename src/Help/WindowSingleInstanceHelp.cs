/*
 * Enforces a single running instance through the VisualBasic application model: the first launch
 * runs the WPF App, and later launches bring that window forward.
 */
namespace ScreeRecSetup.Help
{
	using Microsoft.VisualBasic.ApplicationServices;
	public class WindowSingleInstanceHelp : WindowsFormsApplicationBase
	{
		public WindowSingleInstanceHelp() : base()
		{
			IsSingleInstance = true;
		}
		/// <summary>
		/// app.Run blocks until the WPF app exits; returning false stops the base class from
		/// starting its own Windows Forms loop.
		/// </summary>
		protected override bool OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			App app = new App();
			app.Run();
			return false;
		}
		/// <summary>
		/// Called in the first process when another launch is attempted, so the existing window is
		/// brought forward instead.
		/// </summary>
		protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e)
		{
			base.OnStartupNextInstance(e);
			TopMostHelp.TopMostWindows();
		}
	}
}
