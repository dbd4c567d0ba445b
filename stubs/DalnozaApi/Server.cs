// 会员接口服务器的替身（stand-in）：a plain stand-in for the member API server that
// dalnoza_Interface.Post calls, not a rebuild of it. Members live in memory only.
// Start: mono DalnozaApi.exe http://127.0.0.1:8080/api/
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using Publib;

namespace DalnozaApi
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, NameValueCollection> members = new Dictionary<string, NameValueCollection>();

        public Server(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            new Server(args[0]).Start();
            Console.WriteLine("DalnozaApi stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(Crypto3DES.Encrypt3DES(Answer(body), Crypto3DES.KeyXml));
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }
        }

        private string Answer(string body)
        {
            NameValueCollection form = HttpUtility.ParseQueryString(body);
            NameValueCollection f = new NameValueCollection();
            string signed = "";
            foreach (string key in form.AllKeys)
            {
                if (key == "m") continue;
                signed += key + "=" + form[key] + "&";
                f[key] = Crypto3DES.Decrypt3DES(form[key], Crypto3DES.KeyXml);
            }
            if (Md5("YOUR_SIGN_KEY" + signed) != form["m"]) return Reply("0", "签名错误");

            string name = f["username"] ?? "";
            NameValueCollection member;
            members.TryGetValue(name, out member);
            switch (f["act"])
            {
                case "regcheck":
                    return member == null ? Reply("1", "用户名可用") : Reply("2", "用户名已被注册");
                case "reg":
                    if (name == "" || member != null) return Reply("2", "用户名为空或已被注册");
                    f["password"] = Md5(Md5(f["password"] ?? ""));
                    f["vip"] = "0";
                    f["startdate"] = f["enddate"] = DateTime.Today.ToString("yyyy-MM-dd");
                    members[name] = f;
                    return Reply("1", "注册成功");
                case "login":
                    if (member == null || member["password"] != f["password"]) return Reply("2", "用户名或密码错误");
                    return Reply("1", "登录成功", member);
            }
            return Reply("0", "未知的接口");
        }

        // <data><msgid/><msg/>…<m/></data>：m 为去掉 <m> 节点后全文加 "YOUR_SIGN_KEY" 的 MD5
        private static string Reply(string msgid, string msg, NameValueCollection member = null)
        {
            string xml = "<data><msgid>" + msgid + "</msgid><msg>" + msg + "</msg>";
            if (member != null)
            {
                foreach (string key in new[] { "address", "corname", "email", "fax", "linkman", "mp", "qq", "tel", "website", "vip", "startdate", "enddate" })
                    xml += "<" + key + ">" + SecurityElement.Escape(member[key] ?? "") + "</" + key + ">";
            }
            return xml + "<m>" + Md5(xml + "</data>YOUR_SIGN_KEY") + "</m></data>";
        }

        private static string Md5(string s)
        {
            return FormsAuthentication.HashPasswordForStoringInConfigFile(s, "MD5").ToLower();
        }
    }
}
