using System;
using System.IO;
using System.Threading;

namespace CoreData.Rest.Contracts.Nodes
{
	/// <summary>
	/// The bytes of a node kept in memory. Content made with a timeout (in seconds) stays valid
	/// until then, and Update moves that time; content made without one stays valid until cleared.
	/// Locked content is in use and must not be cleared.
	/// </summary>
	public class LocalContent
	{
		private static long _lastId;

		private MemoryStream _stream;
		private DateTime _validUntil;

		public LocalContent() : this(0L)
		{
		}

		public LocalContent(long allocSize) : this(null, 0, allocSize)
		{
		}

		public LocalContent(Stream stream, int timeout) : this(stream, timeout, 0L)
		{
		}

		/// <summary>
		/// The whole given stream is copied; with null the content starts empty.
		/// </summary>
		public LocalContent(Stream stream, int timeout, long allocSize)
		{
			Id = Interlocked.Increment(ref _lastId);
			Set(stream, timeout, allocSize);
			MemoryManager.Add(this);
		}

		public long Id { get; }

		/// <summary>
		/// The node that holds this content.
		/// </summary>
		public VirtualNode Node { get; internal set; }

		public bool Locked { get; set; }

		/// <summary>
		/// The shared stream; null once the content is cleared.
		/// </summary>
		public Stream Stream => _stream;

		public bool IsEmpty => _stream == null;

		public bool IsValid => _stream != null && DateTime.Now < _validUntil;

		public void Set(Stream stream, int timeout, long allocSize)
		{
			Update(timeout > 0 ? DateTime.Now.AddSeconds(timeout) : DateTime.MaxValue);
			if (stream != null && ReferenceEquals(stream, _stream))
			{
				return;
			}

			var copy = allocSize > 0 && allocSize < int.MaxValue ? new MemoryStream((int)allocSize) : new MemoryStream();
			if (stream != null)
			{
				if (stream.CanSeek)
				{
					stream.Position = 0;
				}
				stream.CopyTo(copy);
			}
			copy.Position = 0;
			_stream = copy;
		}

		public void Update(DateTime validUntil)
		{
			_validUntil = validUntil;
		}

		public void SetLength(long length)
		{
			_stream?.SetLength(length);
		}

		public long GetSize()
		{
			return _stream?.Length ?? 0;
		}

		/// <summary>
		/// A separate read-only stream over the bytes as they are now.
		/// </summary>
		public Stream GetExclusiveStream()
		{
			var stream = _stream;
			return stream == null ? null : new MemoryStream(stream.ToArray(), false);
		}

		/// <summary>
		/// New unlocked content with a copy of the bytes and the same validity.
		/// </summary>
		public LocalContent Copy()
		{
			var copy = new LocalContent(GetExclusiveStream(), 0, GetSize());
			copy.Update(_validUntil);
			return copy;
		}

		/// <summary>
		/// Releases the bytes; holders of the old stream keep their own reference.
		/// </summary>
		public void Clear()
		{
			MemoryManager.Release(this, GetSize());
			_stream = null;
		}
	}
}
