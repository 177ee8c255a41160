/*
 * Checks how the setup picks its interface language. SetupInfo reads the "Language" value at
 * AppRegPath in the current user's registry, and SettingService exposes the language list. The
 * registry test writes real values and removes them in a finally block. Its steps run in order,
 * because the last two expect the language left by the "ja" step.
 */
using System;
using System.Collections;
using System.Linq;
using System.Resources;
using Microsoft.Win32;
using ScreeRecSetup.Common;
using ScreeRecSetup.Help;
using Xunit;

namespace ScreeRecSetup.Tests
{
    /// <summary>
    /// The start's interface language: the one chosen in the main program, and the list of
    /// languages with their dictionaries.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void ChosenLanguageIsReadFromTheRegistry()
        {
            var info = SetupInfo.Current;
            try
            {
                // A full culture name sets the code to its first part and keeps the name, as
                // "fr-FR" gives "fr".
                Registry.SetValue(info.AppRegPath, "Language", "fr-FR");
                info.LoadChangeLanuage();
                Assert.Equal(("fr", "fr-FR"), (info.LangCode, info.UICulture_Name));

                // A bare code is expanded to the region of its list entry, as "ja" gives "ja-JP".
                Registry.SetValue(info.AppRegPath, "Language", "ja");
                info.LoadChangeLanuage();
                Assert.Equal(("ja", "ja-JP"), (info.LangCode, info.UICulture_Name));

                // A language that the list does not hold, or none at all, keeps the current one.
                Registry.SetValue(info.AppRegPath, "Language", "xx-YY");
                info.LoadChangeLanuage();
                Assert.Equal(("ja", "ja-JP"), (info.LangCode, info.UICulture_Name));

                // With no stored value the language stays "ja-JP" from the earlier step, so this
                // step depends on that order.
                DeleteStoredLanguage(info);
                info.LoadChangeLanuage();
                Assert.Equal(("ja", "ja-JP"), (info.LangCode, info.UICulture_Name));
            }
            finally
            {
                // Removing the value keeps later runs from starting with a stored language.
                DeleteStoredLanguage(info);
            }
        }

        static void DeleteStoredLanguage(SetupInfo info)
        {
            // OpenSubKey takes a path relative to the current user, so the root prefix is cut off.
            // A missing key gives null, and DeleteValue with false ignores a missing value.
            using (var key = Registry.CurrentUser.OpenSubKey(info.AppRegPath.Substring("HKEY_CURRENT_USER\\".Length), true))
            {
                key?.DeleteValue("Language", false);
            }
        }

        [Fact]
        public void LanguageListHoldsEveryLanguageWithItsDictionary()
        {
            var list = SettingService.Instance.LanguageList.ToList();

            // The list must be sorted by field name in ordinal order and hold every LanguageType
            // name once.
            Assert.Equal(Enum.GetNames(typeof(LanguageType)).OrderBy(n => n, StringComparer.Ordinal), list.Select(l => l.FieldName));
            Assert.Equal(list.Count, list.Select(l => l.DisplayName).Distinct().Count());
            Assert.Equal(("Indonesian", "id-ID"), list.Where(l => l.Val == (int)LanguageType.Indonesian).Select(l => (l.DisplayName, l.RegionCode)).Single());

            // WPF compiles each XAML page into this resource as lowercase .baml, so every language
            // needs a compiled lang/<region>.baml dictionary.
            using (var reader = new ResourceReader(typeof(SettingService).Assembly.GetManifestResourceStream("ScreeRecSetup.g.resources")))
            {
                var compiled = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();
                Assert.Contains("app.baml", compiled);
                Assert.All(list, l => Assert.Contains("lang/" + l.RegionCode.ToLowerInvariant() + ".baml", compiled));
            }
        }
    }
}
