using System;

/// <summary>
/// 数值转换类
/// </summary>
public static class ConvertX
{
    /// <summary>
    /// 类型转换 Convert to int
    /// </summary>
    /// <param name="obj">对象</param>
    public static int ToInt(object obj)
    {
        // A null, DBNull or unconvertible value gives 0.
        return ToInt(obj, 0);
    }

    /// <summary>
    /// 类型转换 Convert to int, with a default value
    /// </summary>
    /// <param name="obj">对象</param>
    /// <param name="defaultValue">默认值</param>
    public static int ToInt(object obj, int defaultValue)
    {
        // Convert handles numeric types and culture-formatted strings; the catch then retries with
        // TryParse, and any failure returns the default. Fractions round to the nearest even on
        // Convert, so 2.5 gives 2.
        try
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }
            return Convert.ToInt32(obj);
        }
        catch
        {
            int result;
            if (Int32.TryParse(obj.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }
    }

    /// <summary>
    /// 类型转换 Convert to uint
    /// </summary>
    /// <param name="obj">对象</param>
    public static uint ToUint(object obj)
    {
        return ToUint(obj, 0);
    }

    /// <summary>
    /// 类型转换 Convert to uint
    /// </summary>
    /// <param name="obj">对象</param>
    public static uint ToUint(object obj, uint defaultValue)
    {
        try
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }
            // Negative numbers fail here and in TryParse, so they return the default.
            return Convert.ToUInt32(obj);
        }
        catch
        {
            uint result;
            if (UInt32.TryParse(obj.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }
    }

    /// <summary>
    /// 类型转换 Convert to float
    /// </summary>
    /// <param name="obj">对象</param>
    public static float ToFloat(object obj)
    {
        return ToFloat(obj, 0.0f);
    }

    /// <summary>
    /// 类型转换 Convert to float, with a default value
    /// </summary>
    /// <param name="obj">对象</param>
    /// <param name="defaultValue">默认值</param>
    public static float ToFloat(object obj, float defaultValue)
    {
        try
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }
            return Convert.ToSingle(obj);
        }
        catch (Exception)
        {
            float result;
            if (float.TryParse(obj.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }
    }

    /// <summary>
    /// 类型转换 Convert to boolean
    /// </summary>
    /// <param name="obj">对象</param>
    public static bool ToBoolean(object obj)
    {
        return ToBoolean(obj, false);
    }

    /// <summary>
    /// 类型转换 Convert to boolean, with a default value
    /// </summary>
    /// <param name="obj">对象</param>
    /// <param name="defaultValue">默认值</param>
    public static bool ToBoolean(object obj, bool defaultValue)
    {
        // A null or DBNull value gives the default, as in the other converters.
        if (obj == null || obj == DBNull.Value)
        {
            return defaultValue;
        }
        // A number is true when it is not zero; a value type with no truth value, such as a date,
        // gives the default.
        if (obj.GetType().IsValueType)
        {
            try
            {
                return Convert.ToBoolean(obj);
            }
            catch
            {
                return defaultValue;
            }
        }
        bool result;
        // Strings are parsed as "true"/"false", case-insensitive; anything else gives the default.
        if (bool.TryParse(obj.ToString(), out result))
        {
            return result;
        }
        return defaultValue;
    }

    /// <summary>
    /// 类型转换 Convert to double
    /// </summary>
    /// <param name="obj">对象</param>
    public static double ToDouble(object obj)
    {
        return ToDouble(obj, 0.0);
    }

    /// <summary>
    /// 类型转换 Convert to double, with a default value
    /// </summary>
    /// <param name="obj">对象</param>
    /// <param name="defaultValue">默认值</param>
    public static double ToDouble(object obj, double defaultValue)
    {
        try
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }
            return Convert.ToDouble(obj);
        }
        catch
        {
            double result;
            if (double.TryParse(obj.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }
    }


    /// <summary>
    /// 类型转换 Convert to decimal
    /// </summary>
    /// <param name="obj">对象</param>
    public static decimal ToDecimal(object obj)
    {
        return ToDecimal(obj, 0.0m);
    }

    /// <summary>
    /// 类型转换 Convert to decimal, with a default value
    /// </summary>
    /// <param name="obj">对象</param>
    /// <param name="defaultValue">默认值</param>
    public static decimal ToDecimal(object obj, decimal defaultValue)
    {
        try
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }
            return Convert.ToDecimal(obj);
        }
        catch
        {
            decimal result;
            if (decimal.TryParse(obj.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }
    }

    /// <summary>
    /// 类型转换 Convert to DateTime
    /// </summary>
    /// <param name="obj">对象</param>
    public static DateTime ToDateTime(object obj)
    {
        // The default is the current time, so the result of an unparseable value changes from call
        // to call.
        return ToDateTime(obj, DateTime.Now);
    }

    /// <summary>
    /// 类型转换 Convert to DateTime, with a default value
    /// </summary>
    /// <param name="obj">对象</param>
    /// <param name="defaultValue">默认值</param>
    public static DateTime ToDateTime(object obj, DateTime defaultValue)
    {
        try
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }
            // Non-date value types such as int throw here and then fall back to parsing their
            // text.
            return Convert.ToDateTime(obj);

        }
        catch
        {
            DateTime result;
            if (DateTime.TryParse(obj.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }
    }
}
