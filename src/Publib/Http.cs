/*
 * Wraps HttpWebRequest for page GETs, URL-encoded form POSTs, multipart file uploads and raw file
 * downloads, and every request built here carries the same fixed User-Agent. GetHtmlData, PostData
 * and PostFile each configure a request and pass it to getResponse. getResponse reads the body,
 * inflating gzip or deflate, copies response cookies into the caller's CookieContainer and decodes
 * the text. It returns a four-item ArrayList holding the container, the text, a status string and
 * an error message. Reusing one CookieContainer across calls carries session cookies between them,
 * and TryGetContentType supplies upload MIME types from the Windows registry.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Web;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Collections.Generic;
namespace Publib
{
	public class Http
	{
		/// <summary>
		/// Sent as the User-Agent header by all four request builders in this class.
		/// </summary>
		private static string user_agent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; WOW64; Trident/4.0; Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1) ; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; .NET4.0C; .NET4.0E)";

		/// <summary>
		/// Sends a GET and returns getResponse's four-item list. code only picks the decoding: any
		/// value containing "utf", in any case, selects UTF-8, and anything else selects
		/// Encoding.Default. For example "UTF-8" gives UTF8 and "" gives Default. code must not be
		/// null, since ToLower is called on it.
		/// </summary>
		public static ArrayList GetHtmlData(string postUrl, string referer,CookieContainer cookie,string code="")
		{
			HttpWebRequest request;
			ArrayList res=new ArrayList();
			request = WebRequest.Create(postUrl) as System.Net.HttpWebRequest;
			request.Method = "GET";
			request.UserAgent = user_agent;
			request.KeepAlive = true;
			request.Referer = referer;
			Encoding en=Encoding.Default;
			if(code.ToLower().IndexOf("utf")>=0)
			{
				en=Encoding.UTF8;
			}
			// A fresh empty container is installed first, so the request still has one when the
			// caller passes null or an empty container. A non-empty caller container replaces it,
			// and getResponse still copies response cookies into any non-null caller container.
			request.CookieContainer = new CookieContainer(); //跳转后丢失Cookie
			if (cookie!=null && cookie.Count>0)
				request.CookieContainer = cookie;
			res=getResponse(request,en,cookie);
			return res;
		}
		/// <summary>
		/// REQUEST 请求JPG GIF图片等 
		/// </summary>
		/// <param name="Url"></param>
		/// <param name="referer"></param>
		/// <param name="cookCon"></param>
		/// <param name="savePath"></param>
		/// <returns></returns>
		public static bool DowloadFile(string Url, string referer, CookieContainer cookCon, string savePath)
		{
			// Starts true and turns false only if sending, reading or writing the file throws.
			// Exceptions raised while building the request, before the try, still reach the
			// caller.
			bool IsOk = true;
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
			req.AllowWriteStreamBuffering = true;
			req.Credentials = CredentialCache.DefaultCredentials;
			// -1 removes the limit on response header length.
			req.MaximumResponseHeadersLength = -1;
			req.Accept = "image/gif, image/png, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*";
			req.UserAgent = user_agent;
			req.Method = "GET";
			req.Referer = referer;
			req.Headers.Add("Accept-Language", "zh-cn");
            req.Headers.Add("Accept-Encoding", "gzip,deflate");
			// With AutomaticDecompression the response stream is already inflated, so the saved
			// bytes are the decoded content even though Accept-Encoding offers gzip and deflate.
			req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			req.ServicePoint.Expect100Continue = false;
			req.KeepAlive = true;
			// With a null cookCon, no cookies are sent or stored for this request.
			req.CookieContainer = cookCon;      
			try{
				using (HttpWebResponse rep = (HttpWebResponse)req.GetResponse()){
					using (Stream s = rep.GetResponseStream()){
						// The whole body is buffered in memory one byte at a time, and the file is
						// written only after the stream ends, so a failure while reading writes
						// nothing.
						var bt = new List<byte>();
					    while (true){
					        var b = s.ReadByte();
					        if (b == -1) break;
					        bt.Add((byte)b);
					    }
					    File.WriteAllBytes(savePath, bt.ToArray());
                    }
                }
			}
			catch{
                IsOk = false;
            }
			return IsOk;
        }

		//POST 时URL URLencode  处理
		private static string postUrlencode(string postData, Encoding en)
		{
			// Rebuilds a name=value&... string with each value URL-encoded in en and the names
			// kept as given. Pieces without '=' are dropped. For example "a=x y&b&c=1" becomes
			// "a=x+y&c=1".
			string tmp_data = "";
			string[] parts = postData.Split(new string[]{"&"}, StringSplitOptions.None);
			for (int l = 0; l <parts.Length; ++l)
			{
				string p = parts[l];
				// The limit of 2 splits only at the first '=', so "k=a=b" keeps the value "a=b",
				// which is then encoded as "a%3db".
				string[] nv = p.Split(new string[]{"="}, 2, StringSplitOptions.None);
				if (nv.Length == 2)
				{
					// For these two ASP.NET hidden fields, spaces become '+', which then encode as
					// %2b instead of encoding as '+', a sign the server would read back as a
					// space.
					if (nv[0] == "__VIEWSTATE" || nv[0] == "__EVENTVALIDATION")
					{
						nv[1] = nv[1].Replace(" ", "+");
					}
					tmp_data += nv[0] + "=" + HttpUtility.UrlEncode(nv[1], en) + "&";
				}
			}
			// Drops the trailing '&'. If no piece contained '=', the result stays empty.
			if (tmp_data != "") tmp_data = tmp_data.Substring(0, tmp_data.Length-1);
			return tmp_data;
		}

		//MemoryStream获得
		private static MemoryStream GetMemoryStream(Stream streamResponse)
		{
			// Copies the source to its end in 256-byte reads and returns the MemoryStream
			// positioned at its end. Callers use ToArray, which ignores position. The source
			// stream is not closed here.
			MemoryStream memoryStream = new MemoryStream();
			int bytesSize = 256; //这个部分参考了网上的，设置大一些速度会更快
			byte[] streamByte = new byte[bytesSize];
			int actualReadSize = streamResponse.Read(streamByte, 0, bytesSize);
			while (actualReadSize > 0)
			{
				memoryStream.Write(streamByte, 0, actualReadSize);
				actualReadSize = streamResponse.Read(streamByte, 0, bytesSize);
			}
			return memoryStream;
		}

		//获取结果
		private static ArrayList getResponse(HttpWebRequest request,Encoding en,CookieContainer cookie)
		{
			// Sends the request and returns [cookie, text, status, message]. On success the status
			// is "1" and the message is empty. A WebException, which includes HTTP error statuses,
			// gives status "3", empty text and the exception message. Other exception types are
			// not caught.
			ArrayList res=new ArrayList();
			string html="";
			try
			{
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					MemoryStream ms = new MemoryStream();
					// Copying here is how GetHtmlData's fresh container still passes cookies back
					// to the caller's container.
					if (cookie != null && response.Cookies.Count > 0)
						cookie.Add(response.Cookies);
					// Only gzip and deflate are decompressed here. Any other Content-Encoding is
					// decoded from the raw bytes.
					if (response.ContentEncoding != null && response.ContentEncoding.Equals("gzip", StringComparison.InvariantCultureIgnoreCase))
					{     
						//采用了压缩			               
						ms = GetMemoryStream(new GZipStream(response.GetResponseStream(), CompressionMode.Decompress));
					}
					else if (response.ContentEncoding != null && response.ContentEncoding.Equals("deflate", StringComparison.InvariantCultureIgnoreCase))
					{
						ms = GetMemoryStream(new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress));
					}
					else
					{
						ms = GetMemoryStream(response.GetResponseStream());
					}
					byte[] responseData = ms.ToArray();
					// Without a given encoding, the body is first read as Encoding.Default to look
					// for a meta charset, falling back to the response's Content-Type charset.
					if (en==null)
					{
						string str = Encoding.Default.GetString(responseData, 0, responseData.Length);
						// Group 2 runs from after "charset=" up to the last quote before the next
						// '<'. Quotes and semicolons are then stripped, so <meta charset="utf-8">
						// yields utf-8.
						Match metaMatch = Regex.Match(str, "<meta([^<]*)charset=([^<]*)[\"']", RegexOptions.IgnoreCase | RegexOptions.Multiline);
						string encod = metaMatch.Groups.Count > 2 ? metaMatch.Groups[2].Value : string.Empty;
						encod = encod.Replace("\"", string.Empty).Replace("'", string.Empty).Replace(";", string.Empty);
						if (encod.Length > 0)
						{
							// An ISO-8859-1 label is decoded as GBK instead.
							encod = encod.ToLower().Replace("iso-8859-1", "gbk");
							en = Encoding.GetEncoding(encod);
						}
						else
						{
							// Used only when no meta charset was found. An empty header charset
							// falls back to UTF-8, and ISO-8859-1 again maps to GBK.
							if (response.CharacterSet.ToLower().Trim() == "iso-8859-1")
							{
								en = Encoding.GetEncoding("gbk");
							}
							else
							{
								if (string.IsNullOrEmpty(response.CharacterSet.Trim()))
								{
									en = Encoding.UTF8;
								}
								else
								{
									en = Encoding.GetEncoding(response.CharacterSet);
								}
							}
						}
					}
					html=en.GetString(responseData);
					// Same slot layout as the error branch: 0 the container, 1 the text, 2 the
					// status, 3 the message.
					res.Add(cookie);
					res.Add(html);
					res.Add("1");
					res.Add("");
					ms.Close();
				}
			}
			catch(WebException e)
			{
				html="";
				res.Add(cookie);
				res.Add(html);
				res.Add("3");
				res.Add(e.Message);
			}
			return res;
		}

		//POST请求
		public static ArrayList PostData(string postData, string postUrl, string referer, CookieContainer cookie,string code)
		{
			// Sends postData as a URL-encoded form body and returns getResponse's four-item list.
			// If code contains "utf", UTF-8 is used, otherwise Encoding.Default. The same encoding
			// URL-encodes the values, turns the body into bytes and decodes the reply.
			ArrayList res=new ArrayList();
			var request = WebRequest.Create(postUrl) as System.Net.HttpWebRequest;
			Encoding en=Encoding.Default;
			if(code.ToLower().IndexOf("utf")>=0)
			{
				en=Encoding.UTF8;
			}
			//URL编码
			postData=postUrlencode(postData,en);
			// ContentLength below is the byte count of this array, not the string length.
			byte[] bs = en.GetBytes(postData);
			request.UserAgent = user_agent;
			request.Method = "POST";
			// If assigning referer throws, postUrl is sent as the referer instead.
			try{
			request.Referer = referer; 
			}catch {request.Referer = postUrl; }
			request.Accept = "application/x-ms-application, image/jpeg, application/xaml+xml, image/gif, image/pjpeg, application/x-ms-xbap, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*";
			request.Headers.Add("Accept-Encoding", "gzip, deflate");
			request.Headers.Add("Accept-Language", "zh-CN");
			// A null cookie disables cookies for this request, and getResponse then skips copying
			// response cookies too.
			request.CookieContainer=cookie;
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = bs.Length;
			// Sends the body at once instead of waiting for a 100 Continue reply.
			request.ServicePoint.Expect100Continue = false;
			// Failures while opening or writing the body are ignored, and the request still goes
			// on to getResponse.
			try
			{
				using (var reqStream = request.GetRequestStream())
				{
					reqStream.Write(bs, 0, bs.Length);
				}
			}
			catch {}
			res=getResponse(request,en,cookie);
			return res;
		}
		
		//发送post数据
		public static ArrayList PostFile(string postData,string url,string referer,string fileFieldName,CookieContainer cookies,string Gbcode)
		{
			// Builds a multipart/form-data body in memory from a name=value&... string and sends
			// it. Names listed in fileFieldName are file parts whose value is a local path. That
			// list is comma-separated and matched trimmed and case-insensitively. Other names
			// become text fields, and unlike PostData their values are not URL-encoded. Gbcode
			// picks UTF-8 or Encoding.Default. Returns getResponse's four-item list.
			var endPoint = new Uri(url);
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endPoint);
			request.Referer = referer;
			request.Accept = "image/gif, image/jpeg, image/pjpeg, image/pjpeg, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, application/x-ms-application, application/x-ms-xbap, application/vnd.ms-xpsdocument, application/xaml+xml, */*";
			request.UserAgent = user_agent;
			request.ServicePoint.Expect100Continue = false;
			request.KeepAlive = true;
			// 60000 ms, which applies to GetRequestStream and GetResponse.
			request.Timeout = 60000;

			//创建Form元素分割的类
			var fileFields = fileFieldName.Split(new string[]{","},StringSplitOptions.None);

			MemoryStream post = new MemoryStream();
			request.Method = "POST";
			if(cookies!=null)
			{
				request.CookieContainer=cookies;
			}
			// The boundary is a run of dashes followed by the current tick count in hex. Each part
			// opens with "--" plus the boundary, and the body closes with the boundary followed by
			// "--".
			string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x", CultureInfo.InvariantCulture);
			request.ContentType = "multipart/form-data; boundary=" + boundary;
			Encoding en=Encoding.Default;
			if(Gbcode.ToLower().IndexOf("utf")>=0)
			{
				en=Encoding.UTF8;
			}
			int bytesRead = 0;
			// A pair without '=' becomes a name with an empty value. An empty pair, such as one
			// from a trailing '&', has an empty name.
			var rt = postData.Split(new string[]{"&"},StringSplitOptions.None);
			foreach (var pair in rt)
			{
				//查找Form元素分割的方法
				var param = pair.Split(new string[]{"="},2,StringSplitOptions.None);
				//获取名称
				var name=param[0];
				var value="";
				if (param.Length == 2)
				{
					value = param[1];
				}

				//Form表单里是否有文件的数据
				bool IsFormFile = false;
				for (int i = 0; i < fileFields.Length; i++)
				{
					if (fileFields[i].ToLower().Trim() == name.ToLower().Trim())
					{
						IsFormFile = true;
						break;
					}
				}
				//组装form格式数据
				string header = "";
				//如果是文件
				if (IsFormFile)
				{
					//判断是否有文件
					if (File.Exists(value)) 
					{
						// An existing path becomes a file part made of the boundary, a
						// Content-Disposition with only the file name, a registry MIME type or
						// application/octet-stream, the raw bytes, and a closing CRLF.
						string fileContentType;
						if (!TryGetContentType(value, out fileContentType)) fileContentType = "application/octet-stream";
						//添加数据
						header = "--" + boundary + "\r\n";
						header += "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" +	Path.GetFileName(value) + "\"\r\n";
						header += "Content-Type: " + fileContentType + "\r\n\r\n";
						var headerbytes = en.GetBytes(header);
						post.Write(headerbytes, 0, headerbytes.Length);
                        //读取文件并添加到post
                        var fileStream = new FileStream(value, FileMode.Open,FileAccess.Read);
						// Copies the file in 50000-byte chunks. The loop ends after a read of 0,
						// which writes nothing.
						byte[] buffer = new byte[50000];	//每次发送 50k
						do{
							bytesRead = fileStream.Read(buffer, 0, buffer.Length);
							post.Write(buffer, 0, bytesRead);
						}while(bytesRead>0);
						//结束符号
						fileStream.Close();
						fileStream.Dispose();
						fileStream = null;
						headerbytes = en.GetBytes("\r\n");
						post.Write(headerbytes, 0, headerbytes.Length);
                    }
                    else
                    {
                        // A file field whose path does not exist is still sent, as an empty part
                        // with filename "".
                        header = "--" + boundary + "\r\n";
                        header += "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"\"\r\n";
                        header += "Content-Type: application/octet-stream\r\n\r\n";
                        var headerbytes = en.GetBytes(header);
                        post.Write(headerbytes, 0, headerbytes.Length);
                        headerbytes = en.GetBytes("\r\n");
                        post.Write(headerbytes, 0, headerbytes.Length);
                    }
				}
				//如果是Form元素数据
				else{
					// Text fields with an empty name are left out.
					if (name != "")
					{
						//URl编码
						if (name == "__VIEWSTATE" || name == "__EVENTVALIDATION")
						{
							// Same '+' restoration as postUrlencode, but here the value is written
							// raw.
							value = value.Replace(" ", "+");
						}
						header = "--" + boundary + "\r\n";
						header += "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" ;
						header += value+ "\r\n";
						var headerbytes = en.GetBytes(header);
						post.Write(headerbytes, 0, headerbytes.Length);
					}
                } //End Form表单关键字处理
				
			} //End foreach 循环
			// The body is complete only after this closing boundary, so ContentLength can take the
			// full buffered length, which is why the body is built in memory first.
			var tmpfooterBytes = en.GetBytes("--" + boundary + "--\r\n");
			post.Write(tmpfooterBytes, 0, tmpfooterBytes.Length);
			request.ContentLength = post.Length;
			// 写请求的数据流 把上传任务开始执行
			using (Stream requestStream = request.GetRequestStream())
			{
				// Rewinds the buffer, copies it into one array and writes it in a single call.
				post.Position = 0;
				var formData = new byte[post.Length];
				post.Read(formData, 0, formData.Length);
				post.Close();
				requestStream.Write(formData, 0, formData.Length);
				requestStream.Close();
			}
			// Failures while building or writing the body above are not caught here and reach the
			// caller, whereas getResponse turns a WebException into status "3".
			ArrayList res=new ArrayList();
			//获取结果
			res = getResponse(request,en,cookies);
			return res;
		}
		/// <summary>
		/// Searches HKEY_CLASSES_ROOT\MIME\Database\Content Type, where each subkey name is a
		/// content type and its Extension value is a file extension. The first subkey whose
		/// extension matches fileName's, ignoring case, wins, so "a.PNG" matches a subkey whose
		/// Extension is ".png". Returns false with an empty string when nothing matches, the key is
		/// missing or the registry read throws.
		/// </summary>
		public static bool TryGetContentType(string fileName, out string contentType)
		{
			try
			{
				using (var rk = Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type"))
				if (rk != null)
				{
					string[] keys = rk.GetSubKeyNames();
					foreach (string key in keys)
					{
						using (RegistryKey ctrk = rk.OpenSubKey(key))
						if (ctrk != null)
						{
							string extension = (string)ctrk.GetValue("Extension");
							if (!string.IsNullOrEmpty(extension))
							{
								// A file without an extension gives "", which never matches
								// because empty Extension values are skipped above.
								if (string.Compare(Path.GetExtension(fileName).ToUpperInvariant(), extension.ToUpperInvariant(), StringComparison.OrdinalIgnoreCase) == 0)
								{
									contentType = key;
									return true;
								}
							}
						}
					}
				}
			}
			catch { }
			contentType = string.Empty;
			return false;
		}
	}
	//以下的为WebClient的类
	public delegate void WebClientDownloadEvent(Object sender, DownloadEventArgs e);
	/// <summary>
	/// Signature for upload progress handlers, which receive an UploadEventArgs.
	/// </summary>
	public delegate void WebClientUploadEvent(Object sender, UploadEventArgs e);
	/**//// <summary>
	/// 下载数据收发时参数类
	/// </summary>
	public struct DownloadEventArgs
	{
		/**//// <summary>
		/// 传递长度，不能通过<see cref="System.IO.Stream.Length"/>属性获得
		/// </summary>
		public long totalBytes;
		/**//// <summary>
		/// 已接收字节
		/// </summary>
		public long bytesReceived;
		/**//// <summary>
		/// 收发比例
		/// </summary>
		public double ReceiveProgress;
		/**//// <summary>
		/// 接收到数据
		/// </summary>
		public byte[] receivedBuffer;
		/**//// <summary>
		/// 接收速度
		/// </summary>
		public double receiveSpeed;
	}
	/**//// <summary>
	/// 文件发送参数类
	/// </summary>
	public struct UploadEventArgs
	{
		/**//// <summary>
		/// 总共发送长度
		/// </summary>
		public long totalBytes;
		/**//// <summary>
		/// 已发长度
		/// </summary>
		public long bytesSent;
		/**//// <summary>
		/// 发送比例
		/// </summary>
		public double sendProgress;
		/**//// <summary>
		/// 发送速度
		/// </summary>
		public double sendSpeed;
	}
}
