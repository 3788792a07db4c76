using System;
using System.IO;
using Quarimex.Pos.Contracts.Data;

namespace midaRex.Pos.Common
{
    public static class CommonConstants
    {
        public const ClientProtocolVersion CurrentClientProtocol = ClientProtocolVersion.V2;

        public static string GetAppDataLocation(string appName)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), appName);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
