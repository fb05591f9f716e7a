// Stand-in for the moderation web service that the program's hostAddr names, which can't be had
// here. Serves on 127.0.0.1 the form POSTs the program sends and replies in the JSON shape of
// QUALARA/BaiduCheckerResult.cs: text is checked against the words in words.txt beside this
// program, an image passes when it decodes as PNG or JPEG, and the licence call always refuses.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace Checker
{
    static class Program
    {
        static string[] words;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            words = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "words.txt"), Encoding.UTF8)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("moderation stand-in on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Handle(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var form = HttpUtility.ParseQueryString(body);
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            Console.WriteLine(path + " file=" + form["file"] + " page=" + form["pagenumber"]);
            object reply;
            if (path.EndsWith("/api/fileChecker/TextChecker", StringComparison.OrdinalIgnoreCase))
            {
                reply = CheckText(form["textBase64"]);
            }
            else if (path.EndsWith("/api/fileChecker/ImageChecker", StringComparison.OrdinalIgnoreCase))
            {
                reply = CheckImage(form["imageBase64"]);
            }
            else
            {
                // GetLicense included: a licence server stand-in always refuses.
                context.Response.StatusCode = path.EndsWith("/api/fileChecker/GetLicense", StringComparison.OrdinalIgnoreCase) ? 403 : 404;
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.ContentType = "application/json;charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static byte[] Decode(string base64)
        {
            try
            {
                return string.IsNullOrWhiteSpace(base64) ? null : Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        static object Error(string message)
        {
            return new { log_id = DateTime.UtcNow.Ticks, error_code = 216100, error_msg = message };
        }

        static object CheckText(string textBase64)
        {
            byte[] bytes = Decode(textBase64);
            if (bytes == null)
            {
                return Error("invalid param: textBase64");
            }
            string text = Encoding.UTF8.GetString(bytes);
            // Each listed word found as a case-insensitive substring goes into one type 11 item
            // with a fixed message, whatever the word. The real service can also report its other
            // text types, which CheckerModelType lists.
            string[] hits = words.Where(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            if (hits.Length == 0)
            {
                return new { log_id = DateTime.UtcNow.Ticks, conclusion = "合规", conclusionType = 1 };
            }
            return new
            {
                log_id = DateTime.UtcNow.Ticks,
                conclusion = "不合规",
                conclusionType = 2,
                data = new[]
                {
                    new { type = 11, subType = 0, conclusion = "不合规", conclusionType = 2, msg = "存在百度官方默认违禁词库不合规", hits = new[] { new { words = hits } } }
                }
            };
        }

        static object CheckImage(string imageBase64)
        {
            byte[] bytes = Decode(imageBase64);
            try
            {
                using (var image = Image.FromStream(new MemoryStream(bytes ?? new byte[0])))
                {
                    if (!image.RawFormat.Equals(ImageFormat.Png) && !image.RawFormat.Equals(ImageFormat.Jpeg))
                    {
                        return Error("image format error: PNG or JPEG only");
                    }
                }
            }
            catch (ArgumentException)
            {
                return Error("image format error: not an image");
            }
            return new { log_id = DateTime.UtcNow.Ticks, conclusion = "合规", conclusionType = 1 };
        }
    }
}
