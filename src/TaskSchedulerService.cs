/*
 * Hosts a single WCF service object that lets remote clients run, stop, trace and edit the tasks
 * of the shared task scheduler. The constructor sets up global providers before any call is
 * served: presenter extenders, the model factory, database access types, the background handler,
 * tasks found in DLLs of the base directory, the crypto service and TLS certificate checking.
 * StartService then loads the saved tasks on a pool thread, using a version file to decide whether
 * they must be saved again. Remote operations find task nodes in the scheduler's tree by their
 * Link value and hand the work to the scheduler singleton. SQL traces live in a locked dictionary,
 * each with a 24-hour timer that ends it if StopTrace never comes. ExecuteMethod invokes a public
 * method of this class by name, with binary-serialized arguments whose types a custom binder
 * restricts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.Chips.Archivers;
using Allabex.Core.Chips.Diagnostics;
using Allabex.Core.Chips.Diagnostics.Tools;
using Allabex.Core.Chips.PostgreSQL;
using Allabex.Core.Chips.SQLite;
using Allabex.Core.ChipsAbstract.Archiver;
using Allabex.Core.Collections;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Data.Client.MSSQL;
using Allabex.Core.DomainControllers.Abstract.Presenters;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainModels.SQLAdmin;
using Allabex.Core.DomainModels.Storage;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters.TaskScheduler;
using Allabex.Core.DomainObjects.OutcomeIdentifiers.SqlAdmin;
using Allabex.Core.DomainObjects.TaskScheduler;
using Allabex.Core.Identifiers;
using Allabex.Core.Logging;
using Allabex.Core.Multithreading;
using Allabex.Core.Security;
using Allabex.Core.Serialization;
using Allabex.Core.Storage;
using Allabex.Core.Tasks;
using Allabex.Core.Tree;
using Allabex.Core.Utils;
using Allabex.Core.WinCrypto;
using Allabex.WCF.TaskSchedulerService.Configuration;
using Allabex.WCF.TaskSchedulerService.ServiceError;

namespace Allabex.WCF.TaskSchedulerService
{
    /// <summary>
    /// With one instance and ConcurrencyMode.Single, WCF runs the calls on this object one at a
    /// time. The trace timers still fire on pool threads, which is why the trace dictionary has its
    /// own lock.
    /// </summary>
    [ServiceBehavior(Name = "TaskSchedulerService", Namespace = "http://www.vendor.example/schemas/core",
        InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = true, IncludeExceptionDetailInFaults = true)]
    public class TaskSchedulerService : ITaskSchedulerService
    {
        #region Fields

        private const string TASK_SCHEDULER_NAME = "taskscheduler";
        private const string DLL_EXTENSION = ".dll";
        /// <summary>
        /// RegisterTasks skips any DLL whose file name contains one of these substrings, even when
        /// the name passes its prefix test.
        /// </summary>
        private readonly static string[] m_excludeAssemblies = new[] { "Allabex.Core.ReportGenerator.Base" };
        /// <summary>
        /// The key is a task node's Link written as a decimal string, and the value pairs that
        /// task's running trace model with its auto-stop timer. WCF calls and timer callbacks both
        /// touch this dictionary, so every read and write takes a lock on it.
        /// </summary>
        private readonly Dictionary<string, Tuple<SqlTraceModel, Timer>> m_sqlTraceModels = new Dictionary<string, Tuple<SqlTraceModel, Timer>>();

        #endregion

        #region Properties

        public string Brief
        {
            get { return Constants.ServiceBrief; }
        }

        public string Name
        {
            get { return Constants.ServiceName; }
        }

        public string DisplayName
        {
            get { return Constants.ServiceDisplayName; }
        }

        public string Description
        {
            get { return Constants.ServiceDescription; }
        }

        #endregion

        #region Events

        /// <summary>
        /// OnError raises this for exceptions caught in remote operations and during task
        /// registration. Callers still get their own failure value, either a message, false, null
        /// or an empty result.
        /// </summary>
        public event ServiceErrorEventHandler Error;

        #endregion

        #region Constructor

        /// <summary>
        /// The exception handler goes first so failures in the later steps reach the log.
        /// TaskSchedulerPath must be set before StartService runs, because the version file and the
        /// task data are resolved against it.
        /// </summary>
        public TaskSchedulerService()
        {
            InitExceptionHandlers();

            TaskScheduler.TaskSchedulerPath = GetTaskSchedulerDir();

            PresenterProvider.RegisterPresenterExtender(presenter => new WinPresenterExtender(presenter));

            SimpleModelProvider.RegisterModelFactory((type) => (ISimpleModel)Activator.CreateInstance(type));

            RegisterDataAccesses();

            RegisterBGHandlers();

            RegisterTasks();

            RegisterCryptoProvider();

            //Метод обратного вызова для проверки при проверке сертификата безопасности
            ServicePointManager.ServerCertificateValidationCallback =
                    delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        //Всегда требуем совпадения сертификата.
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

            // The version number logged here is the same one that StartService compares with the
            // saved version file.
            WriteInfoToLog("Service version: " + RemoteTaskScheduler.ServiceVersion.Major + "." + RemoteTaskScheduler.ServiceVersion.Minor);
        }

        #endregion

        #region Internal Methods

        private void InitExceptionHandlers()
        {
            // Removing before adding keeps the handler attached only once, even if more than one
            // service object is built in the same AppDomain. Removing a handler that was never
            // attached does nothing.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This only logs the exception object. It does not keep the runtime from ending the
            // process.
            ErrorHelper.LogError(string.Format("Необработанное исключение\r\n{0}", e.ExceptionObject ?? string.Empty));
        }

        public void StartService()
        {
            // The loading runs on a pool thread, so StartService returns to the host at once.
            // IsRunning becomes true only after LoadTasks has returned.
            ThreadPool.QueueUserWorkItem(state =>
            {
                var needSave = false;
                var taskSchedulerServiceVersion = LoadServiceVersion();
                // LoadServiceVersion returns null when the file is missing, unreadable or locked
                // for more than 5 seconds. For example, a saved version of 1.4 and a running
                // version of 1.5 cause the file to be rewritten, and LoadTasks(true) then asks for
                // the tasks to be saved again.
                if (taskSchedulerServiceVersion == null || taskSchedulerServiceVersion != RemoteTaskScheduler.ServiceVersion)
                {
                    needSave = true;
                    SaveServiceVersion();
                }
                TaskScheduler.LoadTasks(needSave);
                Core.ApplicationState.IsRunning = true;
            }
            );
        }

        public void StopService()
        {
            // The scheduler is reinitialized before the running flag is cleared, so IsRunning
            // stays true while that happens.
            TaskScheduler.ReInitialize();
            if (Core.ApplicationState.IsRunning)
            {
                Core.ApplicationState.IsRunning = false;
            }
        }

        private string GetTaskSchedulerDir()
        {
            // For a base directory of C:\svc\ this gives C:\svc\taskscheduler. It goes through
            // PathHelper.CreateDirectory before the path is returned.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TASK_SCHEDULER_NAME);
            PathHelper.CreateDirectory(path);
            return path;
        }

        private void RegisterDataAccesses()
        {
            DataProvider.RegisterDbAccess<SqlAccess>();
            DataProvider.RegisterDbAccess<SqliteAccess>(false);
            DataProvider.RegisterDbAccess<PostgreSQLAccess>();
        }

        private void RegisterBGHandlers()
        {
            MTManager.RegisterBGHandler<BackgroundHandler>();
        }

        /// <summary>
        /// The assemblies are collected first and then passed to TaskProvider in one call. A file
        /// that fails to load is skipped without a report. Any other error for a single file goes
        /// to OnError, and the loop moves on to the next file.
        /// </summary>
        private void RegisterTasks()
        {
            try
            {
                var binPath = AppDomain.CurrentDomain.BaseDirectory;
                var assembliesList = Directory.GetFiles(binPath);

                var assemblies = new List<Assembly>();
                foreach (var assemblyPath in assembliesList)
                {
                    try
                    {
                        // This is an ordinal, case-sensitive test, so a file ending in ".DLL" is
                        // skipped.
                        if (Path.GetExtension(assemblyPath) != DLL_EXTENSION) continue;

                        var assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);
                        // The name must contain the shared namespace prefix, matched
                        // case-sensitively, and none of the excluded substrings. An empty base
                        // name is rejected too.
                        if (string.IsNullOrEmpty(assemblyName) ||
                            assemblyName.IndexOf("Allabex", StringComparison.Ordinal) < 0 ||
                            m_excludeAssemblies.FirstOrDefault(excludeAssembly => assemblyName.IndexOf(excludeAssembly, StringComparison.Ordinal) >= 0) != null) continue;

                        try
                        {
                            // Loading by simple name resolves through the normal probing rules
                            // rather than from the file path just found.
                            var assembly = Assembly.Load(assemblyName);
                            if (assembly == null) continue;
                            assemblies.Add(assembly);
                        }
                        catch 
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        OnError(this, ex);
                    }
                }
                TaskProvider.RegisterTasks(assemblies.ToArray());
            }
            catch (Exception ex)
            {
                OnError(this, ex);
            }
        }

        private void RegisterCryptoProvider()
        {
            CryptoProvider.RegisterWinCryptoService<WinCryptoService>();
        }

        #endregion

        #region Interface Implementation

        public List<TaskSchedulerEventObject> GetEventLog()
        {
            return TaskScheduler.Instance.GetEventLog();
        }

        /// <summary>
        /// True, если нужно выполнить авторизацию, false в противном случае.
        /// </summary>
        /// <returns></returns>
        public bool CheckRemoteAuthorization()
        {
            // The cast assumes the configuration object is a TaskSchedulerConfigSection. Any other
            // type throws InvalidCastException.
            return ((TaskSchedulerConfigSection)CustomSettings.Config).UseAuthorization;
        }
        
        /// <summary>
        /// Проверка валидности учетной записи.
        /// </summary>
        /// <param name="login">Логин учетной записи</param>
        /// <param name="password">Хэш пароля учетной записи (SHA256+Base32), сравнивается с хэшем пароля из настроек</param>
        /// <returns></returns>
        public bool CheckRemoteAccess(string login, string password)
        {
            // The login match ignores case. The client sends a hash, and the configured password
            // is hashed on every call and compared ignoring case, so upper-case and lower-case
            // Base32 text both match.
            return string.Equals(login, CustomSettings.Config.AuthorizationAccountLogin, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(password, CryptoManager.ComputeSHA256HashBase32(CustomSettings.Config.AuthorizationAccountPassword), StringComparison.OrdinalIgnoreCase);
        }

        public Dictionary<TaskSchedulerAttribute, TaskInfo> GetScheduledTasks()
        {
            // Only tasks whose attribute sets SupportService are returned. GetScheduledTaskNames
            // below applies the same filter and returns just their IDs.
            return TaskScheduler.GetScheduledTasks()
                .Where(task => task.Key.SupportService)
                .ToDictionary(task => task.Key, task => task.Value);
        }

        public List<string> GetScheduledTaskNames()
        {
            return TaskScheduler.GetScheduledTasks()
                .Where(task => task.Key.SupportService)
                .Select(task => task.Key.ID)
                .ToList();
        }

        public VersionData GetServiceVersion()
        {
            return RemoteTaskScheduler.ServiceVersion;
        }

        private void SaveServiceVersion()
        {
            var path = Path.Combine(TaskScheduler.TaskSchedulerPath, "version");
            // SaveServiceVersion and LoadServiceVersion build the mutex name the same way, from
            // the file path with its edge separators trimmed. This makes a named mutex serialize
            // access to the version file across threads and processes.
            var mutex = new Mutex(false, PathHelper.Combine(PartCombineStrategy.TrimSeparators, path).Trim(new []{'\\', '/'}));
            try
            {
                // After 5 seconds without the mutex, the method logs the problem and gives up
                // without writing.
                if (!mutex.WaitOne(5000, false))
                {
                    ErrorHelper.LogError("Нет доступа к сохраненной версии сервиса планировщика задач");
                    mutex.Dispose();
                    return;
                }
            }
            catch (AbandonedMutexException) { }
            try
            {
                // The old file is deleted first, so the file on disk holds only the new
                // serialization.
                if (File.Exists(path)) File.Delete(path);
                Serializer.SerializeToFile(RemoteTaskScheduler.ServiceVersion, path);
            }
            catch (Exception ex)
            {
                ErrorHelper.LogError("Ошибка при сохранении версии сервиса планировщика задач", ex);
            }
            finally
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        /// <summary>
        /// Returns null on a mutex timeout, a missing file or a failed read. After a failed read
        /// the file is deleted, so the next start sees null and writes a fresh version.
        /// </summary>
        private VersionData LoadServiceVersion()
        {
            var path = Path.Combine(TaskScheduler.TaskSchedulerPath, "version");
            var mutex = new Mutex(false, PathHelper.Combine(PartCombineStrategy.TrimSeparators, path).Trim(new[] { '\\', '/' }));
            try
            {
                if (!mutex.WaitOne(5000, false))
                {
                    ErrorHelper.LogError("Нет доступа к сохраненной версии сервиса планировщика задач");
                    mutex.Dispose();
                    return null;
                }
            }
            catch (AbandonedMutexException) { }
            try
            {
                if (!File.Exists(path)) return null;
                return Serializer.DeserializeFromFile<VersionData>(path);
            }
            catch (Exception ex)
            {
                ErrorHelper.LogError("Ошибка при загрузке версии сервиса планировщика задач", ex);
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception) { }
            }
            finally
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Returns null once the task has been handed to the scheduler, or otherwise a message
        /// explaining why it did not run. Only nodes that carry TaskNodeData are searched, and the
        /// first one whose Link matches is used.
        /// </summary>
        public string PerformTask(int link, IManualTaskSettings manualTaskSettings)
        {
            string text = null;
            try
            {
                var treeNode = TaskScheduler.Instance.TaskTree.Nodes.FirstOrDefault(node => node.Data is TaskNodeData && node.Data.Link == link);
                if (treeNode == null)
                {
                    text = "Задача не найдена";
                    return text;
                }
                var taskNodeData = (TaskNodeData) treeNode.Data;
                var methodInfo = TaskProvider.Tasks[taskNodeData.TaskID].MethodInfo;
                // A task counts as non-reentrant only if its method has a TaskAttribute with
                // IsReentrant false. Such a task is refused while RunningTasks is not empty.
                // Methods with no TaskAttribute may always be started again.
                if (methodInfo.IsDefined(typeof (TaskAttribute), false) && !((TaskAttribute) methodInfo.GetCustomAttributes(typeof (TaskAttribute), false)[0]).IsReentrant)
                {
                    if(taskNodeData.RunningTasks.Count > 0)
                    {
                        text = "Данная задача уже выполняется";
                        return text;
                    }
                }
                TaskScheduler.Instance.PerformTask(taskNodeData, manualTaskSettings);
            }
            catch (Exception ex)
            {
                OnError(this, ex);
                // The caller gets the exception's message text, which is also raised through
                // OnError.
                text = ex.GetExceptionMessage();
            }
            return text;
        }

        /// <summary>
        /// Returns a message when the task is missing or its LastResult is not InProcess. After an
        /// exception, which is reported through OnError, it returns null, the same value as on
        /// success.
        /// </summary>
        public string StopTask(int link)
        {
            string text = null;
            try
            {
                var treeNode = TaskScheduler.Instance.TaskTree.Nodes.FirstOrDefault(node => node.Data is TaskNodeData && node.Data.Link == link);
                if (treeNode == null)
                {
                    text = "Задача не найдена";
                    return text;
                }
                var taskNodeData = (TaskNodeData)treeNode.Data;
                if (taskNodeData.LastResult != TaskResultType.InProcess)
                {
                    return "Данная задача уже завершена";
                }
                TaskScheduler.Instance.StopTask(taskNodeData);
            }
            catch (Exception ex)
            {
                OnError(this, ex);
            }
            return text;
        }

        public List<TaskSchedulerEventObject> CleanEventLog(int link)
        {
            return TaskScheduler.Instance.CleanEventLog(link);
        }

        public bool StartPerformanceAnalyze()
        {
            // Returns false when the runtime is not loaded or an analysis is already running.
            // Otherwise it starts the analyzer and returns true.
            if (!Runtime.IsLoaded || PerformanceAnalyzer.Worked) return false;
            PerformanceAnalyzer.Start();
            return true;
        }

        /// <summary>
        /// The result file is zipped into a file of the same name with a .zip extension. That
        /// archive is read into memory, deleted and returned as Base64, and the result file stays
        /// in place. Returns null when no analysis is running.
        /// </summary>
        public string StopPerformanceAnalyze()
        {
            if (!Runtime.IsLoaded || !PerformanceAnalyzer.Worked) return null;
            var resultFile = PerformanceAnalyzer.Stop();
            var archiveFile = Path.ChangeExtension(resultFile, "zip");
            var archiver = new ZipBuiltinArchiver();
            archiver.Pack(new List<string> { resultFile }, archiveFile);
            var archiveArray = File.ReadAllBytes(archiveFile);
            PathHelper.DeleteFile(archiveFile);
            return Convert.ToBase64String(archiveArray);
        }

        public bool StartTrace(int link)
        {
            try
            {
                var treeNode = TaskScheduler.Instance.TaskTree.Nodes.FirstOrDefault(node => node.Data is TaskNodeData && node.Data.Link == link);
                if (treeNode == null) return false;
                var taskNodeData = (TaskNodeData)treeNode.Data;
                // A task that is already tracing, or whose settings give no data-source
                // connection, is refused with false.
                if (taskNodeData.IsTracing || !(taskNodeData.TaskSettings is IDataSourceTaskSettings)) return false;
                var connectionSettings = ((IDataSourceTaskSettings)taskNodeData.TaskSettings).ConnectionSettings;
                // The trace identifier is filled from the task's own connection: whether it goes
                // through the web service, its data source type and its client application id.
                var sqlTraceModel = GetSqlTraceModel(connectionSettings, new SqlTraceIdentifier { IsRemote = connectionSettings.ByWebService, DataSourceType = connectionSettings.DataSourceType, ClientAppId = connectionSettings.ClientAppId });
                sqlTraceModel.StartTrace();
                var timer = SetTimer(taskNodeData, sqlTraceModel);
                lock (m_sqlTraceModels)
                {
                    // The IsTracing check above keeps a second entry for the same link out of this
                    // Add, which would otherwise throw.
                    m_sqlTraceModels.Add(taskNodeData.Link.ToString(), new Tuple<SqlTraceModel, Timer>(sqlTraceModel, timer));
                }
                taskNodeData.IsTracing = true;
            }
            catch (Exception ex)
            {
                OnError(this, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The timer fires once, 24 hours later, and ends the trace if it is still registered. If
        /// StopTrace has already removed the entry, the callback returns without doing anything.
        /// Otherwise it stops the trace, disposes its own timer, removes the entry and clears
        /// IsTracing, all under the same lock as StopTrace.
        /// </summary>
        private Timer SetTimer(TaskNodeData taskNodeData, SqlTraceModel sqlTraceModel)
        {
            var timer = new Timer(delegate
                                  {
                                      lock (m_sqlTraceModels)
                                      {
                                          if (!m_sqlTraceModels.ContainsKey(taskNodeData.Link.ToString())) return;
                                          sqlTraceModel.StopTrace();
                                          m_sqlTraceModels[taskNodeData.Link.ToString()].Item2.Dispose();
                                          m_sqlTraceModels.Remove(taskNodeData.Link.ToString());
                                          taskNodeData.IsTracing = false;
                                      }
                                  });
            // A Timer built from just a callback has infinite due time and period. This call arms
            // it for a single run.
            timer.Change(TimeSpan.FromHours(24), Timeout.InfiniteTimeSpan);
            return timer;
        }

        /// <summary>
        /// Returns the saved trace as Base64, or null when the task is missing, not tracing, has no
        /// data-source settings or is no longer in the dictionary. It also returns null after an
        /// exception.
        /// </summary>
        public string StopTrace(int link)
        {
            try
            {
                var treeNode = TaskScheduler.Instance.TaskTree.Nodes.FirstOrDefault(node => node.Data is TaskNodeData && node.Data.Link == link);
                if (treeNode == null) return null;
                var taskNodeData = (TaskNodeData)treeNode.Data;
                if (!taskNodeData.IsTracing || !(taskNodeData.TaskSettings is IDataSourceTaskSettings)) return null;
                lock (m_sqlTraceModels)
                {
                    var sqlTraceModel = m_sqlTraceModels.ContainsKey(taskNodeData.Link.ToString()) ? m_sqlTraceModels[taskNodeData.Link.ToString()].Item1 : null;
                    if (sqlTraceModel == null) return null;
                    // QueryResults is set to an empty dictionary before the final UpdateTrace and
                    // StopTrace, and the trace is saved after them.
                    sqlTraceModel.QueryResults = new Dictionary<int, SniffedQueryResult>();
                    sqlTraceModel.UpdateTrace();
                    sqlTraceModel.StopTrace();
                    m_sqlTraceModels[taskNodeData.Link.ToString()].Item2.Dispose();
                    m_sqlTraceModels.Remove(taskNodeData.Link.ToString());
                    taskNodeData.IsTracing = false;
                    // All of this happens inside the lock, so the timer callback cannot stop or
                    // remove the same trace at the same moment.
                    return Convert.ToBase64String(sqlTraceModel.SaveTraceToByteArray());
                }
            }
            catch (Exception ex)
            {
                OnError(this, ex);
            }
            return null;
        }

        /// <summary>
        /// Each call builds a new model with a 7-Zip archiver and a key whose data source has a
        /// negative id. For example, a GetULink31 value of 12345 gives the id -12345. Server,
        /// database, user and data source type are then copied from the connection into the outcome
        /// identifier.
        /// </summary>
        private SqlTraceModel GetSqlTraceModel(ConnectionSettings connectionSettings, SqlTraceIdentifier identifier)
        {
            var model = new SqlTraceModel(new SevenZipArchiver());
            model.Key = ModelKey.Create(new DataSource { Id = -Utils.Utils.GetULink31(), Connection = connectionSettings }, typeof(SqlTraceModel), string.Empty, typeof(SqlTraceModel), identifier);
            model.OutcomeIdentifier = identifier;
            model.OutcomeIdentifier.DataSourceType = connectionSettings.DataSourceType;
            model.OutcomeIdentifier.DatabaseName = connectionSettings.DataBase;
            model.OutcomeIdentifier.ServerName = connectionSettings.Server;
            model.OutcomeIdentifier.UserName = connectionSettings.UserName;
            return model;
        }

        /// <summary>
        /// Returns the first base address with one trailing slash removed, so an address ending in
        /// "/svc/" comes back ending in "/svc". Any failure, such as a host with no base addresses,
        /// gives an empty string.
        /// </summary>
        public string Address(ServiceHost serviceHost)
        {
            try
            {
                string address = serviceHost.BaseAddresses[0].ToString();
                if (address.EndsWith("/"))
                {
                    address = address.Remove(address.Length - 1);
                }
                return address;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
        
        /// <summary>
        /// With no subscriber the error is not passed on anywhere from here.
        /// </summary>
        private void OnError(object sender, Exception error)
        {
            if (Error != null)
            {
                Error(sender, new ServiceErrorEventArgs(error));
            }
        }

        public static void WriteInfoToLog(string text)
        {
            Loggers.Main.Info(text);
        }

        public static void WriteErrorToLog(string text)
        {
            Loggers.Main.Error(text);
        }

        #endregion

        #region ITaskSchedulerService

        /// <summary>
        /// The overloads without credentials pass null for the login and password to the checking
        /// overloads.
        /// </summary>
        public byte[] LoadTaskSchedulerTree()
        {
            return LoadTaskSchedulerTree(null, null);
        }

        /// <summary>
        /// A failed authorization check and an exception both return an empty tree, serialized the
        /// same way as a real one. A client cannot tell these cases apart from a scheduler that has
        /// no tasks.
        /// </summary>
        public byte[] LoadTaskSchedulerTree(string login, string password)
        {
            try
            {
                if (CheckRemoteAuthorization() && !CheckRemoteAccess(login, password))
                {
                    using (var stream = new MemoryStream())
                    {
                        NodeTreeXmlSerializer.XmlSerialize<NodeData, TreeXmlSerializationAdapter<NodeData>>(NodeTree<NodeData>.Provider.NewTree(), stream);
                        return stream.ToArray();
                    }
                }
                using (var stream = new MemoryStream())
                {
                    NodeTreeXmlSerializer.XmlSerialize<NodeData, TreeXmlSerializationAdapter<NodeData>>(TaskScheduler.Instance.TaskTree, stream);
                    return stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                OnError(this, ex);
                using (var stream = new MemoryStream())
                {
                    NodeTreeXmlSerializer.XmlSerialize<NodeData, TreeXmlSerializationAdapter<NodeData>>(NodeTree<NodeData>.Provider.NewTree(), stream);
                    return stream.ToArray();
                }
            }
        }

        public bool SaveTaskSchedulerTree(byte[] tree)
        {
            return SaveTaskSchedulerTree(tree, null, null);
        }

        /// <summary>
        /// The scheduler is rebuilt from the received bytes and then saved. Returns false on a
        /// failed authorization check or on any exception, including null bytes, which make the
        /// MemoryStream constructor throw.
        /// </summary>
        public bool SaveTaskSchedulerTree(byte[] tree, string login, string password)
        {
            try
            {
                if (CheckRemoteAuthorization() && !CheckRemoteAccess(login, password))
                {
                    return false;
                }
                using (var stream = new MemoryStream(tree))
                {
                    TaskScheduler.ReInitialize(stream);
                    TaskScheduler.SaveTasks();
                    return true;
                }
            }
            catch (Exception ex)
            {
                OnError(this, ex);
                return false;
            }
        }
        
        /// <summary>
        /// The arguments are deserialized as an object[] through MethodParamsBinder. A serialized
        /// null counts as zero arguments. The result is binary-serialized, and a null result, for
        /// example from a void method, returns null.
        /// </summary>
        public byte[] ExecuteMethod(string methodName, byte[] methodParams)
        {
            try
            {
                object[] methodParamsArray;
                using (var stream = new MemoryStream(methodParams))
                {
                    var binaryFormatter = new BinaryFormatter { Binder = new MethodParamsBinder() };
                    methodParamsArray = (object[])binaryFormatter.Deserialize(stream);
                }

                // The method is matched on its name, ignoring case, and on its parameter count.
                // For example, "performtask" with two arguments finds PerformTask(int,
                // IManualTaskSettings). GetMethods lists only public methods, including static and
                // inherited ones. SingleOrDefault throws if two public methods share a name and a
                // parameter count.
                var methodInfo = typeof(TaskSchedulerService).GetMethods().SingleOrDefault(mi => mi.Name.Equals(methodName, StringComparison.CurrentCultureIgnoreCase) && mi.GetParameters().Length == (methodParamsArray?.Length ?? 0));
                if (methodInfo == null) throw new Exception("Метод '" + methodName + "' для выполнения не найден.");
                
                try
                {
                    var result = methodInfo.Invoke(this, methodParamsArray);
                    
                    if (result != null)
                    {
                        using (var stream = new MemoryStream())
                        {
                            var binaryFormatter = new BinaryFormatter();
                            binaryFormatter.Serialize(stream, result);
                            return stream.ToArray();
                        }
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    // A failure inside the invoked method is wrapped in a message that names that
                    // method.
                    throw new Exception(string.Format("Ошибка при выполнении метода '{0}'.", methodInfo.Name), ex);
                }
            }
            catch (Exception ex)
            {
                OnError(this, ex);
                using (var stream = new MemoryStream())
                {
                    var binaryFormatter = new BinaryFormatter();
                    // On failure the caller receives a serialized Exception that carries only the
                    // message text, not the original exception. A client has to check the type of
                    // the result it deserializes.
                    binaryFormatter.Serialize(stream, new Exception(ex.GetExceptionMessage()));
                    return stream.ToArray();
                }
            }
        }

        #endregion

        #region MethodParamsBinder

        /// <summary>
        /// Допускает в параметрах ExecuteMethod только значения, строки и типы сборок Allabex.
        /// </summary>
        private sealed class MethodParamsBinder : SerializationBinder
        {
            /// <summary>
            /// Type.GetType returns null for a name it cannot resolve, and such names are rejected
            /// just like disallowed types. The SerializationException this throws ends
            /// ExecuteMethod in its outer catch.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(Assembly.CreateQualifiedName(assemblyName, typeName));
                if (type == null || !IsAllowed(type)) throw new SerializationException("Тип '" + typeName + "' недопустим в параметрах метода.");
                return type;
            }

            /// <summary>
            /// Arrays are judged by their element type, so int[][] reduces to int. Every generic
            /// argument must also pass. A core-library type passes only if it is a value type or a
            /// string: Nullable&lt;int&gt; is accepted, while List&lt;string&gt; is rejected
            /// because List itself is neither. Types from other assemblies pass only when the
            /// assembly name contains the shared prefix.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray) return IsAllowed(type.GetElementType());
                if (!type.GetGenericArguments().All(IsAllowed)) return false;
                return type.Assembly == typeof(object).Assembly
                    ? type.IsValueType || type == typeof(string)
                    : type.Assembly.GetName().Name.IndexOf("Allabex", StringComparison.Ordinal) >= 0;
            }
        }

        #endregion
    }
}
