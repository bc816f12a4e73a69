/*
 * Defines the constants of the local agent contract: its kind name, default port, contract
 * version, health capability name and the list of optional features.
 */
using System.Collections.Generic;

namespace Valvatra.Pos.Agent.Contract;

public static class LocalContract
{
    public const string Kind = "pos-agent";
    public const int DefaultWellKnownPort = 17321;
    public const int ContractVersion = 1;
    public const string HealthCapability = "health";

    public static class Features
    {
        public const string Recredential = "recredential";
        public const string OutboxDeadLetterAck = "outbox-dead-letter-ack";
        /// <summary>
        /// Lists both feature names.
        /// </summary>
        public static readonly IReadOnlyList<string> All = [Recredential, OutboxDeadLetterAck];
    }
}
