using System;
using NHibernate;
using Quarimex.Pos.Domain;

namespace Quarimex.Pos.Contracts
{
    public class OfflineStatusChecker : IOfflineStatusChecker
    {
        private readonly IPosSettingsService posSettingsService;
        private readonly PosServerState posServerState;

        public OfflineStatusChecker(IPosSettingsService posSettingsService, PosServerState posServerState)
        {
            this.posSettingsService = posSettingsService;
            this.posServerState = posServerState;
        }

        public static DateTime? GetLastExchangeDate(ISession session)
        {
            return session.CreateSQLQuery("SELECT LastExchangeDate FROM SyncInfo")
                .AddScalar("LastExchangeDate", NHibernateUtil.DateTime)
                .UniqueResult<DateTime?>();
        }

        public OfflineStatus GetOfflineStatus(ISession session)
        {
            DateTime? lastExchangeDate = GetLastExchangeDate(session);
            TimeSpan? noExchangePeriod = DateTime.Now - lastExchangeDate;
            return new OfflineStatus(lastExchangeDate == null || noExchangePeriod > TimeSpan.FromMinutes(5), lastExchangeDate,
                lastExchangeDate == null, noExchangePeriod, posServerState.SyncExchangeInfo.LastErrorExchangeMessage != null,
                posSettingsService.Current == null);
        }
    }
}
