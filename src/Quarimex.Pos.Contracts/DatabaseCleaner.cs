using System;
using System.Collections.Generic;
using System.IO;
using braratroNet.Common.Domain.DAL;
using braratroNet.Common.Enums;
using braratroNet.Common.Exceptions;
using log4net;
using midaRex.Pos.Common;
using NHibernate;

namespace Quarimex.Pos.Contracts
{
    public class DatabaseCleaner : IDatabaseCleaner
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DatabaseCleaner));

        private readonly ISessionManager sessionManager;
        private readonly ISessionFactory sessionFactory;
        private readonly string dataFolder = CommonConstants.GetAppDataLocation("midaRex");

        public DatabaseCleaner(ISessionManager sessionManager, ISessionFactory sessionFactory)
        {
            this.sessionManager = sessionManager;
            this.sessionFactory = sessionFactory;
        }

        public object SharedCleanDbLock { get; } = new object();

        public void CleanDb(IDbInitializer dbInitializer, DatabaseBackupMode mode)
        {
            string databasePath = Path.Combine(dataFolder, "pos.db");
            bool recreate = mode.HasFlag(DatabaseBackupMode.RecreateWithoutBackup);
            if (!recreate)
            {
                Backup(databasePath, mode.HasFlag(DatabaseBackupMode.DatabaseFilesCopyForced));
                try
                {
                    sessionManager.CallTransacted(session =>
                    {
                        IList<string> tables = session.CreateSQLQuery("SELECT name FROM sqlite_master WHERE type = 'table'")
                            .AddScalar("name", NHibernateUtil.String).List<string>();
                        foreach (string table in tables)
                            session.CreateSQLQuery($"DELETE FROM \"{table}\"").ExecuteUpdate();
                        return tables.Count;
                    });
                }
                catch (Exception ex) when (mode.HasFlag(DatabaseBackupMode.RecreateOnFail))
                {
                    Log.Warn("Cleaning the database failed, recreating it.", ex);
                    recreate = true;
                }
            }
            if (recreate)
            {
                File.Delete(databasePath);
                dbInitializer.Initialize();
            }
            Log.Warn(recreate ? "Database recreated." : "Database cleaned.");
        }

        private void Backup(string databasePath, bool copyFile)
        {
            string backupFolder = Path.Combine(dataFolder, "Backup");
            Directory.CreateDirectory(backupFolder);
            long requiredBytes = new FileInfo(databasePath).Length;
            long availableBytes = new DriveInfo(backupFolder).AvailableFreeSpace;
            if (availableBytes < requiredBytes)
                throw new InsufficientDiskSpaceException(requiredBytes, availableBytes);

            string backupPath = Path.Combine(backupFolder, $"pos-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.db");
            if (copyFile)
                File.Copy(databasePath, backupPath);
            else
                using (ISession session = sessionFactory.OpenSession())
                    session.CreateSQLQuery("VACUUM INTO :path").SetParameter("path", backupPath).ExecuteUpdate();
            Log.Info($"Database backed up to {backupPath}.");
        }
    }
}
