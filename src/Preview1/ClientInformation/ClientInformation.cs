/*
 * Holds a client's name, type and optional version; Unknown is the fallback with no version set.
 */
using System;

namespace Dalnonix.Cms.Preview1.ClientInformation
{
    internal readonly struct Client
    {
        public string Name { get; init; }
        public ClientType Type { get; init; }
        public Version? Version { get; init; }

        public static readonly Client Unknown = new Client
        {
            Name = "Unknown",
            Type = ClientType.Unknown,
        };
    }
}
