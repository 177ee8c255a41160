/*
 * Stages of an installer run, from launch through cleanup, download, install and file check to
 * success.
 */
using ScreeRecSetup.Common;
using Newtonsoft.Json;

namespace ScreeRecSetup.Models
{
    public enum StateEnum
    {
        Launch,
        CleanOldPackage,
        CleanBadPackage,
        StartDownlod,
        Downloding,
        StartInstall,
        Installing,
        InstallSucess,
        CheckFile,
        Sucess

    }
}
