/*
 * Synchronization with the main server, and running the commands it sends. SynchronizeService
 * needs stored settings and exchanges through the client held by ISyncClientContainer. It then
 * replaces the SyncInfo row with the current login, host and exchange time. The outcome goes into
 * the shared PosServerState, which OfflineStatusChecker reads. ServerCommandsService takes pending
 * commands from the same client and dispatches each by name, to synchronization or to order
 * cleaning.
 */
using System;
using braratroNet.Common.Domain.DAL;
using log4net;
using midaRex.Pos.Synchronization.Clients;
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;

namespace midaRex.Pos.Synchronization.Services
{
    public interface ISynchronizeService
    {
        void Synchronize(bool fullSync);
    }

    public interface IServerCommandsService
    {
        void ProcessServerCommands();
    }

    public class SynchronizeService : ISynchronizeService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizeService));

        private readonly ISessionManager sessionManager;
        private readonly IPosSettingsService posSettingsService;
        private readonly ISyncClientContainer syncClientContainer;
        private readonly PosServerState posServerState;

        public SynchronizeService(ISessionManager sessionManager, IPosSettingsService posSettingsService,
            ISyncClientContainer syncClientContainer, PosServerState posServerState)
        {
            this.sessionManager = sessionManager;
            this.posSettingsService = posSettingsService;
            this.syncClientContainer = syncClientContainer;
            this.posServerState = posServerState;
        }

        public void Synchronize(bool fullSync)
        {
            QuarimexPosSettings settings = posSettingsService.Current;
            // Without a settings file nothing is exchanged, and the stored error message stays as
            // it was.
            if (settings == null)
                return;
            try
            {
                DateTime exchangeDate = syncClientContainer.GetClient().Exchange();
                // Deleting before inserting keeps SyncInfo at one row, which the UniqueResult
                // reads in PosSettingsService and OfflineStatusChecker expect.
                sessionManager.CallTransacted(session => session
                    .CreateSQLQuery("DELETE FROM SyncInfo; INSERT INTO SyncInfo(Login, MainServerHost, LastExchangeDate) VALUES (:login, :host, :date)")
                    .SetParameter("login", settings.Login)
                    .SetParameter("host", settings.MainServerHost)
                    .SetParameter("date", exchangeDate)
                    .ExecuteUpdate());
                // Clearing the message makes the next OfflineStatus report no request problem.
                posServerState.SyncExchangeInfo.LastErrorExchangeMessage = null;
            }
            catch (Exception ex)
            {
                // Failures are recorded rather than rethrown, so callers see them only through the
                // stored message, e.g. in ping results.
                posServerState.SyncExchangeInfo.LastErrorExchangeMessage = ex.Message;
                Log.Error("Synchronization failed.", ex);
            }
        }
    }

    public class ServerCommandsService : IServerCommandsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ServerCommandsService));

        private readonly ISyncClientContainer syncClientContainer;
        private readonly ISynchronizeService synchronizeService;
        private readonly IPosSettingsService posSettingsService;

        public ServerCommandsService(ISyncClientContainer syncClientContainer, ISynchronizeService synchronizeService,
            IPosSettingsService posSettingsService)
        {
            this.syncClientContainer = syncClientContainer;
            this.synchronizeService = synchronizeService;
            this.posSettingsService = posSettingsService;
        }

        public void ProcessServerCommands()
        {
            // A failed connection throws out of this method; commands run once each, in the order
            // received.
            foreach (string command in syncClientContainer.GetClient().TakeCommands())
            {
                // Names must match exactly, case included; "synchronize" would be logged as
                // unknown.
                if (command == "Synchronize")
                    synchronizeService.Synchronize(false);
                else if (command == "CleanOrders")
                    posSettingsService.CleanOrders();
                else
                    Log.Warn($"Unknown server command '{command}' skipped.");
            }
        }
    }
}
