/*
 * Starts the setup app by loading the language choice into SettingService and reporting installer
 * events. A background task then downloads app config, looks up SEM info by the running
 * executable's file name, keeps any result in SemDic, and downloads account config last.
 */
using ScreeRecSetup.Accounts;
using ScreeRecSetup.Common;
using ScreeRecSetup.Help;
using ScreeRecSetup.Models;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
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
            // The next two lines copy SetupInfo.Current values after this call, so SettingService
            // gets whatever state it leaves.
            SetupInfo.Current.LoadChangeLanuage();
            SettingService.Instance.LangCode = SetupInfo.Current.LangCode;
            SettingService.Instance.Language = SetupInfo.Current.UICulture_Name;
        }
        protected override void OnStartup(StartupEventArgs e)
        {         
            base.OnStartup(e);
            // The handler only reports the exception text; it never sets Handled.
            DispatcherUnhandledException += (sender, args) => SendNetPowerTools.TrackInstallerAbnormal(args.Exception.ToString());
            SendNetPowerTools.TrackInstallerBegin();
            // Config, campaign and account look-ups go to the network, so they run off the UI thread.
            Task.Run(() =>
            {
                AccountConfig.DownLoadAppConfig();
                // Set before the look-up because it is the key passed to either SEM call.
                SetupInfo.Current.DownExeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                var semDic = SetupInfo.Current.Platform == PublishPlatform.GoogleSEM
                    ? PostClient.GetSEMInfoGoogleAds(SetupInfo.Current.DownExeName, 0)
                    : PostClient.GetSEMInfo(SetupInfo.Current.DownExeName, 0);
                SendNetPowerTools.TrackKidDownComplet(semDic != null, SetupInfo.Current.DownExeName);
                // A null result leaves SemDic unchanged, while the tracking call above records
                // false.
                if (semDic != null)
                {
                    SetupInfo.Current.SemDic = semDic;
                }
                new AccountConfig() { SureDelegate = PostClient.configPostPreporty }.DownLoadAccountConfig();
            });
        }
    }

}
