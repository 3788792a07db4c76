/*
 * Shared constants: the protocol version this program speaks, message format strings, and the
 * per-user data folder that holds the database, settings file and backups.
 */
using System;
using System.IO;
using Quarimex.Pos.Contracts.Data;

namespace midaRex.Pos.Common
{
    public static class CommonConstants
    {
        public const ClientProtocolVersion CurrentClientProtocol = ClientProtocolVersion.V2;

        /// <summary>
        /// CreateDirectory makes the folder if it is missing and returns it if present, so callers
        /// always get an existing full path.
        /// </summary>
        public static string GetAppDataLocation(string appName) => Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), appName)).FullName;
    }

    public static class Resources
    {
        public const string DatabaseResetCooldown = "Database reset failed. Retry after {0} (in {1} min {2} s).";
        public const string DatabaseResetManualInterventionRequired = "Database backup failed {0} times. Call support.";
        public const string InsufficientDiskSpaceForBackup = "Not enough disk space for backup: {0} needed, {1} free.";
        public const string PosClientProtocolVersionCantBeLower = "POS protocol version can't be lower than the terminal's.";
    }
}
