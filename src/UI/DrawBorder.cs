/*
 * Holds a border's color, black by default, and width, one by default.
 */
using System.Drawing;

namespace UI
{
    public class DrawBorder
    {
        public Color Color = Color.Black;
        public float Width = 1;
    }
}
