/*
 * Loads a packed sprite sheet from compiled content and splits it into one view per image.
 * ImagePackReader reads data from the stream in this order: the shared texture, a table of source
 * frame sizes, the images with their grid sizes and optional names, and then one record per frame.
 * It fills ImagePack's flat per-frame arrays and works out where each image's frames begin.
 * Initialize must run next, as Read does last, to cut those arrays into the PackedImage objects
 * that the indexers return. Dispose releases the texture and every PackedImage.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Toolchain.ImagePacker
{
    public class ImagePack : IDisposable
    {
        public Texture2D Image { get; set; }
        public int FrameCount { get; set; }
        public Measurement[] Frames { get; set; }
        public int[] FramesWide { get; set; }
        public int[] FramesHigh { get; set; }
        public int[] FrameWidths { get; set; }
        public int[] FrameHeights { get; set; }
        /// <summary>
        /// Index into Frames of each image's first frame. Entry 0 stays 0, and each later entry
        /// adds the previous image's FramesWide × FramesHigh.
        /// </summary>
        public int[] StartFrame;
        /// <summary>
        /// Only frames read as references to another frame get a value here, taken from the low
        /// three bits of their tag. Other entries stay 0.
        /// </summary>
        public int[] Rotations { get; set; }
        public int PackCount { get { return packedImages.Length; } }

        public PackedImage this[int index]
        {
            get { return packedImages[index]; }
        }
        public PackedImage this[string name]
        {
            // Throws KeyNotFoundException for an unknown name. Images stored with an empty name
            // can only be reached by number.
            get { return this[dictionary[name]]; }
        }

        protected PackedImage[] packedImages;
        protected internal Dictionary<string, int> dictionary = new Dictionary<string, int>();
        private bool disposed = false;

        public Dictionary<string, int>.KeyCollection Keys
        {
            get { return dictionary.Keys; }
        }
        /// <summary>
        /// Needs StartFrame, FrameCount and the per-frame arrays filled first. Each image runs from
        /// its start frame up to the frame before the next image's start; the last image runs up to
        /// FrameCount - 1. With grids 2×1 and 3×2 and FrameCount 8, StartFrame is [0, 2], so image
        /// 0 gets frames 0–1 and image 1 gets frames 2–7.
        /// </summary>
        internal void Initialize()
        {
            packedImages = new PackedImage[StartFrame.Length];   // every image, named or not
            for (int i = 0; i < packedImages.Length; i++)
            {
                PackedImage packedImage = new PackedImage();
                int start = StartFrame[i];
                int last = i + 1 < StartFrame.Length ? StartFrame[i + 1] - 1 : FrameCount - 1;

                packedImage.Image = Image;
                packedImage.FramesWide = FramesWide[i];
                packedImage.FramesHigh = FramesHigh[i];
                // The frame size comes from the image's first frame only.
                packedImage.FrameWidth = FrameWidths[start];
                packedImage.FrameHeight = FrameHeights[start];

                int length = last - start + 1;
                packedImage.Frames = new Measurement[length];
                Array.Copy(Frames, start, packedImage.Frames, 0, length);

                packedImages[i] = packedImage;
            }
        }

        public void Dispose()
        {
            // A second call returns at once, so Dispose can be called more than once.
            if (disposed) return;

            Image.Dispose();
            Image = null;

            foreach (PackedImage packedImage in packedImages)
            {
                packedImage.Dispose();
            }

            disposed = true;
        }
    }

    public class ImagePackReader : ContentTypeReader<ImagePack>
    {
        private const int RotationMask = 7;

        protected override ImagePack Read(ContentReader input, ImagePack existingInstance)
        {
            ImagePack imagePack = new ImagePack();

            imagePack.Image = input.ReadObject<Texture2D>();

            // Source frame sizes are stored as a width and then a height for each entry. Frame
            // records below look sizes up here by index.
            int sourceFrameCount = input.ReadInt32();
            int[] sourceFrameWidths = new int[sourceFrameCount];
            int[] sourceFrameHeights = new int[sourceFrameCount];
            for (int i = 0; i < sourceFrameCount; i++)
            {
                sourceFrameWidths[i] = input.ReadInt32();
                sourceFrameHeights[i] = input.ReadInt32();
            }

            int imageCount = input.ReadInt32();
            imagePack.FramesWide = new int[imageCount];
            imagePack.FramesHigh = new int[imageCount];
            imagePack.StartFrame = new int[imageCount];

            int startFrame = 0;
            for (int i = 0; i < imageCount; i++)
            {
                string name = input.ReadString();
                // Images with an empty name are left out of the name map. A repeated name makes
                // Dictionary.Add throw, so names must be unique.
                if (name.Length > 0) imagePack.dictionary.Add(name, i);

                imagePack.FramesWide[i] = input.ReadInt32();
                imagePack.FramesHigh[i] = input.ReadInt32();

                // StartFrame[0] keeps its default of 0.
                if (i > 0)
                {
                    startFrame += imagePack.FramesWide[i - 1] * imagePack.FramesHigh[i - 1];
                    imagePack.StartFrame[i] = startFrame;
                }
            }

            // Frame records follow the image order, so each image's frames form one consecutive
            // run starting at its StartFrame.
            imagePack.FrameCount = input.ReadInt32();
            imagePack.FrameWidths = new int[imagePack.FrameCount];
            imagePack.FrameHeights = new int[imagePack.FrameCount];
            imagePack.Frames = new Measurement[imagePack.FrameCount];
            imagePack.Rotations = new int[imagePack.FrameCount];

            for (int i = 0; i < imagePack.Frames.Length; i++)
            {
                int tf = input.ReadInt32();

                imagePack.Frames[i] = new Measurement();
                // Bit 7 of the tag picks the record kind. When it is clear, the record is full,
                // with a source frame index and a rectangle. When it is set, the record copies
                // frame f and takes a rotation from the low three bits. For tf = 131, bit 7 is set
                // and the rotation is 131 & 7 = 3.
                if ((tf >> 7 & 1) == 0)
                {
                    int f = input.ReadInt32();
                    imagePack.FrameWidths[i] = sourceFrameWidths[f];
                    imagePack.FrameHeights[i] = sourceFrameHeights[f];
                    imagePack.Frames[i].Position.X = input.ReadInt32();
                    imagePack.Frames[i].Position.Y = input.ReadInt32();
                    imagePack.Frames[i].Width = input.ReadInt32();
                    imagePack.Frames[i].Height = input.ReadInt32();
                }
                else
                {
                    int f = input.ReadInt32();
                    imagePack.Rotations[i] = tf & RotationMask;
                    // The copy reads from the frames filled so far, so f has to name an earlier
                    // frame for the copy to get data.
                    imagePack.FrameWidths[i] = imagePack.FrameWidths[f];
                    imagePack.FrameHeights[i] = imagePack.FrameHeights[f];
                    imagePack.Frames[i].Position = imagePack.Frames[f].Position;
                    imagePack.Frames[i].Width = imagePack.Frames[f].Width;
                    imagePack.Frames[i].Height = imagePack.Frames[f].Height;
                }

                // Both record kinds end with the offset, stored Y first and then X.
                imagePack.Frames[i].Offset.Y = input.ReadInt32();
                imagePack.Frames[i].Offset.X = input.ReadInt32();
            }

            imagePack.Initialize();
            return imagePack;
        }
    }
}
