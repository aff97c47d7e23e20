// Stand-in for the platform's Allabex.Core (context, errors, versions, helpers, registrations): only the
// members that the service calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Allabex.Core.Logging;

namespace Allabex.Core
{
	public class ApplicationContext
	{
		public static ApplicationContext Current { get; set; }
	}

	public class WinServiceContext : ApplicationContext
	{
		public ProjectClass ProjectClass { get; set; }
		public string VersionFileName { get; set; }
	}

	public class ProjectClass
	{
	}

	public static class ApplicationState
	{
		public static bool IsRunning { get; set; }
	}

	public static class ErrorHelper
	{
		public static void LogError(string message, Exception exception = null)
		{
			Loggers.Main.Error(exception == null ? message : message + Environment.NewLine + exception.GetExceptionMessage());
		}

		/// <summary>
		/// Сообщения исключения и всех вложенных в него.
		/// </summary>
		public static string GetExceptionMessage(this Exception exception)
		{
			var messages = new List<string>();
			for (var current = exception; current != null; current = current.InnerException)
			{
				messages.Add(current.Message);
			}
			return string.Join(Environment.NewLine, messages);
		}
	}

	[Serializable]
	public class VersionData
	{
		public int Major { get; set; }
		public int Minor { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as VersionData;
			return other != null && other.Major == Major && other.Minor == Minor;
		}

		public override int GetHashCode()
		{
			return Major * 397 ^ Minor;
		}

		public static bool operator ==(VersionData left, VersionData right)
		{
			return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
		}

		public static bool operator !=(VersionData left, VersionData right)
		{
			return !(left == right);
		}
	}
}

namespace Allabex.Utils
{
	public static class Utils
	{
		private static int s_lastLink = new Random().Next(1, 1 << 30);

		/// <summary>
		/// Новое положительное 31-битное число при каждом вызове.
		/// </summary>
		public static int GetULink31()
		{
			return Interlocked.Increment(ref s_lastLink) & int.MaxValue;
		}
	}
}

namespace Allabex.Core.Utils
{
	public enum PartCombineStrategy
	{
		TrimSeparators
	}

	public static class PathHelper
	{
		public static void CreateDirectory(string path)
		{
			Directory.CreateDirectory(path);
		}

		public static string Combine(PartCombineStrategy strategy, params string[] parts)
		{
			var path = string.Empty;
			foreach (var part in parts)
			{
				path = path.Length == 0 ? part.TrimEnd('\\', '/') : path + Path.DirectorySeparatorChar + part.Trim('\\', '/');
			}
			return path;
		}

		public static void DeleteFile(string path)
		{
			if (File.Exists(path)) File.Delete(path);
		}
	}
}

namespace Allabex.Core.Serialization
{
	public static class Serializer
	{
		public static void SerializeToFile(object value, string path)
		{
			using (var stream = File.Create(path))
			{
				new BinaryFormatter().Serialize(stream, value);
			}
		}

		public static T DeserializeFromFile<T>(string path)
		{
			using (var stream = File.OpenRead(path))
			{
				return (T)new BinaryFormatter().Deserialize(stream);
			}
		}
	}
}

namespace Allabex.Core.Collections
{
	/// <summary>
	/// Потокобезопасный список.
	/// </summary>
	public class SynchronizedList<T>
	{
		private readonly List<T> m_items = new List<T>();

		public int Count
		{
			get { lock (m_items) return m_items.Count; }
		}

		public void Add(T item)
		{
			lock (m_items) m_items.Add(item);
		}

		public void Remove(T item)
		{
			lock (m_items) m_items.Remove(item);
		}

		public T[] ToArray()
		{
			lock (m_items) return m_items.ToArray();
		}
	}
}

namespace Allabex.Core.Multithreading
{
	/// <summary>
	/// Runs an action in the background.
	/// </summary>
	public class BackgroundHandler
	{
		public virtual void Run(Action action)
		{
			new Thread(() => action()) { IsBackground = true }.Start();
		}
	}

	public static class MTManager
	{
		public static BackgroundHandler Handler { get; private set; }

		public static void RegisterBGHandler<T>() where T : BackgroundHandler, new()
		{
			Handler = new T();
		}
	}
}

namespace Allabex.Core.DomainControllers.Abstract.Presenters
{
	public static class PresenterProvider
	{
		public static Func<object, object> PresenterExtender { get; private set; }

		public static void RegisterPresenterExtender(Func<object, object> presenterExtender)
		{
			PresenterExtender = presenterExtender;
		}
	}

	public class WinPresenterExtender
	{
		public WinPresenterExtender(object presenter)
		{
			Presenter = presenter;
		}

		public object Presenter { get; private set; }
	}
}

namespace Allabex.Core.DomainModels.Abstract
{
	public interface ISimpleModel
	{
	}

	public static class SimpleModelProvider
	{
		public static Func<Type, ISimpleModel> ModelFactory { get; private set; }

		public static void RegisterModelFactory(Func<Type, ISimpleModel> modelFactory)
		{
			ModelFactory = modelFactory;
		}
	}
}
