/*
 * Exposes an Azure file share path as a StorageConnector. The constructor records the connection
 * string, share name and slash-normalised path, then opens the share. initPutStream and
 * initGetStream build a directory client for the path's parent folders and wrap the final
 * segment's file client in an AzureStream. list() reads the parent folder of the path through the
 * shared _dir field. Failures in the constructor and list() are stored in _error rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;

namespace MuD {
	public class StorageConnectorMicrosoft : StorageConnector {

		/// <summary>
		/// Passed unchanged to ShareClient in getShare.
		/// </summary>
		private string _connectionString;  // e.g.  <DefaultEndpointsProtocol=https;AccountName=<account>;AccountKey=<key>;EndpointSuffix=core.windows.net>

		private string _shareName;  // e.g. mud

		private string _path;   // e.g.  path/to/whatever
		
		private string _lastpart;   // e.g.  whatever

		private ShareClient _share = null;

		/// <summary>
		/// Shared between getDirectoryClient, ensureDirectoryClientAsync, list() and the Test
		/// helpers; each call overwrites it.
		/// </summary>
		private ShareDirectoryClient _dir = null;  // where _path is what we're going to Get or Put

		///////////////////////////////////////////////////////////////////////////////
		///////////////////// Ctor and Clean and overrides ////////////////////////////
		///////////////////////////////////////////////////////////////////////////////

		public StorageConnectorMicrosoft(string storid, int storix, string[] args) : base(storid, storix) {
			// A short args array lands here, leaving later fields null, so valid() reports false.
			try {
				_connectionString = args[0];
				_shareName = args[1];
				// Backslashes become '/', because the directory helpers split only on '/'.
				_path = args[2].Replace('\\', '/');
				_lastpart = lastpart(_path);
			} catch (Exception) {
				this._error = "not enough ctor args";
			}

			// Runs even after an args failure; its exception then overwrites the args message in
			// _error.
			try {
				getShare();
			} catch (Exception e) {
				this._error = "getShare threw " + e;
			}
		}

		public override string getType() {
			return "Microsoft";
		}

		public override bool valid() {
			return !String.IsNullOrEmpty(_path);
		}
		
		protected override Stream initPutStream() {
			try {
				getShare();  // ShareClient _share
				// For a path with no '/' this returns null, so the next line throws and the caller
				// sees the open failure below.
				ShareDirectoryClient dir = ensureDirectoryClient(_path);  // won't throw!
				ShareFileClient       file = dir.GetFileClient(lastpart(_path));  // where _path is a file we startWrite()
				_putStream = new AzureStream(file, true);   // _putStream
			} catch (Exception) {
				throw new Exception(_path + ": open (write) fail");
			}
			return _putStream;
		}
		
		/// <summary>
		/// Unlike the put path, getShare is not called here, so it relies on the constructor having
		/// opened the share; parent folders are still created if missing.
		/// </summary>
		protected override Stream initGetStream() {
			try {
				ShareDirectoryClient dir = ensureDirectoryClient(_path);  // won't throw!
				ShareFileClient       file = dir.GetFileClient(lastpart(_path));  // where _path is a file we read
				_getStream = new AzureStream(file, false);   // _getStream
			} catch (Exception) {
				throw new Exception(_path + ": open (read) fail");
			}
			return _getStream;
		}

		public override FordInfo[] list() {
			List<FordInfo> dirs = new List<FordInfo>(10);
			List<FordInfo> fils = new List<FordInfo>(10);
			// Each item costs an extra GetProperties request to fetch LastModified.
			try {
				getDirectoryClient();
				foreach (ShareFileItem item in _dir.GetFilesAndDirectories()) {
					if (item.IsDirectory) {
						ShareDirectoryClient subd = _dir.GetSubdirectoryClient(item.Name);
						ShareDirectoryProperties props = subd.GetProperties();
						// Folders get a trailing '/' and length -1 so callers can tell them from
						// files.
						dirs.Add(new FordInfo(item.Name + "/", -1, props.LastModified.DateTime));
					} else {
						ShareFileClient file = _dir.GetFileClient(item.Name);
						ShareFileProperties props = file.GetProperties();
						// A null or non-positive FileSize is reported as 0.
						long             length = (item.FileSize != null && item.FileSize > 0L) ? (long) item.FileSize : 0L;
						fils.Add(new FordInfo(item.Name, length, props.LastModified.DateTime));
					}
				}

				// Files are appended after all folders, so folders always come first.
				foreach (FordInfo fi in fils) {
					dirs.Add(fi);
				}
			} catch (Exception e) {
				// Items gathered before the failure are still returned.
				_error = "list() threw " + e.Message;
			}
			
			return dirs.ToArray();
		}

		///////////////////////////////////////////////////////////////////////////////
		//////////////////  Private helpers////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////////////////

		private async Task ensureDirectoryClientAsync(string path) {
			// Reports its result only through _dir, which stays null when the path has no '/' or a
			// call fails.
			_dir = null;
			try {
				int i = 0;
				// For "a/b/c" this creates "a" and then "a/b"; the text after the last '/' is
				// treated as the file name and not created.
				while (i >= 0 && i < path.Length) {
					i = path.IndexOf('/', i);
					if (i >= 0) {
						_dir = _share.GetDirectoryClient(path.Substring(0, i++));
						await _dir.CreateIfNotExistsAsync();
					}
				}
			} catch (Exception e) {
				Console.Error.WriteLine("ensureDirectoryClient threw " + e);
				_dir = null;
			}
		}

		private void TestUpload(string localDirFile) {
			string justFil = lastpart(localDirFile);
			try {
				ShareDirectoryClient dir = ensureDirectoryClient(_path);
				ShareFileClient       file = dir.GetFileClient(justFil);
				using (FileStream stream = File.OpenRead(localDirFile)) {
					file.Create(stream.Length);
					file.UploadRange(new HttpRange(0, stream.Length), stream);
				}
			} catch (Exception e) {
				Console.Error.WriteLine("threw " + e);
			}
		}

		/// <summary>
		/// Declared async void, so callers cannot await it; errors are only logged.
		/// </summary>
		private async void TestUploadAsync(string localDirFile) {
			string justFil = lastpart(localDirFile);
			try {
				await ensureDirectoryClientAsync(_path);
				Console.Error.WriteLine("Test:  ensured directory");
				ShareFileClient file = _dir.GetFileClient(justFil);
				using (FileStream stream = File.OpenRead(localDirFile)) {
					await file.CreateAsync(stream.Length);
					Console.Error.WriteLine("Test:  created remote");
					await file.UploadRangeAsync(new HttpRange(0, stream.Length), stream);
				}
			} catch (Exception e) {
				Console.Error.WriteLine("threw " + e);
			}
		}

		private void TestDnload(string localDirFile) {
			string justFil = lastpart(localDirFile);
			try {
				// Uses the existing parent folder without creating it.
				getDirectoryClient();
				ShareFileClient file = _dir.GetFileClient(justFil);

				ShareFileDownloadInfo download = file.Download();
				using (FileStream stream = File.Create(localDirFile)) {
					download.Content.CopyTo(stream);
				}
			} catch (Exception e) {
				Console.WriteLine("threw " + e);				
			}
		}		
		
		/// <summary>
		/// Lazy: the share is created only on the first call, and later calls reuse _share.
		/// </summary>
		private void getShare() {
			if (_share == null) {
				_share = new ShareClient(_connectionString, _shareName);
				_share.CreateIfNotExists();
			}
		}

		/// <summary>
		/// Points _dir at the parent folder of _path; with no '/' in _path, LastIndexOf gives -1
		/// and Substring throws.
		/// </summary>
		private void getDirectoryClient() {
			int i = _path.LastIndexOf('/');
			_dir = _share.GetDirectoryClient(_path.Substring(0, i));
		}

		/// <summary>
		/// Same walk as ensureDirectoryClientAsync, but returns the deepest folder client instead
		/// of setting _dir.
		/// </summary>
		private ShareDirectoryClient ensureDirectoryClient(string path) {
			ShareDirectoryClient ret = null;
			
			try {
				int i = 0;
				while (i >= 0 && i < path.Length) {
					i = path.IndexOf('/', i);
					if (i >= 0) {
						ret = _share.GetDirectoryClient(path.Substring(0, i++));
						ret.CreateIfNotExists();
					}
				}
				return ret;
			} catch (Exception e) {
				Console.Error.WriteLine("ensureDirectoryClient threw " + e);
				return null;
			}
		}
	}
}
