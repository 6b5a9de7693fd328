using System;
using System.IO;
using MuD;

namespace MuD.Example {
	/// <summary>
	/// Merges two local files into one remote file, reads it back and lists its folder:
	/// Example "connection string" share remote/path file0 file1
	/// </summary>
	public class Example {

		public static int Main(string[] args) {
			StorageConnectorMicrosoft storage = new StorageConnectorMicrosoft("example", 0, args);
			if (!storage.valid() || storage._error != null) {
				Console.WriteLine(storage._error ?? "not valid: no remote path");
				return 1;
			}

			using (FileStream src0 = File.OpenRead(args[3]), src1 = File.OpenRead(args[4])) {
				Stream dest = storage.startWrite();
				MDMWork.merge(src0, src1, dest);
				dest.Close();
			}

			using (StreamReader merged = new StreamReader(storage.startRead())) {
				Console.Write(merged.ReadToEnd());
			}

			foreach (FordInfo f in storage.list()) {
				Console.WriteLine(f._name + "\t" + f._length + "\t" + f._modified.ToString("u"));
			}
			if (storage._error != null) {
				Console.WriteLine(storage._error);
			}
			return 0;
		}
	}
}
