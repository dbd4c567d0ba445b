/*
 * Keeps one set of user profile and membership data in static fields, so every part of the program
 * reads and writes the same values through paired static properties. Setting Vip also rewrites
 * VipName to "VIP" followed by the level, overwriting any VipName assigned earlier. Assigning
 * VipName after that keeps the assigned value until Vip is set again. Strings start empty and the
 * two dates start at DateTime.MinValue until assigned.
 */
using System;

namespace dalnoza
{
	/// <summary>
	/// dalnoza_User 为的共通类数据 
	/// 字段包含了有用户信息，会员Vip条件等全局数据
	/// </summary>
	internal class dalnoza_User
	{
		/// <summary>
		/// All fields are static with one copy per process. Nothing here resets them, so replacing
		/// the user means setting each value again.
		/// </summary>
		private static string username="";	//APP用户名
		private static string linkman="";		//联系人
		private static string email="";		//联系电子信箱
		private static string mp="";			//手机
		private static string qq="";				//qq
		private static string tel="";				//联系电话
		private static string fax="";				//传真
		private static string corname="";	//公司名称
		private static string address="";		//公司地址
		private static string website="";		//公司网址
		private static string vip="";			//会员Vip等级
		private static string vipname = "";	//会员Vip等级名称
		private static DateTime startdate;	//开始日期
		private static DateTime enddate;		//结束日期

		//用户名
		public static string Username
		{
			get { return dalnoza_User.username; }
			set { dalnoza_User.username = value; }
		}
		//联系人
		public static string Linkman
		{
			get { return dalnoza_User.linkman; }
			set { dalnoza_User.linkman = value; }
		}
		//联系人电子信箱
		public static string Email
		{
			get { return dalnoza_User.email; }
			set { dalnoza_User.email = value; }
		}
		//手机
		public static string Mp
		{
			get { return dalnoza_User.mp; }
			set { dalnoza_User.mp = value; }
		}
		//QQ
		public static string Qq
		{
			get { return dalnoza_User.qq; }
			set { dalnoza_User.qq = value; }
		}
		//联系电话
		public static string Tel
		{
			get { return dalnoza_User.tel; }
			set { dalnoza_User.tel = value; }
		}
		//传真
		public static string Fax
		{
			get { return dalnoza_User.fax; }
			set { dalnoza_User.fax = value; }
		}
		//公司名称
		public static string Corname
		{
			get { return dalnoza_User.corname; }
			set { dalnoza_User.corname = value; }
		}
		//公司地址
		public static string Address
		{
			get { return dalnoza_User.address; }
			set { dalnoza_User.address = value; }
		}
		//公司网址
		public static string Website
		{
			get { return dalnoza_User.website; }
			set { dalnoza_User.website = value; }
		}
		//会员Vip等级
		public static string Vip
		{
			get { return dalnoza_User.vip; }
			// Setting the level also derives VipName, so Vip = "3" makes VipName "VIP3".
			set { dalnoza_User.vip = value; getVipname(); }
		}
		//会员Vip等级标题
		public static string VipName
		{
			get { return dalnoza_User.vipname; }
			set { dalnoza_User.vipname = value; }
		}
		//开始日期
		public static DateTime Startdate
		{
			get { return dalnoza_User.startdate; }
			set { dalnoza_User.startdate = value; }
		}
		//结束日期
		public static DateTime Enddate
		{
			get { return dalnoza_User.enddate; }
			set { dalnoza_User.enddate = value; }
		}

		//转换会员级名称
		private static void getVipname()
		{
			// Plain concatenation, so an empty or null level both give "VIP".
			dalnoza_User.vipname = "VIP"+dalnoza_User.vip;
		}
	}
}
