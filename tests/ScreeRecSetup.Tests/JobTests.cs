using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using ScreeRecSetup.Accounts;
using ScreeRecSetup.Common;
using ScreeRecSetup.Help;
using ScreeRecSetup.Models;
using Xunit;
using static ScreeRecSetup.Tests.StubData;

namespace ScreeRecSetup.Tests
{
    /// <summary>
    /// The jobs that reach a server, through the stub server, and the device facts, through the
    /// WMI stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The expected download URLs start with Mirror, which is ChannelConfig's b-host followed
        /// by web/package/.
        /// </summary>
        const string ConfigHost = "packages.screenrec.example/web/SemConfig/ScreenRec/";
        const string Mirror = "https://download.setup-files.example/web/package/";

        /// <summary>
        /// Fills ab_config with the given weights and b-name with bName, while role a stays at
        /// 2.1.0 and ScreenRec_a.exe. For example, ChannelConfig("{\"a\":\"0\"},{\"b\":\"1\"}",
        /// "x.exe") gives ab_config [{"a":"0"},{"b":"1"}].
        /// </summary>
        static string ChannelConfig(string weights, string bName) =>
            "{\"config\":{\"isOpen\":1,\"ab_config\":[" + weights + "],\"version\":{\"a\":\"2.1.0\",\"b\":\"2.2.0\"," +
            "\"a-name\":\"ScreenRec_a.exe\",\"b-name\":\"" + bName + "\",\"b-host\":\"https://download.setup-files.example/\"}}}";

        [Fact]
        public void ChannelConfigPicksRoleAndDownloadUrl()
        {
            // Removing the cached config and the stored role makes the first call start from
            // nothing, so the role has to be drawn from the weights.
            File.Delete(SetupInfo.Current.GrayRoleLocationPath);
            File.Delete(AccountConfig.locationRolePath);
            // Weight 0 for a and 1 for b leaves b as the only possible draw, which the next
            // asserts rely on.
            Put(ConfigHost + "ScreenRec-Official.json", ChannelConfig("{\"a\":\"0\"},{\"b\":\"1\"}", "ScreenRec_b.exe"));

            AccountConfig.DownLoadAppConfig();

            Assert.Equal("b", SetupInfo.Current.ConfigRole);
            Assert.Equal("2.2.0", SetupInfo.Current.ConfigCurrentVersion);
            Assert.Equal(Mirror + "ScreenRec_b.exe", SetupInfo.Current.DownLoadURL);
            Assert.Equal("https://cdn.example/web/package/ScreenRec_b.exe", SetupInfo.Current.DownLoadFallbackURL);
            Assert.Equal("b", SetupInfo.Current.DownloadCdnRole);
            // The drawn role is expected both in the role file and in host_ab.txt beside it.
            Assert.Equal("b", File.ReadAllText(AccountConfig.locationRolePath));
            Assert.Equal("b", File.ReadAllText(Path.Combine(Path.GetDirectoryName(AccountConfig.locationRolePath), "host_ab.txt")));

            // The server now gives other weights and names; the cached config and role stay.
            Put(ConfigHost + "ScreenRec-Official.json", ChannelConfig("{\"a\":\"1\"},{\"b\":\"0\"}", "ScreenRec_new.exe"));
            // Clearing the URL shows that the next call sets it again from the cache rather than
            // leaving the old value.
            SetupInfo.Current.DownLoadURL = null;
            AccountConfig.DownLoadAppConfig();

            Assert.Equal("b", SetupInfo.Current.ConfigRole);
            Assert.Equal(Mirror + "ScreenRec_b.exe", SetupInfo.Current.DownLoadURL);

            // A cut-off cached config is downloaded again; the stored role stays.
            File.WriteAllText(SetupInfo.Current.GrayRoleLocationPath, "{\"config\":{\"isOpen\":1,");
            SetupInfo.Current.DownLoadURL = null;
            AccountConfig.DownLoadAppConfig();

            // Role b is kept, so the URL now takes the b-name of the newly served config.
            Assert.Equal(Mirror + "ScreenRec_new.exe", SetupInfo.Current.DownLoadURL);
            Assert.Contains("ScreenRec_new.exe", File.ReadAllText(SetupInfo.Current.GrayRoleLocationPath));

            // So is an empty one, before any role is stored: the role is drawn from the new weights.
            File.WriteAllText(SetupInfo.Current.GrayRoleLocationPath, "");
            File.Delete(AccountConfig.locationRolePath);
            AccountConfig.DownLoadAppConfig();

            // With the weights a=1 and b=0, the fresh draw gives a, and a's URL is expected to
            // start with Package_Start_Link rather than Mirror.
            Assert.Equal("a", SetupInfo.Current.ConfigRole);
            Assert.Equal(SetupInfo.Current.Package_Start_Link + "ScreenRec_a.exe", SetupInfo.Current.DownLoadURL);
        }

        [Fact]
        public void AccountConfigGivesTheVisitorsToken()
        {
            // The landing page's host, siteb.example, is the key expected to select token-b from
            // BDConfig.
            SetupInfo.Current.Init(s =>
            {
                s.Platform = PublishPlatform.Official;
                s.SemDic = new Dictionary<string, object> { { "orginUrl", "https://siteb.example/landing?bd_vid=7" } };
            });
            Put(ConfigHost + "ScreenRec-Account.txt", "{\"BDConfig\":{\"sitea.example\":\"token-a\",\"siteb.example\":\"token-b\"}}");

            // On success the whole account file is expected in config_dic, and the token for the
            // landing host is expected in config_token.
            Assert.True(AccountConfig.CompletDownConfigFile());
            Assert.Equal("token-a", Dict(SetupInfo.Current.config_dic["BDConfig"])["sitea.example"]);
            Assert.Equal("token-b", SetupInfo.Current.config_token);

            bool sure = false;
            new AccountConfig { SureDelegate = () => sure = true }.DownLoadAccountConfig();
            Assert.True(sure);

            // Once no account file is served, the download is expected to report false.
            Put(ConfigHost + "ScreenRec-Account.txt", null);
            Assert.False(AccountConfig.CompletDownConfigFile());
        }

        [Fact]
        public void CampaignLookUp()
        {
            // The two look-ups use different hosts, sem.appservice.example and
            // sem.appportal.example, so each one is staged separately.
            Put("sem.appservice.example/pull/record/getDownloadLog?fileName=kid-ok.exe",
                "{\"code\":200,\"data\":{\"orginUrl\":\"https://sitea.example/?bd_vid=1\",\"kid\":\"k1\"}}");
            Assert.Equal("k1", PostClient.GetSEMInfo("kid-ok.exe", 0)["kid"]);

            Put("sem.appportal.example/pull/record/getDownloadLog?fileName=kid-google.exe",
                "{\"code\":200,\"data\":{\"gclid\":\"g1\"}}");
            Assert.Equal("g1", PostClient.GetSEMInfoGoogleAds("kid-google.exe", 0)["gclid"]);

            // An answer without a code is asked five times in all, each failure tracked.
            string busy = "{\"message\":\"busy " + Guid.NewGuid() + "\"}";
            Put("sem.appservice.example/pull/record/getDownloadLog?fileName=kid-busy.exe", busy);
            Assert.Null(PostClient.GetSEMInfo("kid-busy.exe", 0));
            WaitForEvents(e => Prop(e, "failReason") == busy, 5)
                .ForEach(e => Assert.Equal("kid获取失败", Prop(e, "state")));
        }

        [Fact]
        public void ConversionGoesToBaiduWithTheVisitorsToken()
        {
            // The BDConfig token for sitec.example is expected to win over the general
            // token-default.
            SetupInfo.Current.Init(s =>
            {
                s.Platform = PublishPlatform.Official;
                s.config_token = "token-default";
                s.config_dic = new Dictionary<string, object> { { "BDConfig", new Dictionary<string, object> { { "sitec.example", "token-c" } } } };
                s.SemDic = new Dictionary<string, object> { { "orginUrl", "https://sitec.example/?bd_vid=9" } };
            });

            PostClient.SendEventToBaidu("https://sitec.example/?bd_vid=9", BDConvertType.Install);

            // The last post to the conversion host carries the chosen token and a single
            // conversion entry, with Install expected as newType 27.
            var body = Json((string)Posts("ocpc.baidu.com").Last()["body"]);
            Assert.Equal("token-c", body["token"]);
            var conversion = Dict(((object[])body["conversionTypes"]).Single());
            Assert.Equal("https://sitec.example/?bd_vid=9", conversion["logidUrl"]);
            Assert.Equal(27, conversion["newType"]);
        }

        [Fact]
        public void Qh360ConversionIsSignedWithTheVisitorsSecret()
        {
            try
            {
                SetupInfo.Current.Init(s =>
                {
                    s.Platform = PublishPlatform.QH360SEM;
                    s.SemDic = new Dictionary<string, object> { { "orginUrl", "https://site360.example/?qhclickid=q1" }, { "qhclickid", "q1" } };
                });
                // Only the entry whose host matches the landing page, site360.example, should
                // supply the sign and the secret.
                Put(ConfigHost + "ScreenRec-Account.txt", "{\"QH360Config\":{\"other.example\":{\"sign\":\"k0\",\"secret\":\"s0\"}," +
                    "\"site360.example\":{\"sign\":\"k360\",\"secret\":\"s360\"}}}");
                Assert.True(AccountConfig.CompletDownConfigFile());
                Assert.Equal(("k360", "s360"), (SetupInfo.Current.config_sign, SetupInfo.Current.config_secret));

                // On QH360SEM the call is expected to return "" and to post to the 360 conversion
                // host instead.
                Assert.Equal("", PostClient.SendEventToBaidu(null, BDConvertType.Install));
                var post = Posts("convert.dop.360.cn").Last();
                Assert.Equal("k360", post["appKey"]);
                // App-Sign is expected to be the MD5 of the secret followed by the exact body
                // text. The stub logs both the header and the body, so the value can be recomputed
                // here.
                Assert.Equal(PostClient.GetMD5WithString("s360" + post["body"]), post["appSign"]);
                var data = Dict(Json((string)post["body"])["data"]);
                Assert.Equal("ocpc_ps_convert", data["data_industry"]);
                Assert.Equal("q1", Dict(data["data_detail"])["qhclickid"]);
                Assert.Equal("COUSTOMIZE", Dict(data["data_detail"])["event"]);

                // The chosen sign and secret are expected to be saved to QH360.vid under
                // WonderfulScreenRecInstaller.
                PostClient.configPostPreporty();
                var vid = Json(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WonderfulScreenRecInstaller", "QH360.vid")));
                Assert.Equal(("k360", "s360"), ((string)vid["sign"], (string)vid["secret"]));
            }
            finally
            {
                // The platform is put back so that later tests sharing SetupInfo.Current do not
                // run as QH360SEM.
                SetupInfo.Current.Platform = PublishPlatform.Official;
            }
        }

        [Fact]
        public void StepReachesTheWarehouseAsValidJson()
        {
            // The path is far over the 500-character clip of ClipStringToShort. Its first 50
            // characters, "C:\Users\" (9) plus the 36-character Guid and more, make it unique for
            // the event search.
            string path = @"C:\Users\" + Guid.NewGuid() + @"\" + new string('x', 600) + @"\ScreenRecorderPlus.Client.exe";

            SendNetPowerTools.TrackApplicationStartFaileLocation(path, "");

            var e = WaitForEvents(ev => (Prop(ev, "exeSavePath") ?? "").StartsWith(path.Substring(0, 50))).Single();
            Assert.Equal("install_progress", e["event"]);
            Assert.Equal("运行主项目失败", Prop(e, "state"));
            Assert.Equal(path.Substring(0, 500), Prop(e, "exeSavePath"));
            // The device and platform fields are checked to show that AnalysisData wrapped the
            // step's properties.
            Assert.Equal(LocalInfoReader.Instance.PhysicalMemory, Dict(e["device"])["physical_memory"]);
            Assert.Equal("Official", e["platform"]);
        }

        [Fact]
        public void MirrorDownloadDiagnostics()
        {
            string eventFile = Path.Combine(Path.GetDirectoryName(AccountConfig.locationRolePath), "calrefen_download_event.txt");
            string file = "diag-" + Guid.NewGuid() + ".exe";
            // A 2048-byte file on the mirror is staged. The geo answer sits at json/index because
            // the stub serves a path ending in "/" from "<path>index".
            Put("download.setup-files.example/web/package/" + file, new string('0', 2048));
            Put("ipapi.co/json/index", "{\"country\":\"DE\",\"org\":\"Example ISP\"}");

            var diagnostics = new CalrefenDownloadDiagnostics();
            diagnostics.Begin(Mirror + file);
            var begin = WaitForCalrefen(file, "begin");
            Assert.Equal("200", begin["http_status_code"]);
            // cdn_server is expected to echo the stub's Server header.
            Assert.Equal("StubServer", begin["cdn_server"]);
            Assert.Equal("DE", begin["country"]);
            Assert.Contains("statue=begin", File.ReadAllLines(eventFile).Last());

            // 512 of 2048 bytes is 25 percent, the expected download_percent. The 403 WebException
            // is expected to be classified as http_403.
            diagnostics.RecordProgress(512, 2048);
            diagnostics.RecordFailure("download failed", new WebException("The remote server returned an error: (403) Forbidden."), "auto");
            diagnostics.SendCalrefenFailBeforeFallback(null);
            var fail = WaitForCalrefen(file, "fionFail");
            Assert.Equal("http_403", fail["error_type"]);
            Assert.Equal("25", fail["download_percent"]);
            Assert.Equal("download failed", fail["fallback_reason"]);

            // Without a recorded failure the reason given here is classified.
            var timeout = new CalrefenDownloadDiagnostics();
            string other = "diag-" + Guid.NewGuid() + ".exe";
            // This file is never staged, so its begin event is expected to report 404.
            timeout.Begin(Mirror + other);
            timeout.SendCalrefenFailBeforeFallback("first_response_timeout");
            Assert.Equal("first_response_timeout", WaitForCalrefen(other, "fionFail")["error_type"]);
            Assert.Equal("404", WaitForCalrefen(other, "begin")["http_status_code"]);

            // A URL outside the mirror host is expected to not count as a mirror download, and to
            // add no line to the event file.
            int lines = File.ReadAllLines(eventFile).Length;
            var elsewhere = new CalrefenDownloadDiagnostics();
            elsewhere.Begin("https://cdn.example/web/package/" + file);
            elsewhere.SendCalrefenFailBeforeFallback("first_response_timeout");
            elsewhere.SendComplete(2048);
            Assert.False(elsewhere.IsCalrefenDownload);
            Assert.Equal(lines, File.ReadAllLines(eventFile).Length);
        }

        /// <summary>
        /// Finds the single CalrefenClineDown event whose statue matches and whose FionMsg names
        /// the file, then returns FionMsg parsed as JSON.
        /// </summary>
        static Dictionary<string, object> WaitForCalrefen(string file, string statue)
        {
            var e = WaitForEvents(ev => Prop(ev, "statue") == statue && (Prop(ev, "FionMsg") ?? "").Contains(file)).Single();
            Assert.Equal("CalrefenClineDown", e["event"]);
            return Json(Prop(e, "FionMsg"));
        }

        [Fact]
        public void DeviceFacts()
        {
            ulong kb = ulong.Parse(Regex.Match(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")), @"\d+").Value);
            var info = LocalInfoReader.Instance;

            Assert.Equal(Math.Ceiling(kb * 1024 / 1073741824d) + "GB", info.PhysicalMemory);
            Assert.Equal(Environment.OSVersion.Version + (Environment.Is64BitOperatingSystem ? "-64-bit" : "-32-bit"), info.OSVersion);
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", info.MACAddress);
        }
    }
}
