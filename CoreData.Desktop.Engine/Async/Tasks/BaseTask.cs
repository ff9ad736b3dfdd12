/*
 * Common base for queued tasks; each one starts with NotStarted progress. With opt-in JSON only
 * JsonProperty members are saved, so Runs is not. Equality is by value over Progress, Runs and the
 * flags, and derived tasks such as DeleteFileTask add their own fields.
 */
using System;
using Newtonsoft.Json;
using log4net;

namespace CoreData.Desktop.Engine.Async.Tasks
{
	[Serializable]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public abstract class BaseTask : ICoreDataTask
	{
		protected static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		protected BaseTask ()
		{
			Progress = new TaskProgress { Status = TaskStatus.NotStarted };
		}

		[JsonProperty]
		public TaskProgress Progress { get; internal set; }
		public int Runs { get; set; }
		public virtual bool ReconnectOnTimeout => true;
		public virtual bool Persistent => true;
		public virtual bool IsValidToPersist => true;
		public virtual bool VisibleInGUI => true;

		public override bool Equals(object obj)
		{
			var task = obj as BaseTask;
			if (task == null) return false;
			return Progress.Equals(task.Progress) && Runs == task.Runs && Persistent == task.Persistent && VisibleInGUI == task.VisibleInGUI;
		}

		public override int GetHashCode()
		{
			var hash = 1;
			if (Progress != null)
				hash ^= Progress.GetHashCode();
			hash ^= Runs ^ Persistent.GetHashCode() ^ VisibleInGUI.GetHashCode();
			return hash;
		}
	}
}
