/*
 * Contract types: protocol versions, the full POS settings stored as JSON, and the answer to a
 * ping.
 */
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
        /// <summary>
        /// Nullable, so an unset port and a given one compare as different in
        /// PosSettingsService.UpdateSettings.
        /// </summary>
        public int? MqPort { get; set; }
        public string MqLogin { get; set; }
        public string MqPassword { get; set; }
        public string BizDomainToSync { get; set; }
        public int? BizPortToSync { get; set; }
        public bool IsHttpSyncPermitted { get; set; }
        public ClientProtocolVersion ClientProtocol { get; set; }
    }

    /// <summary>
    /// A positional record, so Program's JSON serialization prints every field by name.
    /// </summary>
    public record PingResult(bool IsOffline, DateTime? LastExchangeDate, bool IsOfflineNotSupported, TimeSpan? NoExchangePeriod,
        bool IsProblemProcessingRequest, bool IsRabbitMqAvailable, bool IsLastVersion, bool IsPosSettingsAbsent,
        string LastErrorExchangeMessage, bool IsStandaloneMode);
}
