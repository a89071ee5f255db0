/*
 * Declares a parameterless void delegate; GameClient's Tick has this shape and is attached to the
 * simulator's OnTick.
 */
using Neon.Core;
using Neon.Core.Client;
using Neon.Core.Server;
using static Neon.Core.IO.DataWriter;

namespace Neon.Debug
{
    public delegate void EndpointSimulatorTickHandler();
}
