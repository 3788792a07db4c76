using System;
using Quarimex.Pos.Domain.BO;

namespace Quarimex.Pos.Contracts.Data
{
    public enum ClientProtocolVersion
    {
        V1 = 1,
        V2 = 2
    }

    public class QuarimexPosSettings : PosSettings
    {
        public string MainServerHost { get; set; }
        public string MqProtocol { get; set; }
        public string MqHost { get; set; }
        public int? MqPort { get; set; }
        public string MqLogin { get; set; }
        public string MqPassword { get; set; }
        public string BizDomainToSync { get; set; }
        public int? BizPortToSync { get; set; }
        public bool IsHttpSyncPermitted { get; set; }
        public ClientProtocolVersion ClientProtocol { get; set; }
    }

    public class PingResult
    {
        public bool IsOffline { get; }
        public DateTime? LastExchangeDate { get; }
        public bool IsOfflineNotSupported { get; }
        public TimeSpan? NoExchangePeriod { get; }
        public bool IsProblemProcessingRequest { get; }
        public bool IsRabbitMqAvailable { get; }
        public bool IsLastVersion { get; }
        public bool IsPosSettingsAbsent { get; }
        public string LastErrorExchangeMessage { get; }
        public bool IsStandaloneMode { get; }

        public PingResult(bool isOffline, DateTime? lastExchangeDate, bool isOfflineNotSupported, TimeSpan? noExchangePeriod,
            bool isProblemProcessingRequest, bool isRabbitMqAvailable, bool isLastVersion, bool isPosSettingsAbsent,
            string lastErrorExchangeMessage, bool isStandaloneMode)
        {
            IsOffline = isOffline;
            LastExchangeDate = lastExchangeDate;
            IsOfflineNotSupported = isOfflineNotSupported;
            NoExchangePeriod = noExchangePeriod;
            IsProblemProcessingRequest = isProblemProcessingRequest;
            IsRabbitMqAvailable = isRabbitMqAvailable;
            IsLastVersion = isLastVersion;
            IsPosSettingsAbsent = isPosSettingsAbsent;
            LastErrorExchangeMessage = lastErrorExchangeMessage;
            IsStandaloneMode = isStandaloneMode;
        }
    }
}
