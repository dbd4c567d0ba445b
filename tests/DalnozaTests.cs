/*
 * Exercises the dalnoza_Interface client against a DalnozaApi.Server running in the same process
 * on a free loopback port. xUnit creates a new class instance for each test, so every test gets a
 * fresh server with an empty member store, and Dispose stops that server afterwards. ApiUrl is
 * static, so each constructor points it at the current server. The tests cover the name check,
 * registration, a login that fills the static dalnoza_User, and signature checking of replies.
 */
using System;
using System.Collections;
using dalnoza;
using Xunit;

namespace Tests
{
    // 通过 dalnoza_Interface 调用本机 127.0.0.1 上的会员接口替身
    public class DalnozaTests : IDisposable
    {
        private readonly DalnozaApi.Server server;

        public DalnozaTests()
        {
            string prefix = "http://127.0.0.1:" + LocalServer.FreePort() + "/api/";
            server = new DalnozaApi.Server(prefix);
            server.Start();
            // The listener prefix ends in /api/ and matches any path beneath it, so requests to
            // index.php still reach the server.
            dalnoza_Interface.ApiUrl = prefix + "index.php";
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// Corname is set to non-ASCII text so that the login test can check that it comes back
        /// intact.
        /// </summary>
        static Hashtable Register(string username, string password)
        {
            dalnoza_mUser mu = new dalnoza_mUser();
            mu.Username = username;
            mu.Password = password;
            mu.Email = username + "@example.com";
            mu.Corname = "大公司";
            return dalnoza_Interface.doReg(mu);
        }

        [Fact]
        public void RegCheck_NewNameIsFree_RegisteredIsNot()
        {
            Assert.Equal("1", dalnoza_Interface.RegCheck("alice"));
            Register("alice", "pw");
            // A taken name must no longer give "1". The test does not pin the exact failure code.
            Assert.NotEqual("1", dalnoza_Interface.RegCheck("alice"));
        }

        [Fact]
        public void DoReg_RegistersMemberWhoCanLogIn()
        {
            Assert.Equal("1", Register("bob", "pw")["msgid"]);
            // Registering the same name a second time must fail.
            Assert.NotEqual("1", Register("bob", "pw")["msgid"]);
            Assert.Equal("1", dalnoza_Interface.doLogin("bob", "pw")["msgid"]);

            // 含 & 的值原样送达
            dalnoza_mUser mu = new dalnoza_mUser();
            mu.Username = "x&y";
            mu.Password = "p&q=1";
            mu.Corname = "A&B";
            Assert.Equal("1", dalnoza_Interface.doReg(mu)["msgid"]);
            // "x" must still be free, which shows that "x&y" was registered under its full name
            // and not cut at the ampersand.
            Assert.Equal("1", dalnoza_Interface.RegCheck("x"));
            Assert.Equal("1", dalnoza_Interface.doLogin("x&y", "p&q=1")["msgid"]);
            // Corname is read from the static dalnoza_User that the login just before filled, so
            // "A&B" must survive both the request and the XML reply.
            Assert.Equal("A&B", dalnoza_User.Corname);
        }

        [Fact]
        public void DoLogin_FillsUser_WrongPasswordOrNoServerFails()
        {
            Register("carol", "pw");
            Assert.Equal("1", dalnoza_Interface.doLogin("carol", "pw")["msgid"]);
            Assert.Equal("carol@example.com", dalnoza_User.Email);
            Assert.Equal("大公司", dalnoza_User.Corname);
            // Registration stores today's date as the start date, so the parsed Startdate must
            // equal DateTime.Today.
            Assert.Equal(DateTime.Today, dalnoza_User.Startdate);
            // A new member is stored with vip "0", and the test expects this to show as "VIP0".
            Assert.Equal("VIP0", dalnoza_User.VipName);

            Hashtable wrong = dalnoza_Interface.doLogin("carol", "bad");
            Assert.NotEqual("1", wrong["msgid"]);
            Assert.NotEqual("", wrong["msg"]);

            // This points ApiUrl at a port that was just free and has nothing listening, and the
            // test expects the client's fixed parse-error message in msg.
            dalnoza_Interface.ApiUrl = "http://127.0.0.1:" + LocalServer.FreePort() + "/api/index.php";
            Assert.Equal("正文解析错误，请联系管理员", dalnoza_Interface.doLogin("carol", "pw")["msg"]);
        }

        [Fact]
        public void CheckXml_AndGetXmlKey()
        {
            // The test edits the result as XML, so Post is expected to return the reply already
            // decrypted.
            string re = dalnoza_Interface.Post("regcheck", "username=dave");
            Assert.True(dalnoza_Interface.checkXml(re));
            // Changing msgid without recomputing the <m> hash must make checkXml reject the reply,
            // because m signs the rest of the document.
            Assert.False(dalnoza_Interface.checkXml(re.Replace("<msgid>1<", "<msgid>2<")));
            Assert.Equal("1", dalnoza_Interface.getXmlKey(re, "data/msgid"));
            // A path that matches no node gives an empty string, not null.
            Assert.Equal("", dalnoza_Interface.getXmlKey(re, "data/nosuch"));
        }
    }
}
