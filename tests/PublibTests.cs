/*
 * Tests the Publib helpers: 3DES encryption, func's string, time and HTML helpers, and Http's GET,
 * POST, multipart upload, download and MIME lookup. The network tests run against LocalServer, a
 * loopback HttpListener whose handler delegate records what the client sent and writes a canned
 * reply. Each test creates its own server on a free port inside a using block, and disposing it
 * closes the listener, which ends the serving thread.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Microsoft.Win32;
using Publib;
using Xunit;

namespace Tests
{
    // 本机 127.0.0.1 上的小服务器，每个请求交给 handle 处理
    class LocalServer : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the port is already chosen when
        /// the prefix is added.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        private readonly HttpListener listener = new HttpListener();

        public LocalServer(Action<HttpListenerContext> handle)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // Requests are served one at a time on a background thread. The handler runs before
            // Response.Close, so any status, headers or body it sets are sent, and a handler that
            // writes nothing still yields an empty reply. Any exception ends the loop silently,
            // whether from handle or from GetContext once Dispose closes the listener.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        handle(ctx);
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. Stopping the listener releases the port
        /// so the caller can bind it, although the port is not reserved in between.
        /// </summary>
        public static int FreePort()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class PublibTests
    {
        /// <summary>
        /// Latin-1 maps each byte from 0 to 255 to exactly one char, so bodies read with it keep
        /// the raw bytes one to one, which the multipart test relies on.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        static void Write(HttpListenerContext ctx, byte[] body)
        {
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        static string ReadBody(HttpListenerContext ctx)
        {
            return new StreamReader(ctx.Request.InputStream, Latin1).ReadToEnd();
        }

        [Fact]
        public void Crypto3DES_EncryptsDecryptsAndRejectsNonBase64()
        {
            // A fixed expected ciphertext means the output must be the same every time for this
            // key and text.
            string enc = Crypto3DES.Encrypt3DES("hello 世界", "YOUR_XML_KEY");
            Assert.Equal("ih+swJxeXr0CncrT+T8/FQ==", enc);
            Assert.Equal("hello 世界", Crypto3DES.Decrypt3DES(enc, "YOUR_XML_KEY"));
            // Input that is not Base64 must decrypt to an empty string rather than throw.
            Assert.Equal("", Crypto3DES.Decrypt3DES("not base64!", "YOUR_XML_KEY"));
        }

        [Fact]
        public void Func_StringHelpers()
        {
            // The first case gives "b", the text between the first "[" and the next "]". A missing
            // end marker or a missing start marker gives an empty string.
            Assert.Equal("b", func.getmid("a[b]c]", "[", "]"));
            Assert.Equal("", func.getmid("a[b", "[", "]"));
            Assert.Equal("", func.getmid("abc", "[", "]"));
            // The result is the text after the first separator, so "a=b;c=d" gives "c=d", and an
            // absent separator gives an empty string.
            Assert.Equal("c=d", func.getafter("a=b;c=d", ";"));
            Assert.Equal("", func.getafter("a=b", ";"));
            // Only the last path segment counts: the query and the dots in "x.y" and "v=1.2" are
            // ignored, so the result is "png".
            Assert.Equal("png", func.getfileext("http://h/x.y/pic.png?v=1.2"));
            Assert.Equal("", func.getfileext("README"));
        }

        [Fact]
        public void Func_UnixTimeBothWays()
        {
            // 1000000000 seconds after 1970-01-01 UTC is 2001-09-09 01:46:40 UTC. The test
            // converts that moment to local time, so both conversions are expected to use local
            // DateTime values.
            DateTime t = new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal(1000000000, func.ToUnixTime(t));
            Assert.Equal(t, func.FromUnixTime("1000000000"));
        }

        [Fact]
        public void Func_RemoveHTML()
        {
            string page = "<html><p class=\"x\">a &amp; b</p><script type=\"t\">alert(1)</script>c<br/>&lt;d&gt;&nbsp;&#169;</html>";
            // In the expected text, <p> becomes CRLF and other tags are dropped. The script is
            // removed along with its content, <br/> becomes CRLF, the entities are decoded, &nbsp;
            // becomes a plain space, and &#169; becomes \xa9.
            Assert.Equal("\r\na & bc\r\n<d> \xa9", func.RemoveHTML(page));
        }

        [Fact]
        public void GetHtmlData_ReadsPageCookieAndReferer_404GivesError()
        {
            string referer = null;
            using (var s = new LocalServer(ctx =>
            {
                // The path /missing answers 404 with no body. Every other path records the
                // Referer, sets the cookie sid=42 and sends a UTF-8 page.
                if (ctx.Request.Url.AbsolutePath == "/missing") { ctx.Response.StatusCode = 404; return; }
                referer = ctx.Request.Headers["Referer"];
                ctx.Response.AppendHeader("Set-Cookie", "sid=42; path=/");
                Write(ctx, Encoding.UTF8.GetBytes("<p>你好</p>"));
            }))
            {
                var cookies = new CookieContainer();
                ArrayList res = Http.GetHtmlData(s.Url + "page", "http://ref.example/", cookies, "utf-8");
                // The result list holds the same CookieContainer that was passed in, the page
                // decoded with the given charset, the status "1" and an empty error text.
                Assert.Equal(new object[] { cookies, "<p>你好</p>", "1", "" }, res.ToArray());
                Assert.Equal("http://ref.example/", referer);
                Assert.Equal("42", cookies.GetCookies(new Uri(s.Url))["sid"].Value);

                res = Http.GetHtmlData(s.Url + "missing", "", cookies, "utf-8");
                // A 404 must give the status "3" and an error text that mentions 404.
                Assert.Equal("3", res[2]);
                Assert.Contains("404", (string)res[3]);
            }
        }

        [Fact]
        public void PostData_SendsUrlEncodedBodyWithCookies()
        {
            string body = null, cookie = null;
            using (var s = new LocalServer(ctx => { body = ReadBody(ctx); cookie = ctx.Request.Headers["Cookie"]; }))
            {
                var cookies = new CookieContainer();
                cookies.Add(new Uri(s.Url), new Cookie("sid", "7"));
                // ReadBody decodes with Latin-1, so "张 三" parses correctly only if the client
                // percent-encodes it as UTF-8. The pair "flag" has no "=" and must not be sent at
                // all, because ParseQueryString would add a null key for it. The value "a b" must
                // arrive as "a+b" once decoded.
                ArrayList res = Http.PostData("name=张 三&__VIEWSTATE=a b&flag", s.Url, "", cookies, "utf-8");
                Assert.Equal("1", res[2]);
                // The cookie that was put into the container beforehand must be sent back as the
                // Cookie header.
                Assert.Equal("sid=7", cookie);
                var form = HttpUtility.ParseQueryString(body);
                Assert.Equal(new[] { "name", "__VIEWSTATE" }, form.AllKeys);
                Assert.Equal("张 三", form["name"]);
                Assert.Equal("a+b", form["__VIEWSTATE"]);
            }
        }

        [Fact]
        public void PostFile_SendsFileFieldMissingFileAndPlainField()
        {
            string body = null, contentType = null;
            // The bytes include 0, 255 and a CRLF, so the upload must carry raw bytes unchanged,
            // and the parser below must split parts only on CRLF followed by the delimiter.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            byte[] data = { 0, 1, 2, 255, 13, 10, 65 };
            File.WriteAllBytes(path, data);
            try
            {
                using (var s = new LocalServer(ctx => { body = ReadBody(ctx); contentType = ctx.Request.ContentType; }))
                {
                    // "up,none" names the fields to send as files: "none" points to a missing
                    // file, and "note" stays a plain field.
                    Http.PostFile("up=" + path + "&none=/no/such/file&note=hi", s.Url, "", "up,none", null, "utf-8");
                }
            }
            finally { File.Delete(path); }

            // 按 RFC 2046 解析：每段头部以空行结束，段体止于 CRLF 加分隔符
            string delim = "--" + Regex.Match(contentType, "boundary=(.+)").Groups[1].Value;
            // Each entry maps a field name to its filename, its Content-Type and its body.
            var parts = new Hashtable();
            // The parse starts just past the first delimiter. Each loop handles one part that
            // begins with CRLF, and the closing delimiter is followed by "--" instead, which ends
            // the loop.
            int pos = body.IndexOf(delim) + delim.Length;
            while (body.Substring(pos, 2) == "\r\n")
            {
                // The part headers end at the first blank line, and the part body runs from head+4
                // up to the CRLF that comes before the next delimiter.
                int head = body.IndexOf("\r\n\r\n", pos);
                int end = body.IndexOf("\r\n" + delim, head);
                string headers = body.Substring(pos, head - pos);
                string name = Regex.Match(headers, "name=\"([^\"]*)\"").Groups[1].Value;
                parts[name] = new[] { Regex.Match(headers, "filename=\"([^\"]*)\"").Groups[1].Value,
                    Regex.Match(headers, "Content-Type: (.*)").Groups[1].Value, body.Substring(head + 4, end - head - 4) };
                // This skips the CRLF and the delimiter, so pos lands on the two chars that decide
                // whether another part follows.
                pos = end + 2 + delim.Length;
            }
            Assert.Equal("--", body.Substring(pos, 2));
            // The file part must carry only the file name, with no folder, the type
            // application/octet-stream, and exactly the file's bytes.
            Assert.Equal(new[] { Path.GetFileName(path), "application/octet-stream", Latin1.GetString(data) }, parts["up"]);
            // A missing file is still sent as a file part, with an empty filename and an empty
            // body.
            Assert.Equal(new[] { "", "application/octet-stream", "" }, parts["none"]);
            // A plain field has neither a filename nor a Content-Type.
            Assert.Equal(new[] { "", "", "hi" }, parts["note"]);
        }

        [Fact]
        public void DowloadFile_SavesBytes_404GivesFalseAndNoFile()
        {
            byte[] data = { 137, 80, 78, 71, 0, 1 };
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            try
            {
                using (var s = new LocalServer(ctx =>
                {
                    if (ctx.Request.Url.AbsolutePath == "/missing") ctx.Response.StatusCode = 404;
                    else if (ctx.Request.Url.AbsolutePath == "/gz.png")
                    {
                        // This path replies gzip-compressed with a Content-Encoding header, and
                        // the saved file must equal the uncompressed bytes.
                        ctx.Response.AddHeader("Content-Encoding", "gzip");
                        using (var gz = new GZipStream(ctx.Response.OutputStream, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
                    }
                    else Write(ctx, data);
                }))
                {
                    Assert.True(Http.DowloadFile(s.Url + "gz.png", "", new CookieContainer(), path));
                    Assert.Equal(data, File.ReadAllBytes(path));
                    File.Delete(path);
                    // The file was deleted just before, so this checks that a 404 returns false
                    // and creates no file.
                    Assert.False(Http.DowloadFile(s.Url + "missing", "", new CookieContainer(), path));
                    Assert.False(File.Exists(path));
                    Assert.True(Http.DowloadFile(s.Url + "pic.png", "", new CookieContainer(), path));
                    Assert.Equal(data, File.ReadAllBytes(path));
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void TryGetContentType_ReadsRegistry()
        {
            // This adds a key to the MIME database in HKEY_CLASSES_ROOT that maps a content type
            // to ".dzt". The finally block removes the key even when an assert fails.
            string keyPath = @"MIME\Database\Content Type\application-x-dalnoza-test";
            using (var k = Registry.ClassesRoot.CreateSubKey(keyPath)) k.SetValue("Extension", ".dzt");
            try
            {
                string type;
                // "a.DZT" must match ".dzt", so the lookup must ignore case.
                Assert.True(Http.TryGetContentType("a.DZT", out type));
                Assert.Equal("application-x-dalnoza-test", type);
                Assert.False(Http.TryGetContentType("a.nosuchext", out type));
                // An unknown extension gives false and sets the out value to an empty string, not
                // null.
                Assert.Equal("", type);
            }
            finally { Registry.ClassesRoot.DeleteSubKeyTree(keyPath); }
        }
    }
}
