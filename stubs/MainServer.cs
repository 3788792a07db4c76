// Stand-in for the main (office) server that POS machines synchronize with and take commands from.
using System;
using System.IO;
using midaRex.Pos.Common;

namespace midaRex.Pos.Synchronization.Clients
{
    public class MainServer
    {
        private readonly string hostName;

        public MainServer(string hostName) => this.hostName = hostName;

        public MainServerConnection Connect(string host)
        {
            if (!string.Equals(host, hostName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Main server {host} is not reachable.");
            return new MainServerConnection();
        }
    }

    public class MainServerConnection : IDisposable
    {
        public DateTime Exchange() => DateTime.Now;

        public string[] TakeCommands()
        {
            string path = Path.Combine(CommonConstants.GetAppDataLocation("midaRex"), "main-server-commands.txt");
            string[] commands = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
            File.WriteAllText(path, string.Empty);
            return commands;
        }

        public void Dispose()
        {
        }
    }
}
