/*
 * Two-value enum naming whether code runs as client or server.
 */
namespace Neon.Core.GameEngine
{
	public enum GameContext
    {
        Client = 0,
        Server = 1,
    }
}
