namespace ScreeRecSetup
{
	using System;

	using ScreeRecSetup.Help;

	public static class Program
	{
		/// <summary>
		/// Starts the setup program through the single-instance helper, which hands a second launch
		/// over to the first.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			new WindowSingleInstanceHelp().Run(args);
		}
	}
}
