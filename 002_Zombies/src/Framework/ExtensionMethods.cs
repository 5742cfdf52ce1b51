/*
 * Small drawing and text helpers. The stroked string is drawn as offset copies under the main
 * text, a Point converts to a Vector2, and a number is appended by writing its digits straight
 * into the StringBuilder instead of formatting it as a separate string.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using System.Text;
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Framework
{
    static class ExtensionMethods
    {
        public static void DrawStrokedString(this SpriteBatch spriteBatch, SpriteFont spriteFont, string text, Vector2 position, Color color, Color strokeColor, int strokeSize)
        {
            // Draws (2s+1)² − 1 outline copies in a square around the text: strokeSize 1 gives 8
            // copies, 2 gives 24 and 0 gives none.
            for (int x = -strokeSize; x <= strokeSize; ++x)
            {
                for (int y = -strokeSize; y <= strokeSize; ++y)
                {
                    if (y != 0 || x != 0)
                        spriteBatch.DrawString(spriteFont, text, position + new Vector2(y, x), strokeColor);
                }
            }
            spriteBatch.DrawString(spriteFont, text, position, color);
        }

        public static Vector2 ToVector2(this Point point)
        {
            return new Vector2() { X = point.X, Y = point.Y };
        }

        public static void AppendNumber(this StringBuilder stringBuilder, long value)
        {
            if (value < 0)
            {
                stringBuilder.Append('-');
                value = -value;
            }

            // Calculate length of digits
            int digits = 0;
            long temp = value;
            // The do-while counts at least one digit, so a value of zero still writes "0".
            do
            {
                temp /= 10;
                digits++;
            } while (temp > 0);

            // Set new length
            stringBuilder.Length += digits;
            // Example: appending 407 to "ab" grows the length to 5, then fills indexes 4, 3 and 2
            // with '7', '0' and '4'.
            int n = stringBuilder.Length - 1;

            // Fill characters in reverse order
            while (digits > 0)
            {
                stringBuilder[n--] = (char)('0' + (value % 10));
                value /= 10;
                digits--;
            }
        }
    }
}
