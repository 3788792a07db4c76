/*
 * Holds one main server connection. It is created on first use from the host in the stored
 * settings, and dropped when settings change so the next use connects to the new host.
 */
using Quarimex.Pos.Contracts;

namespace midaRex.Pos.Synchronization.Clients
{
    public interface ISyncClientContainer
    {
        MainServerConnection GetClient();
        void OnPosSettingsUpdated();
        void DisposeClient();
    }

    public class SyncClientContainer : ISyncClientContainer
    {
        private readonly MainServer mainServer;
        private readonly IPosSettingsService posSettingsService;
        private MainServerConnection client;

        public SyncClientContainer(MainServer mainServer, IPosSettingsService posSettingsService)
        {
            this.mainServer = mainServer;
            this.posSettingsService = posSettingsService;
        }

        /// <summary>
        /// Connects only when nothing is cached; if Connect throws, nothing is stored and the next
        /// call retries. With no settings the host passed is null.
        /// </summary>
        public MainServerConnection GetClient() => client ??= mainServer.Connect(posSettingsService.Current?.MainServerHost);

        public void OnPosSettingsUpdated() => DisposeClient();

        public void DisposeClient()
        {
            client?.Dispose();
            client = null;
        }
    }
}
