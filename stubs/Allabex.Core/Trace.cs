// Stand-in for the platform's SQL trace: collects the statements that the data accesses run on the traced
// data source (same server, database and client application) and saves them packed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Allabex.Core.ChipsAbstract.Archiver;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainModels.Storage;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.OutcomeIdentifiers.SqlAdmin;
using Allabex.Core.Identifiers;
using Allabex.Core.Utils;

namespace Allabex.Core.Identifiers
{
	[Serializable]
	public abstract class OutcomeIdentifier
	{
	}
}

namespace Allabex.Core.DomainObjects.OutcomeIdentifiers.SqlAdmin
{
	[Serializable]
	public class SqlTraceIdentifier : OutcomeIdentifier
	{
		public bool IsRemote { get; set; }
		public DataSourceType DataSourceType { get; set; }
		public string ClientAppId { get; set; }
		public string ServerName { get; set; }
		public string DatabaseName { get; set; }
		public string UserName { get; set; }
	}
}

namespace Allabex.Core.DomainObjects
{
	[Serializable]
	public class SniffedQueryResult
	{
		public DateTime Time { get; set; }
		public string Query { get; set; }
	}
}

namespace Allabex.Core.DomainModels.Storage
{
	public class DataSource
	{
		public int Id { get; set; }
		public ConnectionSettings Connection { get; set; }
	}
}

namespace Allabex.Core.DomainModels.Abstract
{
	public class ModelKey
	{
		public DataSource DataSource { get; private set; }
		public Type ModelType { get; private set; }
		public string Name { get; private set; }
		public Type OutcomeType { get; private set; }
		public OutcomeIdentifier Identifier { get; private set; }

		public static ModelKey Create(DataSource dataSource, Type modelType, string name, Type outcomeType, OutcomeIdentifier identifier)
		{
			return new ModelKey { DataSource = dataSource, ModelType = modelType, Name = name, OutcomeType = outcomeType, Identifier = identifier };
		}
	}
}

namespace Allabex.Core.DomainModels.SQLAdmin
{
	public class SqlTraceModel : ISimpleModel
	{
		private readonly IArchiver m_archiver;
		private readonly List<SniffedQueryResult> m_sniffed = new List<SniffedQueryResult>();

		public SqlTraceModel(IArchiver archiver)
		{
			m_archiver = archiver;
		}

		public ModelKey Key { get; set; }
		public SqlTraceIdentifier OutcomeIdentifier { get; set; }
		public Dictionary<int, SniffedQueryResult> QueryResults { get; set; }

		public void StartTrace()
		{
			if (!DataProvider.IsServer(OutcomeIdentifier.DataSourceType)) throw new NotSupportedException("Трассировка не поддерживается для источника данных " + OutcomeIdentifier.DataSourceType);
			DbAccess.Executed += OnExecuted;
		}

		private void OnExecuted(ConnectionSettings settings, string sql)
		{
			if (settings.DataSourceType != OutcomeIdentifier.DataSourceType || settings.Server != OutcomeIdentifier.ServerName ||
				settings.DataBase != OutcomeIdentifier.DatabaseName || settings.ClientAppId != OutcomeIdentifier.ClientAppId) return;
			lock (m_sniffed) m_sniffed.Add(new SniffedQueryResult { Time = DateTime.Now, Query = sql });
		}

		/// <summary>
		/// Moves the statements traced since the last update into QueryResults.
		/// </summary>
		public void UpdateTrace()
		{
			lock (m_sniffed)
			{
				foreach (var sniffed in m_sniffed) QueryResults[QueryResults.Count] = sniffed;
				m_sniffed.Clear();
			}
		}

		public void StopTrace()
		{
			DbAccess.Executed -= OnExecuted;
		}

		public byte[] SaveTraceToByteArray()
		{
			var traceFile = Path.GetTempFileName();
			var archiveFile = Path.ChangeExtension(traceFile, "7z");
			try
			{
				var identifier = OutcomeIdentifier;
				var lines = new List<string> { string.Join("\t", identifier.DataSourceType, identifier.ServerName, identifier.DatabaseName, identifier.UserName, identifier.ClientAppId) };
				lines.AddRange(QueryResults.OrderBy(result => result.Key).Select(result => result.Value.Time.ToString("o") + "\t" + result.Value.Query));
				File.WriteAllLines(traceFile, lines);
				m_archiver.Pack(new List<string> { traceFile }, archiveFile);
				return File.ReadAllBytes(archiveFile);
			}
			finally
			{
				PathHelper.DeleteFile(traceFile);
				PathHelper.DeleteFile(archiveFile);
			}
		}
	}
}
