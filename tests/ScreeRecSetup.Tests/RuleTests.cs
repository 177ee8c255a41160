/*
 * Checks rules that run without a server. Weights turns alternating name and weight strings into
 * the list of one-entry dictionaries that the role draw takes. Each test then calls the rule
 * directly and compares its result.
 */
using System.Collections.Generic;
using ScreeRecSetup.Accounts;
using ScreeRecSetup.Help;
using ScreeRecSetup.Models;
using Xunit;

namespace ScreeRecSetup.Tests
{
    /// <summary>
    /// The rules that need no server: the A/B role draw, the language file choice and the MD5
    /// that signs 360 requests.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Pairs are read as name then weight, so ("a", "0", "b", "1") gives [{a: 0}, {b: 1}].
        /// </summary>
        static List<Dictionary<string, string>> Weights(params string[] pairs)
        {
            var list = new List<Dictionary<string, string>>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                list.Add(new Dictionary<string, string> { { pairs[i], pairs[i + 1] } });
            }
            return list;
        }

        [Fact]
        public void RoleTrafficFollowsTheWeights()
        {
            // The draw is random, so this repeats it: a weight of 0 that was ever picked would
            // show up within 20 runs.
            for (int i = 0; i < 20; i++)
            {
                Assert.Equal("b", InstallVersion.configeRoluTraffic(Weights("a", "0", "b", "1"), true));
                // A weight that does not parse counts as 0.
                Assert.Equal("c", InstallVersion.configeRoluTraffic(Weights("a", "x", "c", "0.5")));
            }
            var seen = new HashSet<string>();
            // With two even weights, the chance that 200 draws miss one name is 2 × 0.5^200, so
            // both names must appear.
            for (int i = 0; i < 200; i++)
            {
                seen.Add(InstallVersion.configeRoluTraffic(Weights("a", "0.5", "b", "0.5")));
            }
            Assert.Equal(new HashSet<string> { "a", "b" }, seen);
        }

        [Fact]
        public void RoleTrafficKeepsAWithoutWeights()
        {
            // Null weights, an empty list and all-zero weights each give "a", even when "a" is not
            // among the names.
            Assert.Equal("a", InstallVersion.configeRoluTraffic(null));
            Assert.Equal("a", InstallVersion.configeRoluTraffic(Weights()));
            Assert.Equal("a", InstallVersion.configeRoluTraffic(Weights("b", "0", "c", "0")));
        }

        /// <summary>
        /// Hong Kong, Macau and Taiwan share the traditional file, Brazilian Portuguese uses pt-PT,
        /// an unknown language falls back to en-US, and an empty code returns the name as given.
        /// </summary>
        [Theory]
        [InlineData("zh", "zh-HK", "zh-Hant")]
        [InlineData("zh", "zh-MO", "zh-Hant")]
        [InlineData("zh", "zh-TW", "zh-Hant")]
        [InlineData("zh", "zh-CN", "zh-CN")]
        [InlineData("pt", "pt-BR", "pt-PT")]
        [InlineData("xx", "xx-YY", "en-US")]
        [InlineData("", "fr-CA", "fr-CA")]
        public void LanguageFileForCode(string code, string name, string expected)
        {
            Assert.Equal(expected, LanguageHelper.LangRdTrans(code, name));
        }

        [Fact]
        public void Md5IsLowercaseHex()
        {
            // "abc" is the standard MD5 test vector, so this checks both the digest and its 32
            // lowercase hex digits.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", PostClient.GetMD5WithString("abc"));
        }
    }
}
