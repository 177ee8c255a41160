/*
 * Sends installer progress events for analytics. Each Track method passes a fixed state label and
 * an optional reason to RecordInstallerStep, which wraps them with AnalysisData.GetAnalysisData as
 * an "install_progress" event and posts the result through PostClient.SendEventToWM. Every public
 * member catches its own failures, so tracking does not interrupt setup.
 */
using ScreeRecSetup.Common;
using ScreeRecSetup.Help;
using ScreeRecSetup.Models;
using System;
using System.Collections.Generic;
using ScreeRecSetup.Until;

namespace ScreeRecSetup.Help
{
    public class SendNetPowerTools
    {
        #region 统计发送
        public static Dictionary<String, Object> SemDic = new Dictionary<string, object>();  //发送json数据初始化
        public static String DownExeName = "";
        public static String AssociRule = "";
        public static String IsDistributeSuc = "";
        public static Boolean IsSend = false;

        /// <summary>
        /// Log主项目启动失败
        /// </summary>
        /// <param name="savePath"></param>
        public static void TrackApplicationStartFaileLocation(string savePath, string runPath)
        {
            try
            {
                var dic = new Dictionary<string, object>();
                dic.Add("state", "运行主项目失败");
                if (!string.IsNullOrEmpty(savePath))
                {
                    dic.Add("exeSavePath", AnalysisData.ClipStringToShort(savePath));
                }
                var dictInfo = AnalysisData.GetAnalysisData("install_progress", dic);
                PostClient.SendEventToWM(dictInfo);
            }
            catch (Exception ex)
            {
                try
                {
                    var dic = new Dictionary<string, object>();
                    dic.Add("state", "运行主项目崩溃");
                    if (!string.IsNullOrEmpty(ex.Message))
                    {
                        dic.Add("failReason", AnalysisData.ClipStringToShort(ex.Message));
                    }
                    var dictInfo = AnalysisData.GetAnalysisData("install_progress", dic);
                    PostClient.SendEventToWM(dictInfo);
                }
                catch (Exception)
                { }
            }
        }

        public static void TrackInstallerBegin()
        {
            RecordInstallerStep("安装器启动");
        }

        public static void TrackInstallerInstallClick()
        {
            RecordInstallerStep("点击安装按钮");
        }

        public static void TrackInstallerDownloadSuccess()
        {
            RecordInstallerStep("下载成功");
        }

        public static void TrackDownOverDataNum(long fileSize)
        {
            try
            {
                // The size goes under the "custom" key rather than "state"; RecordInstallOverData
                // has no catch of its own, so this try is what contains its failures.
                RecordInstallOverData("下载完成，文件大小 " + fileSize.ToString());
            }
            catch (Exception){}
        }

        public static void TrackClearFailed(string reason)
        {
            RecordInstallerStep("清除文件失败", reason);
        }

        public static void TrackInstallerCheck(string eventName, string msg)
        {
            RecordInstallerStep(eventName, msg);
        }

        public static void TrackInstallerDownloadFailed(string reason)
        {
            RecordInstallerStep("下载失败", reason);
        }
        public static void TrackDownloadSeconds(int seconds)
        {
            try
            {
                var temp = new Dictionary<string, Object>();
                // The only event here that sends a number, under "times", next to the fixed state
                // "downTimes".
                temp.Add("state", "downTimes");
                temp.Add("times", seconds);
                var dictInfo = AnalysisData.GetAnalysisData("install_progress", temp);
                PostClient.SendEventToWM(dictInfo);
            }
            catch (Exception){}
        }

        public static void TrackInstallerInstalledFailed(string reason)
        {
            RecordInstallerStep("安装失败", reason);
        }

        public static void TrackInstallerInstalledSuccess()
        {
            RecordInstallerStep("install_succ");
        }

        public static void TrackWin10LowReport()
        {
            RecordInstallerStep("安装win10一下");

        }

        public static void TrackInstallerStartClick()
        {
            RecordInstallerStep("点击启动按钮");
        }

        public static void TrackInstallerCancelClick(StateEnum state)
        {
            // The enum value's name is sent as the failReason.
            RecordInstallerStep("点击取消按钮",state.ToString());
        }

        public static void TrackInstallerStartSuccess()
        {
            RecordInstallerStep("成功启动软件");
        }

        public static void TrackInstallerStartFailed(string reason)
        {
            RecordInstallerStep("启动软件失败", reason);
        }

        public static void TrackInstallerAbnormal(string exp)
        {
            RecordInstallerStep("安装器全局异常", exp);
        }

        public void RecordException(String message, Exception exception)
        {
        }

        public static void TrackKidDownComplet(bool isKid, string kids = "")
        {
            // When isKid is true the kids text is sent as the reason, otherwise a fixed label.
            RecordInstallerStep("kid获取", isKid ? kids : "未获取到kid");
        }

        public static void TrackKidDownFail(string reasons)
        {
            RecordInstallerStep("kid获取失败", reasons);
        }

        private static void RecordInstallerStep(string state, string failReason = "")
        {
            try
            {
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic.Add("state", state);
                // failReason is added only when non-empty, and is clipped first.
                if (!string.IsNullOrEmpty(failReason))
                {
                    dic.Add("failReason", AnalysisData.ClipStringToShort(failReason));
                }
                Dictionary<string, object> dictInfo = AnalysisData.GetAnalysisData("install_progress", dic);
                PostClient.SendEventToWM(dictInfo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Has no try of its own, so callers must catch its failures.
        /// </summary>
        private static void RecordInstallOverData(string state)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("custom", state);
            Dictionary<string, object> dictInfo = AnalysisData.GetAnalysisData("install_progress", dic);
            PostClient.SendEventToWM(dictInfo);
        }
        #endregion
    }
}
