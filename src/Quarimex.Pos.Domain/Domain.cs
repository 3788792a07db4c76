/*
 * Domain state and results: the shared server state, whose SyncExchangeInfo carries the last
 * synchronization error; the flag set that settings updates return; and the offline status derived
 * from the last exchange date.
 */
using System;

namespace Quarimex.Pos.Domain
{
    public class SyncExchangeInfo
    {
        public string LastErrorExchangeMessage { get; set; }
    }

    public class PosServerState
    {
        /// <summary>
        /// Only the contents of SyncExchangeInfo change in the code shown; these properties have no
        /// setter and keep their initial values, IsLastVersion being true.
        /// </summary>
        public string BizDomainToSync { get; }
        public int? BizPortToSync { get; }
        public bool IsHttpSyncPermitted { get; }
        public bool IsRabbitMqAvailable { get; }
        public bool IsLastVersion { get; } = true;
        public bool IsStandaloneMode { get; }
        public SyncExchangeInfo SyncExchangeInfo { get; } = new SyncExchangeInfo();
    }

    [Flags]
    public enum UpdateSettingsStatus
    {
        /// <summary>
        /// Powers of two so flags combine; e.g. a first MQ host on existing settings gives 1 | 8 |
        /// 16 = 25.
        /// </summary>
        UpdateSucceeded = 1,
        NewPosSettings = 2,
        ResetDatabase = 4,
        MqSettingsChanged = 8,
        NeedRestart = 16
    }

    public class WrongPosSettingsException : Exception
    {
        public WrongPosSettingsException(string message) : base(message)
        {
        }
    }

    public record OfflineStatus(DateTime? LastExchangeDate, bool IsProblemProcessingRequest, bool IsPosSettingsAbsent)
    {
        /// <summary>
        /// Computed once at construction, and null when there is no date. E.g. a last exchange 6
        /// minutes ago makes IsOffline true; 3 minutes ago makes it false.
        /// </summary>
        public TimeSpan? NoExchangePeriod { get; } = DateTime.Now - LastExchangeDate;
        public bool IsOffline => LastExchangeDate == null || NoExchangePeriod > TimeSpan.FromMinutes(5);
        public bool IsOfflineNotSupported => LastExchangeDate == null;
    }
}
