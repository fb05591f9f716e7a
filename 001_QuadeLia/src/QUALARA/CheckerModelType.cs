namespace QUALARA
{
    /// <summary>
    /// The moderation service's check types; values are the service's type numbers.
    /// </summary>
    public enum CheckerModelType
    {
        百度官方违禁图库 = 0,
        色情识别 = 1,
        暴恐识别 = 2,
        恶心图识别 = 3,
        广告监测 = 4,
        政治敏感识别 = 5,
        图像质量检测 = 6,
        用户图像黑名单 = 7,
        用户图像白名单 = 8,
        // The image service numbers 图文审核 12 too, which 文本反作弊 holds here; it takes a free number.
        图文审核 = 9,
        百度官方违禁词库 = 11,
        文本反作弊 = 12,
        自定义文本黑名单 = 13,
        定义文本白名单 = 14,
        EasyDL自定义模型 = 15,
        Other = 16
    }
}
