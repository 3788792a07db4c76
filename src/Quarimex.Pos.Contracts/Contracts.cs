/*
 * Settings, database and offline-status services of the POS. PosSettingsService keeps settings as
 * JSON in the data folder. On update it compares old and new values, and checks the SyncInfo
 * table, to return flags telling the caller what else must happen. OfflineStatusChecker turns the
 * stored last exchange date and the shared PosServerState into an OfflineStatus.
 * SqliteDbInitializer creates the two tables, SqliteDriver lets NHibernate use
 * Microsoft.Data.Sqlite, and DatabaseCleaner backs the database file up before emptying or
 * recreating it. Most database access goes through ISessionManager.CallTransacted.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using braratroNet.Common.Domain.DAL;
using braratroNet.Common.Enums;
using braratroNet.Common.Exceptions;
using log4net;
using Microsoft.Data.Sqlite;
using midaRex.Pos.Common;
using NHibernate;
using NHibernate.Driver;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;

namespace Quarimex.Pos.Contracts
{
    public interface IPosSettingsService
    {
        QuarimexPosSettings Current { get; }
        UpdateSettingsStatus UpdateSettings(QuarimexPosSettings settings);
        void CleanOrders();
        bool CanResetWithoutBackup();
    }

    public interface IOfflineStatusChecker
    {
        OfflineStatus GetOfflineStatus(ISession session);
    }

    public interface IDbInitializer
    {
        void Initialize();
    }

    public interface IVendorSpecificFactory
    {
        IDbInitializer GetDbInitializer();
    }

    public interface IDatabaseCleaner
    {
        object SharedCleanDbLock { get; }
        void CleanDb(IDbInitializer dbInitializer, DatabaseBackupMode mode);
    }

    public class PosSettingsService : IPosSettingsService
    {
        private readonly ISessionManager sessionManager;
        private readonly string settingsPath = Path.Combine(CommonConstants.GetAppDataLocation("midaRex"), "PosSettings.json");

        public PosSettingsService(ISessionManager sessionManager) => this.sessionManager = sessionManager;

        /// <summary>
        /// Reads and parses the file on every access, so each call returns a new object and edits
        /// to it are not saved; null when the file does not exist.
        /// </summary>
        public QuarimexPosSettings Current =>
            File.Exists(settingsPath) ? JsonSerializer.Deserialize<QuarimexPosSettings>(File.ReadAllText(settingsPath)) : null;

        public UpdateSettingsStatus UpdateSettings(QuarimexPosSettings settings)
        {
            // Checked before any comparison or write, so rejected settings leave the stored file
            // as it was.
            if (string.IsNullOrEmpty(settings.Login) || string.IsNullOrEmpty(settings.MainServerHost))
                throw new WrongPosSettingsException("Login and main server host are required.");

            // UpdateSucceeded is always present and the other flags are OR-ed in; e.g. a first
            // save with SyncInfo empty gives UpdateSucceeded | NewPosSettings = 3.
            UpdateSettingsStatus status = UpdateSettingsStatus.UpdateSucceeded;
            QuarimexPosSettings saved = Current;
            if (saved == null)
                status |= UpdateSettingsStatus.NewPosSettings;
            else
            {
                // Tuple inequality compares field by field, with null equal to null; e.g. MqPort
                // null against 5672 counts as a change.
                if ((saved.MqProtocol, saved.MqHost, saved.MqPort, saved.MqLogin, saved.MqPassword)
                    != (settings.MqProtocol, settings.MqHost, settings.MqPort, settings.MqLogin, settings.MqPassword))
                    status |= UpdateSettingsStatus.MqSettingsChanged;
                // Only a switch between having and not having an MQ host needs a restart: "" to
                // "mq1" sets NeedRestart, "mq1" to "mq2" does not.
                if (string.IsNullOrEmpty(saved.MqHost) != string.IsNullOrEmpty(settings.MqHost))
                    status |= UpdateSettingsStatus.NeedRestart;
            }

            // A SyncInfo row for another login or host means the local data came from another
            // setup, so a reset is flagged. SQLite's default binary collation makes this
            // case-sensitive, so "till1" after "Till1" also flags one. An empty table returns
            // null.
            object syncedForOthers = sessionManager.CallTransacted(session => session
                .CreateSQLQuery("SELECT Login FROM SyncInfo WHERE Login <> :login OR MainServerHost <> :host")
                .SetParameter("login", settings.Login)
                .SetParameter("host", settings.MainServerHost)
                .UniqueResult());
            if (syncedForOthers != null)
                status |= UpdateSettingsStatus.ResetDatabase;

            // The file is written even when ResetDatabase or NeedRestart is set; acting on those
            // flags is up to the caller.
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings));
            return status;
        }

        public void CleanOrders() => sessionManager.CallTransacted(session => session.CreateSQLQuery("DELETE FROM Orders").ExecuteUpdate());

        /// <summary>
        /// True only when the last exchange was under 10 minutes ago; e.g. 4 minutes gives true, 12
        /// gives false. With no SyncInfo row the difference is null and the comparison is false.
        /// </summary>
        public bool CanResetWithoutBackup() =>
            DateTime.Now - sessionManager.CallTransacted(OfflineStatusChecker.GetLastExchangeDate) < TimeSpan.FromMinutes(10);
    }

    public class OfflineStatusChecker : IOfflineStatusChecker
    {
        private readonly IPosSettingsService posSettingsService;
        private readonly PosServerState posServerState;

        public OfflineStatusChecker(IPosSettingsService posSettingsService, PosServerState posServerState)
        {
            this.posSettingsService = posSettingsService;
            this.posServerState = posServerState;
        }

        /// <summary>
        /// AddScalar makes NHibernate read the TEXT column as a DateTime; SynchronizeService keeps
        /// SyncInfo at one row, and an empty table gives null.
        /// </summary>
        public static DateTime? GetLastExchangeDate(ISession session) => session.CreateSQLQuery("SELECT LastExchangeDate FROM SyncInfo")
            .AddScalar("LastExchangeDate", NHibernateUtil.DateTime).UniqueResult<DateTime?>();

        /// <summary>
        /// A pending synchronization error sets IsProblemProcessingRequest, and a missing settings
        /// file sets IsPosSettingsAbsent.
        /// </summary>
        public OfflineStatus GetOfflineStatus(ISession session) => new OfflineStatus(GetLastExchangeDate(session),
            posServerState.SyncExchangeInfo.LastErrorExchangeMessage != null, posSettingsService.Current == null);
    }

    public class VendorSpecificFactory : IVendorSpecificFactory
    {
        private readonly IDbInitializer dbInitializer;

        /// <summary>
        /// The constructor takes the concrete SqliteDbInitializer, so this factory always hands out
        /// that one instance.
        /// </summary>
        public VendorSpecificFactory(SqliteDbInitializer dbInitializer) => this.dbInitializer = dbInitializer;

        public IDbInitializer GetDbInitializer() => dbInitializer;
    }

    public class SqliteDbInitializer : IDbInitializer
    {
        private readonly ISessionManager sessionManager;

        public SqliteDbInitializer(ISessionManager sessionManager) => this.sessionManager = sessionManager;

        /// <summary>
        /// IF NOT EXISTS lets this run at every start and after DatabaseCleaner deletes the file,
        /// keeping any existing rows.
        /// </summary>
        public void Initialize() => sessionManager.CallTransacted(session => session.CreateSQLQuery(
            "CREATE TABLE IF NOT EXISTS Orders(Id INTEGER PRIMARY KEY, Total NUMERIC);" +
            "CREATE TABLE IF NOT EXISTS SyncInfo(Login TEXT, MainServerHost TEXT, LastExchangeDate TEXT);").ExecuteUpdate());
    }

    // NHibernate driver for Microsoft.Data.Sqlite
    public class SqliteDriver : DriverBase
    {
        public override bool UseNamedPrefixInSql => true;
        public override bool UseNamedPrefixInParameter => true;
        public override string NamedPrefix => "@";

        public override DbConnection CreateConnection() => new SqliteConnection();

        public override DbCommand CreateCommand() => new SqliteCommand();
    }

    public class DatabaseCleaner : IDatabaseCleaner
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DatabaseCleaner));

        private readonly ISessionManager sessionManager;
        private readonly ISessionFactory sessionFactory;

        public DatabaseCleaner(ISessionManager sessionManager, ISessionFactory sessionFactory)
        {
            this.sessionManager = sessionManager;
            this.sessionFactory = sessionFactory;
        }

        /// <summary>
        /// A lock that callers can share to keep cleanings from overlapping; CleanDb does not take
        /// it itself.
        /// </summary>
        public object SharedCleanDbLock { get; } = new object();

        public void CleanDb(IDbInitializer dbInitializer, DatabaseBackupMode mode)
        {
            string dataFolder = CommonConstants.GetAppDataLocation("midaRex");
            string databasePath = Path.Combine(dataFolder, "pos.db");
            // RecreateWithoutBackup skips both the backup and the row deletion and goes straight
            // to deleting and recreating the file.
            bool recreate = mode.HasFlag(DatabaseBackupMode.RecreateWithoutBackup);
            if (!recreate)
            {
                string backupFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "Backup")).FullName;
                // The whole database file size counts as the space needed; e.g. a 3 MB file with 2
                // MB free throws InsufficientDiskSpaceException(3145728, 2097152) before any
                // backup starts.
                long requiredBytes = new FileInfo(databasePath).Length;
                long availableBytes = new DriveInfo(backupFolder).AvailableFreeSpace;
                if (availableBytes < requiredBytes)
                    throw new InsufficientDiskSpaceException(requiredBytes, availableBytes);

                // The timestamp down to ten-millionths of a second keeps names distinct, since
                // File.Copy without overwrite throws on an existing file.
                string backupPath = Path.Combine(backupFolder, $"pos-{DateTime.Now:yyyyMMdd-HHmmss-fffffff}.db");
                // Otherwise SQLite's VACUUM INTO writes a compacted copy through a session opened
                // with no transaction, because SQLite refuses VACUUM inside one.
                if (mode.HasFlag(DatabaseBackupMode.DatabaseFilesCopyForced))
                    File.Copy(databasePath, backupPath);
                else
                    using (ISession session = sessionFactory.OpenSession())
                        session.CreateSQLQuery("VACUUM INTO :path").SetParameter("path", backupPath).ExecuteUpdate();
                Log.Info($"Database backed up to {backupPath}.");

                try
                {
                    // Only with RecreateOnFail does a failed delete switch to recreating; without
                    // it the exception leaves CleanDb after the backup was made.
                    sessionManager.CallTransacted(session => session.CreateSQLQuery("DELETE FROM Orders; DELETE FROM SyncInfo;").ExecuteUpdate());
                }
                catch (Exception ex) when (mode.HasFlag(DatabaseBackupMode.RecreateOnFail))
                {
                    Log.Warn("Cleaning the database failed, recreating it.", ex);
                    recreate = true;
                }
            }
            if (recreate)
            {
                // Deleting the file drops all tables and rows; Initialize then builds empty tables
                // in a new file.
                File.Delete(databasePath);
                dbInitializer.Initialize();
            }
        }
    }
}
