/*
 * Sends HTTP POST requests through HttpWebRequest and returns the response body as a string, and
 * flattens SOAP XML to its text content. The dictionary overloads encode the body as a form string
 * when the content type contains x-www-form-urlencoded, and as JSON otherwise. The string
 * overloads send the given text unchanged. The shorter overloads pass handleException true, so
 * caught errors are rethrown; with false, the request gets a 500 ms timeout and caught exceptions
 * come back as their text instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json;


namespace System
{
    /// <summary> 
    /// 提供了基本的HTTP协议接口访问操作，包括常规的POST请求，以及SOAP结果解析操作。 
    /// </summary> 
    public class HttpCommon
    {


        /// <summary>
        /// body 为键值对对象，type格式为application/x-www-form-urlencoded时按表单编码发送，其他格式按json序列化发送
        /// </summary>
        /// <param name="postAddr"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        public static string POST(string postAddr, Dictionary<string, object> body, string contentType = "application/json;charset=utf-8")
        {
            return POST(postAddr, body, contentType, true);
        }
        /// <summary>
        /// body 为键值对对象，type格式为application/x-www-form-urlencoded时按表单编码发送，其他格式按json序列化发送
        /// </summary>
        /// <param name="postAddr"></param>
        /// <param name="body"></param>
        /// <param name="contentType"></param>
        /// <param name="handleException"></param>
        /// <returns></returns>
        public static string POST(string postAddr, Dictionary<string, object> body, string contentType, bool handleException)
        {
            var request = (HttpWebRequest)WebRequest.Create(postAddr);
            request.Method = "POST";
            request.ContentType = contentType;
            var param = new StringBuilder("");

            // contentType must not be null because Contains is called on it. A null body with a
            // form content type falls to the JSON branch, which sends the text null.
            if (body != null && contentType.Contains("x-www-form-urlencoded"))
            {
                foreach (string key in body.Keys)
                {
                    if (param.Length > 0) { param.Append("&"); }
                    // Only values are URL-encoded, and a null value becomes empty; keys go in as
                    // given. For example, {a: "x y", b: null} becomes a=x+y&b=.
                    param.Append(key + "=" + HttpUtility.UrlEncode(body[key] == null ? "" : body[key].ToString()));
                }
                //参数的集合的Byte数组    
                byte[] bs = Encoding.UTF8.GetBytes(param.ToString());
                request.ContentLength = bs.Length;
                if (!handleException) request.Timeout = 500;
                //设置要发送请求的数据流  
                var reqStream = request.GetRequestStream();
                reqStream.Write(bs, 0, bs.Length);
                reqStream.Close();
            }
            else
            {
                var jsonParam = JsonConvert.SerializeObject(body);
                byte[] bytes = Encoding.UTF8.GetBytes(jsonParam);
                request.ContentLength = bytes.Length;
                if (!handleException) request.Timeout = 500;
                //设置要发送请求的数据流  
                var reqStream = request.GetRequestStream();
                reqStream.Write(bytes, 0, bytes.Length);
                reqStream.Close();
            }

            string body_ret = "";
            HttpWebResponse httpWebResponse;
            try
            {
                httpWebResponse = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // An error status such as 404 still carries a response, so its body is read and
                // returned like a success. A timeout has no response and leaves this null, which
                // makes the read below throw into the catch.
                httpWebResponse = ex.Response as HttpWebResponse;
            }
            try
            {
                var responseStream = httpWebResponse.GetResponseStream();
                using (var sr = new StreamReader(responseStream))
                    body_ret = sr.ReadToEnd();
                return body_ret;
            }
            catch (Exception ex)
            {
                // Any read failure, including the null response above, is rethrown when
                // handleException is true, and otherwise returned as exception text.
                if (handleException)
                    throw ex;
                return ex.ToString();
            }
        }

        public static string POST(string postAddr, string jsonParam, string contentType = "application/json;charset=utf-8")
        {
            return POST(postAddr, jsonParam, contentType, true);
        }
        /// <summary>
        /// body 为 json 格式的应用
        /// </summary>
        /// <param name="postAddr"></param>
        /// <param name="jsonParam"></param>
        /// <param name="handleException"></param>
        /// <returns></returns>
        public static string POST(string postAddr, string jsonParam, string contentType, bool handleException)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(postAddr);
                request.Method = "POST";
                request.ContentType = contentType;

                byte[] bytes = Encoding.UTF8.GetBytes(jsonParam);
                request.ContentLength = bytes.Length;
                if (!handleException) request.Timeout = 500;
                //设置要发送请求的数据流  
                var reqStream = request.GetRequestStream();
                reqStream.Write(bytes, 0, bytes.Length);
                reqStream.Close();

                //响应返回的数据流  
                var httpWebResponse = (HttpWebResponse)request.GetResponse();
                var responseStream = httpWebResponse.GetResponseStream();
                string jsonResult;
                string results = "";
                using (var streamReader = new StreamReader(responseStream, System.Text.Encoding.UTF8))
                {
                    // Every line, including the last, gets CRLF appended. For example, a\nb
                    // returns a\r\nb\r\n, and an empty body returns an empty string.
                    while ((jsonResult = streamReader.ReadLine()) != null)
                    {
                        results += jsonResult + "\r\n";
                    }
                }
                return results;
            }
            catch (Exception ex)
            {
                if (handleException)
                    throw ex;
                return ex.ToString();
            }
        }
        /// <summary>
        /// 对SOAP XML数据进行解析，返回处理结果。
        /// </summary>
        /// <param name="SoapXml"></param>
        /// <returns></returns>
        public static string GetSoapResult(string SoapXml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(SoapXml);
                // InnerText joins the text of all nodes without separators, so markup is dropped
                // but values stay. For example, <a><b>1</b><c>2</c></a> gives 12.
                return doc.InnerText;
            }
            catch (System.Exception)
            {
                // Input that is not well-formed XML is returned unchanged rather than raising an
                // error.
                return SoapXml;
            }
        }

        public class JsonResult
        {
            public string Msg { get; set; }
            public int State { get; set; }
            public Object Results { get; set; }
        }

        public class ApiResult
        {
            public bool Success { get; set; }
            public string err { get; set; }
            public string msg { get; set; }
            public Object data { get; set; }
        }
    }
}
