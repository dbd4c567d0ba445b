/*
 * Client for a remote member service. It encrypts and signs requests, posts them to ApiUrl,
 * decrypts the XML reply, checks the reply's signature and reads fields from it. Post builds every
 * request. RegCheck, doReg and doLogin read fields with getXmlKey only after checkXml accepts the
 * reply, and otherwise return their defaults. A successful login copies the profile from the reply
 * into the static dalnoza_User properties, and dalnoza_mUser carries the registration fields.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Windows.Forms;
using System.Web.Security;
using System.Collections;

namespace dalnoza
{
    public class dalnoza_Interface
    {
        /// <summary>
        /// 会员接口地址
        /// </summary>
        public static string ApiUrl = "http://api.service.example/api/index.php";

        /// <summary>
        /// Each value is encrypted with KeyXml and the sorted pairs are signed. The method returns
        /// the decrypted reply text.
        /// </summary>
        public static string Post(string act, string postdata)
        {
            Hashtable data = new Hashtable();
            string d = "act=" + act + "&" + postdata;
            // Items are split on '&' and then on the first '=' only, so values may contain '='.
            // Items without '=' are dropped. A repeated key, including act or t supplied in
            // postdata, makes Hashtable.Add throw.
            foreach (string item in d.Split('&'))
            {
                string[] kv = item.Split(new char[] { '=' }, 2);
                if (kv.Length == 2)
                {
                    // Values are URL-decoded here because callers encode them, so the plain value
                    // is what gets encrypted below.
                    data.Add(kv[0], System.Web.HttpUtility.UrlDecode(kv[1]));
                }
            }
            string t = Publib.func.ToUnixTime(DateTime.Now).ToString();
            data.Add("t", t);

            ArrayList akeys = new ArrayList(data.Keys);
            // Keys are sorted so the signed string has a fixed order, for example act, password,
            // t, username.
            akeys.Sort();

            string postdata0 = "";


            foreach (string key in akeys)
            {
                postdata0 += key + "=" + Publib.Crypto3DES.Encrypt3DES(data[key].ToString(), Publib.Crypto3DES.KeyXml) + "&";
            }
            // The signature is the lowercase MD5 of the sign key placed before the whole encoded
            // string, including its trailing '&'. It is sent as the last field m, outside the
            // signed part.
            string k = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile("YOUR_SIGN_KEY" + postdata0, "MD5").ToLower();

            ArrayList a2 = Publib.Http.PostData(postdata0 + "m=" + k, ApiUrl, "", null, "utf-8");
            // Index 1 of the PostData result is used as the reply body.
            string r = a2[1].ToString();
            try
            {
                // Decrypt3DES catches its own errors and returns "", so a reply that is not valid
                // ciphertext ends up as "" rather than the raw text. Replace then strips any NUL
                // characters left inside.
                r = Publib.Crypto3DES.Decrypt3DES(a2[1].ToString(), Publib.Crypto3DES.KeyXml);
                r = r.Replace("\0", "");
            }
            catch { }
            return r;
        }


        /// <summary>
        /// 检查Xml数据报的合法性
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static bool checkXml(string xml)
        {
            // The reply signature sits in data/m. A parse error or a missing node leaves xm empty,
            // and the check fails.
            string x = "data/m";
            string xm = "";
            try
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(xml);
                xm = xd.SelectSingleNode(x).InnerText;
            }
            catch { }

            bool q = false;
            if (xm != "")
            {
                string xnode = "<m>" + xm + "</m>";
                // The m element is removed as text, so it must appear exactly as "<m>value</m>".
                // The rest of the raw XML, with the key appended after it (not placed before it as
                // in Post), must hash to the same lowercase MD5.
                xml = xml.Replace(xnode, "");
                string xm2=System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(xml + "YOUR_SIGN_KEY", "MD5").ToLower();
                if (xm2 == xm)
                {
                    q = true;
                }
            }
            return q;
        }

        /// <summary>
        /// Returns the inner text at an XPath, or "" when the XML does not parse or the node is
        /// missing, because the null from SelectSingleNode throws inside the try.
        /// </summary>
        public static string getXmlKey(string xml,string path)
        {
            string x = "";
            try
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(xml);
                x = xd.SelectSingleNode(path).InnerText;
            }
            catch { }
            return x;
        }

        public static string RegCheck(string  username)
        {
            string act = "regcheck";
            string postdata = "username=" + System.Web.HttpUtility.UrlEncode(username);
            string re = dalnoza_Interface.Post(act, postdata);

            Debug.Print(re);

            // "0" is returned when the reply fails checkXml.
            string msgid = "0";
            
            if (checkXml(re))
            {
                msgid = getXmlKey(re, "data/msgid");
            }
            return msgid;
        }

        public static Hashtable doReg(dalnoza_mUser mu)
        {
            // These defaults are returned unchanged when the reply fails the check.
            Hashtable reh = new Hashtable();
            reh.Add("msgid", "0");
            reh.Add("msg", "");
            string act = "reg";
            string postdata = "username=" + System.Web.HttpUtility.UrlEncode(mu.Username) + "&password=" + System.Web.HttpUtility.UrlEncode(mu.Password) + "&linkman=" + System.Web.HttpUtility.UrlEncode(mu.Linkman) + "&email=" + System.Web.HttpUtility.UrlEncode(mu.Email) + "&mp=" + System.Web.HttpUtility.UrlEncode(mu.Mp) + "&tel=" + System.Web.HttpUtility.UrlEncode(mu.Tel) + "&qq=" + System.Web.HttpUtility.UrlEncode(mu.Qq) + "&fax=" + System.Web.HttpUtility.UrlEncode(mu.Fax) + "&corname=" + System.Web.HttpUtility.UrlEncode(mu.Corname) + "&address=" + System.Web.HttpUtility.UrlEncode(mu.Address) + "&website=" + System.Web.HttpUtility.UrlEncode(mu.Website);
            string re = dalnoza_Interface.Post(act, postdata);

            Debug.Print(re);

            if (checkXml(re))
            {

                string i = getXmlKey(re, "data/msgid");
                string m = getXmlKey(re, "data/msg");
                reh["msgid"] = i;
                reh["msg"] = m;
            }

            return reh;
        }

        public static Hashtable doLogin(string username, string password)
        {
            Hashtable reh = new Hashtable();
            reh.Add("msgid", "0");
            reh.Add("msg", "");

            // The password is MD5-hashed twice as lowercase hex, so only that digest is sent.
            // Being hex, it needs no URL encoding.
            string pwd = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(password, "MD5").ToLower();
            pwd = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(pwd, "MD5").ToLower();
            string act = "login";
            string postdata = "username=" + System.Web.HttpUtility.UrlEncode(username) + "&password=" + pwd;
            string re = dalnoza_Interface.Post(act, postdata);

            Debug.Print(re);

            if (checkXml(re))
            {
                string i = getXmlKey(re, "data/msgid");
                string m = getXmlKey(re, "data/msg");

                reh["msgid"] = i;
                reh["msg"] = m;

                // msgid "1" marks a successful login, and only then is the profile copied.
                if (i == "1")
                {
                    dalnoza_User.Username = username;
                    dalnoza_User.Address = getXmlKey(re, "data/address");
                    dalnoza_User.Corname = getXmlKey(re, "data/corname");
                    dalnoza_User.Email = getXmlKey(re, "data/email");
                    string eds = getXmlKey(re, "data/enddate");
                    string stds = getXmlKey(re, "data/startdate");
                    DateTime ed;
                    DateTime std;
                    try
                    {
                        // An empty or unreadable enddate falls back to the current time, and
                        // startdate below does the same.
                        ed = Convert.ToDateTime(eds);
                    }
                    catch
                    {
                        ed = DateTime.Now;
                    }
                    try
                    {
                        std = Convert.ToDateTime(stds);
                    }
                    catch
                    {
                        std = DateTime.Now;
                    }
                    dalnoza_User.Enddate = ed;
                    dalnoza_User.Fax = getXmlKey(re, "data/fax");
                    dalnoza_User.Linkman = getXmlKey(re, "data/linkman");
                    dalnoza_User.Mp = getXmlKey(re, "data/mp");
                    dalnoza_User.Qq = getXmlKey(re, "data/qq");
                    dalnoza_User.Startdate = std;
                    dalnoza_User.Tel = getXmlKey(re, "data/tel");
                    dalnoza_User.Vip = getXmlKey(re, "data/vip");
                    dalnoza_User.Website = getXmlKey(re, "data/website");
                }
                else
                {
                    // A failed login with no message from the server gets a default message.
                    if (reh["msg"].ToString()=="")
                    {
                        reh["msg"] = "登录失败，请联系管理员";
                    }
                }
            }
            else
            {
                // The signature check or parsing failed, and msgid stays "0".
                reh["msg"] = "正文解析错误，请联系管理员";
            }

            return reh;
        }

    }



    /// <summary>
    /// Field set passed to doReg. Every string starts as "", so an unset field is sent as an empty
    /// value.
    /// </summary>
    public class dalnoza_mUser
    {
        private string username = "";

        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        private string password = "";

        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        
        private string linkman = "";

        public string Linkman
        {
            get { return linkman; }
            set { linkman = value; }
        }
        
        private string email = "";

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        private string mp = "";

        public string Mp
        {
            get { return mp; }
            set { mp = value; }
        }

        private string qq = "";

        public string Qq
        {
            get { return qq; }
            set { qq = value; }
        }

        private string tel = "";

        public string Tel
        {
            get { return tel; }
            set { tel = value; }
        }

        private string fax = "";

        public string Fax
        {
            get { return fax; }
            set { fax = value; }
        }

        private string corname = "";

        public string Corname
        {
            get { return corname; }
            set { corname = value; }
        }

        private string address = "";

        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        private string website = "";

        public string Website
        {
            get { return website; }
            set { website = value; }
        }

        private string vip = "";

        public string Vip
        {
            get { return vip; }
            // Setting Vip also recomputes VipName, so Vip "2" gives "VIP2". A VipName set directly
            // is overwritten by the next Vip assignment.
            set { vip = value; getVipname(); }
        }


        private string vipname = "";

        public string VipName
        {
            get { return vipname; }
            set { vipname = value; }
        }
        
        /// <summary>
        /// Unassigned dates hold DateTime.MinValue.
        /// </summary>
        private DateTime startdate;

        public DateTime Startdate
        {
            get { return startdate; }
            set { startdate = value; }
        }
        
        private DateTime enddate;

        public DateTime Enddate
        {
            get { return enddate; }
            set { enddate = value; }
        }

        //方法实现
        private void getVipname()
        {
            vipname = "VIP" + vip;
        }
    }
}
