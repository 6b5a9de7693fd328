// A stand-in for the Azure file service, for the tests and local tries: it answers, on 127.0.0.1 at the
// port given as the first argument, the REST calls that Azure.Storage.Files.Shares makes for
// StorageConnectorMicrosoft, on URLs /ACCOUNT/SHARE/path..., and keeps shares, folders and files
// in memory. It checks no signature and has no leases, metadata or SMB properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AzureFileStub {
	public class FileService {

		private class Node {
			public byte[] _data;  // null for a folder
			public DateTime _modified = DateTime.UtcNow;
			public long _etag = ++_etags;
		}

		private static long _etags = 0;

		// "ACCOUNT/SHARE" to its folders and files by path, the share's root folder being ""
		private Dictionary<string, Dictionary<string, Node>> _shares = new Dictionary<string, Dictionary<string, Node>>();

		public static void Main(string[] args) {
			start(int.Parse(args[0]));
			Console.WriteLine("Azure file service stand-in on http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Listens on the port and answers on a background thread.
		/// </summary>
		public static void start(int port) {
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			FileService service = new FileService();
			new Thread(() => {
				while (true) {
					HttpListenerContext ctx = listener.GetContext();
					try {
						service.answer(ctx.Request, ctx.Response);
					} catch (Exception e) {
						Console.Error.WriteLine("stand-in threw " + e);
						ctx.Response.StatusCode = 500;
					}
					ctx.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		private void answer(HttpListenerRequest req, HttpListenerResponse res) {
			string[] parts = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
			string shareKey = parts[0] + "/" + (parts.Length > 1 ? parts[1] : "");
			string path = string.Join("/", parts.Skip(2));
			string parent = path.Contains('/') ? path.Substring(0, path.LastIndexOf('/')) : "";
			string restype = req.QueryString["restype"], comp = req.QueryString["comp"];

			if (restype == "share" && req.HttpMethod == "PUT") {
				if (_shares.ContainsKey(shareKey)) {
					fail(res, 409, "ShareAlreadyExists");
				} else {
					_shares[shareKey] = new Dictionary<string, Node> { [""] = new Node() };
					ok(res, 201, _shares[shareKey][""]);
				}
				return;
			}
			if (!_shares.TryGetValue(shareKey, out Dictionary<string, Node> share)) {
				fail(res, 404, "ShareNotFound");
				return;
			}
			share.TryGetValue(path, out Node node);
			bool parentIsFolder = share.TryGetValue(parent, out Node p) && p._data == null;

			if (req.HttpMethod == "PUT" && comp == "range") {
				if (node == null || node._data == null) {
					fail(res, 404, "ResourceNotFound");
					return;
				}
				Match m = range(req);
				int from = int.Parse(m.Groups[1].Value), to = int.Parse(m.Groups[2].Value);
				if (to >= node._data.Length) {
					fail(res, 416, "InvalidRange");
					return;
				}
				MemoryStream body = new MemoryStream();
				req.InputStream.CopyTo(body);
				Array.Copy(body.ToArray(), 0, node._data, from, Math.Min(body.Length, to - from + 1));
				node._modified = DateTime.UtcNow;
				node._etag = ++_etags;
				ok(res, 201, node);
			} else if (req.HttpMethod == "PUT") {
				if (!parentIsFolder) {
					fail(res, 404, "ParentNotFound");
				} else if (restype == "directory" && node != null) {
					fail(res, 409, "ResourceAlreadyExists");
				} else if (restype != "directory" && node != null && node._data == null) {
					fail(res, 409, "ResourceTypeMismatch");
				} else {
					share[path] = node = new Node();
					if (restype != "directory") {
						node._data = new byte[long.Parse(req.Headers["x-ms-content-length"])];
					}
					ok(res, 201, node);
				}
			} else if (node == null || (restype == "directory") != (node._data == null)) {
				fail(res, 404, parentIsFolder || path == "" ? "ResourceNotFound" : "ParentNotFound");
			} else if (comp == "list") {
				list(res, share, path);
			} else if (restype == "directory") {
				ok(res, 200, node);
			} else {
				download(req, res, node);
			}
		}

		private void list(HttpListenerResponse res, Dictionary<string, Node> share, string path) {
			string prefix = path == "" ? "" : path + "/";
			StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><EnumerationResults><Entries>");
			foreach (KeyValuePair<string, Node> kv in share.OrderBy(kv => kv.Key, StringComparer.Ordinal)) {
				if (kv.Key.Length > prefix.Length && kv.Key.StartsWith(prefix) && kv.Key.IndexOf('/', prefix.Length) < 0) {
					string name = SecurityElement.Escape(kv.Key.Substring(prefix.Length));
					xml.Append(kv.Value._data == null
						? "<Directory><Name>" + name + "</Name><Properties /></Directory>"
						: "<File><Name>" + name + "</Name><Properties><Content-Length>" + kv.Value._data.Length + "</Content-Length></Properties></File>");
				}
			}
			// This stub always ends with an empty NextMarker and lists every child in one answer,
			// whereas the Azure file service pages a listing at no more than 5000 entries at a
			// time and returns a marker for the next page.
			xml.Append("</Entries><NextMarker /></EnumerationResults>");
			byte[] body = Encoding.UTF8.GetBytes(xml.ToString());
			res.ContentType = "application/xml";
			res.StatusCode = 200;
			res.OutputStream.Write(body, 0, body.Length);
		}

		private void download(HttpListenerRequest req, HttpListenerResponse res, Node node) {
			long from = 0, to = node._data.Length - 1;
			Match m = range(req);
			if (m.Success) {
				from = long.Parse(m.Groups[1].Value);
				if (m.Groups[2].Value != "") {
					to = Math.Min(to, long.Parse(m.Groups[2].Value));
				}
				res.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + node._data.Length);
			}
			ok(res, m.Success ? 206 : 200, node);
			res.AddHeader("x-ms-type", "File");
			res.ContentType = "application/octet-stream";
			res.ContentLength64 = Math.Max(0, to - from + 1);
			if (req.HttpMethod != "HEAD" && to >= from) {
				res.OutputStream.Write(node._data, (int) from, (int) (to - from + 1));
			}
		}

		// The byte range that the package sends in x-ms-range (or Range): "bytes=FROM-TO", TO may be left out
		private static Match range(HttpListenerRequest req) {
			return Regex.Match(req.Headers["x-ms-range"] ?? req.Headers["Range"] ?? "", @"bytes=(\d+)-(\d*)");
		}

		private static void ok(HttpListenerResponse res, int status, Node node) {
			res.StatusCode = status;
			res.AddHeader("ETag", "\"0x" + node._etag.ToString("X") + "\"");
			res.AddHeader("Last-Modified", node._modified.ToString("r"));
			res.AddHeader("x-ms-request-id", Guid.NewGuid().ToString());
		}

		/// <summary>
		/// This stub sets only the status and the x-ms-error-code header, whereas the Azure file
		/// service also sends an XML body holding the error code and a message.
		/// </summary>
		private static void fail(HttpListenerResponse res, int status, string code) {
			res.StatusCode = status;
			res.AddHeader("x-ms-error-code", code);
		}
	}
}
