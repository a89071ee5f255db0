/*
 * Contract with a settable WasDisabled flag, a bool-returning Rewind to a given time, and Restore.
 */
namespace Neon.Core.GameEngine
{
    public interface IRewindableEntity
    {
        bool WasDisabled { get; set; }

        bool Rewind(double toTime);
        void Restore();
    }
}
