using System;
using System.IO;
using Azure;
using Azure.Storage.Files.Shares;

namespace MuD {
	/// <summary>
	/// A stream over one file of a share: reads the file from its start, or collects what is
	/// written and stores it in the file on Close.
	/// </summary>
	public class AzureStream : Stream {

		private const int RANGE = 4 * 1024 * 1024;  // the service takes at most 4 MiB in one range

		private ShareFileClient _file;

		private bool _write;

		private Stream _content;  // the download when reading, what is written so far when writing

		public AzureStream(ShareFileClient file, bool write) {
			_file = file;
			_write = write;
			_content = write ? new MemoryStream() : file.Download().Value.Content;
		}

		public override bool CanRead => !_write;

		public override bool CanSeek => false;

		public override bool CanWrite => _write;

		public override long Length => throw new NotSupportedException();

		public override long Position {
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count) {
			return _content.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count) {
			_content.Write(buffer, offset, count);
		}

		public override void Flush() {
		}

		public override long Seek(long offset, SeekOrigin origin) {
			throw new NotSupportedException();
		}

		public override void SetLength(long value) {
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && _content != null) {
				if (_write) {
					// A share file must be created at its full size before a range can be uploaded
					// into it.
					_file.Create(_content.Length);
					for (long at = 0; at < _content.Length; at += RANGE) {
						long len = Math.Min(RANGE, _content.Length - at);
						_file.UploadRange(new HttpRange(at, len), new MemoryStream(((MemoryStream) _content).GetBuffer(), (int) at, (int) len));
					}
				}
				_content.Dispose();
				_content = null;
			}
			base.Dispose(disposing);
		}
	}
}
