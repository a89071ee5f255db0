/*
 * Bit flags where All sets both the Client and Server bits.
 */
using System;

namespace Neon.Core.Server.CommandSystem
{
    [Flags]
    public enum CommandContext
    {
        Client = 1 << 0,
        Server = 1 << 1,
        All = Client | Server
    }
}
