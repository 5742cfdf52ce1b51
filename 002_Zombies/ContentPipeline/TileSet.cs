/*
 * Reads a .tileset XML file into tiles of three by three cells and writes them for the game's tile
 * set reader. Each cell holds four exit values and a dictionary of named string attributes. The
 * importer fills all nine cells with defaults before reading any cell elements, so the writer can
 * emit every cell of every tile. Both importer and writer walk the cells with y as the outer loop.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace Belvefen.Zombies.ContentPipeline
{
    public class TileCellSource
    {
        /// <summary>
        /// -1 is the default for every exit, and it is what a cell not mentioned in the XML keeps.
        /// </summary>
        public short North = -1, East = -1, West = -1, South = -1;
        public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();
    }

    public class TileSource
    {
        public string Name;
        public short Bullets, Life, Zombies;
        public bool IsNamedBuilding;
        /// <summary>
        /// Indexed [x, y], with x running west to east and y north to south.
        /// </summary>
        public readonly TileCellSource[,] Cells = new TileCellSource[3, 3];
    }

    public class TileSetSource
    {
        public string Name;
        public readonly List<TileSource> Tiles = new List<TileSource>();
    }

    /// <summary>
    /// Imports &lt;tileset name&gt; with &lt;tile name bullets life zombies named&gt; holding up to nine
    /// &lt;cell x y north east west south attributes="road walkable wall-n key=value"/&gt;
    /// (x west to east, y north to south, 0..2; exits default to -1, a missing cell has none).
    /// </summary>
    [ContentImporter(".tileset", DisplayName = "Tile Set Importer - Zombies", DefaultProcessor = "PassThroughProcessor")]
    public class TileSetImporter : ContentImporter<TileSetSource>
    {
        public override TileSetSource Import(string filename, ContentImporterContext context)
        {
            var root = XDocument.Load(filename).Root;
            var set = new TileSetSource { Name = SourceXml.Str(root, "name", "") };
            foreach (var t in root.Elements("tile"))
            {
                var tile = new TileSource
                {
                    Name = SourceXml.Str(t, "name", ""),
                    Bullets = (short)SourceXml.Int(t, "bullets", 0),
                    Life = (short)SourceXml.Int(t, "life", 0),
                    Zombies = (short)SourceXml.Int(t, "zombies", 0),
                    IsNamedBuilding = SourceXml.Bool(t, "named", false),
                };
                // Pre-filling lets a tile list only the cells it needs.
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 3; x++)
                        tile.Cells[x, y] = new TileCellSource();
                foreach (var c in t.Elements("cell"))
                {
                    // x and y default to 0, and a value outside 0..2 throws
                    // IndexOutOfRangeException. A repeated position overwrites the exits and adds
                    // its attributes to the same cell.
                    var cell = tile.Cells[SourceXml.Int(c, "x", 0), SourceXml.Int(c, "y", 0)];
                    cell.North = (short)SourceXml.Int(c, "north", -1);
                    cell.East = (short)SourceXml.Int(c, "east", -1);
                    cell.West = (short)SourceXml.Int(c, "west", -1);
                    cell.South = (short)SourceXml.Int(c, "south", -1);
                    foreach (var attribute in SourceXml.Str(c, "attributes", "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Split at the first '=', so "key=a=b" stores "a=b", while a bare token
                        // such as road stores an empty value. Dictionary.Add throws when a key
                        // repeats within one cell.
                        int eq = attribute.IndexOf('=');
                        if (eq < 0)
                            cell.Attributes.Add(attribute, "");
                        else
                            cell.Attributes.Add(attribute.Substring(0, eq), attribute.Substring(eq + 1));
                    }
                }
                set.Tiles.Add(tile);
            }
            return set;
        }
    }

    /// <summary>
    /// Writes a tile set as Belvefen.Zombies.TileSetReader reads it.
    /// </summary>
    [ContentTypeWriter]
    public class TileSetWriter : ContentTypeWriter<TileSetSource>
    {
        protected override void Write(ContentWriter output, TileSetSource value)
        {
            output.Write(value.Name);
            output.Write(value.Tiles.Count);
            foreach (var tile in value.Tiles)
            {
                output.Write(tile.Name);
                output.Write(tile.Bullets);
                output.Write(tile.Life);
                output.Write(tile.Zombies);
                output.Write(tile.IsNamedBuilding);
                // Nine cells per tile in row order, north row first: (0,0), (1,0), (2,0), (0,1)
                // and so on.
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 3; x++)
                    {
                        var cell = tile.Cells[x, y];
                        output.Write(cell.North);
                        output.Write(cell.East);
                        output.Write(cell.West);
                        output.Write(cell.South);
                        // Attribute count is written as a short, followed by each key and value
                        // string.
                        output.Write((short)cell.Attributes.Count);
                        foreach (var pair in cell.Attributes)
                        {
                            output.Write(pair.Key);
                            output.Write(pair.Value);
                        }
                    }
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "Belvefen.Zombies.TileSetReader, PhoneGameLibrary";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "Belvefen.Zombies.TileSet, PhoneGameLibrary";
        }
    }
}
