using braratroNet.Common.Enums;
using NHibernate;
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
}
