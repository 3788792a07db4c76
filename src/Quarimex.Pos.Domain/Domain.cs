using System;

namespace Quarimex.Pos.Domain
{
    public class SyncExchangeInfo
    {
        public string LastErrorExchangeMessage { get; set; }
    }

    public class PosServerState
    {
        public string BizDomainToSync { get; set; }
        public int? BizPortToSync { get; set; }
        public bool IsHttpSyncPermitted { get; set; }
        public bool IsRabbitMqAvailable { get; set; }
        public bool IsLastVersion { get; set; } = true;
        public bool IsStandaloneMode { get; set; }
        public SyncExchangeInfo SyncExchangeInfo { get; } = new SyncExchangeInfo();
    }

    [Flags]
    public enum UpdateSettingsStatus
    {
        None = 0,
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

    public class OfflineStatus
    {
        public bool IsOffline { get; }
        public DateTime? LastExchangeDate { get; }
        public bool IsOfflineNotSupported { get; }
        public TimeSpan? NoExchangePeriod { get; }
        public bool IsProblemProcessingRequest { get; }
        public bool IsPosSettingsAbsent { get; }

        public OfflineStatus(bool isOffline, DateTime? lastExchangeDate, bool isOfflineNotSupported, TimeSpan? noExchangePeriod,
            bool isProblemProcessingRequest, bool isPosSettingsAbsent)
        {
            IsOffline = isOffline;
            LastExchangeDate = lastExchangeDate;
            IsOfflineNotSupported = isOfflineNotSupported;
            NoExchangePeriod = noExchangePeriod;
            IsProblemProcessingRequest = isProblemProcessingRequest;
            IsPosSettingsAbsent = isPosSettingsAbsent;
        }
    }
}
