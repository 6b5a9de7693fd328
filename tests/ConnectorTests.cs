/*
 * Tests StorageConnectorMicrosoft against a FileService that is started on a free loopback port
 * the first time the connection string is used. Each test builds connectors from that string with
 * a share and a path, writes through startWrite and reads through startRead. Each test uses its
 * own share name, and the service keeps files by share, so the tests do not see each other's
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AzureFileStub;
using MuD;
using Xunit;

namespace MuD.Tests {
	public class ConnectorTests {

		/// <summary>
		/// Binding port 0 lets the system pick a free port, which is read and released before
		/// FileService listens on it; Lazy makes every test reuse this one service.
		/// </summary>
		private static readonly Lazy<string> _connectionString = new Lazy<string>(() => {
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint) free.LocalEndpoint).Port;
			free.Stop();
			FileService.start(port);
			return "DefaultEndpointsProtocol=http;AccountName=acct;AccountKey=" + Convert.ToBase64String(new byte[32]) + ";FileEndpoint=http://127.0.0.1:" + port + "/acct";
		});

		private static StorageConnectorMicrosoft connector(string share, string path) {
			return new StorageConnectorMicrosoft("test", 0, new[] { _connectionString.Value, share, path });
		}

		private static void write(string share, string path, string text) {
			using (Stream s = connector(share, path).startWrite()) {
				byte[] b = Encoding.UTF8.GetBytes(text);
				s.Write(b, 0, b.Length);
			}
		}

		private static string read(string share, string path) {
			using (StreamReader r = new StreamReader(connector(share, path).startRead())) {
				return r.ReadToEnd();
			}
		}

		[Fact]
		public void writeThenRead() {
			write("rw", "docs/2026/a.txt", "first text of a");
			write("rw", "docs/b.txt", "text of b");
			Assert.Equal("first text of a", read("rw", "docs/2026/a.txt"));
			Assert.Equal("text of b", read("rw", "docs/b.txt"));
			// A shorter text written over an existing file must replace the file wholly and leave
			// none of the longer text behind.
			write("rw", "docs/2026/a.txt", "short");
			Assert.Equal("short", read("rw", "docs/2026/a.txt"));
		}

		[Fact]
		public void listsTheFolderFoldersFirst() {
			write("ls", "docs/2026/a.txt", "a");
			write("ls", "docs/b.txt", "text of b");
			// The path names a file that was never written; the listing is of its folder, docs.
			// Folders come first with a trailing slash and length -1, and b.txt has its 9 bytes.
			StorageConnectorMicrosoft c = connector("ls", "docs/x");
			FordInfo[] list = c.list();
			Assert.Null(c._error);
			Assert.Equal(new[] { "2026/", "b.txt" }, list.Select(f => f._name));
			Assert.Equal(new[] { -1L, 9L }, list.Select(f => f._length));
			Assert.True(list[1]._modified > DateTime.UtcNow.AddMinutes(-5));
		}

		[Fact]
		public void errorPaths() {
			StorageConnectorMicrosoft noArgs = new StorageConnectorMicrosoft("test", 0, new string[0]);
			Assert.NotNull(noArgs._error);
			Assert.False(noArgs.valid());

			// Failures to open are thrown as an Exception whose message names the path and whether
			// it was a read or a write, rather than stored in _error.
			Assert.Equal("a.txt: open (write) fail", Assert.Throws<Exception>(() => connector("err", "a.txt").startWrite()).Message);
			Assert.Equal("docs/none.txt: open (read) fail", Assert.Throws<Exception>(() => connector("err", "docs/none.txt").startRead()).Message);

			// list() reports its failure in _error instead of throwing, and gives an empty array.
			StorageConnectorMicrosoft flat = connector("err", "a.txt");
			Assert.Empty(flat.list());
			Assert.StartsWith("list() threw", flat._error);
		}
	}
}
