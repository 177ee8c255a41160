using ScreeRecSetup.Common;


namespace ScreeRecSetup.Help
{
    /// <summary>
    /// Each attribute gives the display name, then the culture tag. Chinese_Hant uses the script
    /// tag "zh-Hant" rather than a region tag. Values are implicit, counting from 0 in declared
    /// order, so inserting or reordering members shifts every later number.
    /// </summary>
    public enum LanguageType
    {
        /// <summary>
        /// 简体中文
        /// </summary>
        [Language("简体中文", "zh-CN", null)]
        Chinese,
        /// <summary>
        /// 英语
        /// </summary>
        [Language("English", "en-US", null)]
        English,
        /// <summary>
        /// 日语
        /// </summary>
        [Language("日本語", "ja-JP", null)]
        Japanese,
        /// <summary>
        /// 韩语
        /// </summary>
        [Language("한국어", "ko-KR", null)]
        Korean,
        /// <summary>
        /// 俄语
        /// </summary>
        [Language("Русский", "ru-RU", null)]
        Russian,
        /// <summary>
        /// 法语
        /// </summary>
        [Language("Français", "fr-FR", null)]
        French,
        /// <summary>
        /// 德语
        /// </summary>
        [Language("Deutsche", "de-DE", null)]
        German,
        /// <summary>
        /// 泰语
        /// </summary>
        [Language("ไทย", "th-TH", null)]
        Thai,
        /// <summary>
        /// 越南语
        /// </summary>
        [Language("Tiếng Việt", "vi-VN", null)]
        Vietnamese,
        /// <summary>
        /// 西班牙语
        /// </summary>
        [Language("Español", "es-ES", null)]
        Spanish,
        /// <summary>
        /// 葡萄牙语
        /// </summary>
        [Language("Português", "pt-PT", null)]
        Portuguese,
        /// <summary>
        /// 繁体中文
        /// </summary>
        [Language("中文-繁体", "zh-Hant", null)]
        Chinese_Hant,
        /// <summary>
        /// 印地语
        /// </summary>
        [Language("Hindi", "hi-IN", null)]
        Hindi,
        /// <summary>
        /// 阿拉伯语
        /// </summary>
        [Language("Arab", "ar-SA", null)]
        Arab,
        /// <summary>
        /// 孟加拉语
        /// </summary>
        [Language("Bengali", "bn-BD", null)]
        Bengali,
        /// <summary>
        /// 意大利
        /// </summary>
        [Language("Italian", "it-IT", null)]
        Italian,
        /// <summary>
        /// 土耳其语
        /// </summary>
        [Language("Turkish", "tr-TR", null)]
        Turkish,
        /// <summary>
        /// 印度尼西亚语
        /// </summary>
        [Language("Indonesian", "id-ID", null)]
        Indonesian
    }
}
