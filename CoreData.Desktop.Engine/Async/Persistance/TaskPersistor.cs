/*
 * Saves the task queue to one JSON file and loads it back. Persist serializes the tasks, including
 * non-public members and a "$type" tag on each concrete task, and overwrites the file. Load first
 * rejects the text if any "$type" names a type outside an allow-list. It then rebuilds each upload
 * task's content stream from the local recovery store and drops any upload task whose stream
 * cannot be rebuilt. A missing file gives an empty queue; write and deserialization failures are
 * logged, not thrown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Text;
using CoreData.Common.Config;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Contracts.Nodes;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using CoreData.Rest;

namespace CoreData.Desktop.Engine.Async.Persistance
{
	public class TaskPersistor : ITaskPersistor
	{
		private static ILog Log = LogManager.GetLogger("TaskPersistor");

		/// <summary>
		/// Types from these assemblies, plus core-library value types and string, are the only ones
		/// a "$type" tag may name.
		/// </summary>
		private static readonly System.Reflection.Assembly[] TaskAssemblies =
		{
			typeof(ICoreDataTask).Assembly,
			typeof(VirtualNode).Assembly,
			typeof(LocalContent).Assembly,
			typeof(IConfiguration).Assembly
		};

		private readonly ILocalRecoveryStore _localRecoveryStore;
		private readonly string _taskQueueFilename;

		public TaskPersistor (IConfiguration configuration, ILocalRecoveryStore localRecoveryStore)
		{
			_localRecoveryStore = localRecoveryStore;
			_taskQueueFilename = configuration.TaskQueueFilename;
		}

		public void Persist (IEnumerable<ICoreDataTask> taskList)
		{
			// Serialization runs outside the lock, so only the file write excludes other callers.
			// FileMode.Create truncates the old file, and a failed serialization yields "", so an
			// empty file is written.
			var json = Serialize(taskList.ToArray());
			var buf = Encoding.UTF8.GetBytes(json);

			lock (this)
			{
				try
				{
					using (var stream = new FileStream(_taskQueueFilename, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						stream.Write(buf, 0, buf.Length);
					}
				}
				catch (Exception te)
				{
					Log.Error("Unable to write task queue to file", te);
				}
			}
		}

		public string Serialize (IEnumerable<ICoreDataTask> taskList)
		{
			var settings = GetJsonSettings();
			try
			{
				return JsonConvert.SerializeObject(taskList, Formatting.Indented, settings);
			}
			catch (Exception ex)
			{
				Log.Error("Exception while serializing tasks to json", ex);
				return "";
			}
		}

		public IEnumerable<ICoreDataTask> Deserialize (string json)
		{
			var settings = GetJsonSettings();
			// Runs before deserializing, so no type named in the text is instantiated unless it
			// passes IsPersistableType. One rejected name fails the whole call.
			EnsureKnownTypeNames(json);
			return JsonConvert.DeserializeObject<IEnumerable<ICoreDataTask>>(json, settings);
		}

		private static void EnsureKnownTypeNames(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return;
			var root = JToken.Parse(json) as JContainer;
			if (root == null)
				return;
			// Every "$type" at any depth is checked, not just the top-level entries. A value that
			// is not a string, or does not resolve to a type, is rejected like a disallowed type.
			foreach (var property in root.DescendantsAndSelf().OfType<JProperty>().Where(p => p.Name == "$type"))
			{
				var typeName = (property.Value as JValue)?.Value as string;
				var type = typeName == null ? null : Type.GetType(typeName, false);
				if (type == null || !IsPersistableType(type))
					throw new JsonSerializationException($"Type '{property.Value}' is not expected in task queue");
			}
		}

		/// <summary>
		/// Example: a List`1 of String from the core library passes, because it is a generic from
		/// an allowed assembly with an allowed argument. StringBuilder fails, being a core-library
		/// reference type other than string. An array is judged by its element type.
		/// </summary>
		private static bool IsPersistableType(Type type)
		{
			if (type.IsArray)
				return IsPersistableType(type.GetElementType());
			if (type.IsGenericType)
				return (TaskAssemblies.Contains(type.Assembly) || type.Assembly == typeof(object).Assembly)
					&& type.GetGenericArguments().All(IsPersistableType);
			if (TaskAssemblies.Contains(type.Assembly))
				return true;
			return type.Assembly == typeof(object).Assembly && (type.IsValueType || type == typeof(string));
		}

		/// <summary>
		/// Only upload tasks change; other tasks pass through as they are. An upload task is
		/// dropped when its node has no local path, its file is gone, or the recovery store returns
		/// no stream. A kept one gets LocalContent over the recovered stream, used as its data
		/// stream, and its content is locked.
		/// </summary>
		private IEnumerable<ICoreDataTask> PostProcess(IEnumerable<ICoreDataTask> tasks)
		{
			var good = new List<ICoreDataTask>();
			foreach (var task in tasks)
			{
				if (task is UploadFileTask)
				{
					var t = task as UploadFileTask;
					if (string.IsNullOrEmpty(t.Node.LocalFilePath))
					{
						if (t.Node.hasContent())
							Log.ErrorFormat("Unexpected skipping of upload task: empty local file path of node {0} and no content", t.Node);
						else
							Log.WarnFormat("Skipping load of upload task: empty local file path of node {0}", t.Node);
						continue;
					}

					if (!Pri.LongPath.File.Exists(t.Node.LocalFilePath))
					{
						Log.Warn($"Skipping load of upload task: local file path not found. Node: {t.Node.Path}, file: {t.Node.LocalFilePath}");
						continue;
					}

					using (var recoveryStream = _localRecoveryStore.RecoverFile(t.Node.LocalFilePath))
					{
						if (recoveryStream == null)
						{
							Log.Warn($"Failed to obtain stream from recoverystore. Node: {t.Node.Path}, file: {t.Node.LocalFilePath}");
							continue;
						}

						t.Node.content = new LocalContent(recoveryStream, NodeCache.LOCAL_CONTENT_TIMEOUT, 0L);
						t.DataStream = t.Node.content.Stream;
					}

					Log.Debug("TaskPersistor for " + t.Node.Id + ": Locked = true");
					t.Node.content.Locked = true;
				}

				good.Add(task);
			}
			return good;
		}

		private static JsonSerializerSettings GetJsonSettings()
		{
			// Store any field the SerializableAttribute would.
			var contractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver();
			contractResolver.DefaultMembersSearchFlags |= System.Reflection.BindingFlags.NonPublic;

			// Auto writes "$type" only where the runtime type differs from the declared one, such
			// as each element declared as ICoreDataTask. Non-public default constructors, such as
			// DeleteFileTask's protected one, may be used when objects are rebuilt.
			var settings = new JsonSerializerSettings
			{
				ContractResolver = contractResolver,
				TypeNameHandling = TypeNameHandling.Auto,
				TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple,
				ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
			};
			settings.Converters.Add(new IsoDateTimeConverter());

			return settings;
		}

		public IEnumerable<ICoreDataTask> Load ()
		{
			if (!File.Exists(_taskQueueFilename))
			{
				return new List<ICoreDataTask>();
			}

			byte[] buf;

			using (var stream = new FileStream(_taskQueueFilename, FileMode.Open, FileAccess.Read))
			{
				buf = new byte[stream.Length];
				stream.Read(buf, 0, (int)stream.Length);
			}
			var json = Encoding.UTF8.GetString(buf);

			// Any failure in type checks, deserialization or post-processing discards the whole
			// saved queue and returns an empty list.
			try
			{
				return PostProcess(Deserialize(json));
			}
			catch (Exception te)
			{
				Log.Error("Unable to load tasks", te);
				return new List<ICoreDataTask>();
			}
		}
	}
}
