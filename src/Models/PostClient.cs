/*
 * Sends install-time events to remote HTTP endpoints and fetches per-app SEM data. GetSEMInfo and
 * GetSEMInfoGoogleAds GET a JSON envelope and return its data object. SendEventToBaidu routes on
 * SetupInfo.Current.Platform: either to a signed 360 request through SendMsgToQH and
 * HttpQHRequest, or to a Baidu POST carrying a token. SendEventToWM and SendCalrefenClineDown gzip
 * a JSON body into a multipart upload. Every outgoing body is produced by the small ToJson writer.
 * SetTokenOrSign fills credentials in SetupInfo.Current from config_dic by matching the landing
 * URL, and configPostPreporty writes whatever credentials are current at call time to .vid files.
 */
using Newtonsoft.Json;
using ScreeRecSetup.Common;
using ScreeRecSetup.Help;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ScreeRecSetup.Models
{
	/// <summary>
	/// All members are static, so token, userAngle and boundary are process-wide and shared by
	/// every call without locking.
	/// </summary>
	internal class PostClient
	{
		/// <summary>
		/// BingAds新增的API接口
		/// </summary>
		static string BingApi = "https://bing-ads.appservice.example/api/convertion";

		/// <summary>
		/// 360SEM的API接口
		/// </summary>
		static string QHApi = "https://convert.dop.360.cn/uploadWebConvert";

		/// <summary>
		/// 百度SEM的配置token
		/// </summary>
		static string token = "";

		const string url = "https://warehouse.appservice.example/api";
		const string api = "/log/gzip/receive";

		static Dictionary<string, object> userAngle;
		public static Dictionary<string, object> UserAngle
		{
			get { return userAngle; }
			set { userAngle = value; }
		}

		static string baiduAPI = "https://ocpc.baidu.com/ocpcapi/api/uploadConvertData";
		static string lantanexAPI = "https://sem.appservice.example/pull/record/getDownloadLog?fileName=";
		static string semAPI = "https://sem.appportal.example/pull/record/getDownloadLog?fileName=";
		/// <summary>
		/// Both multipart senders post here; url and api are consts, so this value is fixed when
		/// the type initializes.
		/// </summary>
		static string WMAPI = url + api;
		/// <summary>
		/// Computed once at type initialization, so every multipart request in the process uses the
		/// same boundary.
		/// </summary>
		static string boundary = "----CustomBoundary" + DateTime.Now.Ticks.ToString("x");

		/// <summary>
		/// Appends appName unencoded to lantanexAPI and returns the reply's data object, or null.
		/// It retries by recursion only when the reply parses to an object without an int code;
		/// JavaScriptSerializer yields small numbers as int, so a quoted "200" counts as no code.
		/// Starting from 0, calls run with 0 through 4, so at most five requests are made. A
		/// non-200 code returns null at once, and any exception (no response, non-JSON body,
		/// non-object JSON) is logged and also returns null.
		/// </summary>
		public static Dictionary<string, object> GetSEMInfo(string appName, int KeyConnectNum)
		{
			try
			{
				var semloadUrl = $"{lantanexAPI}{appName}";
				var resultInfo = HTTPGetNormal(semloadUrl);
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				Dictionary<string, object> resultDic = (Dictionary<string, object>)serializer.DeserializeObject(resultInfo);

				int code = 400;
				bool hasCode = false;
				if (resultDic != null && resultDic.ContainsKey("code") && resultDic["code"] is int i)
				{
					code = i;
					hasCode = true;
				}


				if (hasCode)
				{
					// Code 200 with a data value that isn't an object, or any other code, falls
					// through to return null without a retry.
					if (code == 200 && resultDic.ContainsKey("data"))
					{
						var downloadData = resultDic["data"];
						if (downloadData is Dictionary<string, object> dataDic)
						{
							return dataDic;
						}
						else
						{
							var messageStr = resultDic["message"] as string;
							if (!string.IsNullOrEmpty(messageStr))
							{
								SendNetPowerTools.TrackKidDownFail($"返回数据中不包含data{messageStr}");
							}
							else
							{
								SendNetPowerTools.TrackKidDownFail($"返回数据中不包含data");
							}
						}
					}
				}
				else
				{
					try
					{
						if (!string.IsNullOrEmpty(resultInfo))
						{
							SendNetPowerTools.TrackKidDownFail(resultInfo);
						}
						else
						{
							SendNetPowerTools.TrackKidDownFail("返回数据是null");
						}

						KeyConnectNum++;
						if (KeyConnectNum < 5)
						{
							return GetSEMInfo(appName, KeyConnectNum);
						}

					}
					catch (Exception ex)
					{
						SendNetPowerTools.TrackKidDownFail(ex.Message);
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				SendNetPowerTools.TrackKidDownFail($"keyID请求异常{ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// A line-for-line copy of GetSEMInfo that differs only in using semAPI and in recursing
		/// into itself.
		/// </summary>
		public static Dictionary<string, object> GetSEMInfoGoogleAds(string appName, int KeyConnectNum)
		{
			try
			{
				var semloadUrl = $"{semAPI}{appName}";
				var resultInfo = HTTPGetNormal(semloadUrl);
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				Dictionary<string, object> resultDic = (Dictionary<string, object>)serializer.DeserializeObject(resultInfo);

				int code = 400;
				bool hasCode = false;
				if (resultDic != null && resultDic.ContainsKey("code") && resultDic["code"] is int i)
				{
					code = i;
					hasCode = true;
				}


				if (hasCode)
				{
					if (code == 200 && resultDic.ContainsKey("data"))
					{
						var downloadData = resultDic["data"];
						if (downloadData is Dictionary<string, object> dataDic)
						{
							return dataDic;
						}
						else
						{
							var messageStr = resultDic["message"] as string;
							if (!string.IsNullOrEmpty(messageStr))
							{
								SendNetPowerTools.TrackKidDownFail($"返回数据中不包含data{messageStr}");
							}
							else
							{
								SendNetPowerTools.TrackKidDownFail($"返回数据中不包含data");
							}
						}
					}
				}
				else
				{
					try
					{
						if (!string.IsNullOrEmpty(resultInfo))
						{
							SendNetPowerTools.TrackKidDownFail(resultInfo);
						}
						else
						{
							SendNetPowerTools.TrackKidDownFail("返回数据是null");
						}

						KeyConnectNum++;
						if (KeyConnectNum < 5)
						{
							return GetSEMInfoGoogleAds(appName, KeyConnectNum);
						}

					}
					catch (Exception ex)
					{
						SendNetPowerTools.TrackKidDownFail(ex.Message);
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				SendNetPowerTools.TrackKidDownFail($"keyID请求异常{ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// On QH360SEM the url argument is ignored and SemDic's qhclickid is sent instead; on any
		/// other platform url becomes logidUrl in the Baidu upload. Failures inside either branch
		/// come back as exception text.
		/// </summary>
		public static string SendEventToBaidu(string url, BDConvertType type)
		{
			var platform = SetupInfo.Current.Platform.ToString();
			if (platform.Equals("QH360SEM"))
			{
				try
				{
					if (SetupInfo.Current.SemDic.ContainsKey("qhclickid"))
					{
						// Only Install and ValidUser map to a 360 event; any other type sends
						// nothing, and a missing qhclickid also sends nothing.
						if (type == BDConvertType.Install)
						{
							SendMsgToQH(SetupInfo.Current.SemDic["qhclickid"] as string, "COUSTOMIZE");
						}
						else if (type == BDConvertType.ValidUser)
						{
							SendMsgToQH(SetupInfo.Current.SemDic["qhclickid"] as string, "ADVISORY_BUTTON");
						}
					}
					// The 360 branch returns an empty string once the request succeeds; a failed
					// one comes back as its exception text below.
					return "";
				}
				catch (Exception ex)
				{
					return ex.ToString();
				}
			}
			else
			{
				try
				{
					var conversionTypeDic = new Dictionary<string, object>();
					conversionTypeDic.Add("logidUrl", url);
					conversionTypeDic.Add("newType", (int)type);

					var dataDic = new Dictionary<string, object>();
					// The static token is filled once and then reused; while config_token is
					// empty, token stays empty and is read again on the next call.
					if (string.IsNullOrEmpty(token))
					{
						if (!string.IsNullOrEmpty(SetupInfo.Current.config_token))
						{
							// SetTokenOrSign may replace config_token with the BDConfig entry that
							// matches the landing URL, so it has to run before the copy into
							// token.
							SetTokenOrSign();
						}

						token = SetupInfo.Current.config_token;
					}

					dataDic.Add("token", token);
					// The resulting body is {"token": T,"conversionTypes": [{"logidUrl":
					// url,"newType": (int)type}]}.
					dataDic.Add("conversionTypes", new List<object>() { conversionTypeDic });

					return HTTPPostNormal(baiduAPI, ToJson(dataDic));
				}
				catch (Exception ex)
				{
					return ex.ToString();
				}
			}
		}

		public static async Task<string> SendEventToWM(Dictionary<string, object> data)
		{
			try
			{
				// The JSON is gzipped and sent as a file part named body; any failure is returned
				// as text.
				return await HttpPostMultipartFormData(WMAPI, ToJson(data), "body");
			}
			catch (Exception e)
			{
				return e.ToString();
			}
		}

		public static async Task<string> SendCalrefenClineDown(string statue, string fionMsg)
		{
			try
			{
				Dictionary<string, object> paramsDic = new Dictionary<string, object>();
				paramsDic.Add("statue", statue);
				paramsDic.Add("FionMsg", fionMsg);
				// The dictionary posted is whatever AnalysisData.GetAnalysisData returns for the
				// name CalrefenClineDown and these two parameters.
				var data = AnalysisData.GetAnalysisData("CalrefenClineDown", paramsDic);
				return await HttpPostMultipartFormData(WMAPI, ToJson(data), "body");
			}
			catch (Exception e)
			{
				return e.ToString();
			}
		}

		/// <summary>
		/// Returns the response body whatever the HTTP status, or an empty string after a
		/// WebException. Other exceptions, such as HttpRequestException from HttpClient, reach the
		/// caller.
		/// </summary>
		public static async Task<string> HttpPostMultipartFormData(string url, string json, string fileName)
		{
			string servResp = "";

			try
			{
				using (var content = new MultipartFormDataContent(boundary))
				{
					var byteArray = new ByteArrayContent(GZipCompressString(json));
					content.Add(byteArray, fileName, fileName);
					HttpClientHandler handler = new HttpClientHandler();
					HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
					// Sends the body with the headers instead of waiting for a 100-continue reply.
					request.Headers.ExpectContinue = false;
					request.Content = content;
					using HttpClient httpClient = new HttpClient(handler);
					using var response = await httpClient.SendAsync(request);
					servResp = await response.Content.ReadAsStringAsync();
				}
			}
			catch (WebException)
			{

			}
			return servResp;
		}

		/// <summary>
		/// Synchronous JSON POST. A WebException with a response returns the error body instead;
		/// one without a response (no connection, for example) is thrown on to the caller.
		/// </summary>
		private static string HTTPPostNormal(string url, string jsonStr)
		{
			HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
			httpWebRequest.Method = "POST";

			// ContentLength must be the UTF-8 byte count, not the character count: a 3-character
			// string containing one é is 4 bytes.
			byte[] bs = System.Text.Encoding.UTF8.GetBytes(jsonStr);
			httpWebRequest.ContentType = "application/json";
			httpWebRequest.ContentLength = bs.Length;
			Stream reqStream = httpWebRequest.GetRequestStream();
			reqStream.Write(bs, 0, bs.Length);
			reqStream.Close();
			try
			{
				using HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
				string resultStr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8")).ReadToEnd();
				return resultStr;
			}
			catch (WebException ex)
			{
				using HttpWebResponse response = (HttpWebResponse)ex.Response;
				if (response == null) throw;
				string resultStr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding("utf-8")).ReadToEnd();
				return resultStr;
			}
		}

		private static string HTTPGetNormal(string url)
		{
			HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
			httpWebRequest.Method = "Get";
			httpWebRequest.ContentType = "application/json";
			try
			{
				// A non-2xx status raises WebException, and the catch returns that error body, so
				// GetSEMInfo parses error JSON the same way as a success.
				HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
				Stream webStream = response.GetResponseStream();//取得流
				if (webStream == null)
				{
					// This message isn't JSON, so the caller's deserializer throws, and its outer
					// catch logs the failure and returns null.
					return "网络错误(Network error)：" + new ArgumentNullException("webStream").ToString();
				}
				StreamReader webStreamReader = new StreamReader(webStream, Encoding.UTF8);
				string webContent = webStreamReader.ReadToEnd();
				response.Close();
				webStreamReader.Close();
				return webContent;
			}
			catch (WebException ex)
			{
				using HttpWebResponse response = (HttpWebResponse)ex.Response;
				if (response == null) throw;
				string resultStr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding("utf-8")).ReadToEnd();
				return resultStr;
			}
		}


		/// <summary>
		/// Minimal JSON writer for strings, Dictionary&lt;string, object&gt;, List&lt;object&gt;
		/// and null. Strings are escaped, null becomes null, and other types use ToString (true
		/// becomes "True").
		/// </summary>
		private static string ToJson(object obj)
		{
			var result = "";
			if (obj is string str)
			{
				// Example: a string C:\a"b is written as "C:\\a\"b".
				result = JsonConvert.ToString(str);
			}
			else if (obj is Dictionary<string, object> dictDataObj)
			{
				result = DictionaryToJson(dictDataObj);
			}
			else if (obj is List<object> listData)
			{
				result = ListToJson(listData);
			}
			else if (obj == null)
			{
				result = "null";
			}
			else
			{
				result = obj.ToString();
			}
			return result;
		}

		/// <summary>
		/// Keys are written without escaping.
		/// </summary>
		private static string DictionaryToJson(Dictionary<string, object> dict)
		{
			// Pairs are joined by a comma with no space and have a space after each colon, so a→1
			// and b→"x" give {"a": 1,"b": "x"}. Each value is written through ToJson, so nested
			// dictionaries and lists are written at any depth.
			IEnumerable<string> values = dict.Select(d => string.Format("\"{0}\": {1}", d.Key, ToJson(d.Value)));
			return "{" + string.Join(",", values) + "}";
		}

		private static string ListToJson(List<object> list)
		{
			IEnumerable<string> values = list.Select(d => ToJson(d));
			return "[" + string.Join(",", values) + "]";
		}

		/// <summary>
		/// 字符串压缩成GZip数据
		/// </summary>
		/// <param name="rawString"></param>
		/// <returns></returns>
		public static byte[] GZipCompressString(string rawString)
		{
			// A null or empty string gives null, not an empty gzip stream.
			if (string.IsNullOrEmpty(rawString))
			{
				return null;
			}
			else
			{
				byte[] rawData = System.Text.Encoding.UTF8.GetBytes(rawString);
				return Compress(rawData);
			}
		}

		/// <summary> 
		/// gzip格式压缩 
		/// </summary> 
		/// <param name="rawData"></param> 
		/// <returns></returns> 
		public static byte[] Compress(byte[] rawData)
		{
			// 压缩文件时用的内存副本，一般是gzip或deflate  
			MemoryStream ms = new MemoryStream();
			// Gzip压缩实例化  
			GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Compress, true);
			// 二进制流存入zip压缩流  
			compressedzipStream.Write(rawData, 0, rawData.Length);
			// 释放资源  
			compressedzipStream.Close();
			// ToArray runs after Close because closing the GZipStream writes its final block and
			// footer; leaveOpen true keeps ms open.
			return ms.ToArray();
		}

		/// <summary>
		/// Builds {"data": {"data_industry": "ocpc_ps_convert","data_detail": {"qhclickid":
		/// id,"event": name}}} and sends it synchronously, letting any failure reach the caller.
		/// </summary>
		public static void SendMsgToQH(string qhclickid, string eventName)
		{
			//先拼接第一层字典
			var firstDataDic = new Dictionary<string, object>();
			firstDataDic.Add("data_industry", "ocpc_ps_convert");

			//拼接第二层
			var detailDic = new Dictionary<string, object>();
			detailDic.Add("qhclickid", qhclickid);
			detailDic.Add("event", eventName);

			firstDataDic.Add("data_detail", detailDic);

			//拼接第一层外面那层
			var resultDataDic = new Dictionary<string, object>();
			resultDataDic.Add("data", firstDataDic);

			HttpQHRequest(resultDataDic);
		}

		//向360SEM这边发; 失败交给调用方, SendEventToBaidu 把它作为文本返回
		public static void HttpQHRequest(Dictionary<string, object> dict)
		{
			HttpWebRequest httpWebRequest = WebRequest.Create(QHApi) as HttpWebRequest;
			httpWebRequest.Method = "POST";
			httpWebRequest.ContentType = "application/json;charset=utf-8";
			var sign = "";
			if (!string.IsNullOrEmpty(SetupInfo.Current.config_sign))
			{
				sign = SetupInfo.Current.config_sign;
			}

			var secret = "";
			if (!string.IsNullOrEmpty(SetupInfo.Current.config_secret))
			{
				secret = SetupInfo.Current.config_secret;
			}
			var requestDataStr = ToJson(dict);
			// App-Sign is the lowercase hex MD5 of secret followed by the exact JSON written as
			// the body, so signing and sending must use this same string. A null sign or secret
			// becomes an empty string.
			var md5Str = $"{secret}{requestDataStr}";
			var md5Result = GetMD5WithString(md5Str);

			httpWebRequest.Headers["App-Key"] = sign;
			httpWebRequest.Headers["App-Sign"] = md5Result;

			byte[] bs = System.Text.Encoding.UTF8.GetBytes(requestDataStr);
			// Replaces the charset-qualified content type set above, so the request goes out as
			// plain application/json.
			httpWebRequest.ContentType = "application/json";
			httpWebRequest.ContentLength = bs.Length;
			Stream reqStream = httpWebRequest.GetRequestStream();
			reqStream.Write(bs, 0, bs.Length);
			reqStream.Close();

			using HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse();
			string resultStr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8")).ReadToEnd();
			// The reply is only written to the console and nothing is returned; a non-2xx status
			// throws WebException from GetResponse.
			Console.WriteLine(resultStr);
		}

		public static string GetMD5WithString(string source)
		{
			MD5CryptoServiceProvider md5CSP = new MD5CryptoServiceProvider();
			byte[] sourceBytes = System.Text.Encoding.UTF8.GetBytes(source);
			byte[] md5DataBytes = md5CSP.ComputeHash(sourceBytes, 0, sourceBytes.Length);
			md5CSP.Clear();
			string md5Src = string.Empty;
			for (int i = 0; i < md5DataBytes.Length; i++)
			{
				// Each byte becomes two lowercase hex digits, so 0x0A gives "a", padded to "0a".
				// The 16 bytes give 32 characters, so the final PadLeft never adds anything.
				md5Src += Convert.ToString(md5DataBytes[i], 16).PadLeft(2, '0');
			}
			md5Src = md5Src.PadLeft(32, '0');
			return md5Src;
		}

		/// <summary>
		/// On QH360SEM, sign and secret are written as JSON to QH360.vid. Otherwise a non-empty
		/// config_token goes to token.vid and is also copied into the static token. Every
		/// exception, including I/O errors, is swallowed.
		/// </summary>
		public static void configPostPreporty()
		{
			try
			{
				var platform = SetupInfo.Current.Platform.ToString();
				if (platform.Equals("QH360SEM"))
				{
					var filePath = GetSaveConfigFilePatg("QH360");
					Dictionary<string, object> temp = new Dictionary<string, object>();
					temp.Add("sign", SetupInfo.Current.config_sign);
					temp.Add("secret", SetupInfo.Current.config_secret);
					string tempStr = ToJson(temp);
					File.WriteAllText(filePath, tempStr, Encoding.UTF8);
				}
				else
				{
					if (!string.IsNullOrEmpty(SetupInfo.Current.config_token))
					{
						token = SetupInfo.Current.config_token;
						var tokenPath = GetSaveConfigFilePatg("token");
						File.WriteAllText(tokenPath, token, Encoding.UTF8);
					}
				}
			}
			catch (Exception)
			{

			}
		}

		public static string GetSaveConfigFilePatg(string fileName)
		{
			// For example, "token" becomes token.vid, and the folder comes from AccountFolder.
			return Until.Utils.CreatUserRoleFilePath(fileName + ".vid", SetupInfo.Current.AccountFolder);
		}

		/// <summary>
		/// Each config key is tested as a substring of SemDic's orginUrl, and when several keys
		/// match, the last one enumerated wins. QH360Config entries hold sign and secret, and
		/// BDConfig entries hold a token string. A missing key or a wrong entry type ends in the
		/// empty catch, leaving any values already set in place.
		/// </summary>
		public static void SetTokenOrSign()
		{
			try
			{
				var platform = SetupInfo.Current.Platform.ToString();
				if (platform.Equals("QH360SEM"))
				{
					if (SetupInfo.Current.config_dic != null && SetupInfo.Current.SemDic != null)
					{
						var qhDic = SetupInfo.Current.config_dic["QH360Config"] as Dictionary<string, object>;
						var originUrl = SetupInfo.Current.SemDic["orginUrl"] as string;

						foreach (var key in qhDic.Keys)
						{
							if (originUrl.Contains(key))
							{
								var tempDic = qhDic[key] as Dictionary<string, object>;
								SetupInfo.Current.config_sign = tempDic["sign"] as string;
								SetupInfo.Current.config_secret = tempDic["secret"] as string;
							}
						}
					}
				}
				else
				{
					if (SetupInfo.Current.config_dic != null && SetupInfo.Current.SemDic != null)
					{
						var bdDic = SetupInfo.Current.config_dic["BDConfig"] as Dictionary<string, object>;
						// Only this branch checks for orginUrl; when it is absent, config_token is
						// left unchanged.
						if (SetupInfo.Current.SemDic.ContainsKey("orginUrl"))
						{
							var originUrl = SetupInfo.Current.SemDic["orginUrl"] as string;
							foreach (var key in bdDic.Keys)
							{
								if (originUrl.Contains(key))
								{
									SetupInfo.Current.config_token = bdDic[key] as string;
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{

			}
		}


	}


}
