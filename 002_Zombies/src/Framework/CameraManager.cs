using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Framework
{
    class CameraManager
    {
        private bool _hasMoved;
        /// <summary>
        /// Reading this clears the flag, so it returns true at most once per set; a second read in
        /// the same frame gets false.
        /// </summary>
        public bool HasMoved
        {
            get
            {
                if(_hasMoved)
                {
                    _hasMoved = false;
                    return true;
                }
                return false;
            }
            set { _hasMoved = value; }
        }

        /// <summary>
        /// Fraction per elapsed millisecond: at 16.67 ms a frame, delta is about 0.15.
        /// </summary>
        private const float TransitionAmount = 0.009f;
        private const float TransitionThreshold = 0.9999f;
 
        private Quaternion destOrientation;
        private Vector3 destPosition;
        private float percentTransitioned;
        private Quaternion prevOrientation;
        private Vector3 prevPosition;

        public Camera ActiveCamera { get; set; }
        public bool IsTransitioning { get; protected set; }

        public CameraManager()
        {
        }

        public void TransitionTo(Camera camera)
        {
            MoveTo(camera.Orientation, camera.Position, false);
        }

        /// <summary>
        /// Transition to a new viewpoint (with pan and zoom), maintaining the current camera orientation.
        /// </summary>
        /// <param name="position">The new position.</param>
        public void TransitionTo(Vector3 position)
        {
            MoveTo(ActiveCamera.Orientation, position, false);
        }

        /// <summary>
        /// Set the destination coordinates and reset the transition amount.
        /// </summary>
        /// <param name="orientation">The new camera orientation.</param>
        /// <param name="position">The new camera position.</param>
        /// <param name="snap">If true, snap immediately to the new orientation and position; do not transition.</param>
        public void MoveTo(Quaternion orientation, Vector3 position, bool snap)
        {
            destOrientation = orientation;
            destPosition = position;

            if (snap)
            {
                // Resetting the previous pose makes the next Update report HasMoved, unless the
                // camera sits at identity orientation at the origin.
                prevOrientation = Quaternion.Identity;
                prevPosition = Vector3.Zero;
                ActiveCamera.Transition(destOrientation, destPosition, 1.0f);
                percentTransitioned = 1.0f;
            }
            else
            {
                percentTransitioned = 0.0f;
            }

            // Set even on a snap; the next Update sees percentTransitioned 1.0 above the threshold
            // and ends the transition.
            IsTransitioning = true;
        }

        /// <summary>
        /// Moves the camera towards its destination viewpoint.
        /// </summary>
        /// <param name="gameTime">The current <see cref="GameTime"/>.</param>
        public void Update(GameTime gameTime)
        {
            // Compares against the pose seen by the previous Update, so movement applied last
            // frame is reported this frame.
            HasMoved = ActiveCamera.Orientation != prevOrientation || ActiveCamera.Position != prevPosition;
            prevOrientation = ActiveCamera.Orientation;
            prevPosition = ActiveCamera.Position;

            // If we're transitioning, update the state of the transition
            if (IsTransitioning)
            {
                // If we've finished transitioning, set things to correct exact values
                if (percentTransitioned > TransitionThreshold)
                {
                    // Finish on the exact destination so no easing residue is left.
                    ActiveCamera.Transition(destOrientation, destPosition, 1.0f);
                    IsTransitioning = false;
                }
                else
                {
                    // Transition orientation
                    float delta = (float)(TransitionAmount * gameTime.ElapsedGameTime.TotalMilliseconds);
                    ActiveCamera.Transition(destOrientation, destPosition, delta);
                    // Eases toward 1 by the remaining gap: with delta 0.15 the gap shrinks by 0.85
                    // each frame, passing the threshold after about 57 frames.
                    percentTransitioned = MathHelper.Lerp(percentTransitioned, 1.0f, delta);
                }
            }

            // Updated after the transition so the listener matches the pose used this frame.
            ActiveCamera.AudioListener.Position = ActiveCamera.Position;
            ActiveCamera.AudioListener.Forward = ActiveCamera.Forward;
            ActiveCamera.AudioListener.Up = ActiveCamera.Up;
        }

        /// <summary>
        /// Builds the view matrix for the destination without moving the camera; the translation is
        /// the destination in the rotated axes, negated, so destPosition maps to the origin.
        /// </summary>
        public void GetDestinationViewMatrix(out Matrix view)
        {
            Matrix.CreateFromQuaternion(ref destOrientation, out view);
            Vector3 row0 = new Vector3 { X = view.M11, Y = view.M21, Z = view.M31 };
            Vector3 row1 = new Vector3 { X = view.M12, Y = view.M22, Z = view.M32 };
            Vector3 row2 = new Vector3 { X = view.M13, Y = view.M23, Z = view.M33 };
            Vector3.Dot(ref row0, ref destPosition, out view.M41);
            Vector3.Dot(ref row1, ref destPosition, out view.M42);
            Vector3.Dot(ref row2, ref destPosition, out view.M43);
            view.M41 = -view.M41;
            view.M42 = -view.M42;
            view.M43 = -view.M43;
        }
    }
}
