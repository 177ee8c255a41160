/*
 * Maps the setup's language code and culture name to the name of a language resource dictionary,
 * and reads single strings from it. GetValue loads the dictionary named by LangRdTrans, falling
 * back to en-US when setting the source throws, then returns the value whose key matches exactly,
 * or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScreeRecSetup.Common;
using System.Windows;

namespace ScreeRecSetup.Help
{
    public class LanguageHelper
    {
        /// <summary>
        /// Matched by the part before '-'; each language part appears only once here, so a language
        /// code finds at most one entry.
        /// </summary>
        public static List<string> InneterLanguagesList = new List<string> { "vi-VN", "tr-TR", "th-TH", "ru-RU", "pt-PT", "ko-KR", "ja-JP", "it-IT", "id-ID", "hi-IN", "fr-FR", "es-ES", "en-US", "de-DE", "bn-BD", "ar-SA" } ;
        public static string GetValue(string key)
        {
            // A new dictionary is loaded on every call, so each lookup reparses the resource.
            ResourceDictionary rd = new ResourceDictionary();
            try
            {
                string langCode = SetupInfo.Current.LangCode;
                string langName = SetupInfo.Current.UICulture_Name;
                string lang = LangRdTrans(langCode, langName);
                rd.Source = new Uri("pack://application:,,,/ScreeRecSetup;component/Lang/" + lang + ".xaml", UriKind.RelativeOrAbsolute);
            }
            catch
            {
                // Covers only exceptions thrown while setting Source, such as a missing resource
                // file.
                rd.Source = new Uri("pack://application:,,,/ScreeRecSetup;component/Lang/en-US.xaml", UriKind.RelativeOrAbsolute);
            }

            // A linear scan comparing each key's text; returns "" when nothing matches.
            foreach (var k in rd.Keys)
            {
                if (k.ToString() == key)
                    return rd[key].ToString();
            }
            return "";
        }

        /// <summary>
        /// E.g. "zh" with "zh-TW" gives "zh-Hant", "zh" with "zh-CN" gives "zh-CN", "fr" gives
        /// "fr-FR", and "sv" gives "en-US"; an empty code returns langName unchanged, which may be
        /// null.
        /// </summary>
        public static string LangRdTrans(string langCode,string langName)
        {
            try
            {
                if (!string.IsNullOrEmpty(langCode))
                {
                    if (langCode == "zh")
                    {
                        if (langName == "zh-HK" || langName == "zh-MO" || langName == "zh-TW")
                        {
                            return "zh-Hant";
                        }
                        else
                        {
                            return langName;
                        }
                    }
                    else
                    {
                        var support = LanguageHelper.InneterLanguagesList.FirstOrDefault(code => code.Split('-')[0] == langCode);
                        if (support == null)
                        {
                            support = "en-US";
                        }
                        return support;
                    }
                }
                else
                {
                    return langName;
                }
            }
            catch (Exception)
            {
                return "en-US";
            }
        }
    }
}
