using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Belvefen.Zombies.ContentPipeline
{
    /// <summary>
    /// Builds a placeholder model (Assimp does not run here) from a tiny description:
    /// &lt;model&gt;
    ///   &lt;bone name [parent] [position="x y z"]/&gt;   parent declared first; without parent a child of the scene root
    ///                                                   (a skinned model's skeleton is the first bone and its children)
    ///   &lt;mesh name [size="x y z"] [position="x y z"] [color] [bone]/&gt;   a box standing on position, BasicMaterialContent
    ///   &lt;clip name [duration="seconds"] [randomStart="true"]/&gt;     animation clips, first one the default
    /// &lt;/model&gt;
    /// Meshes get normals and texture coordinates (VertexPositionNormalTexture); a static mesh with a color also gets it
    /// as vertex colour, shaded per face (the game sets every effect's DiffuseColor itself). A model with clips is skinned:
    /// its meshes also carry BlendIndices0 (Byte4, the mesh's bone) and BlendWeight0 (Vector4) ahead of the normal,
    /// which gives SkinnedMeshVertexFormat's 52-byte layout; its clips hold each bone's bind transform.
    /// </summary>
    [ContentImporter(".model", DisplayName = "Placeholder Model Importer - Zombies", DefaultProcessor = "ModelProcessor")]
    public class PlaceholderModelImporter : ContentImporter<NodeContent>
    {
        public override NodeContent Import(string filename, ContentImporterContext context)
        {
            var source = XDocument.Load(filename).Root;
            var root = new NodeContent { Name = "scene" };
            root.Identity = new ContentIdentity(filename);

            var bones = new List<BoneContent>();
            foreach (var e in source.Elements("bone"))
            {
                var bone = new BoneContent
                {
                    Name = SourceXml.Str(e, "name", ""),
                    Transform = Matrix.CreateTranslation(SourceXml.Vector(e, "position", Vector3.Zero)),
                };
                string parent = SourceXml.Str(e, "parent", null);
                if (parent == null)
                    root.Children.Add(bone);
                else
                    bones.Find(b => b.Name == parent).Children.Add(bone);
                bones.Add(bone);
            }

            bool skinned = source.Element("clip") != null;
            if (skinned && bones.Count == 0)
                throw new InvalidContentException("A model with clips needs at least one bone.", root.Identity);
            // Blend indices count bones in SkinningData's order (the skeleton flattened depth first).
            var skeleton = skinned ? MeshHelper.FlattenSkeleton(bones[0]) : null;
            foreach (var e in source.Elements("mesh"))
            {
                int boneIndex = skinned ? Math.Max(0, skeleton.ToList().FindIndex(b => b.Name == SourceXml.Str(e, "bone", ""))) : 0;
                root.Children.Add(BuildBox(e, skinned, (byte)boneIndex));
            }

            if (skinned)
            {
                foreach (var e in source.Elements("clip"))
                {
                    var clip = new AnimationContent
                    {
                        Name = SourceXml.Str(e, "name", ""),
                        Duration = TimeSpan.FromSeconds(SourceXml.Float(e, "duration", 1f)),
                    };
                    if (SourceXml.Bool(e, "randomStart", false))
                        clip.OpaqueData.Add("RandomStartTime", true);
                    foreach (var bone in skeleton)
                    {
                        var channel = new AnimationChannel();
                        channel.Add(new AnimationKeyframe(TimeSpan.Zero, bone.Transform));
                        clip.Channels.Add(bone.Name, channel);
                    }
                    bones[0].Animations.Add(clip.Name, clip);
                }
            }
            return root;
        }

        static MeshContent BuildBox(XElement e, bool skinned, byte bone)
        {
            var size = SourceXml.Vector(e, "size", Vector3.One);
            var bottom = SourceXml.Vector(e, "position", Vector3.Zero);
            var material = new BasicMaterialContent { DiffuseColor = SourceXml.Color(e, "color", Color.White).ToVector3() };

            var builder = MeshBuilder.StartMesh(SourceXml.Str(e, "name", "mesh"));
            builder.SetMaterial(material);
            int indices = -1, weights = -1;
            if (skinned)
            {
                indices = builder.CreateVertexChannel<Byte4>(VertexChannelNames.EncodeName(Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendIndices, 0));
                weights = builder.CreateVertexChannel<Vector4>(VertexChannelNames.EncodeName(Microsoft.Xna.Framework.Graphics.VertexElementUsage.BlendWeight, 0));
            }
            int normals = builder.CreateVertexChannel<Vector3>(VertexChannelNames.Normal(0));
            int uvs = builder.CreateVertexChannel<Vector2>(VertexChannelNames.TextureCoordinate(0));
            int colors = !skinned && e.Attribute("color") != null ? builder.CreateVertexChannel<Color>(VertexChannelNames.Color(0)) : -1;

            var centre = bottom + new Vector3(0, size.Y / 2, 0);
            Vector3[] faces = { Vector3.Up, Vector3.Down, Vector3.Left, Vector3.Right, Vector3.Forward, Vector3.Backward };
            Vector2[] corners = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            // Positions first (MeshBuilder wants them before any triangle). Two axes across each face:
            // its corners run counter-clockwise seen from outside, so the triangles take them backwards
            // (XNA's front faces are clockwise).
            var quads = new int[faces.Length, 4];
            for (int f = 0; f < faces.Length; f++)
            {
                var side = Math.Abs(faces[f].Y) > 0 ? Vector3.Right : Vector3.Up;
                var across = Vector3.Cross(faces[f], side);
                for (int c = 0; c < 4; c++)
                    quads[f, c] = builder.CreatePosition(centre + (faces[f] + side * (corners[c].X * 2 - 1) + across * (corners[c].Y * 2 - 1)) * size / 2);
            }
            for (int f = 0; f < faces.Length; f++)
                foreach (int c in new[] { 0, 2, 1, 0, 3, 2 })
                {
                    if (skinned)
                    {
                        builder.SetVertexChannelData(indices, new Byte4(bone, 0, 0, 0));
                        builder.SetVertexChannelData(weights, new Vector4(1, 0, 0, 0));
                    }
                    builder.SetVertexChannelData(normals, faces[f]);
                    builder.SetVertexChannelData(uvs, corners[c]);
                    if (colors >= 0)
                        builder.SetVertexChannelData(colors, new Color(material.DiffuseColor.Value * (0.7f + 0.3f * faces[f].Y - 0.1f * Math.Abs(faces[f].X))));
                    builder.AddTriangleVertex(quads[f, c]);
                }
            return builder.FinishMesh();
        }
    }
}
