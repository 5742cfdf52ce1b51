/*
 * Attribute helpers shared by the importers. Each one returns the given default when the attribute
 * is absent. A present attribute is parsed, numbers with the invariant culture, so malformed text
 * throws rather than falling back to the default.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;

namespace Belvefen.Zombies.ContentPipeline
{
    /// <summary>
    /// Reads the attributes of the plain XML sources: a missing attribute gives the default.
    /// </summary>
    static class SourceXml
    {
        public static string Str(XElement e, string name, string def)
        {
            var a = e.Attribute(name);
            return a == null ? def : a.Value;
        }

        public static int Int(XElement e, string name, int def)
        {
            var a = e.Attribute(name);
            return a == null ? def : int.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        public static float Float(XElement e, string name, float def)
        {
            var a = e.Attribute(name);
            return a == null ? def : float.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        public static bool Bool(XElement e, string name, bool def)
        {
            var a = e.Attribute(name);
            return a == null ? def : bool.Parse(a.Value);
        }

        /// <summary>"x y z".</summary>
        public static Vector3 Vector(XElement e, string name, Vector3 def)
        {
            var a = e.Attribute(name);
            if (a == null) return def;
            // Spaces and commas both separate and empty entries are dropped, so "1, 2 3" gives (1,
            // 2, 3); any count other than three throws.
            var p = a.Value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 3) throw new InvalidContentException(string.Format("{0}=\"{1}\": three numbers expected.", name, a.Value));
            return new Vector3(ParseF(p[0]), ParseF(p[1]), ParseF(p[2]));
        }

        /// <summary>"#RRGGBB", "#AARRGGBB" or a decimal ARGB number.</summary>
        public static int Argb(string value)
        {
            if (value.StartsWith("#"))
            {
                uint c = uint.Parse(value.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // A six-digit hex colour gets full alpha: "#FF0000" becomes 0xFFFF0000, while
                // "#80FF0000" keeps alpha 0x80.
                return (int)(value.Length == 7 ? c | 0xFF000000 : c);
            }
            // Parsed as long so that values above int.MaxValue, such as 4278190080 for opaque
            // black, are accepted before the cast.
            return (int)long.Parse(value, CultureInfo.InvariantCulture);
        }

        public static Color Color(XElement e, string name, Color def)
        {
            var a = e.Attribute(name);
            if (a == null) return def;
            uint c = (uint)Argb(a.Value);
            // Unpacks the ARGB bytes into Color's red, green, blue, alpha order: 0x80FF0000 gives
            // red 255, green 0, blue 0, alpha 128.
            return new Color((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24));
        }

        static float ParseF(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
