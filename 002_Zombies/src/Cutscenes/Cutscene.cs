/*
 * Declares what each cutscene supplies: content loading, initialization, Begin and End around
 * playback, per-frame Update and Draw with a Camera, and the camera keyframe it currently exposes.
 */
using Belvefen.Zombies.Framework;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Cutscenes
{
    abstract class Cutscene
    {
        public abstract CameraPath.Keyframe CurrentCameraKeyframe { get; }

        public abstract void Initialize();
        public abstract void Begin();
        public abstract void End();
        public abstract void LoadContent(ContentManager content);
        public abstract void Update(GameTime gameTime);
        public abstract void Draw(Camera camera);
    }
}
