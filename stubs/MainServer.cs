// Stand-in for the main (office) server that POS machines synchronize with and take commands from.
// It answers only its own host name; its commands are the lines of main-server-commands.txt in the data folder.
using System;
using System.IO;
using midaRex.Pos.Common;

namespace midaRex.Pos.Synchronization.Clients
{
    public class MainServer
    {
        private readonly string hostName;

        public MainServer(string hostName)
        {
            this.hostName = hostName;
        }

        public MainServerConnection Connect(string host)
        {
            if (!string.Equals(host, hostName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Main server {host} is not reachable.");
            return new MainServerConnection();
        }
    }

    public class MainServerConnection : IDisposable
    {
        private bool disposed;

        public DateTime Exchange()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return DateTime.Now;
        }

        public string[] TakeCommands()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            string path = Path.Combine(CommonConstants.GetAppDataLocation("midaRex"), "main-server-commands.txt");
            if (!File.Exists(path))
                return Array.Empty<string>();
            string[] commands = File.ReadAllLines(path);
            File.WriteAllText(path, string.Empty);
            return commands;
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
