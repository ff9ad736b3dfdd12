using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreData.Rest.Contracts.Nodes
{
	/// <summary>
	/// Keeps track of the contents held in memory and frees those no longer needed. Sizes are in
	/// bytes; zero means no limit.
	/// </summary>
	public static class MemoryManager
	{
		/// <summary>
		/// Memory all contents together may use.
		/// </summary>
		public static long MAX_SIZE;
		/// <summary>
		/// Largest content kept in memory once nobody uses it.
		/// </summary>
		public static long MAX_FILE_SIZE;

		private static readonly List<WeakReference<LocalContent>> Contents = new List<WeakReference<LocalContent>>();
		private static long _spaceFreed;

		internal static void Add(LocalContent content)
		{
			lock (Contents)
			{
				Contents.Add(new WeakReference<LocalContent>(content));
			}
		}

		internal static void Release(LocalContent content, long size)
		{
			lock (Contents)
			{
				Contents.RemoveAll(r => !r.TryGetTarget(out var c) || c == content);
				_spaceFreed += size;
			}
		}

		private static List<LocalContent> Alive()
		{
			lock (Contents)
			{
				Contents.RemoveAll(r => !r.TryGetTarget(out _));
				return Contents.Select(r => r.TryGetTarget(out var c) ? c : null).Where(c => c != null && !c.IsEmpty).ToList();
			}
		}

		/// <summary>
		/// True when the contents and the given extra size exceed MAX_SIZE.
		/// </summary>
		public static bool IsFull(long size)
		{
			return MAX_SIZE > 0 && Alive().Sum(c => c.GetSize()) + size > MAX_SIZE;
		}

		/// <summary>
		/// Clears the contents of server documents that are not locked and not waiting for upload
		/// when they have expired, when isInUse says their node is gone, or when they exceed
		/// MAX_FILE_SIZE; then, while memory is over MAX_SIZE, the oldest of the rest.
		/// </summary>
		public static void FreeUnusedContents(Func<LocalContent, bool> isInUse)
		{
			var freeable = Alive().Where(c => c.Node != null && !c.Locked && !c.Node.LocalStorage && !c.Node.Uncommitted && !c.Node.WritePending).ToList();
			foreach (var content in freeable.ToList())
			{
				if (!content.IsValid || (MAX_FILE_SIZE > 0 && content.GetSize() > MAX_FILE_SIZE) || !isInUse(content))
				{
					Free(content);
					freeable.Remove(content);
				}
			}

			foreach (var content in freeable.OrderBy(c => c.Id))
			{
				if (!IsFull(0))
				{
					break;
				}
				Free(content);
			}
		}

		private static void Free(LocalContent content)
		{
			if (content.Node.content == content)
			{
				content.Node.ClearContentGraceful();
			}
			else
			{
				content.Clear();
			}
		}

		public static long GetSpaceFreed()
		{
			lock (Contents)
			{
				return _spaceFreed;
			}
		}

		public static void ResetSpaceFreedCounter()
		{
			lock (Contents)
			{
				_spaceFreed = 0;
			}
		}
	}
}
