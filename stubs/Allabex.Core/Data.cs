// Stand-in for the platform's data layer: one access per data source type, each running SQL on its connection.
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Mono.Data.Sqlite;
using Npgsql;

namespace Allabex.Core.Data
{
	public enum DataSourceType
	{
		MSSQL,
		SQLite,
		PostgreSQL
	}

	[Serializable]
	public class ConnectionSettings
	{
		public DataSourceType DataSourceType { get; set; }
		public string Server { get; set; }
		public string DataBase { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		/// <summary>
		/// Передаётся как имя приложения соединения.
		/// </summary>
		public string ClientAppId { get; set; }
		public bool ByWebService { get; set; }
	}

	public static class DataProvider
	{
		private static readonly ConcurrentDictionary<DataSourceType, Tuple<Func<DbAccess>, bool>> s_accesses = new ConcurrentDictionary<DataSourceType, Tuple<Func<DbAccess>, bool>>();

		public static void RegisterDbAccess<T>(bool isServer = true) where T : DbAccess, new()
		{
			s_accesses[new T().DataSourceType] = Tuple.Create<Func<DbAccess>, bool>(() => new T(), isServer);
		}

		public static DbAccess CreateDbAccess(DataSourceType dataSourceType)
		{
			return s_accesses[dataSourceType].Item1();
		}

		/// <summary>
		/// False for a data source that is a file (SQLite): it has no trace.
		/// </summary>
		public static bool IsServer(DataSourceType dataSourceType)
		{
			return s_accesses[dataSourceType].Item2;
		}
	}
}

namespace Allabex.Core.Data.Client
{
	public abstract class DbAccess
	{
		/// <summary>
		/// Raised with each statement that an access ran, for the running traces.
		/// </summary>
		public static event Action<ConnectionSettings, string> Executed;

		public abstract DataSourceType DataSourceType { get; }

		protected abstract DbConnection CreateConnection(ConnectionSettings settings);

		public void Execute(ConnectionSettings settings, string sql, CancellationToken cancellationToken)
		{
			using (var connection = CreateConnection(settings))
			using (var command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = sql;
				using (cancellationToken.Register(command.Cancel))
				{
					cancellationToken.ThrowIfCancellationRequested();
					command.ExecuteNonQuery();
				}
			}
			var executed = Executed;
			if (executed != null) executed(settings, sql);
		}
	}
}

namespace Allabex.Core.Data.Client.MSSQL
{
	public class SqlAccess : DbAccess
	{
		public override DataSourceType DataSourceType
		{
			get { return DataSourceType.MSSQL; }
		}

		protected override DbConnection CreateConnection(ConnectionSettings settings)
		{
			return new SqlConnection(new SqlConnectionStringBuilder { DataSource = settings.Server, InitialCatalog = settings.DataBase, UserID = settings.UserName, Password = settings.Password, ApplicationName = settings.ClientAppId }.ConnectionString);
		}
	}
}

namespace Allabex.Core.Chips.SQLite
{
	public class SqliteAccess : DbAccess
	{
		public override DataSourceType DataSourceType
		{
			get { return DataSourceType.SQLite; }
		}

		protected override DbConnection CreateConnection(ConnectionSettings settings)
		{
			return new SqliteConnection("Data Source=" + settings.DataBase);
		}
	}
}

namespace Allabex.Core.Chips.PostgreSQL
{
	public class PostgreSQLAccess : DbAccess
	{
		public override DataSourceType DataSourceType
		{
			get { return DataSourceType.PostgreSQL; }
		}

		protected override DbConnection CreateConnection(ConnectionSettings settings)
		{
			return new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = settings.Server, Database = settings.DataBase, Username = settings.UserName, Password = settings.Password, ApplicationName = settings.ClientAppId }.ConnectionString);
		}
	}
}
