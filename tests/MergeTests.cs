/*
 * Tests MDMWork.merge on in-memory byte streams built from numbered lines of text, so that each
 * line is unique. The cases are merging a stream with itself, an insertion in either source, a
 * change in both sources between a common head and tail, and tails with nothing in common, which
 * must throw.
 */
using System;
using System.IO;
using System.Text;
using MuD;
using Xunit;

namespace MuD.Tests {
	public class MergeTests {

		private static byte[] merge(byte[] src0, byte[] src1) {
			MemoryStream dest = new MemoryStream();
			MDMWork.merge(new MemoryStream(src0), new MemoryStream(src1), dest);
			return dest.ToArray();
		}

		private static string merge(string src0, string src1) {
			return Encoding.ASCII.GetString(merge(Encoding.ASCII.GetBytes(src0), Encoding.ASCII.GetBytes(src1)));
		}

		private static string text(int lines, string tag) {
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < lines; i++) {
				sb.Append(tag + " line " + i + " of the text\n");
			}
			return sb.ToString();
		}

		[Fact]
		public void identicalStreamsLongerThanTheBufferComeBackTheSame() {
			byte[] data = Encoding.ASCII.GetBytes(text(2000, "same"));
			// 2000 lines of 24 to 27 bytes come to over 40000 bytes, which makes the input longer
			// than the buffer named in the test.
			Assert.True(data.Length > 40000);
			Assert.Equal(data, merge(data, data));
		}

		[Fact]
		public void anInsertionIsKeptWhicheverSourceHoldsIt() {
			string head = text(20, "head"), tail = text(20, "tail");
			string original = head + tail;
			string longer = head + "an inserted line that only one of the streams holds\n" + tail;
			Assert.Equal(longer, merge(longer, original));
			Assert.Equal(longer, merge(original, longer));
		}

		[Fact]
		public void aChangeInBothGivesTheCommonTextOnceAndBothChanges() {
			string head = text(20, "head"), tail = text(20, "tail");
			// Where the sources differ, source 0's part is written first, then source 1's part,
			// then the common tail once.
			Assert.Equal(head + "AAAA" + "BBBBBB" + tail, merge(head + "AAAA" + tail, head + "BBBBBB" + tail));
		}

		[Fact]
		public void differentTailsFail() {
			string head = text(20, "head");
			// 300 bytes of x against 300 bytes of y leave nothing in common after the head, so
			// merge throws from findCommon.
			Exception e = Assert.Throws<Exception>(() => merge(head + new string('x', 300), head + new string('y', 300)));
			Assert.StartsWith("findCommon fail", e.Message);
		}
	}
}
