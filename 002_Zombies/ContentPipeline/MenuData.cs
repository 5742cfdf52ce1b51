/*
 * Reads a .menu XML tree of items into source objects and writes them out in a fixed binary field
 * order for the FengShui runtime reader. One static table, MenuItemSource.Fields, gives each
 * field's name, storage kind, default and optional enum type. Its order is the order the writer
 * emits values, so adding, removing or reordering entries changes the binary format. Each item
 * starts with every default and the importer overwrites only the attributes present. The writer
 * recurses through an item's children after writing that item's fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace Belvefen.Zombies.ContentPipeline
{
    /// <summary>
    /// Storage kind per field; Color values are held and written as a packed ARGB int, the same as
    /// Int32.
    /// </summary>
    enum FieldKind { Str, Bool, Int16, Int32, Int64, Color }

    class MenuField
    {
        public readonly string Name;
        public readonly FieldKind Kind;
        public readonly object Default;
        /// <summary>
        /// Enum type whose member names may stand in for a number in an Int16 field; null means
        /// numbers only.
        /// </summary>
        public readonly Type Enum;

        public MenuField(string name, FieldKind kind, object def, Type enumType = null)
        {
            Name = name;
            Kind = kind;
            Default = def;
            Enum = enumType;
        }
    }

    /// <summary>
    /// One menu item of a menu source: its field values in FengShuiReader's order, and its children.
    /// </summary>
    public class MenuItemSource
    {
        /// <summary>
        /// Position in this array is the serialized order, and Values is indexed by the same
        /// position.
        /// </summary>
        internal static readonly MenuField[] Fields =
        {
            new MenuField("name", FieldKind.Str, ""),
            new MenuField("initialVisibility", FieldKind.Bool, true),
            new MenuField("enabled", FieldKind.Bool, true),
            new MenuField("mask", FieldKind.Bool, false),
            new MenuField("allowFocus", FieldKind.Bool, false),
            new MenuField("scrolling", FieldKind.Bool, false),
            new MenuField("type", FieldKind.Int16, (short)-1, typeof(FengShui.MenuItemType)),
            new MenuField("text_key", FieldKind.Str, ""),
            new MenuField("trans_in", FieldKind.Int16, (short)0, typeof(FengShui.TransitionStyle)),
            new MenuField("trans_in_delay", FieldKind.Int64, 0L),
            new MenuField("trans_in_duration", FieldKind.Int64, 0L),
            new MenuField("trans_out", FieldKind.Int16, (short)0, typeof(FengShui.TransitionStyle)),
            new MenuField("trans_out_delay", FieldKind.Int64, 0L),
            new MenuField("trans_out_duration", FieldKind.Int64, 0L),
            new MenuField("bounce_amt", FieldKind.Int16, (short)0),
            new MenuField("isAnimating", FieldKind.Bool, false),
            new MenuField("anim_delay", FieldKind.Int32, 0),
            new MenuField("anim_loop_delay", FieldKind.Int32, 0),
            new MenuField("anim_speed", FieldKind.Int32, 0),
            new MenuField("rotation_speed", FieldKind.Int32, 0),
            new MenuField("nav_up", FieldKind.Str, ""),
            new MenuField("nav_right", FieldKind.Str, ""),
            new MenuField("nav_down", FieldKind.Str, ""),
            new MenuField("nav_left", FieldKind.Str, ""),
            new MenuField("nav_select", FieldKind.Str, ""),
            new MenuField("softkey1", FieldKind.Str, ""),
            new MenuField("softkey2", FieldKind.Str, ""),
            new MenuField("placement_x", FieldKind.Int32, 0),
            new MenuField("placement_y", FieldKind.Int32, 0),
            new MenuField("placement_width", FieldKind.Int32, 0),
            new MenuField("placement_height", FieldKind.Int32, 0),
            new MenuField("alignment", FieldKind.Int16, (short)0, typeof(FengShui.Alignment)),
            new MenuField("anchor", FieldKind.Int16, (short)0, typeof(FengShui.Alignment)),
            new MenuField("rotation", FieldKind.Int32, 0),
            new MenuField("stretch", FieldKind.Bool, false),
            new MenuField("tile", FieldKind.Bool, false),
            new MenuField("isPriceless", FieldKind.Bool, false),
            new MenuField("color", FieldKind.Color, unchecked((int)0xFFFFFFFF)),
            new MenuField("stroke_color", FieldKind.Color, unchecked((int)0xFF000000)),
            new MenuField("stroke_width", FieldKind.Int32, 0),
            new MenuField("img_name", FieldKind.Str, ""),
        };

        /// <summary>
        /// Each item gets its own copy of all defaults, so an item with no attributes writes every
        /// default.
        /// </summary>
        public readonly object[] Values = Fields.Select(f => f.Default).ToArray();
        public readonly List<MenuItemSource> Children = new List<MenuItemSource>();

        internal static MenuItemSource Parse(XElement element)
        {
            var item = new MenuItemSource();
            foreach (var attribute in element.Attributes())
            {
                // Attribute names must match field names exactly, case included; any unmatched
                // attribute stops the import with InvalidContentException.
                int index = Array.FindIndex(Fields, f => f.Name == attribute.Name.LocalName);
                if (index < 0)
                    throw new InvalidContentException(string.Format("Menu item field '{0}' is unknown.", attribute.Name.LocalName));
                item.Values[index] = ParseValue(Fields[index], attribute.Value);
            }
            // Only child elements named item are read, recursively, so the item tree mirrors the
            // XML nesting.
            foreach (var child in element.Elements("item"))
                item.Children.Add(Parse(child));
            return item;
        }

        static object ParseValue(MenuField field, string value)
        {
            var c = CultureInfo.InvariantCulture;
            switch (field.Kind)
            {
            case FieldKind.Str: return value;
            // bool.Parse accepts true or false in any letter case, not 1 or 0.
            case FieldKind.Bool: return bool.Parse(value);
            case FieldKind.Int32: return int.Parse(value, c);
            case FieldKind.Int64: return long.Parse(value, c);
            case FieldKind.Color: return SourceXml.Argb(value);
            default:
                short number;
                // Numeric text wins even for enum fields. Without an enum type, a non-numeric
                // value reaches short.Parse and throws a FormatException.
                if (field.Enum == null || short.TryParse(value, NumberStyles.Integer, c, out number))
                    return short.Parse(value, c);
                // Names match case-insensitively, and '|' becomes ',' so "Left|Top" combines flags
                // the way Enum.Parse treats a comma list; the resulting enum value is converted to
                // short.
                return Convert.ToInt16(System.Enum.Parse(field.Enum, value.Replace('|', ','), true));
            }
        }
    }

    /// <summary>
    /// A menu source: the top-level items.
    /// </summary>
    public class MenuSource
    {
        public readonly List<MenuItemSource> Items = new List<MenuItemSource>();
    }

    /// <summary>
    /// Imports a menu: &lt;menu&gt; holding nested &lt;item&gt; elements whose attributes are the FengShuiReader
    /// field names, each given only where it differs from its default.
    /// </summary>
    [ContentImporter(".menu", DisplayName = "Menu Importer - Zombies", DefaultProcessor = "PassThroughProcessor")]
    public class MenuImporter : ContentImporter<MenuSource>
    {
        public override MenuSource Import(string filename, ContentImporterContext context)
        {
            var menu = new MenuSource();
            // Only item children of the root element become top-level items.
            foreach (var element in XDocument.Load(filename).Root.Elements("item"))
                menu.Items.Add(MenuItemSource.Parse(element));
            return menu;
        }
    }

    /// <summary>
    /// Writes a menu in exactly the order FengShui.FengShuiReader reads it.
    /// </summary>
    [ContentTypeWriter]
    public class MenuDataWriter : ContentTypeWriter<MenuSource>
    {
        protected override void Write(ContentWriter output, MenuSource value)
        {
            WriteItems(output, value.Items);
        }

        static void WriteItems(ContentWriter output, List<MenuItemSource> items)
        {
            // Each level is a count followed by its items. An item's children list comes right
            // after its fields, so the stream is depth-first pre-order, and a childless item still
            // writes a zero count.
            output.Write(items.Count);
            foreach (var item in items)
            {
                for (int i = 0; i < MenuItemSource.Fields.Length; i++)
                {
                    object v = item.Values[i];
                    switch (MenuItemSource.Fields[i].Kind)
                    {
                    case FieldKind.Str: output.Write((string)v); break;
                    case FieldKind.Bool: output.Write((bool)v); break;
                    case FieldKind.Int16: output.Write((short)v); break;
                    case FieldKind.Int64: output.Write((long)v); break;
                    // Int32 and Color both land here and are written as int.
                    default: output.Write((int)v); break;
                    }
                }
                WriteItems(output, item.Children);
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "FengShui.FengShuiReader, PhoneGameLibrary";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "FengShui.MenuData, PhoneGameLibrary";
        }
    }
}
