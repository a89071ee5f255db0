/*
 * Declares a parameterless, void callback delegate type in the client namespace.
 */
using Neon.Core.Utils;
using Neon.Debug;

namespace Neon.Core.Client
{
    public delegate void ReconnectHandler();
}
