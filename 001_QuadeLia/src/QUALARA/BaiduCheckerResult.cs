/*
 * Models the JSON reply of an image and text content-review service as plain property classes.
 * Lowercase names follow the wire format so a JSON deserializer can map fields by name.
 * BaiduCheckerResult is the root and holds a log id, an overall conclusion, a list of DataItem
 * entries, raw per-model results and error fields. Each DataItem pairs a CheckerModelType with a
 * numeric subType. Its computed subTypeName turns that pair into a Chinese display label and is
 * marked JsonIgnore, so Newtonsoft.Json neither writes nor reads it.
 */
namespace QUALARA
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Box of a match: top and left place its corner, width and height give its size, in whatever
    /// units the service sends.
    /// </summary>
    public class Location
    {

        public int top { get; set; }
        public int left { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>
    /// One named candidate with its probability, used both inside ResultItem and directly on
    /// DataItem.
    /// </summary>
    public class StarsItem
    {
        public double probability { get; set; }
        public string name { get; set; }
    }

    public class ResultItem
    {
        public Location location { get; set; }

        public List<StarsItem> stars { get; set; }
    }

    /// <summary>
    /// One model's result block inside rawData; include_politician and result_confidence are kept
    /// as strings, exactly as sent, not parsed.
    /// </summary>
    public class ResultsItem
    {
        public List<ResultItem> result { get; set; }
        public long log_id { get; set; }
        public string include_politician { get; set; }
        public int result_num { get; set; }
        public string result_confidence { get; set; }
    }

    /// <summary>
    /// type is a raw int here, unlike DataItem.type, which is read into CheckerModelType.
    /// </summary>
    public class RawDataItem
    {
        public int type { get; set; }
        public List<ResultsItem> results { get; set; }
    }

    public class BaiduCheckerResult
    {
        public long log_id { get; set; }

        public string conclusion { get; set; }

        /// <summary>
        /// conclusionType is unsigned 64-bit on the root but int on DataItem, so the two levels are
        /// typed differently.
        /// </summary>
        public UInt64 conclusionType { get; set; }

        public List<DataItem> data { get; set; }


        public List<RawDataItem> rawData { get; set; }

        /// <summary>
        /// error_code and error_msg carry a failure reply; nothing in these classes checks them, so
        /// conclusion and data may be empty when they are set.
        /// </summary>
        public long error_code { get; set; }

        public string error_msg { get; set; }
    }

    public class DataItem
    {
        /// <summary>
        /// Deserialized into CheckerModelType, so the enum's numeric values decide which model each
        /// incoming number means.
        /// </summary>
        public CheckerModelType type { get; set; }

        public int subType { get; set; }
        /// <summary>
        /// Models with subtypes switch on subType, others return one fixed label whatever subType
        /// is, and any unlisted pair gives an empty string. For example, 广告监测 with subType 1
        /// returns 二维码, while subType 3 returns an empty string.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string subTypeName
        {
            get
            {
                switch (type)
                {
                    case CheckerModelType.百度官方违禁图库:
                        // Only subType 0 has a label; any other subType gives an empty string.
                        if (subType == 0) return "百度官方违禁图";
                        else return "";
                    case CheckerModelType.色情识别:
                        switch (subType)
                        {
                            case 0: return "一般色情";

                            case 1: return "卡通色情";

                            case 2: return "SM";

                            case 3: return "低俗";

                            case 4: return "儿童裸露";

                            case 5: return "艺术品色情";

                            case 6: return "性玩具";

                            case 7: return "男性性感";

                            case 8: return "自然男性裸露";

                            case 9: return "女性性感";

                            case 10: return "卡通女性性感";

                            case 11: return "特殊类";

                            case 12: return "亲密行为";

                            case 13: return "卡通亲密行为";

                            default: return "";

                        }
                    case CheckerModelType.暴恐识别:
                        switch (subType)
                        {
                            case 0: return "警察部队";

                            case 1: return "血腥";

                            case 2: return "尸体";

                            case 3: return "爆炸火灾";
                            case 4: return "杀人";

                            case 5: return "暴乱";

                            case 6: return "暴恐人物";

                            case 7: return "军事武器";

                            case 8: return "暴恐旗帜";

                            case 9: return "血腥动物或动物尸体";

                            case 10: return "车祸";

                            default: return "";
                        }
                    // The same label comes back for every subType.
                    case CheckerModelType.恶心图识别:
                        return "恶心图";
                    case CheckerModelType.广告监测:
                        switch (subType)
                        {

                            case 0: return "水印";

                            case 1: return "二维码";

                            case 2: return "条形码";

                            default: return "";
                        }
                    case CheckerModelType.政治敏感识别:
                        switch (subType)
                        {
                            case 0: return "政治敏感";

                            case 1: return "公众人物";

                            case 2: return "自定义敏感人物";

                            default: return "";
                        }
                    case CheckerModelType.图像质量检测:
                        // The image quality check scores clarity and aesthetics.
                        switch (subType)
                        {
                            case 0: return "图像清晰度";

                            case 1: return "图像美观度";

                            default: return "";
                        }
                    case CheckerModelType.用户图像黑名单:
                        return "用户自定义图像黑名单";
                    case CheckerModelType.用户图像白名单:
                        return "用户自定义图像白名单";
                    // 图文审核 has no label and always returns an empty string.
                    case CheckerModelType.图文审核:
                        return "";
                    case CheckerModelType.百度官方违禁词库:
                        return "百度官方默认违禁词库";
                    case CheckerModelType.文本反作弊:
                        switch (subType)
                        {

                            case 0: return "低质灌水";

                            case 1: return "暴恐违禁";

                            case 2: return "文本色情";

                            case 3: return "政治敏感";

                            case 4: return "恶意推广";

                            case 5: return "低俗辱骂";

                            default: return "";
                        }
                    case CheckerModelType.自定义文本黑名单:
                        return "自定义文本黑名单";

                    case CheckerModelType.定义文本白名单:
                        return "自定义文本白名单";
                    case CheckerModelType.EasyDL自定义模型:
                        return "EasyDL自定义模型";
                    case CheckerModelType.Other:

                        // Other uses subType for its own list of symbol categories, numbered 0 to
                        // 5.
                        switch (subType)
                        {
                            case 0: return "中国国旗及类似图形";

                            case 1: return "中国地图及类似图形";

                            case 2: return "党旗、军旗、党徽及类似图形";

                            case 3: return "警徽及类似图形";

                            case 4: return "各类臂章";

                            case 5: return "反动组织旗帜、徽章、标志";

                            default: return "";
                        }
                    // A type not listed in the switch, including any enum member added later,
                    // yields an empty label rather than an error.
                    default:
                        return "";

                }
            }
        }

        public string conclusion { get; set; }
        public int conclusionType { get; set; }
        public string msg { get; set; }


        /// <summary>
        /// Each hit is an untyped key-to-object map, so its fields can only be read by name at
        /// runtime.
        /// </summary>
        public List<Dictionary<string, object>> hits { get; set; }


        public List<StarsItem> stars { get; set; }

        /// <summary>
        /// probability is float here, while StarsItem.probability is double.
        /// </summary>
        public float probability { get; set; }
    }
}
