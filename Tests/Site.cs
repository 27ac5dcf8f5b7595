using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// The web site that start.sh serves, called over HTTP.
	/// </summary>
	public static class Site
	{
		public static readonly string Root = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("CARDIOLOG_PORT") ?? "8080") + "/";

		public static string Get(string path)
		{
			using (WebClient client = new WebClient())
			{
				client.Encoding = Encoding.UTF8;
				return client.DownloadString(Root + path);
			}
		}

		/// <summary>
		/// The repository's folder (the tests run from Tests/bin/).
		/// </summary>
		public static readonly string Repository = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Site).Assembly.Location), "../.."));

		/// <summary>
		/// Puts the keys into a web application's cache and returns which of them it holds.
		/// </summary>
		public static string CacheProbe(string siteFolder, string virtualPath, string setKeys, string readKeys)
		{
			return InSite(siteFolder, virtualPath, "<%@ Page Language=\"C#\" %><% foreach (string k in Request[\"set\"].Split(',')) if (k != \"\") Cache[k] = k; " +
				"foreach (string k in Request[\"read\"].Split(',')) Response.Write(Cache[k] == null ? \"-\" : k); %>", "?set=" + setKeys + "&read=" + readKeys);
		}

		/// <summary>
		/// Gets a page the test writes into a web application's site root for the call. A new page each time: Mono's
		/// ASP.NET may serve a page written again at once from its earlier compilation, and restarts the application
		/// (mid-request) once its pages have been compiled again more than numRecompilesBeforeAppRestart times.
		/// </summary>
		public static string InSite(string siteFolder, string virtualPath, string page, string query)
		{
			string name = "probe" + Guid.NewGuid().ToString("N") + ".aspx";
			string file = System.IO.Path.Combine(Repository, siteFolder, "web", name);
			System.IO.File.WriteAllText(file, page);
			try
			{
				return Get(virtualPath + "/" + name + query);
			}
			finally
			{
				System.IO.File.Delete(file);
			}
		}
	}

	/// <summary>
	/// A web server on 127.0.0.1 that the tests point the code at: it notes each request's query and answers a given body
	/// with its length, as a web server does (the client keeps the connection).
	/// </summary>
	public sealed class Listener : IDisposable
	{
		readonly HttpListener m_Listener = new HttpListener();
		public readonly List<string> Queries = new List<string>();
		public readonly string Url;

		public Listener(string body)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Url = "http://127.0.0.1:" + port + "/";
			m_Listener.Prefixes.Add(Url);
			m_Listener.Start();
			new Thread(() =>
			{
				while (m_Listener.IsListening)
				{
					HttpListenerContext context;
					try { context = m_Listener.GetContext(); }
					catch (Exception) { return; }
					lock (Queries) Queries.Add(context.Request.Url.Query);
					byte[] bytes = Encoding.UTF8.GetBytes(body);
					context.Response.ContentLength64 = bytes.Length;
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			m_Listener.Close();
		}
	}
}
