// Stand-in for a user-category web application, the kind of source the CategoryAgent handler reads for any URL that
// is not an .asmx (none is in this code base), for this project's development and tests only:
//   mono CategorySource.exe <port> "<type>" <categories.xml>
// On http://127.0.0.1:<port>/ (any path) it answers GET ?key=<Crypto.Encrypt(n)> with "<Crypto.Encrypt(7n)>*<type>"
// (type "AD Categories" or "MOSS SSP Profiles"; a key it can't read gets "error"), and any other GET with the
// categories file it holds (text/xml: <tree><item><userName/><categories><categoryValue><categoryName/>
// <categoryValue/></categoryValue>...</categories></item>...</tree>), read afresh at each request.
using System;
using System.IO;
using System.Net;
using System.Text;
using CardioLog.API;

namespace CategorySource
{
	internal static class Program
	{
		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("category source stand-in (" + args[1] + ") on http://127.0.0.1:" + args[0] + "/, categories from " + args[2]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				string key = context.Request.QueryString["key"];
				string reply;
				if (key == null)
				{
					context.Response.ContentType = "text/xml; charset=utf-8";
					reply = File.ReadAllText(args[2]);
				}
				else
					reply = Answer(key, args[1]);
				byte[] bytes = Encoding.UTF8.GetBytes(reply);
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		/// <summary>
		/// The handshake's answer to the challenge Crypto.Encrypt(n): Crypto.Encrypt(7n), '*', the source's type.
		/// </summary>
		static string Answer(string key, string type)
		{
			try
			{
				return Crypto.Encrypt((7 * int.Parse(Crypto.Decrypt(key))).ToString()) + "*" + type;
			}
			catch (Exception)
			{
				return "error";
			}
		}
	}
}
