/*
 * Holds the installer's shared settings in one lazily created, thread-safe instance: product
 * identity, download URLs, local file paths, the downloaded config dictionary and the UI language.
 * The constructor assigns defaults, then SetData derives the channel, role and account file paths
 * from them. Because SetData runs only there, changing those base values later does not move the
 * derived paths. Init lets a caller apply overrides through a delegate. Bindable properties raise
 * PropertyChanged. DownloadCdnRole and BunnyHostResult write every assigned value to a small text
 * file.
 */
namespace ScreeRecSetup.Common
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using System.Linq;
	using System.Runtime.CompilerServices;

	using ScreeRecSetup.Models;
	using ScreeRecSetup.Until;
	using ScreeRecSetup.ViewModel;

	//Setup配置管理
	//單例
	//設置: 包名,門牌號碼,目錄名,下載網址,註冊表位置
	//Stopword是否都在Setup唯一操作e
	public class SetupInfo : INotifyPropertyChanged
	{
		/// <summary>
		/// With isThreadSafe true, concurrent first reads of Current still run the private
		/// constructor only once.
		/// </summary>
		private static readonly Lazy<SetupInfo> _instance = new(() => new SetupInfo(), isThreadSafe: true);
		public event PropertyChangedEventHandler PropertyChanged;
		string _appName;
		string appIconPath;
		string accountFileName;
		string accountFolder;
		string installerDir;
		/// <summary>
		/// Both culture values are read once, when the instance is built; LoadChangeLanuage may
		/// later replace them.
		/// </summary>
		string culture_Name = CultureInfo.CurrentUICulture.Name;
		string langCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		string configCurrentVersion;
		private string downloadCdnRole = "";
		private string bunnyHostResult = "";

		public const string AliyunPackageHost = "https://packages.screenrec.example";

		/// <summary>
		/// Filled by AccountConfig with the parsed account JSON; it stays null until a download and
		/// parse succeed.
		/// </summary>
		public Dictionary<string, object> config_dic;

		/// <summary>
		/// CallerMemberName supplies the calling property's name, so the setters below call this
		/// without arguments.
		/// </summary>
		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public static SetupInfo Current => _instance.Value;

		/// <summary>
		/// Returns false if the delegate throws, but any assignments it made before throwing stay
		/// applied; derived paths such as GrayRoleLocationPath are not recomputed.
		/// </summary>
		public bool Init(Action<SetupInfo> initAction)
		{
			try
			{
				initAction?.Invoke(this);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public string PackageName { get; set; } = "win.wonderful.screenrecorder";
		public string SetupIndetifity { get; set; } = "Hai";
		public string MainProhectName { get; set; } = "ScreenRecorderPlus.Client.exe";
		public string AppRegPath { get; set; } = @"HKEY_CURRENT_USER\Software\Wonderful\WonderfulScreenRec";

		/// <summary>
		/// Aliyun CDN dl2 base. Runtime config may override DownLoadURL using the same version.
		/// </summary>
		public string DownloadCdnHost { get; set; } = AliyunPackageHost;

		/// <summary>
		/// Replaced by AccountConfig.DownLoadAppConfig with the text of the role file when that
		/// file exists.
		/// </summary>
		public string ConfigRole = "a";

		public string Package_Start_Link = "https://packages.screenrec.example/web/package/";

		public string config_sign = "";
		public string config_secret = "";
		public string config_token = "";
		public string config_domain = "";
		public string BD_Url = "";
		public Dictionary<string, object> SemDic = new Dictionary<string, object>();

		public string DownExeName = "";
		public string AssociRule = "";
		public string IsDistributeSuc = "";
		public bool IsSend = false;
		/// <summary>
		/// Order matters here: GrayUrl and AccountFileName must be set before url is built, and
		/// SetData runs last because it reads AppName, Role_InnerFileName, Role_OutermostFolder,
		/// AccountFileName and AccountFolder.
		/// </summary>
		SetupInfo()
		{
			//For: Official
			Platform = PublishPlatform.Official;
			InstallerDir = "ScreenREC";
			AppName = "Screen Rec";
			PackageName = "win.wonderful.screenrecorder";
			AppIconPath = @"/ScreeRecSetup;component/Images/logo.png";

			//json除了apple 渠道
			GrayUrl = $"https://packages.screenrec.example/web/SemConfig/ScreenRec/ScreenRec-Official.json";
			//帳號配置,與GrayUrl同一目錄
			AccountFileName = "ScreenRec-Account.txt";
			// Keeps GrayUrl up to and including its last slash and appends the account file name,
			// so ".../SemConfig/ScreenRec/ScreenRec-Official.json" becomes
			// ".../SemConfig/ScreenRec/ScreenRec-Account.txt".
			url = GrayUrl.Substring(0, GrayUrl.LastIndexOf('/') + 1) + AccountFileName;

			Role_OutermostFolder = "WonderfulScreenRecConfig";
			Role_InnerFileName = "ScreenRec-Official"; //可以是"ScreenRec-Official"(Official) OR "ScreenRec-Apple"(Apple)
			MainProhectName = "ScreenRecorderPlus.Client.exe";
			AccountFolder = "WonderfulScreenRecInstaller";

			SetData();
		}

		void SetData()
		{
			// This is a copy taken at construction; later AppName assignments do not update it.
			StaticAppName = AppName;

			//Current Role File:["ScreenRec-Official" + ".txt"]
			GrayRoleFileName = Role_InnerFileName + ".txt";//"Official.txt";

			// The channel JSON cache uses the inner name with ".json" in the outer role folder,
			// while GrayRoleFileName uses ".txt" for the separate role file.
			GrayRoleLocationPath = Utils.CreatUserRoleFilePath($"{Role_InnerFileName}.json", Role_OutermostFolder);

			AccountLocationPath = Utils.CreatUserRoleFilePath(AccountFileName, AccountFolder);
		}

		/// <summary>
		/// 軟體名稱
		/// </summary>
		public string AppName
		{
			get { return _appName; }
			set
			{
				_appName = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// 發布softr平台
		/// </summary>
		public PublishPlatform Platform { get; set; }

		/// <summary>
		/// 安裝包下載頁圖片路徑
		/// </summary>
		public string AppIconPath
		{
			get
			{
				return appIconPath;
			}
			set
			{
				appIconPath = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// 軟體名稱
		/// </summary>
		public static string StaticAppName { get; set; }

		/// <summary>
		/// 帳號碼txt檔名
		/// </summary>
		public string AccountFileName { get => accountFileName; set => accountFileName = value; }

		/// <summary>
		/// 帳號碼txt存入資料夾名稱
		/// </summary>
		public string AccountFolder { get => accountFolder; set => accountFolder = value; }

		/// <summary>
		/// 帳號碼txt檔路徑
		/// </summary>
		public string AccountLocationPath { get; set; }

		/// <summary>
		/// 安裝包解壓目錄(存放軟體目錄)
		/// </summary>
		public string InstallerDir
		{
			get { return installerDir; }
			set
			{
				installerDir = value;
				OnPropertyChanged();
			}
		}
		/// <summary>
		/// 下載地址
		/// </summary>
		public string GrayUrl { get; set; }
		/// <summary>
		/// 身分識別(用於資料庫歸類區分的最外層目錄)
		/// </summary>
		public string Role_OutermostFolder { get; set; }
		/// <summary>
		/// 身分識別(用於資料庫歸類區分的最外層目錄的下層目錄的
		/// 內層目錄)
		/// </summary>
		public string Role_InnerFileName { get; set; }
		/// <summary>
		/// 身分識別渠道地址
		/// </summary>
		public string GrayRoleFileName { get; set; }
		/// <summary>
		/// 身份識別文件地址
		/// </summary>
		public string GrayRoleLocationPath { get; set; }
		/// <summary>
		/// 要抓取的語言資料夾
		/// </summary>
		public string UICulture_Name { get => culture_Name; set => culture_Name = value; }
		public string LangCode { get => langCode; set => langCode = value; }
		///全域性版本號
		public string ConfigCurrentVersion
		{
			get { return configCurrentVersion; }
			set
			{
				configCurrentVersion = value;
				OnPropertyChanged();
			}
		}
		#region downURL
		/// <summary>
		/// 實際下載URLPATH 路徑
		/// </summary>
		public string DownLoadURL { get; set; }

		/// <summary>
		/// 當渠道識別為「嬰兒月」時，為安裝包提供的回退下載 URL（一般為阿里雲 URL）
		/// 當嬰兒月下載或安裝失敗時，會自動切換到此 URL 重新下載安裝
		/// </summary>
		public string DownLoadFallbackURL { get; set; }

		/// <summary>
		/// 記錄當前域名是「嬰兒月」還是「阿里雲」
		/// </summary>
		public string DownloadCdnRole
		{
			get { return downloadCdnRole; }
			set
			{
				// Null is stored as "" and the value is written to disk on every assignment, even
				// when it has not changed. The field initializer bypasses this setter, so nothing
				// is written until the first assignment.
				downloadCdnRole = value ?? "";
				SaveHostExperimentValue("host_ab.txt", downloadCdnRole);
			}
		}

		/// <summary>
		/// 是否使用嬰兒月域名下載
		/// </summary>
		public bool IsBunnyDownloadRole { get; set; }

		/// <summary>
		/// 是否已經回退到阿里雲 URL
		/// </summary>
		public bool HasFallbackToAliyun { get; set; }

		/// <summary>
		/// 是否已上報過嬰兒月（Bunny）的首次下載行為
		/// </summary>
		public bool BunnyFirstDownloadReported { get; set; }

		/// <summary>
		/// 嬰兒月（Bunny）主機上次下載、下一包啟動或研究包流程的結果摘要。
		/// 用於排查「第二次雙擊仍指向舊域名」與嬰兒月 Web 首頁/API 行為不一致（含 maintain 流程）。
		/// </summary>
		public string BunnyHostResult
		{
			get { return bunnyHostResult; }
			set
			{
				// Like DownloadCdnRole, null becomes "" and every assignment rewrites
				// host_fail.txt.
				bunnyHostResult = value ?? "";
				SaveHostExperimentValue("host_fail.txt", bunnyHostResult);
			}
		}

		public string url { get; set; }

		/// <summary>
		/// Write failures are ignored, so a failed write leaves the in-memory value and the file
		/// out of step.
		/// </summary>
		private void SaveHostExperimentValue(string fileName, string value)
		{
			try
			{
				// Falls back to the same folder the constructor assigns when Role_OutermostFolder
				// is null or empty.
				string root = string.IsNullOrEmpty(Role_OutermostFolder) ? "WonderfulScreenRecConfig" : Role_OutermostFolder;
				string path = Utils.CreatUserRoleFilePath(fileName, root);
				System.IO.File.WriteAllText(path, value ?? "", System.Text.Encoding.UTF8);
			}
			catch (System.Exception)
			{
			}
		}

		#endregion


		#region 語言檔
		/// <summary>
		/// Reads the language that the user chose in the main program (a culture name or a
		/// two-letter code under AppRegPath); with none stored, or one the list does not hold, the
		/// culture read at construction stays.
		/// </summary>
		public void LoadChangeLanuage()
		{
			try
			{
				// Registry.GetValue returns null when the key or value is missing; a non-string
				// value also becomes null through "as", and each of these returns early.
				string stored = Microsoft.Win32.Registry.GetValue(AppRegPath, "Language", null) as string;
				if (string.IsNullOrEmpty(stored))
				{
					return;
				}
				List<ArchiveLanguage> list = GetLaunageChangeLocationData();
				// A full culture name is matched first, then a two-letter code. A stored "zh"
				// matches zh-CN, because it comes before zh-Hant in the list and FirstOrDefault
				// takes the first hit.
				ArchiveLanguage item = list.FirstOrDefault(l => string.Equals(l.Language, stored, StringComparison.OrdinalIgnoreCase))
					?? list.FirstOrDefault(l => string.Equals(l.Code, stored, StringComparison.OrdinalIgnoreCase));
				if (item != null)
				{
					LangCode = item.Code;
					UICulture_Name = item.Language;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Builds a new list on every call; zh-CN and zh-Hant share the code "zh", so matching by
		/// code alone cannot reach zh-Hant.
		/// </summary>
		public List<ArchiveLanguage> GetLaunageChangeLocationData()
		{
			List<ArchiveLanguage> list = new()
			{
				new ArchiveLanguage()
				{
					Code = "ar",
					Language="ar-SA"
				},
				new ArchiveLanguage()
				{
					Code = "bn",
					Language="bn-BD"
				},
				new ArchiveLanguage()
				{
					Code = "de",
					Language="de-DE"
				},
				new ArchiveLanguage()
				{
					Code = "en",
					Language="en-US"
				},
				new ArchiveLanguage()
				{
					Code = "es",
					Language="es-ES"
				},
				new ArchiveLanguage()
				{
					Code = "fr",
					Language="fr-FR"
				},
				new ArchiveLanguage()
				{
					Code = "hi",
					Language="hi-IN"
				},
				new ArchiveLanguage()
				{
					Code = "id",
					Language="id-ID"
				},
				new ArchiveLanguage()
				{
					Code = "it",
					Language="it-IT"
				},
				new ArchiveLanguage()
				{
					Code = "ja",
					Language="ja-JP"
				},
				new ArchiveLanguage()
				{
					Code = "ko",
					Language="ko-KR"
				},
				new ArchiveLanguage()
				{
					Code = "pt",
					Language="pt-PT"
				},
				new ArchiveLanguage()
				{
					Code = "ru",
					Language="ru-RU"
				},
				new ArchiveLanguage()
				{
					Code = "th",
					Language="th-TH"
				},
				new ArchiveLanguage()
				{
					Code = "tr",
					Language="tr-TR"
				},
				new ArchiveLanguage()
				{
					Code = "vi",
					Language="vi-VN"
				},
				new ArchiveLanguage()
				{

					Code = "zh",
					Language="zh-CN"
				},
				new ArchiveLanguage()
				{

					Code = "zh",
					Language="zh-Hant"
				}
			};

			return list;
		}

		#endregion
	}
}
