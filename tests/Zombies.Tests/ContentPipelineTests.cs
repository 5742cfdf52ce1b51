/*
 * Checks the project's content pipeline end to end. Source text is written to a temporary file,
 * imported (and for the model also processed) in-process, compiled to .xnb bytes in memory, and
 * read back through the runtime readers. Source and RoundTrip are the shared steps, and XnbContent
 * serves those bytes for any asset name, so no file is read at load time. The tests cover menu and
 * tile-set sources, the refusal of an unknown menu field, and a placeholder skinned model whose
 * skeleton and clips must survive as far as an AnimationPlayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belvefen.Zombies;
using Belvefen.Zombies.ContentPipeline;
using FengShui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Framework.Content.Pipeline.Builder;
using SkinnedModel;
using Xunit;

namespace Zombies.Tests
{
    /// <summary>
    /// The project's importers and processors run in-process, their output goes through the writers into an .xnb,
    /// and the game's runtime readers load it back.
    /// </summary>
    public class ContentPipelineTests
    {
        static string Source(string extension, string text)
        {
            // A fresh GUID name on each call keeps tests and runs from sharing files.
            string path = Path.Combine(Path.GetTempPath(), "zombies-pipe-" + Guid.NewGuid().ToString("N") + extension);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Writes content to .xnb bytes through the writers and loads it back through the readers named in it.</summary>
        static T RoundTrip<T>(object content)
        {
            var xnb = new MemoryStream();
            // Compiles for DesktopGL under the Reach profile without compression, with the temp
            // folder as output and root, into the memory stream.
            new ContentCompiler().Compile(xnb, content, TargetPlatform.DesktopGL, GraphicsProfile.Reach, false, Path.GetTempPath(), Path.GetTempPath());
            return new XnbContent(xnb.ToArray()).Load<T>("asset");
        }

        class XnbContent : ContentManager
        {
            readonly byte[] bytes;
            /// <summary>
            /// A bare service container offers no graphics device, so only content whose readers
            /// need no device can load here.
            /// </summary>
            public XnbContent(byte[] bytes) : base(new GameServiceContainer()) { this.bytes = bytes; }
            /// <summary>
            /// Every asset name opens the same bytes, in a new stream on each load.
            /// </summary>
            protected override Stream OpenStream(string assetName) { return new MemoryStream(bytes); }
        }

        [Fact]
        public void MenuSourceLoadsThroughFengShuiReader()
        {
            var source = new MenuImporter().Import(Source(".menu",
                @"<menu>
                    <item name='play' type='TYPE_BUTTON' img_name='btn' nav_select='set choose_game' allowFocus='true'
                          placement_x='10' placement_y='-20' alignment='HCENTER|TOP' trans_in='TRANSITION_FADE' trans_in_duration='300' color='#80102030'>
                      <item name='label' type='2' text_key='play_txt' initialVisibility='false'/>
                    </item>
                    <item name='box'/>
                  </menu>"), null);

            var menu = RoundTrip<MenuData>(source);

            // Top-level items keep their source order, and the nested label is not among them.
            Assert.Equal(new[] { "play", "box" }, menu.items.Select(i => i.name));
            var play = menu.itemsKeyed["play"];
            Assert.Equal(MenuItemType.TYPE_BUTTON, play.type);
            Assert.Equal("btn", play.img_name);
            Assert.Equal("set choose_game", play.nav_select);
            // enabled and initialVisibility are not in the source, so this checks that both
            // default to true.
            Assert.True(play.allowFocus && play.enabled && play.initialVisibility);
            Assert.Equal(new Point(10, -20), new Point(play.placement_x, play.placement_y));
            Assert.Equal(Alignment.HCENTER | Alignment.TOP, play.alignment);
            Assert.Equal(TransitionStyle.TRANSITION_FADE, play.trans_in);
            Assert.Equal(300, play.trans_in_duration);
            // The colour attribute puts alpha first: #80102030 gives R 0x10, G 0x20, B 0x30, A
            // 0x80.
            Assert.Equal(new Color(0x10, 0x20, 0x30, 0x80), play.color);

            // The child links back to its parent and is also keyed at the menu level as the same
            // object.
            var label = play.children["label"];
            Assert.Same(play, label.parent);
            Assert.Same(label, menu.itemsKeyed["label"]);
            // type='2' is given as a number and still maps to TYPE_TEXT; with no color the label
            // is white.
            Assert.Equal(MenuItemType.TYPE_TEXT, label.type);
            Assert.Equal("play_txt", label.text_key);
            Assert.False(label.initialVisibility);
            Assert.Equal(Color.White, label.color);

            var box = menu.itemsKeyed["box"];
            // An item with no type becomes a placement, with an empty child table.
            Assert.Equal(MenuItemType.TYPE_PLACEMENT, box.type);
            Assert.Empty(box.children);
        }

        [Fact]
        public void MenuSourceWithAnUnknownFieldIsRefused()
        {
            var path = Source(".menu", "<menu><item name='a' nav_selct='x'/></menu>");
            // The misspelled nav_selct must fail the import rather than be skipped.
            Assert.Throws<InvalidContentException>(() => new MenuImporter().Import(path, null));
        }

        [Fact]
        public void TileSetRoundTrip()
        {
            var source = new TileSetImporter().Import(Source(".tileset",
                @"<tileset name='z1'>
                    <tile name='hospital' zombies='3' life='1' bullets='2' named='true'>
                      <cell x='2' y='0' north='1' east='2' west='3' south='4' attributes='road walkable wall-n=x'/>
                    </tile>
                    <tile name='straight'/>
                  </tileset>"), null);

            var set = RoundTrip<TileSet>(source);

            Assert.Equal("z1", set.Name);
            Assert.Equal(new[] { "hospital", "straight" }, set.Tiles.Keys);
            var tile = set.Tiles["hospital"];
            Assert.Equal(new[] { 3, 1, 2 }, new[] { tile.Zombies, tile.Life, tile.Bullets });
            Assert.True(tile.IsNamedBuilding);
            // Cells are indexed [x, y], so this is the cell given at x 2, y 0.
            var cell = tile.Cells[2, 0];
            Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { cell.DistanceToNorthExit, cell.DistanceToEastExit, cell.DistanceToWestExit, cell.DistanceToSouthExit });
            // Attributes split on spaces; a word with '=' keys by its name and keeps the rest as
            // the value.
            Assert.Equal(new[] { "road", "walkable", "wall-n" }, cell.Attributes.Keys);
            Assert.Equal("x", cell.Attributes["wall-n"]);
            // A cell the source does not list reads -1 for its exit distances and has no
            // attributes.
            Assert.Equal(-1, tile.Cells[0, 2].DistanceToNorthExit);
            Assert.Empty(tile.Cells[0, 2].Attributes);
        }

        [Fact]
        public void PlaceholderSkinnedModelCarriesSkinningDataWithItsClips()
        {
            string path = Source(".model",
                @"<model>
                    <bone name='root'/>
                    <bone name='spine' parent='root' position='0 1 0'/>
                    <bone name='smoke_emitter' parent='root'/>
                    <bone name='head' parent='spine' position='0 0.5 0'/>
                    <mesh name='body' size='0.5 2 0.5' bone='head'/>
                    <clip name='idle' randomStart='true'/>
                    <clip name='attack' duration='0.5'/>
                  </model>");
            var dir = Path.GetDirectoryName(path);
            // The temp folder serves as the project, output and intermediate folder.
            var manager = new PipelineManager(dir, dir, dir) { Platform = TargetPlatform.DesktopGL };
            var context = new PipelineProcessorContext(manager, new PipelineBuildEvent { SourceFile = path, DestFile = path + ".xnb", Processor = "SkinnedModelProcessor" });
            // Processing needs a context that names the processor, so the importer's output goes
            // through SkinnedModelProcessor directly here.
            var model = new SkinnedModelProcessor().Process(new PlaceholderModelImporter().Import(path, null), context);

            var part = model.Meshes[0].MeshParts[0];
            Assert.Equal(52, part.VertexBuffer.VertexDeclaration.VertexStride);
            // The second vertex element carries the bone indices used for skinning.
            Assert.Equal(VertexElementUsage.BlendIndices, part.VertexBuffer.VertexDeclaration.VertexElements[1].VertexElementUsage);
            Assert.IsType<BasicMaterialContent>(part.Material);

            // Only the tag goes through the writers and readers, as a dictionary holding the
            // skinning data.
            var tag = RoundTrip<Dictionary<string, object>>(model.Tag);
            var data = Assert.IsType<SkinningData>(tag["SkinningData"]);
            Assert.Equal(new[] { "idle", "attack" }, data.AnimationClips.Keys);
            // Bones come out depth first, not in source order: head, declared after smoke_emitter,
            // follows its parent spine.
            Assert.Equal(new[] { "root", "spine", "head", "smoke_emitter" }, data.Names);
            // Parent indices into Names: spine and smoke_emitter hang from root, and head hangs
            // from spine.
            Assert.Equal(new[] { -1, 0, 1, 0 }, data.SkeletonHierarchy);
            Assert.Equal(true, data.AnimationClips["idle"].OpaqueData["RandomStartTime"]);
            Assert.Equal(TimeSpan.FromSeconds(0.5), data.AnimationClips["attack"].Duration);

            var player = new AnimationPlayer(data);
            player.StartClip("attack", SkinnedModel.AnimationStyle.Once);
            // Head sits at spine's (0, 1, 0) plus its own (0, 0.5, 0), which gives a world
            // translation of (0, 1.5, 0).
            Assert.Equal(new Vector3(0, 1.5f, 0), player.GetWorldTransforms()[Array.IndexOf(data.Names, "head")].Translation);
        }
    }
}
