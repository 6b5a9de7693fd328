using System;
using System.IO;

namespace MuD {
	/// <summary>
	/// Merges two streams into one: the parts they share once, the parts that differ from both.
	/// </summary>
	public class MDMWork {

		public const int HEDLEN = 10;  // length of a gzip member header

		public static readonly byte[] GZHEAD = { 0x1F, 0x8B, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x03 };

		public static void merge(Stream src0, Stream src1, Stream dest, StreamWriter log = null) {
			StremSlide fs0 = new StremSlide(src0, "0");
			StremSlide fs1 = new StremSlide(src1, "1");
			fs0.setLogger(log);
			fs1.setLogger(log);

			StremSlide.findCommon(fs0, fs1);
			while (!fs0.done() || !fs1.done()) {
				fs0.outputPre(dest);
				fs1.outputPre(dest);
				StremSlide.outputCommon(dest, fs0, fs1);
			}
		}
	}
}
