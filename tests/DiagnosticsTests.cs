/*
 * Tests the service's tracing and performance-analysis calls through the fixture's ExecuteMethod
 * route. Each start call must succeed once and refuse a second start, and each stop call must
 * return Base64 archive content once and null after that. The trace test saves a two-task tree and
 * runs the PostgreSQL task so its statement is captured. It unpacks the returned archive with an
 * external 7z process, then expects a trace start on the SQLite task to raise
 * NotSupportedException through the service's Error event. The performance test samples for about
 * one and a half seconds and reads a zip holding one tab-separated table.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Allabex.Core.Data;
using Xunit;

namespace Allabex.WCF.TaskSchedulerService.Tests
{
	[Collection("Service")]
	public class DiagnosticsTests
	{
		private readonly ServiceFixture m_fixture;

		public DiagnosticsTests(ServiceFixture fixture)
		{
			m_fixture = fixture;
		}

		[Fact]
		public void TraceOfPostgreSQLTaskHoldsItsStatementAndSqliteHasNone()
		{
			var settings = ConfigurationManager.AppSettings;
			var postgreSQL = new ConnectionSettings { DataSourceType = DataSourceType.PostgreSQL, Server = settings["PostgreSQLServer"], DataBase = settings["PostgreSQLDataBase"], UserName = settings["PostgreSQLUserName"], Password = settings["PostgreSQLPassword"], ClientAppId = "tests" };
			const string script = "create table if not exists Traced (Id integer)";
			Assert.True(m_fixture.Service.SaveTaskSchedulerTree(ServiceFixture.TreeOf(ServiceFixture.SqlTask(20, postgreSQL, script), ServiceFixture.SqlTask(21, new ConnectionSettings { DataSourceType = DataSourceType.SQLite }, script))));
			Assert.True((bool)m_fixture.Execute("StartTrace", 20));
			Assert.False((bool)m_fixture.Execute("StartTrace", 20));
			m_fixture.Execute("PerformTask", 20, null);
			// Waiting for an event of task 20 makes sure the statement has run before the trace is
			// stopped, so the archive can hold it.
			ServiceFixture.WaitFor(() => m_fixture.EventsOf(20).Any());

			var archive = Path.Combine(Path.GetTempPath(), "trace.7z");
			File.WriteAllBytes(archive, Convert.FromBase64String((string)m_fixture.Execute("StopTrace", 20)));
			var unpack = Process.Start(new ProcessStartInfo("7z", "e -so \"" + archive + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			Assert.Contains(script, unpack.StandardOutput.ReadToEnd());
			Assert.Null(m_fixture.Execute("StopTrace", 20));

			// Errors is shared by every test in the collection, so it is cleared first; the single
			// entry can then only come from this StartTrace call.
			m_fixture.Errors.Clear();
			m_fixture.Execute("StartTrace", 21);
			Assert.IsType<NotSupportedException>(Assert.Single(m_fixture.Errors));
		}

		[Fact]
		public void PerformanceAnalysisAnswersZippedSamples()
		{
			Assert.True((bool)m_fixture.Execute("StartPerformanceAnalyze"));
			Assert.False((bool)m_fixture.Execute("StartPerformanceAnalyze"));
			Thread.Sleep(1500);
			var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)m_fixture.Execute("StopPerformanceAnalyze"))));
			var lines = new StreamReader(Assert.Single(zip.Entries).Open()).ReadToEnd().Trim().Split('\n');
			Assert.StartsWith("Time\tProcessorTimeMs", lines[0]);
			Assert.True(lines.Length >= 3);
			// Every line, header included, must split into exactly 8 tab-separated fields.
			Assert.All(lines, line => Assert.Equal(8, line.Split('\t').Length));
			Assert.Null(m_fixture.Execute("StopPerformanceAnalyze"));
		}
	}
}
