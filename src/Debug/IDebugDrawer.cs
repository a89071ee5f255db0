/*
 * Drawing surface for debug overlays in 2D coordinates: set a current RGBA color, then draw rays,
 * lines, boxes, circles and labels at given positions.
 */
namespace Neon.Debug
{
	public interface IDebugDrawer
    {
        void SetColor(float r, float g, float b, float a);
        void DrawRay(float posX, float posY, float dirX, float dirY);
        void DrawLine(float posX, float posY, float endX, float endY);
        void DrawBox(float posX, float posY, float sizeX, float sizeY);
        void DrawCircle(float posX, float posY, float radius);
        void DrawLabel(float posX, float posY, string label);
    }
}
