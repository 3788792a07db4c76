namespace midaRex.Pos.Common
{
    public static class Resources
    {
        public const string DatabaseResetCooldown = "The previous database reset failed. Try again after {0} (in {1} min {2} sec).";
        public const string DatabaseResetManualInterventionRequired = "The database backup failed {0} times in a row. Please call support.";
        public const string InsufficientDiskSpaceForBackup = "Not enough disk space for the database backup: {0} needed, {1} free.";
        public const string PosClientProtocolVersionCantBeLower = "The POS protocol version can't be lower than the terminal's. Please update the POS server.";
    }
}
