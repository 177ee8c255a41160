/*
 * Downloads two JSON configs over HTTP into local files, parses them with JavaScriptSerializer
 * into nested dictionaries, and hands them to SetupInfo.Current, PostClient and InstallVersion.
 * The account config goes through DownLoadAccountConfig, DownloadFile and downLoadOver, or through
 * CompletDownConfigFile. Both store the parsed dictionary in config_dic and then call
 * PostClient.SetTokenOrSign. The channel config in DownLoadAppConfig reuses a cached file at
 * GrayRoleLocationPath when one exists and otherwise downloads it. Most failures are swallowed, so
 * callers see a result only through SetupInfo state, SureDelegate or the bool returned by
 * CompletDownConfigFile.
 */
namespace ScreeRecSetup.Accounts
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Text;
	using System.Windows.Threading;
	using System.Web.Script.Serialization;

	using ScreeRecSetup.Models;
	using ScreeRecSetup.Until;
	using ScreeRecSetup.Common;

	using Newtonsoft.Json;

	using ScreeRecSetup.ViewModel;
	using ScreeRecSetup.Help;

	public class AccountConfig
	{
		/// <summary>
		/// Callback signature used for SureDelegate.
		/// </summary>
		public delegate void AccountConfigDelegate();

		/// <summary>
		/// Invoked by downLoadOver only after the account config has been parsed, stored and
		/// PostClient.SetTokenOrSign has returned; it is skipped on any exception.
		/// </summary>
		public AccountConfigDelegate SureDelegate { get; set; }

		public void DownLoadAccountConfig()
		{
			// Both the URL and the target file come from SetupInfo, which derives url from
			// GrayUrl's folder plus AccountFileName.
			DownloadFile(SetupInfo.Current.url, SetupInfo.Current.AccountLocationPath);
		}

		public void DownloadFile(string url, string locationPath)
		{
			try
			{
				// Any network or file error lands in the empty catch, so downLoadOver does not run
				// and config_dic keeps its previous value.
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				using HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
				using Stream stream = resp.GetResponseStream();
				using Stream fileStream = new FileStream(locationPath, FileMode.Create);
				// Copies the response in 2048-byte chunks until Read returns 0, which marks the
				// end of the stream.
				byte[] buffer = new byte[2048];
				int readSize = stream.Read(buffer, 0, buffer.Length);
				while (readSize > 0)
				{
					fileStream.Write(buffer, 0, readSize);
					readSize = stream.Read(buffer, 0, buffer.Length);
				}
				// The using declarations would dispose only at the end of the try block, so the
				// file is closed here to flush it and release the write handle before downLoadOver
				// reopens the same path for reading.
				fileStream.Close();
				stream.Close();
				// downLoadOver reads SetupInfo.Current.AccountLocationPath, whatever locationPath
				// was written above.
				downLoadOver();
			}
			catch (System.Exception)
			{

			}
		}
		/// <summary>
		/// Reads the account file, parses it and stores it, then signals SureDelegate; a missing
		/// file or a parse failure leaves config_dic unchanged and does not fire the delegate.
		/// </summary>
		public void downLoadOver()
		{
			try
			{
				//20241022:改接口失败后,节点重新加载失败问题
				if (File.Exists(SetupInfo.Current.AccountLocationPath))
				{
					using StreamReader sr = new StreamReader(SetupInfo.Current.AccountLocationPath, Encoding.UTF8);
					string text = sr.ReadToEnd();
					// A parse failure throws here and is caught below, so nothing after this line
					// runs.
					Dictionary<string, object> dic = JsonToDictionary(text);

					SetupInfo.Current.config_dic = dic;
					PostClient.SetTokenOrSign();
					if (SureDelegate != null)
					{
						//确认
						SureDelegate();
					}
				}
				else {
					//文件不存在.节点存在问题
				}
			}
			catch (System.Exception)
			{

			}
		}
		/// <summary>
		/// json字符串转成字典
		/// </summary>
		/// <param name="jsonData">json字符串</param>
		/// <returns>返回字典</returns>
		public Dictionary<string, object> JsonToDictionary(string jsonData)
		{
			JavaScriptSerializer jss = new JavaScriptSerializer();
			try
			{
				// JavaScriptSerializer returns nested JSON objects as Dictionary<string, object>,
				// which is what the "as" casts in DownLoadAppConfig rely on.
				return jss.Deserialize<Dictionary<string, object>>(jsonData);
			}
			catch (Exception ex)
			{
				// The rethrow keeps only the message, so the original exception type and stack
				// trace are lost to the caller.
				throw new Exception(ex.Message);
			}
		}



		#region 身份文件配置

		/// <summary>
		/// Static initializers run on first use of AccountConfig's statics, which also forces
		/// SetupInfo.Current to be built; by then SetData has set GrayRoleFileName, for example
		/// "ScreenRec-Official.txt".
		/// </summary>
		public static string SaveRoleFileName = SetupInfo.Current.GrayRoleFileName == null ? "" : SetupInfo.Current.GrayRoleFileName;//"Official.txt";

		/// <summary>
		/// Computed once per process, so later changes to SetupInfo's role fields do not move this
		/// path.
		/// </summary>
		public static string locationRolePath = Utils.CreatUserRoleFilePath(SaveRoleFileName, SetupInfo.Current.Role_OutermostFolder);



		/// <summary>
		/// 去贈讀取匿色配置header
		/// </summary>
		public static void DownLoadAppConfig(bool isGetDownLoad = false)
		{
			// Captured before the try so the catch can tell whether the failing data came from the
			// cache or from a fresh download.
			bool cached = File.Exists(SetupInfo.Current.GrayRoleLocationPath);
			try
			{
				if (cached)
				{
					using StreamReader reader = new(SetupInfo.Current.GrayRoleLocationPath, Encoding.UTF8);
					string config = reader.ReadToEnd();
					var javaScript = new JavaScriptSerializer();

					// 空文件(下载没写进内容)解析出 null,也按读不通处理
					var dict = javaScript.Deserialize<Dictionary<string, object>>(config) ?? throw new Exception("渠道文件是空的");
					if (!File.Exists(locationRolePath))
					{
						// With no role file yet, the whole parsed channel dictionary goes to
						// InstallVersion.SaveConfigFile.
						InstallVersion.SaveConfigFile(dict, isGetDownLoad);
					}
					else
					{
						string role = File.ReadAllText(locationRolePath, Encoding.UTF8);
						// Expects the JSON to hold config.version; a missing key throws, and the
						// outer catch then downloads the file again.
						Dictionary<string, object> dic = dict["config"] as Dictionary<string, object>;
						Dictionary<string, object> head = dic["version"] as Dictionary<string, object>;
						// Each version value is turned into a string with ToString(); a null value
						// throws here and, like a missing key, ends in the catch, which deletes
						// the cache and downloads again.
						var result = head.ToDictionary(
						kvp => kvp.Key,
						kvp => kvp.Value.ToString()
						);
						InstallVersion.GetDownLoadURL(result, role, isGetDownLoad);
						// ConfigRole takes the role file's raw text and replaces the default "a"
						// only on this path.
						SetupInfo.Current.ConfigRole = role;
					}
				}
				else
				{
					// No cache exists, so the channel JSON is fetched from GrayUrl and written to
					// the cache path.
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.GrayUrl);
					using HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
					using Stream stream = resp.GetResponseStream();
					using Stream fileStream = new FileStream(SetupInfo.Current.GrayRoleLocationPath, FileMode.Create);
					byte[] buffer = new byte[2048];
					int readSize = stream.Read(buffer, 0, buffer.Length);
					while (readSize > 0)
					{
						fileStream.Write(buffer, 0, readSize);
						readSize = stream.Read(buffer, 0, buffer.Length);
					}
					// Closed here to release the write handle before the file is reopened for
					// reading below.
					fileStream.Close();
					stream.Close();
					if (File.Exists(SetupInfo.Current.GrayRoleLocationPath))
					{
						using StreamReader reader = new(SetupInfo.Current.GrayRoleLocationPath, Encoding.UTF8);
						string config = reader.ReadToEnd();
						var javaScript = new JavaScriptSerializer();
						var dict = javaScript.Deserialize<Dictionary<string, object>>(config);
						InstallVersion.SaveConfigFile(dict, isGetDownLoad);
					}

				}
			}
			catch (System.Exception)
			{
				// 渠道文件读不通或没下载完时删掉,下次不再用这份残缺的缓存;读的是缓存时立即重新下载一次
				try { File.Delete(SetupInfo.Current.GrayRoleLocationPath); } catch { }
				// The retry happens only when the cache was read and then deleted. The recursive
				// call sees no file, so it downloads; if that download also fails, cached is false
				// there and the recursion stops. The result is at most one retry. If the delete
				// itself fails, the file remains and no retry is made.
				if (cached && !File.Exists(SetupInfo.Current.GrayRoleLocationPath))
				{
					DownLoadAppConfig(isGetDownLoad);
				}
			}
		}

		/// <summary>
		/// 获取忠实的节点配置
		/// </summary>
		public static bool CompletDownConfigFile()
		{
			// Does the same download and parse as DownloadFile plus downLoadOver, but it is
			// static, never invokes SureDelegate, and reports success as a bool. It returns false
			// on any exception, including a failure inside PostClient.SetTokenOrSign.
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.url);
				using HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
				using Stream stream = resp.GetResponseStream();
				using Stream fileStream = new FileStream(SetupInfo.Current.AccountLocationPath, FileMode.Create);
				byte[] buffer = new byte[2048];
				int readSize = stream.Read(buffer, 0, buffer.Length);
				while (readSize > 0)
				{
					fileStream.Write(buffer, 0, readSize);
					readSize = stream.Read(buffer, 0, buffer.Length);
				}
				// The handle is released before the reader below opens the same path.
				fileStream.Close();
				stream.Close();
				if (File.Exists(SetupInfo.Current.AccountLocationPath))
				{
					using StreamReader reader = new(SetupInfo.Current.AccountLocationPath, Encoding.UTF8);
					string config = reader.ReadToEnd();
					var javaScript = new JavaScriptSerializer();

					var dict = javaScript.Deserialize<Dictionary<string, object>>(config);
					SetupInfo.Current.config_dic = dict;
					PostClient.SetTokenOrSign();

					return true;

				}
				else
				{
					return false;
				}
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		#endregion
	}
}
