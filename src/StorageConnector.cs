using System;
using System.IO;

namespace MuD {
	/// <summary>
	/// Base of the storage connectors: one stored file or folder named by its path.
	/// </summary>
	public abstract class StorageConnector {

		public string _storid;

		public int _storix;

		public string _error = null;  // null until something fails

		protected Stream _putStream, _getStream;

		public StorageConnector(string storid, int storix) {
			_storid = storid;
			_storix = storix;
		}

		public abstract string getType();

		public abstract bool valid();

		public abstract FordInfo[] list();

		protected abstract Stream initPutStream();

		protected abstract Stream initGetStream();

		/// <summary>
		/// The stream to write the file into; the caller closes it.
		/// </summary>
		public Stream startWrite() {
			return initPutStream();
		}

		/// <summary>
		/// The stream to read the file from; the caller closes it.
		/// </summary>
		public Stream startRead() {
			return initGetStream();
		}

		protected static string lastpart(string path) {
			return path.Substring(path.LastIndexOf('/') + 1);
		}
	}
}
