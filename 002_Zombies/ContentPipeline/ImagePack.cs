/*
 * Turns a .pack XML description into a placeholder texture holding grids of frames, and serializes
 * it for the runtime image-pack reader. The importer stacks the images top to bottom and records
 * each one's Top offset. It sizes one bitmap to the widest image and the summed heights, then
 * fills every frame with a shade of its image's colour. The writer emits the texture, then sizes,
 * names and one rectangle per frame, all derived from the same Top offsets and frame sizes. Its
 * frame order therefore matches the row-major frame numbering the importer uses for shading.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace Belvefen.Zombies.ContentPipeline
{
    public class PackImageSource
    {
        public string Name;
        public int FramesWide, FramesHigh, FrameWidth, FrameHeight;
        /// <summary>
        /// Pixel row where this image's block starts in the shared texture: the sum of FramesHigh *
        /// FrameHeight over every image before it.
        /// </summary>
        public int Top;
    }

    /// <summary>
    /// An image pack: its images (each a grid of frames) laid out in one texture, one image under another.
    /// </summary>
    public class ImagePackSource
    {
        public Texture2DContent Texture;
        public readonly List<PackImageSource> Images = new List<PackImageSource>();
    }

    /// <summary>
    /// Imports &lt;pack color="#AARRGGBB"&gt; with &lt;image name framesWide framesHigh width height [color]/&gt;
    /// (width and height of one frame). The texture is a flat-colour placeholder of the needed size, each further frame lighter.
    /// </summary>
    [ContentImporter(".pack", DisplayName = "Image Pack Importer - Zombies", DefaultProcessor = "PassThroughProcessor")]
    public class ImagePackImporter : ContentImporter<ImagePackSource>
    {
        public override ImagePackSource Import(string filename, ContentImporterContext context)
        {
            var root = XDocument.Load(filename).Root;
            var packColor = SourceXml.Color(root, "color", new Color(128, 128, 128, 160));
            var pack = new ImagePackSource();
            var colors = new List<Color>();
            int top = 0;
            foreach (var e in root.Elements("image"))
            {
                var image = new PackImageSource
                {
                    Name = SourceXml.Str(e, "name", ""),
                    FramesWide = SourceXml.Int(e, "framesWide", 1),
                    FramesHigh = SourceXml.Int(e, "framesHigh", 1),
                    FrameWidth = SourceXml.Int(e, "width", 32),
                    FrameHeight = SourceXml.Int(e, "height", 32),
                    Top = top,
                };
                // Example: an image of 4x2 frames at 32x32 followed by one of 1x1 at 16x16 gets
                // Top 0 and 64, and top ends at 80, the texture height.
                top += image.FramesHigh * image.FrameHeight;
                pack.Images.Add(image);
                colors.Add(SourceXml.Color(e, "color", packColor));
            }

            // Width is the widest image block. DefaultIfEmpty and the Max with 1 make an empty
            // pack a 1x1 texture, rather than failing on Max of nothing or on a zero size.
            int width = System.Math.Max(1, pack.Images.Select(i => i.FramesWide * i.FrameWidth).DefaultIfEmpty(1).Max());
            var bitmap = new PixelBitmapContent<Color>(width, System.Math.Max(1, top));
            for (int i = 0; i < pack.Images.Count; i++)
            {
                var image = pack.Images[i];
                // Frame index is row-major within the image: in the 4x2 example, pixel (70, 40)
                // lies in frame row 1, column 2, so it gets frame 1*4+2 = 6.
                for (int y = image.Top; y < image.Top + image.FramesHigh * image.FrameHeight; y++)
                    for (int x = 0; x < image.FramesWide * image.FrameWidth; x++)
                        bitmap.SetPixel(x, y, FrameColor(colors[i], (y - image.Top) / image.FrameHeight * image.FramesWide + x / image.FrameWidth));
            }
            pack.Texture = new Texture2DContent();
            pack.Texture.Mipmaps.Add(bitmap);
            return pack;
        }

        // Each further frame a lighter shade of the image's colour, so that every state the menus show by frame can be seen.
        static Color FrameColor(Color color, int frame)
        {
            // Frame n moves n/(n+1) of the way to white: frame 0 keeps the colour, frame 1 is
            // halfway and frame 3 is three quarters. The alpha is then restored so every frame
            // keeps the image's transparency.
            var shade = Color.Lerp(color, Color.White, frame / (frame + 1f));
            shade.A = color.A;
            return shade;
        }
    }

    /// <summary>
    /// Writes an image pack as Belvefen.Toolchain.ImagePacker.ImagePackReader reads it: one source size per image,
    /// each frame its own rectangle, no offsets.
    /// </summary>
    [ContentTypeWriter]
    public class ImagePackWriter : ContentTypeWriter<ImagePackSource>
    {
        protected override void Write(ContentWriter output, ImagePackSource value)
        {
            output.WriteObject(value.Texture);

            // The same count is written for this sizes section and again for the names section
            // below.
            output.Write(value.Images.Count);
            foreach (var image in value.Images)
            {
                output.Write(image.FrameWidth);
                output.Write(image.FrameHeight);
            }

            output.Write(value.Images.Count);
            foreach (var image in value.Images)
            {
                output.Write(image.Name);
                output.Write(image.FramesWide);
                output.Write(image.FramesHigh);
            }

            // Total frame count, then the frames in image order and, within an image, row by row,
            // matching the frame numbering used for shading. In the example, frame 6 of the first
            // image gets x 64, y 0+32, size 32 by 32.
            output.Write(value.Images.Sum(i => i.FramesWide * i.FramesHigh));
            for (int source = 0; source < value.Images.Count; source++)
            {
                var image = value.Images[source];
                for (int fy = 0; fy < image.FramesHigh; fy++)
                    for (int fx = 0; fx < image.FramesWide; fx++)
                    {
                        output.Write(0);
                        // Index of the image, into the sizes written above, that this frame
                        // belongs to.
                        output.Write(source);
                        output.Write(fx * image.FrameWidth);
                        output.Write(image.Top + fy * image.FrameHeight);
                        output.Write(image.FrameWidth);
                        output.Write(image.FrameHeight);
                        output.Write(0);
                        output.Write(0);
                    }
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "Belvefen.Toolchain.ImagePacker.ImagePackReader, PhoneGameLibrary";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "Belvefen.Toolchain.ImagePacker.ImagePack, PhoneGameLibrary";
        }
    }
}
