using ScreeRecSetup.Common;
using ScreeRecSetup.Help;
using System.Windows;
namespace ScreeRecSetup
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
        public App()
        {
            InitializeComponent();
            // Loads the chosen interface language first; the two lines below copy its code and
            // culture name into the shared settings.
            SetupInfo.Current.LoadChangeLanuage();
            // These values must be set before any setup window opens, or that window shows in the
            // default language.
            SettingService.Instance.LangCode = SetupInfo.Current.LangCode;
            SettingService.Instance.Language = SetupInfo.Current.UICulture_Name;
        }
        protected override void OnStartup(StartupEventArgs e)
        {         
            base.OnStartup(e);
            
        }
    }

}
