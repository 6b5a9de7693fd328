using System;

namespace MuD {
	/// <summary>
	/// One listed file or folder.
	/// </summary>
	public class FordInfo {

		public string _name;

		public long _length;

		public DateTime _modified;

		public FordInfo(string name, long length, DateTime modified) {
			_name = name;
			_length = length;
			_modified = modified;
		}
	}
}
