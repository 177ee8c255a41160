using ScreeRecSetup.Common;
using ScreeRecSetup.Help;
using System.ComponentModel;

namespace ScreeRecSetup.Models
{
    /// <summary>
    /// 定义产品发布平台
    /// </summary>
    public enum PublishPlatform
    {
        /// <summary>
        /// Microsoft Store
        /// </summary>
        [Description("微软应用商店")]
        [PaymentSuffix("WMS")]
        [PublishPlatformType(PublishPlatformTypes.Microsoft, PublishPlatformSubTypes.None)]
        MicrosoftStore = 0,

        /// <summary>
        /// CNET
        /// </summary>
        [Description("CNET")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        CNET = 1,

        /// <summary>
        /// UptoDown
        /// </summary>
        [Description("UptoDown")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        UptoDown = 2,

        /// <summary>
        /// Soft32
        /// </summary>
        [Description("Soft32")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Soft32 = 3,

        /// <summary>
        /// 官网
        /// </summary>
        [Description("官网")]
        [PaymentSuffix("WN")]
        [PublishPlatformType(PublishPlatformTypes.Official, PublishPlatformSubTypes.None)]
        Official = 4,

        /// <summary>
        /// Softonic
        /// </summary>
        [PaymentSuffix("WASC")]
        [Description("Softonic")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Softonic = 5,

        /// <summary>
        /// Vector
        /// </summary>
        [PaymentSuffix("WAVR")]
        [Description("Vector")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Vector = 6,

        /// <summary>
        /// Inner（站内分发）
        /// </summary>
        [PaymentSuffix("INNER")]
        [Description("Inner")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Inner = 7,

        /// <summary>
        /// Steam
        /// </summary>
        [PaymentSuffix("Steam")]
        [Description("Steam")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Steam = 8,
        /// <summary>
        /// GoogleSEM
        /// </summary>
        [PaymentSuffix("GoogleSEM")]
        [Description("GoogleSEM")]
        GoogleSEM=9,
        /// <summary>
        /// Bing
        /// </summary>
        [PaymentSuffix("Bing")]
        [Description("Bing")]
        Bing=10,
        /// <summary>
        /// BingSem
        /// </summary>
        [PaymentSuffix("BingSem")]
        [Description("BingSem")]
        BingSEM = 11,
        /// <summary>
        /// YandexSem
        /// </summary>
        [PaymentSuffix("YandexSEM")]
        [Description("YandexSEM")]
        YandexSEM = 12,
        /// <summary>
        /// QH360SEM
        /// </summary>
        [PaymentSuffix("QH360SEM")]
        [Description("QH360SEM")]
        QH360SEM = 13
    }

    /// <summary>
    /// 发布平台分类
    /// </summary>
    public enum PublishPlatformTypes
    {
        /// <summary>
        /// 无归属平台
        /// </summary>
        None,

        /// <summary>
        /// 官网
        /// </summary>
        Official,

        /// <summary>
        /// 联想
        /// </summary>
        Lenovo,

        /// <summary>
        /// 360
        /// </summary>
        Qh360,

        /// <summary>
        /// 华为
        /// </summary>
        Huawei,

        /// <summary>
        /// 腾讯
        /// </summary>
        Tencent,

        /// <summary>
        /// 微软
        /// </summary>
        Microsoft,

        /// <summary>
        /// 百度
        /// </summary>
        Baidu,
        /// <summary>
        /// 必应
        /// </summary>
        Bing
    }

    /// <summary>
    /// 统计类型
    /// </summary>
    public enum PublishPlatformSubTypes
    {
        //没有子类型
        None,

        /// <summary>
        /// 搜索引擎
        /// </summary>
        Sem,

        /// <summary>
        /// PublishPlatformTypes and this enum use implicit numbering from 0 (None 0, Sem 1,
        /// Intermodal 2). New members belong at the end so stored numbers stay stable.
        /// </summary>
        Intermodal  //多模态
    }
}
