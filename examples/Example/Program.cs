/*
 * Sends one username to the member API at the URL given as the first argument: it checks whether
 * the name is free, registers it with a fixed password and a derived email, and then logs in. It
 * prints the msgid and msg of each reply.
 */
using System;
using System.Collections;
using dalnoza;

namespace Example
{
    class Program
    {
        // Example.exe <会员接口地址> [用户名]
        static void Main(string[] args)
        {
            // ApiUrl is static and must be set before any call, because every later call goes to
            // it. If no argument is given, args[0] throws IndexOutOfRangeException.
            dalnoza_Interface.ApiUrl = args[0];
            string username = args.Length > 1 ? args[1] : "demo";

            Console.WriteLine("RegCheck msgid=" + dalnoza_Interface.RegCheck(username));

            dalnoza_mUser mu = new dalnoza_mUser();
            mu.Username = username;
            mu.Password = "secret";
            mu.Email = username + "@example.com";
            // doReg and doLogin both return Hashtables, which are read here by the keys msgid and
            // msg.
            Hashtable reg = dalnoza_Interface.doReg(mu);
            Console.WriteLine("doReg msgid=" + reg["msgid"] + " msg=" + reg["msg"]);

            Hashtable login = dalnoza_Interface.doLogin(username, "secret");
            Console.WriteLine("doLogin msgid=" + login["msgid"] + " msg=" + login["msg"]);
        }
    }
}
