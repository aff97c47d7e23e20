// Stand-in for the platform's logging: hands on to NLog (console and logs/service.log under the base directory).
using System;
using System.IO;
using NLog.Config;
using NLog.Targets;

namespace Allabex.Core.Logging
{
	public enum LogLevel
	{
		Trace,
		Debug,
		Info,
		Warn,
		Error,
		Fatal
	}

	public interface ILogger
	{
		void Init(LogLevel minLevel);
		void Info(string message);
		void Error(string message);
	}

	public static class Loggers
	{
		public static ILogger Main { get; private set; }

		public static void CreateDefaultLogger<TManager>(LogLevel minLevel) where TManager : ILogger, new()
		{
			var logger = new TManager();
			logger.Init(minLevel);
			Main = logger;
		}
	}
}

namespace Allabex.Core.Logging.NLogLogging
{
	public class NLogManager : ILogger
	{
		private NLog.Logger m_logger;

		public void Init(LogLevel minLevel)
		{
			var config = new LoggingConfiguration();
			var level = NLog.LogLevel.FromOrdinal((int)minLevel);
			config.AddRule(level, NLog.LogLevel.Fatal, new ConsoleTarget("console"));
			config.AddRule(level, NLog.LogLevel.Fatal, new FileTarget("file") { FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "service.log") });
			NLog.LogManager.Configuration = config;
			m_logger = NLog.LogManager.GetLogger("Main");
		}

		public void Info(string message)
		{
			m_logger.Info(message);
		}

		public void Error(string message)
		{
			m_logger.Error(message);
		}
	}
}
