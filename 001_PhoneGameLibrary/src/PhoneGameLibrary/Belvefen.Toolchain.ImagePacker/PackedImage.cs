/*
 * Draws frames of a sprite sheet whose frames were trimmed before packing, and reads such sheets
 * from compiled content. PackedImageReader fills a PackedImage with the texture, the frame grid,
 * the untrimmed frame size and one Measurement per frame. Every Draw overload fills in defaults
 * and passes down to the nine-argument Draw. That method cuts the frame's trimmed area from the
 * texture, shrinks the destination by the trimmed amount and shifts the origin by the trim offset,
 * so the sprite lands where the untrimmed frame would have drawn it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using TextureFilter = Microsoft.Xna.Framework.Graphics.TextureFilter;

namespace Belvefen.Toolchain.ImagePacker 
{
	/// <summary>
	/// Placement of one trimmed frame: Width and Height are its trimmed size, Position is its
	/// top-left in the packed texture, and Offset shifts where it is drawn inside the untrimmed
	/// frame.
	/// </summary>
	public class Measurement 
	{
		public int Width;
		public int Height;
		public Point Offset;
		public Point Position;
	}
}

namespace Belvefen.Toolchain.ImagePacker 
{
	public class PackedImage : IDisposable
	{
		public Texture2D Image { get; set; }

		/// <summary>
		/// Reports the untrimmed frame size, not the texture size or any frame's trimmed size.
		/// </summary>
		public int Width { get { return this.FrameWidth; } }
		public int Height { get { return this.FrameHeight; } }

		public int FramesWide { get; set; }
		public int FramesHigh { get; set; }
		public int FrameWidth { get; set; }
		public int FrameHeight { get; set; }

		public Measurement[] Frames { get; set; }
		
		public void Draw(SpriteBatch spriteBatch, Rectangle rect, Color color)
		{
			this.Draw(spriteBatch, rect, color, 0, SpriteEffects.None);
		}
		public void Draw(SpriteBatch spriteBatch, int x, int y, Color color)
		{
			this.Draw(spriteBatch, x, y, 0, 0, color);
		}
		public void Draw(SpriteBatch spriteBatch, int x, int y, int x_frame, int y_frame, Color color)
		{
			this.Draw(spriteBatch, new Vector2(x, y), x_frame, y_frame, color, 0.0f, Vector2.Zero, 1f, SpriteEffects.None);
		}

		public void Draw(SpriteBatch spriteBatch, Vector2 position, Color color, float rotation, float scale, SpriteEffects effects)
		{
			this.Draw(spriteBatch, position, 0, 0, color, rotation, Vector2.Zero, scale, effects);
		}
		public void Draw(SpriteBatch spriteBatch, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects)
		{
			this.Draw(spriteBatch, position, 0, 0, color, rotation, origin, scale, effects);
		}
		/// <summary>
		/// The position is rounded, and the size is the untrimmed frame size times scale,
		/// truncated; a 64x64 frame at scale 1.5 gives a 96x96 rectangle.
		/// </summary>
		public void Draw(SpriteBatch spriteBatch, Vector2 position, int x_frame, int y_frame, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects)
		{
			Rectangle destination = new Rectangle((int)Math.Round(position.X), (int)Math.Round(position.Y), (int)(FrameWidth * scale), (int)(FrameHeight * scale));
			this.Draw(spriteBatch, destination, null, x_frame, y_frame, color, rotation, origin, effects);
		}

		/**
		 * Draws a frame of the pack without a source rectangle
		 */
		public void Draw(SpriteBatch spriteBatch, Rectangle destination, Color color, float rotation, SpriteEffects effects)
		{
			this.Draw(spriteBatch, destination, 0, 0, color, rotation, effects);
		}

		/**
		 * Draws a frame of the pack without an origin.
		 */
		public void Draw(SpriteBatch spriteBatch, Rectangle destination, Rectangle source, Color color, float rotation, SpriteEffects effects)
		{
			this.Draw(spriteBatch, destination, source, 0, 0, color, rotation, Vector2.Zero, effects);
		}

		/**
		 * Draws a frame of the pack without x-y coordinates.
		 */
		public void Draw(SpriteBatch spriteBatch, Rectangle destination, int x_frame, int y_frame, Color color, float rotation, SpriteEffects effects)
		{
			this.Draw(spriteBatch, destination, null, x_frame, y_frame, color, rotation, effects);
		}

		/**
		 * Draws a frame of the pack without an origin.
		 */
		public void Draw(SpriteBatch spriteBatch, Rectangle destination, Rectangle? source, int x_frame, int y_frame, Color color, float rotation, SpriteEffects effects)
		{
			this.Draw(spriteBatch, destination, source, x_frame, y_frame, color, rotation, Vector2.Zero, effects);
		}

		/**
		 * Base method for drawing a frame of the pack.
		 */
		public void Draw(SpriteBatch spriteBatch, Rectangle destination, Rectangle? source, int x_frame, int y_frame, 
		Color color, float rotation, Vector2 origin, SpriteEffects effects)
		{
			// Frames are stored row by row, so with FramesWide 4 the frame at column 1, row 2 is
			// index 9; a pair outside the array throws IndexOutOfRangeException.
			Measurement vframe = Frames[y_frame * FramesWide + x_frame];

			// With no source the whole untrimmed frame is used, so source coordinates are relative
			// to the frame, not the texture.
			if(!source.HasValue)
				source = new Rectangle(0, 0, FrameWidth, FrameHeight);

			// The offset terms cancel, leaving FrameWidth - vframe.Width: a 64-wide frame trimmed
			// to 48 with Offset.X 10 gives 16.
			int ox = vframe.Offset.X + (FrameWidth - (vframe.Width + vframe.Offset.X));
			int oy = vframe.Offset.Y + (FrameHeight - (vframe.Height + vframe.Offset.Y));

			Rectangle packedSource = new Rectangle(vframe.Position.X + source.Value.X, vframe.Position.Y + source.Value.Y, source.Value.Width - ox, source.Value.Height - oy);

			// Destination pixels per source pixel; drawing that frame into 128 pixels gives sw 2
			// and a final width of 128 - 32 = 96.
			float sw = (float)destination.Width / (float)source.Value.Width;
			float sh = (float)destination.Height / (float)source.Value.Height;

			destination.Width -= (int)(ox * sw);
			destination.Height -= (int)(oy * sh);

			// Subtracting Offset from the origin moves the sprite right and down by the scaled
			// offset, so in the example it starts 20 screen pixels in.
			spriteBatch.Draw(Image, destination, packedSource, color, rotation, new Vector2((int)(origin.X - vframe.Offset.X), (int)(origin.Y - vframe.Offset.Y)), effects, 0);
		}

		/// <summary>
		/// Takes a flat index into Frames and returns the trimmed area inside the packed texture.
		/// </summary>
		public Rectangle GetSourceRectangle(int frame)
		{
			Measurement measure = Frames[frame];
			return new Rectangle(measure.Position.X, measure.Position.Y, measure.Width, measure.Height);
		}
		
		bool disposed = false;
		/// <summary>
		/// After the first call has disposed the texture and cleared Image, later calls do nothing.
		/// </summary>
		public void Dispose()
		{
			if(!this.disposed)
			{
				Image.Dispose();
				Image = null;
				this.disposed = true;
			}

		}
	}

	
    public class PackedImageReader : Microsoft.Xna.Framework.Content.ContentTypeReader<PackedImage>
    {
    	/// <summary>
    	/// Always builds a new PackedImage. The reads must keep this order and these types to match
    	/// the compiled data; frame_count comes from the data, not from FramesWide times
    	/// FramesHigh.
    	/// </summary>
    	protected override PackedImage Read(ContentReader input, PackedImage existingInstance)
        {
            PackedImage ip = new PackedImage();
            ip.Image = input.ReadObject<Texture2D>();
            ip.FramesWide = input.ReadInt32();
            ip.FramesHigh = input.ReadInt32();
            ip.FrameWidth = input.ReadInt32();
            ip.FrameHeight = input.ReadInt32();

            int frame_count = input.ReadInt32();
            ip.Frames = new Measurement[frame_count];
            
            for (int i = 0; i < frame_count; i++) {
                Measurement vframe = new Measurement();
                vframe.Offset = input.ReadObject<Point>();
                vframe.Position = input.ReadObject<Point>();
                vframe.Width = input.ReadInt32();
                vframe.Height = input.ReadInt32();
                
                ip.Frames[i] = vframe;
            }
            return ip;
        }
    }
}
