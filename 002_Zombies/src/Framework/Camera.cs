using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Belvefen.Zombies.Framework
{
	/// <summary>
	/// Perspective camera. Projection and frustum are rebuilt lazily through dirty flags. The view
	/// comes from LookAt, or is rebuilt from mOrientation and mPosition by UpdateViewMatrix.
	/// </summary>
	public class Camera
	{
		private float _fov;
		private float _aspectRatio;
		private float _near;
		private float _far;
		/// <summary>
		/// Rotation of the view, not of the camera. LookAt takes it from the view matrix, so Rotate
		/// and Transition carry on from the last LookAt.
		/// </summary>
		private Quaternion mOrientation;
		private Matrix mView;
		private Matrix mProjection;
		private BoundingFrustum mViewFrustum;
		private Vector3 mPosition;
		private Vector3 mTarget;
		private float mPitch;
		
		public AudioListener AudioListener
		{
			get;
			protected set;
		}
		
		public float FieldOfView
		{
			get { return _fov; }
			set
			{
				if (_fov != value)
				{
					_fov = value;
					isProjectionDirty = true;
				}
			}
		}
		
		public float AspectRatio
		{
			get { return _aspectRatio; }
			set
			{
				if (_aspectRatio != value)
				{
					_aspectRatio = value;
					isProjectionDirty = true;
				}
			}
		}
		
		public float Near
		{
			get { return _near; }
			set
			{
				if (_near != value)
				{
					_near = value;
					isProjectionDirty = true;
				}
			}
		}
		
		public float Far
		{
			get { return _far; }
			set
			{
				if (_far != value)
				{
					_far = value;
					isProjectionDirty = true;
				}
			}
		}
		
		public Quaternion Orientation
		{
			get { return mOrientation; }
		}
		
		public Matrix Projection
		{
			get {
				if (isProjectionDirty)
				{
					Matrix.CreatePerspectiveFieldOfView(_fov, _aspectRatio, _near, _far, out mProjection);
					isProjectionDirty = false;
					// The frustum is built from View * Projection, so a new projection makes it
					// stale.
					isViewFrustumDirty = true;
				}
				return mProjection;
			}
		}
		
		/// <summary>
		/// Instead of deriving from existing ones, each axis it directly extracted from the
		/// view matrix to avoid floating point errors.
		/// </summary>
		public Matrix View
		{
			get { return mView; }
		}
		
		/// <summary>
		/// Returns the up vector from the view matrix.
		/// </summary>
		public Vector3 Up
		{
			get { return mView.Up; }
		}
		
		/// <summary>
		/// Returns the forward vector from the view matrix.
		/// </summary>
		public Vector3 Forward
		{
			get { return mView.Forward; }
		}

		/// <summary>
		/// Returns the backward vector from the view matrix.
		/// </summary>
		public Vector3 Backward
		{
			get { return mView.Backward; }
		}

		public Vector3 Position
		{
			get
			{
				return mPosition;
			}
			set
			{
				mPosition = value;
				// Rebuilds the view from the stored orientation, so a view set by LookAt is
				// replaced with one built from mOrientation.
				UpdateViewMatrix();
			}
		}
		
		public Vector3 Target
		{
			get { return mTarget; }
		}
		
		/// <summary>
		/// View frustum as viewed by this particular camera.
		/// </summary>
		public BoundingFrustum ViewFrustum
		{
			get
			{
				if (isViewFrustumDirty || isProjectionDirty)
				{
					mViewFrustum.Matrix = View * Projection;
					isViewFrustumDirty = false;
				}
				
				return mViewFrustum;
			}
		}
		
		/// <summary>
		/// Starts true so the first Projection read builds the matrix. The setters only set it when
		/// a value changes from its default of 0.
		/// </summary>
		private bool isProjectionDirty = true;
		
		private bool isViewFrustumDirty = true;
		
		public Camera(float fieldOfView, float aspectRatio, float near, float far)
		{
			FieldOfView = fieldOfView;
			AspectRatio = aspectRatio;
			Near = near;
			Far = far;
			mPosition = Vector3.Zero;
			mTarget = Vector3.Zero;
			mOrientation = Quaternion.Identity;
			mView = Matrix.Identity;
			
			// mProjection is not built yet at this point. isProjectionDirty is still true, so the
			// first ViewFrustum read replaces this matrix.
			mViewFrustum = new BoundingFrustum(mView * mProjection);
			AudioListener = new AudioListener();
		}
		
		/// <summary>
		/// Sets our view matrix to look at a sepcific point from the current position, using the given up vector.
		/// </summary>
		/// <param name="target">Target.</param>
		/// <param name="up">Up vector.</param>
		public void LookAt(Vector3 target, Vector3 up)
		{
			LookAt(mPosition, target, up);
		}
		
		/// <summary>
		/// Sets our view matrix to look at a sepcific point, using the given up vector.
		/// </summary>
		/// <param name="position">Position.</param>
		/// <param name="target">Target.</param>
		/// <param name="up">Up vector.</param>
		public void LookAt(Vector3 position, Vector3 target, Vector3 up)
		{
			mPosition = position;
			mTarget = target;
			mView = Matrix.CreateLookAt(position, target, up);
			// Pitch in degrees from the view's M23 term. For example, M23 = 0.5 gives asin 0.5,
			// which is 30 degrees.
			mPitch = MathHelper.ToDegrees((float)Math.Asin(mView.M23));
			Quaternion.CreateFromRotationMatrix(ref mView, out mOrientation);
			isViewFrustumDirty = true;
		}
		
		/// <summary>
		/// Rotates the camera given euler angles.
		/// </summary>
		/// <param name="headingDegrees">Heading.</param>
		/// <param name="pitchDegrees">Pitch.</param>
		/// <param name="rollDegrees">Roll.</param>
		public void Rotate(float headingDegrees, float pitchDegrees, float rollDegrees)
		{
			// mOrientation rotates the view, which is the inverse of the camera transform, so the
			// camera's angles are applied negated.
			headingDegrees = -headingDegrees;
			pitchDegrees = -pitchDegrees;
			rollDegrees = -rollDegrees;
			
			RotateFlight(headingDegrees, pitchDegrees, rollDegrees);
			UpdateViewMatrix();
		}
		
		/// <summary>
		/// Continually lerp the camera to a new orientation and position.
		/// This is used in the cinematic system.
		/// </summary>
		/// <param name="orientation">Target orientation.</param>
		/// <param name="position">Target position.</param>
		/// <param name="amount">Amount.</param>
		public void Transition(Quaternion orientation, Vector3 position, float amount)
		{
			// apply the target orientation
			Quaternion.Slerp(ref mOrientation, ref orientation, amount, out mOrientation);
			
			// apply the target position
			Vector3.SmoothStep(ref mPosition, ref position, amount, out mPosition);
			
			// rebuild the view based on the new orientation and position
			UpdateViewMatrix();
		}
		
		/// <summary>
		/// Modify our quaternion.
		/// </summary>
		private void RotateFlight(float headingDegrees, float pitchDegrees, float rollDegrees)
		{
			// Wraps by a single 360 step per call. For example, 350 + 20 = 370 becomes 10.
			mPitch += pitchDegrees;
			
			if (mPitch > 360)
			{
				mPitch -= 360;
			}
			else if (mPitch < -360)
			{
				mPitch += 360;
			}
			
			float heading = MathHelper.ToRadians(headingDegrees);
			float pitch = MathHelper.ToRadians(pitchDegrees);
			float roll = MathHelper.ToRadians(rollDegrees);

			// Only this call's delta is turned into a rotation and appended to the current
			// orientation. Angles accumulate across calls.
			Quaternion rotation = Quaternion.CreateFromYawPitchRoll(heading, pitch, roll);
			Quaternion.Concatenate(ref mOrientation, ref rotation, out mOrientation);
		}
		
		private void UpdateViewMatrix()
		{
			// The rotation part comes from the quaternion. The translation row is -(position ·
			// axis) for each axis, which gives the inverse of "rotate, then move to position". For
			// example, with identity orientation and position (0,0,5), M43 becomes -5.
			Matrix.CreateFromQuaternion(ref mOrientation, out mView);
			
			// grab each normalized axis directly
			Vector3 x = new Vector3()
			{
				X = mView.M11,
				Y = mView.M21,
				Z = mView.M31
			};

			Vector3 y = new Vector3()
			{
				X = mView.M12,
				Y = mView.M22,
				Z = mView.M32
			};
			
			Vector3 z = new Vector3()
			{
				X = mView.M13,
				Y = mView.M23,
				Z = mView.M33
			};
			
			// camera position is calculated as: position * basis
			Vector3.Dot(ref x, ref mPosition, out mView.M41);
			Vector3.Dot(ref y, ref mPosition, out mView.M42);
			Vector3.Dot(ref z, ref mPosition, out mView.M43);
			
			// invert that location
			mView.M41 = -mView.M41;
			mView.M42 = -mView.M42;
			mView.M43 = -mView.M43;
			
			isViewFrustumDirty = true;
		}
	}
}
