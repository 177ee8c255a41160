namespace ScreeRecSetup.Models
{
    /// <summary>
    /// Visit and Login share value 1, so they can't be told apart once converted to int, and
    /// ToString of either may give either name. Other values are explicit and not contiguous.
    /// </summary>
    public enum BDConvertType
    {
        /// <summary>
        /// 主页打开
        /// </summary>
        Visit = 1,
        /// <summary>
        /// 打开客户端
        /// </summary>
        Active = 4,
        /// <summary>
        /// 下载
        /// </summary>
        Download = 6,
        /// <summary>
        /// 购买vip
        /// </summary>
        VIPVisit = 61,
        /// <summary>
        /// vip购买成功
        /// </summary>
        Purchase = 2,
        /// <summary>
        /// 登录
        /// </summary>
        Login = 1,
        /// <summary>
        /// 同意协议
        /// </summary>
        ValidUser = 51,
        /// <summary>
        /// 安装
        /// </summary>
        Install = 27,
        /// <summary>
        /// 反馈
        /// </summary>
        FeedBack = 3,
        /// <summary>
        /// 深度使用
        /// </summary>
        DeepUse = 26,
        /// <summary>
        /// 付费分发
        /// </summary>
        PayBack = 10
    }
}
