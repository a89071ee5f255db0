/*
 * Single-method contract for types that can be put back into a reset state.
 */
namespace Neon.Core.Utils
{
    public interface IPoolable
    {
        void Reset();
    }
}
