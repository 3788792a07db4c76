/*
 * Abstract base for POS services that holds what they share: the session manager for database
 * work, the synchronization service, and the terminal and client identity used in log text.
 * TerminalId and ClientInfo are set from outside after construction.
 */
using braratroNet.Common.Domain.DAL;
using log4net;
using midaRex.Pos.Synchronization.Services;
using Quarimex.Pos.Domain;

namespace midaRex.Pos.Common.Services
{
    public abstract class BaseQuarimexPosService
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(BaseQuarimexPosService));

        private readonly ISessionManager sessionManager;

        protected BaseQuarimexPosService(ISessionManager sessionManager, ISynchronizeService syncService, PosServerState posServerState)
        {
            this.sessionManager = sessionManager;
            SyncService = syncService;
        }

        protected ISynchronizeService SyncService { get; }
        public string TerminalId { get; set; }
        public string ClientInfo { get; set; }

        /// <summary>
        /// Null or empty gives an empty suffix; e.g. TerminalId "T7" gives " by terminal T7", ready
        /// to append to a log message.
        /// </summary>
        protected string TerminalIdForLog => string.IsNullOrEmpty(TerminalId) ? string.Empty : " by terminal " + TerminalId;
        protected string ClientInfoForLog => string.IsNullOrEmpty(ClientInfo) ? string.Empty : " from " + ClientInfo;

        protected ISessionManager GetSessionManager() => sessionManager;
    }
}
