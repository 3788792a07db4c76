using System;
using System.IO;
using System.Text.Json;
using braratroNet.Common.Domain.DAL;
using midaRex.Pos.Common;
using NHibernate;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;

namespace Quarimex.Pos.Contracts
{
    public class PosSettingsService : IPosSettingsService
    {
        private readonly ISessionManager sessionManager;
        private readonly string settingsPath = Path.Combine(CommonConstants.GetAppDataLocation("midaRex"), "PosSettings.json");

        public PosSettingsService(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        public QuarimexPosSettings Current =>
            File.Exists(settingsPath) ? JsonSerializer.Deserialize<QuarimexPosSettings>(File.ReadAllText(settingsPath)) : null;

        public UpdateSettingsStatus UpdateSettings(QuarimexPosSettings settings)
        {
            if (string.IsNullOrEmpty(settings.Login) || string.IsNullOrEmpty(settings.MainServerHost))
                throw new WrongPosSettingsException("POS settings must have a login and a main server host.");

            UpdateSettingsStatus status = UpdateSettingsStatus.UpdateSucceeded;
            QuarimexPosSettings saved = Current;
            if (saved == null)
                status |= UpdateSettingsStatus.NewPosSettings;
            else
            {
                if (saved.MqProtocol != settings.MqProtocol || saved.MqHost != settings.MqHost || saved.MqPort != settings.MqPort
                    || saved.MqLogin != settings.MqLogin || saved.MqPassword != settings.MqPassword)
                    status |= UpdateSettingsStatus.MqSettingsChanged;
                if (string.IsNullOrEmpty(saved.MqHost) != string.IsNullOrEmpty(settings.MqHost))
                    status |= UpdateSettingsStatus.NeedRestart;
            }

            long syncedForOthers = sessionManager.CallTransacted(session => session
                .CreateSQLQuery("SELECT COUNT(*) AS Count FROM SyncInfo WHERE Login <> :login OR MainServerHost <> :host")
                .AddScalar("Count", NHibernateUtil.Int64)
                .SetParameter("login", settings.Login)
                .SetParameter("host", settings.MainServerHost)
                .UniqueResult<long>());
            if (syncedForOthers > 0)
                status |= UpdateSettingsStatus.ResetDatabase;

            File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings));
            return status;
        }

        public void CleanOrders()
        {
            sessionManager.CallTransacted(session => session.CreateSQLQuery("DELETE FROM Orders").ExecuteUpdate());
        }

        public bool CanResetWithoutBackup()
        {
            DateTime? lastExchangeDate = sessionManager.CallTransacted(OfflineStatusChecker.GetLastExchangeDate);
            return DateTime.Now - lastExchangeDate < TimeSpan.FromMinutes(10);
        }
    }
}
