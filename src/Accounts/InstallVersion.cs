/*
 * Picks a download rule for the installer package from a server config and stores the resulting
 * download URLs on SetupInfo.Current. SaveConfigFile reads the "config" map. It reuses a rule
 * saved at AccountConfig.locationRolePath if that file exists, or else draws one by weight through
 * configeRoluTraffic. It passes the rule to Utils.TxtFileOverwrite with that path, then to
 * GetDownLoadURL together with the "version" map. GetDownLoadURL looks up "<rule>-name" and
 * "<rule>-host" entries, builds primary and fallback URLs with BuildPackageUrl, and resets the
 * fallback state. Both public entry points swallow exceptions, so a failure leaves earlier
 * SetupInfo values unchanged.
 */
using ScreeRecSetup.Common;
using ScreeRecSetup.Help;
using ScreeRecSetup.Until;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ScreeRecSetup.Accounts
{
    //安装自动更新
    public class InstallVersion
    {
        /// <summary>
        /// Shared across calls of configeRoluTraffic, so picks made close together are not
        /// reseeded.
        /// </summary>
        private static Random random = new Random();
        //下载url地址
        public static void GetDownLoadURL(Dictionary<string, string> versionDic, string ruleStr, bool isGetDownLoad)
        {
            try
            {
                if (!string.IsNullOrEmpty(ruleStr))
                {

                    // Only a one-character rule such as "a" that is also a key of versionDic sets
                    // ConfigCurrentVersion; longer rules skip this.
                    if (ruleStr.Length < 2 && versionDic.ContainsKey(ruleStr))
                    {
                        SetupInfo.Current.ConfigCurrentVersion = versionDic[ruleStr];
                    }
                }
                // For rule "a" the keys are "a-name" and "a-host"; without a non-empty "-name"
                // value no download field changes.
                var urlRole = ruleStr + "-name";
                if (versionDic.ContainsKey(urlRole) && !string.IsNullOrEmpty(versionDic[urlRole]))
                {
                    var packageFileName = versionDic[urlRole];
                    var hostRole = ruleStr + "-host";
                    var selectedHost = "";
                    if (versionDic.ContainsKey(hostRole))
                    {
                        selectedHost = versionDic[hostRole];
                    }
                    SetupInfo.Current.DownloadCdnRole = ruleStr;
                    // A blank host falls back to the default host; a given host has its trailing
                    // slashes removed.
                    SetupInfo.Current.DownloadCdnHost = string.IsNullOrWhiteSpace(selectedHost) ? "https://cdn.example" : selectedHost.TrimEnd('/');
                    // True for every host other than the default one, including a host that does
                    // not parse as an absolute URI.
                    SetupInfo.Current.IsBunnyDownloadRole = !IsAliyunHost(SetupInfo.Current.DownloadCdnHost);
                    // These flags are reset each time a rule is applied.
                    SetupInfo.Current.HasFallbackToAliyun = false;
                    SetupInfo.Current.BunnyFirstDownloadReported = false;
                    SetupInfo.Current.BunnyHostResult = "";
                    SetupInfo.Current.DownLoadFallbackURL = BuildPackageUrl("https://cdn.example", packageFileName);
                    if (string.IsNullOrWhiteSpace(selectedHost))
                    {
                        // Unlike BuildPackageUrl, this appends the file name unchanged, without
                        // trimming a leading slash.
                        SetupInfo.Current.DownLoadURL = SetupInfo.Current.Package_Start_Link + packageFileName;
                    }
                    else
                    {
                        SetupInfo.Current.DownLoadURL = BuildPackageUrl(selectedHost, packageFileName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static string BuildPackageUrl(string host, string fileName)
        {
            var realFile = (fileName ?? "").TrimStart('/');
            var realHost = (host ?? "").Trim();
            if (string.IsNullOrEmpty(realHost))
            {
                return SetupInfo.Current.Package_Start_Link + realFile;
            }

            realHost = realHost.TrimEnd('/');
            // The suffix match ignores case, and such hosts are used as they are.
            if (realHost.EndsWith("/web/package", StringComparison.OrdinalIgnoreCase))
            {
                return realHost + "/" + realFile;
            }
            if (realHost.EndsWith("/package", StringComparison.OrdinalIgnoreCase))
            {
                return realHost + "/" + realFile;
            }
            return realHost + "/web/package/" + realFile;
        }

        /// <summary>
        /// True only when the host parses as an absolute URI whose host name matches the default
        /// one, ignoring case; scheme and path are not compared.
        /// </summary>
        private static bool IsAliyunHost(string host)
        {
            try
            {
                Uri currentUri;
                Uri aliyunUri;
                return Uri.TryCreate(host, UriKind.Absolute, out currentUri)
                    && Uri.TryCreate("https://cdn.example", UriKind.Absolute, out aliyunUri)
                    && string.Equals(currentUri.Host, aliyunUri.Host, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 保存配置文件
        /// </summary>
        public static void SaveConfigFile(Dictionary<string, object> dict, bool isGetDownLoad = false)
        {
            //下载规则
            try
            {

                // Default rule, used when nothing else is chosen.
                string AB_Config = "a";

                if (dict.ContainsKey("config"))
                {
                    var configDic = dict["config"] as Dictionary<string, object>;
                    // Only the presence of "isOpen" is checked, not its value; without it nothing
                    // is saved or applied.
                    if (configDic.ContainsKey("isOpen"))
                    {
                        //如果配置文件存在就直接勇配置文件的规则
                        if (File.Exists(AccountConfig.locationRolePath))
                        {
                            // A saved rule keeps the same choice across runs; its text is used
                            // unchanged, so surrounding whitespace becomes part of the rule key.
                            AB_Config = File.ReadAllText(AccountConfig.locationRolePath, Encoding.UTF8);
                        }
                        else
                        {
                            // Each entry is a map whose first pair is rule name to weight.
                            var ab_configList = (System.Collections.ArrayList)configDic["ab_config"];
                            List<Dictionary<string, string>> ab_configListStr = new List<Dictionary<string, string>>();
                            foreach (var dictItem in ab_configList)
                            {
                                var dictFlag = dictItem as Dictionary<string, object>;
                                // A null value makes ToString throw, which ends the whole method
                                // through the outer catch.
                                var ruleDic = dictFlag.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                                ab_configListStr.Add(ruleDic);
                            }
                            AB_Config = configeRoluTraffic(ab_configListStr, true);
                        }

                        //configeRoluTraffic配置根据流量分发型
                        Utils.TxtFileOverwrite(AccountConfig.locationRolePath, AB_Config);
                        //打开软件时的下载配置
                        var verJson = configDic["version"] as Dictionary<string, object>;
                        var versionDic = verJson.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                        GetDownLoadURL(versionDic, AB_Config, isGetDownLoad);
                        //下载的规则
                        SetupInfo.Current.ConfigRole = AB_Config;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 根据流量配置
        /// </summary>
        /// <param name="ab_config"></param>
        /// <returns></returns>
        public static string configeRoluTraffic(List<Dictionary<string, string>> ab_config, bool isDownLinkRule = false)
        {
            // Weighted random pick of a rule name; any exception or empty list returns "a".
            string configRole = "a";
            try
            {
                if (ab_config != null && ab_config.Count > 0)
                {
                    // Weights are scaled by 100 and rounded, so 0.3 counts as 30.
                    int TotalValue = 0;
                    foreach (var item in ab_config)
                    {
                        // Only each entry's first pair is used; an empty entry throws and the
                        // result is "a".
                        var valueFloat = StrToFloat(item.First().Value, isDownLinkRule);
                        var valueInit = valueFloat * 100;
                        TotalValue = TotalValue + (int)Math.Round(valueInit, 0);
                    }
                    // Yields 0 to TotalValue-1; with a total of 0 no entry exceeds it and "a" is
                    // returned, and a negative total throws.
                    int randomValue = random.Next(0, TotalValue);//根据这个数值去确定概率

                    int curTotalValue = 0;
                    foreach (var item in ab_config)
                    {
                        var valueFloat = StrToFloat(item.First().Value, isDownLinkRule);
                        var valueInit = valueFloat * 100;
                        curTotalValue += (int)Math.Round(valueInit, 0);
                        // Weights a=0.3 and b=0.7 give running totals 30 and 100, so 0–29 picks a
                        // and 30–99 picks b.
                        if (curTotalValue > randomValue)
                        {
                            configRole = item.First().Key;
                            return configRole;
                        }
                    }

                }
            }
            catch (Exception)
            {

            }

            return configRole;

        }

        /// <summary>
        /// 将object转为float类型
        /// </summary>
        /// <param name="FloatString"></param>
        /// <returns></returns>
        public static float StrToFloat(object FloatString, bool isDownLinkRule = false)
        {
            if (FloatString != null)
            {
                float f;
                // The zh-CN culture uses "." for decimals and "," for thousands, so "0.5" parses
                // the same on any machine; unparsable text gives 0.
                if (float.TryParse(FloatString.ToString(),
                System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite
                | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent,
                System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), out f))
                {
                    return f;
                }
                else
                {
                    return 0.0f;
                }
            }
            return 0.0f;
        }
    }
}
