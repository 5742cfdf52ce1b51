using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;

namespace Belvefen.Zombies.Framework
{
	/// <summary>
	/// Skinned model prop drawn with CPU skinning. Bone matrices are applied to vertex positions on
	/// the CPU, and the result is streamed into a dynamic buffer next to a static
	/// texture-coordinate buffer.
	/// </summary>
	class AnimatedProp : Prop
	{
		// We will use the cpu skinning only because we need the skinned vertices to draw properally.
		private static bool UseCpuSkinning = true;
		private static BasicEffect BasicEffect;
		DynamicVertexBuffer dynamicVertices;
		CpuSkinningData cpuSkinningData;
		VertexBufferBinding[] vertexBuffers;

		/// <summary>
		/// Provides information about a model's bone hierarchy,
		/// as well the input and output data streams used when
		/// applying skinning animation to that model.
		/// </summary>
		public readonly SkinningData SkinningData;

		/// <summary>
		/// Provides tools for updating and interpolating between
		/// the frames of skinning animation encoded in a SkinningData.
		/// </summary>
		public readonly AnimationPlayer AnimationPlayer;

		/// <summary>
		/// Every animation has a specific amount of time it is delayed befor it will start.
		/// </summary>
		public TimeSpan Delay;

		public event EventHandler AnimationCompleted;
		public event EventHandler AnimationLooped;

		public AnimatedProp(Model model, Texture2D texture)
			: this(model, texture, null)
		{			
		}

		public AnimatedProp(Model model, Texture2D texture, string defaultAnimation)
			: this(model, texture, defaultAnimation, AnimationStyle.Looped)
		{			
		}

		public AnimatedProp(Model model, Texture2D texture, string defaultAnimation, AnimationStyle animationStyle)
			: this(model, texture, defaultAnimation, animationStyle, null)
		{
		}

		public AnimatedProp(Model model, Texture2D texture, string defaultAnimation, AnimationStyle animationStyle, object tag)
			: base(model, texture)
		{
			// Idea behind this code is that we will want to minimize the quantity of skinningData loaded so we will search first in the model tag and also set the originals there if needed.

			// Look up some data in the model tag.
			if (model.Tag == null)
			{
				// Model.Tag is a cache shared by every prop built from the same Model, so skinning
				// data is built once per model.
				model.Tag = new Dictionary<string, object>();
			}

			var dictionaryObject = model.Tag as Dictionary<string, object>;

			if (dictionaryObject.ContainsKey("SkinningData"))
			{
				this.SkinningData = dictionaryObject["SkinningData"] as SkinningData;
			}

			if(tag != null)
			{
				var dictionaryTag = tag as Dictionary<string, object>;
				// A non-null tag must be a dictionary holding "SkinningData". It replaces the
				// model's cached entry.
				var tagSkinningData = dictionaryTag["SkinningData"] as SkinningData;
				if (this.SkinningData != tagSkinningData)
				{
					dictionaryObject.Remove("SkinningData");
					dictionaryObject.Add("SkinningData", tagSkinningData);
					this.SkinningData = tagSkinningData;
				}
			}

			if (defaultAnimation == null)
			{
				// With no name given, the first key of AnimationClips is used; at least one clip
				// must exist.
				var animationClips = new String[SkinningData.AnimationClips.Count];
				SkinningData.AnimationClips.Keys.CopyTo(animationClips, 0);
				defaultAnimation = animationClips[0];
			}
			
			this.AnimationPlayer = new AnimationPlayer(SkinningData);
			this.AnimationPlayer.AnimationCompleted += new EventHandler(AnimationPlayer_AnimationCompleted);
			this.AnimationPlayer.AnimationLooped += new EventHandler(AnimationPlayer_AnimationLooped);
			this.AnimationPlayer.StartClip(defaultAnimation, animationStyle);

			// Then calculate some quantities we will need later.

			// We will only use the cpu skinning because of some problem
			var modelVertexBuffer = this.Model.Meshes[0].MeshParts[0].VertexBuffer;
			var modelVertexCount = modelVertexBuffer.VertexCount;

			// Creation of the basic effect is need of the static vertex buffer when using cpu skinning.
			if (BasicEffect == null)
				BasicEffect = new BasicEffect(GraphicsDevice);

			if (!dictionaryObject.ContainsKey("CpuSkinningData"))
			{
				// Shared per model. Each Draw skins into the shared TransformedVertices and copies
				// the result into its own buffer straight away, so skinning and upload must stay
				// together.
				dictionaryObject.Add("CpuSkinningData", new CpuSkinningData(modelVertexBuffer));
			}

			this.cpuSkinningData = dictionaryObject["CpuSkinningData"] as CpuSkinningData;

			// Each prop owns its dynamic buffer because each prop holds its own pose.
			this.dynamicVertices = new DynamicVertexBuffer(GraphicsDevice, VertexPositionNormal.VertexDeclaration, modelVertexCount, BufferUsage.WriteOnly);
			// Stream 0 carries the shared texture coordinates; stream 1 carries the skinned
			// position and normal.
			this.vertexBuffers = new VertexBufferBinding[] { new VertexBufferBinding(this.cpuSkinningData.StaticVertexBuffer), new VertexBufferBinding(this.dynamicVertices) };
		}

		protected override void Dispose(bool disposing)
		{
			// Only the dynamic buffer is owned here; the static buffer belongs to the model's
			// cache.
			if (disposing)
				this.dynamicVertices.Dispose();
			base.Dispose(disposing);
		}

		// We will replace the Target version of this method because we will wait till draw to apply the texture
		protected override void ApplyTexture()
		{
		}

		protected override void ApplyAlpha()
		{
		}

		protected override void ApplyAmbientLightColor()
		{
		}

		protected override void ApplyDiffuseColor()
		{
		}

		public override void Update(GameTime gameTime)
		{
			// Make the animation one a little delay.

			TimeSpan elapsedTime;

			// While Delay is positive, the animation gets no time. Example: Delay 10 ms with a 16
			// ms frame leaves -6 ms, so the animation advances 6 ms and Delay becomes 0.
			if (this.Delay > TimeSpan.Zero)
			{
				this.Delay = this.Delay - gameTime.ElapsedGameTime;

				if (this.Delay < TimeSpan.Zero)
				{
					// If delay less than 0 then we will remove the rest of the delay from the elapsed time.
					elapsedTime = this.Delay.Negate();
					this.Delay = TimeSpan.Zero;
				}
				else
				{
					elapsedTime = TimeSpan.Zero;
				}
			}
			else
			{
				elapsedTime = gameTime.ElapsedGameTime;
			}

			// even when the delay will be no longer 0 we will still want to update the animation player so the below method is moved outside the condition.
			this.AnimationPlayer.Update(elapsedTime, true);
		}

		public void DrawBillboard(Camera camera, Vector3 position)
		{
			// Only works for XZ Billboards

			var worldTranslated = Matrix.CreateTranslation(this.Position);
			// Faces the camera as seen from position, rotating only about world up. The camera
			// must not be straight above or below, or the cross product is zero.
			worldTranslated.Forward = Vector3.Normalize(camera.Position - position);
			worldTranslated.Right = Vector3.Normalize(Vector3.Cross(Vector3.Up, worldTranslated.Forward));
			worldTranslated.Up = Vector3.Cross(worldTranslated.Forward, worldTranslated.Right);	

			this.World = worldTranslated;

			this.Draw(camera);
		}

		/// <summary>
		/// Override using GraphicsDevice.DrawIndexedPrimitives to draw. Also we need to make a CPU Skinning since it seems the gpu paint in black.
		/// </summary>
		public override void Draw(Camera camera)
		{
			// Props still waiting out their delay are not drawn.
			if (this.Delay > TimeSpan.Zero)
				return;

			var updated = this.AnimationPlayer.Updated;

			Matrix view = camera.View;
			Matrix projection = camera.Projection;
			Matrix[] bones = AnimationPlayer.GetSkinTransforms();

			if (UseCpuSkinning)
			{
				var modelMesh = Model.Meshes[0];
				var modelMeshPart = modelMesh.MeshParts[0];
				var modelVertexCount = modelMeshPart.VertexBuffer.VertexCount;

				// Re-skins only when the pose has changed since the last draw, then clears the
				// flag.
				if (updated || AnimationPlayer.Updated)
				{
					this.cpuSkinningData.SkinVertices(bones);
					// Discard avoids waiting on a buffer the GPU may still be reading.
					this.dynamicVertices.SetData<VertexPositionNormal>(0, this.cpuSkinningData.TransformedVertices, 0, modelVertexCount, VertexPositionNormal.VertexDeclaration.VertexStride, SetDataOptions.Discard);

					this.AnimationPlayer.Updated = false;
				}

				BasicEffect.World = World;
				BasicEffect.View = view;
				BasicEffect.Projection = projection;
				BasicEffect.Texture = Texture;
				BasicEffect.TextureEnabled = true;
				BasicEffect.Alpha = this.Alpha;
				BasicEffect.AmbientLightColor = this.AmbientLightColor;
				BasicEffect.DiffuseColor = this.DiffuseColor;

				GraphicsDevice.SetVertexBuffers(vertexBuffers);
				// Every part indexes the shared streams with base vertex 0.
				foreach (var meshPart in modelMesh.MeshParts)
				{
					GraphicsDevice.Indices = meshPart.IndexBuffer;
					foreach (var pass in BasicEffect.CurrentTechnique.Passes)
					{
						pass.Apply();
						GraphicsDevice.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
					}
				}
			}
			else
			{
				foreach (var modelMesh in Model.Meshes)
				{
					foreach (SkinnedEffect effect in modelMesh.Effects)
					{
						effect.World = this.World;
						effect.View = view;
						effect.Projection = projection;

						effect.SetBoneTransforms(bones);
						effect.Texture = this.Texture;
					}

					this.DrawMesh(modelMesh);
				}
			}
		}

		/// <summary>
		/// Helepr for querying the world space transform matrix of the specified named bone.
		/// </summary>
		public virtual Vector3 GetBoneWorldPosition(string bone)
		{
			// The bone name must exist; otherwise IndexOf returns -1 and the lookup throws.
			int index = Array.IndexOf(this.SkinningData.Names, bone);
			Matrix[] worldTransforms = this.AnimationPlayer.GetWorldTransforms();
			Matrix worldTransform = worldTransforms[index];			
			// Bone transform in model space, then the prop's World.
			return (worldTransform * World).Translation;
		}

		protected virtual void OnAnimationCompleted(EventArgs e)
		{
			var eh = this.AnimationCompleted;
			if (eh != null)
				eh(this, e);
		}

		protected virtual void OnAnimationLooped(EventArgs e)
		{
			var eh = this.AnimationLooped;
			if (eh != null)
				eh(this, e);
		}

		void AnimationPlayer_AnimationCompleted(object sender, EventArgs e)
		{
			this.OnAnimationCompleted(e);
		}

		void AnimationPlayer_AnimationLooped(object sender, EventArgs e)
		{
			this.OnAnimationLooped(e);
		}

		class CpuSkinningData
		{
			public VertexBuffer StaticVertexBuffer;
			public BlendData[] BlendData;
			public VertexPositionNormal[] DynamicVertexElements;
			public VertexPositionNormal[] TransformedVertices;
			Matrix skinnedTransformSum;

			public CpuSkinningData(VertexBuffer vertexBuffer)
			{
				var vertexCount = vertexBuffer.VertexCount;
				var vertexTextureElements = new VertexTexture[vertexCount];
				this.BlendData = new BlendData[vertexCount];
				this.DynamicVertexElements = new VertexPositionNormal[vertexCount];
				this.TransformedVertices = new VertexPositionNormal[vertexCount];

				var skinnedVertexFormat = new SkinnedMeshVertexFormat[vertexCount];
				vertexBuffer.GetData(skinnedVertexFormat);

				for (int i = 0; i < vertexCount; i++)
				{
					this.BlendData[i] = new BlendData(skinnedVertexFormat[i].BlendIndices, skinnedVertexFormat[i].BlendWeight);

					vertexTextureElements[i].TextureCoordinate = skinnedVertexFormat[i].TextureCoordinate;

					this.DynamicVertexElements[i].Position = skinnedVertexFormat[i].Position;
					this.DynamicVertexElements[i].Normal = skinnedVertexFormat[i].Normal;
				}

				this.StaticVertexBuffer = new VertexBuffer(vertexBuffer.GraphicsDevice, VertexTexture.VertexDeclaration, vertexCount, BufferUsage.WriteOnly);
				this.StaticVertexBuffer.SetData(vertexTextureElements);
			}

			public void SkinVertices(Matrix[] bones)
			{
				for (int i = this.StaticVertexBuffer.VertexCount - 1; i >= 0; i--)
				{
					var blendData = this.BlendData[i];
					Blend4x3Matrix(
						ref bones[blendData.Index0], 
						ref bones[blendData.Index1], 
						ref bones[blendData.Index2], 
						ref bones[blendData.Index3], 
						ref blendData.BlendWeight, 
						ref skinnedTransformSum);

					Vector3.Transform(
						ref this.DynamicVertexElements[i].Position,
						ref skinnedTransformSum,
						out this.TransformedVertices[i].Position);
				}
			}

			/// <summary>
			/// Weighted sum of four bone matrices for an affine transform. Example: weights
			/// (0.75,0.25,0,0) with x translations 4 and 8 give M41 = 5.
			/// </summary>
			static void Blend4x3Matrix(
				ref Matrix m1, 
				ref Matrix m2, 
				ref Matrix m3, 
				ref Matrix m4, 
				ref Vector4 weights, 
				ref Matrix blended)
			{
				var weightX = weights.X;
				var weightY = weights.Y;
				var weightZ = weights.Z;
				var weightW = weights.W;

				blended.M11 = m1.M11 * weightX + m2.M11 * weightY + m3.M11 * weightZ + m4.M11 * weightW; 
				blended.M12 = m1.M12 * weightX + m2.M12 * weightY + m3.M12 * weightZ + m4.M12 * weightW; 
				blended.M13 = m1.M13 * weightX + m2.M13 * weightY + m3.M13 * weightZ + m4.M13 * weightW;
				blended.M21 = m1.M21 * weightX + m2.M21 * weightY + m3.M21 * weightZ + m4.M21 * weightW;
				blended.M22 = m1.M22 * weightX + m2.M22 * weightY + m3.M22 * weightZ + m4.M22 * weightW;
				blended.M23 = m1.M23 * weightX + m2.M23 * weightY + m3.M23 * weightZ + m4.M23 * weightW;
				blended.M31 = m1.M31 * weightX + m2.M31 * weightY + m3.M31 * weightZ + m4.M31 * weightW;
				blended.M32 = m1.M32 * weightX + m2.M32 * weightY + m3.M32 * weightZ + m4.M32 * weightW;
				blended.M33 = m1.M33 * weightX + m2.M33 * weightY + m3.M33 * weightZ + m4.M33 * weightW;
				blended.M41 = m1.M41 * weightX + m2.M41 * weightY + m3.M41 * weightZ + m4.M41 * weightW;
				blended.M42 = m1.M42 * weightX + m2.M42 * weightY + m3.M42 * weightZ + m4.M42 * weightW;
				blended.M43 = m1.M43 * weightX + m2.M43 * weightY + m3.M43 * weightZ + m4.M43 * weightW;
				blended.M44 = 1.0f;
			}
		}

		static class FastMath
		{
			/// <summary>
			/// Computes inverse sqrt to within aprox one part in two thousand.
			/// </summary>
			public static float ApproximateInverseSqrt(float x)
			{
				IntFloatUnion union;
				union = new IntFloatUnion();

				float xhalf = 0.5f * x;
				union.Float32Value = x;
				union.Int32Value = 0x5f3759df - (union.Int32Value >> 1);
				x = union.Float32Value;

				// One Newton step refines the bit-level estimate; x must be positive.
				x = x * (1.5f - xhalf * x * x);
				
				return x;
			}
						
			public static void NormalizeApproximate(ref Vector3 normal)
			{				
				float num = normal.LengthSquared();
				num = ApproximateInverseSqrt(num);				
				normal.X = normal.X * num;
				normal.Y = normal.Y * num;
				normal.Z = normal.Z * num;
			}
		}

		/// <summary>
		/// Both fields share the same four bytes, so writing the float exposes its bits as an int.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
		struct IntFloatUnion
		{
			[System.Runtime.InteropServices.FieldOffset(0)]
			public float Float32Value;
			[System.Runtime.InteropServices.FieldOffset(0)]
			public int Int32Value;
		}
	}
}
