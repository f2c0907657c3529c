using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx {

	/// <summary>
	/// A scene camera. The QUATERNION camera flies: it looks along its rotation. Every other mode
	/// looks from its position at its target. ORTHO projects without perspective, framing at the
	/// target what the field of view would frame there. Moving the camera moves the target with it.
	/// </summary>
	public class CCamera : CSceneNode {

		public enum EMode {
			PERSPECTIVE,
			ORTHO,
			TARGET,
			QUATERNION,
			SCRIPTED,
			eMode_Free,
			Fixed
		}

		int mId;
		EMode mMode;
		float mNear;
		float mFar;
		float mFov;
		float mAspectRatio;
		TVector3 mTarget;
		CScene mScene;
		Rectangle mViewport;
		BoundingFrustum mFrustum;

		/// <summary>
		/// The aspect ratio starts as the screen's; the viewport as the whole target of the scene.
		/// </summary>
		internal CCamera(int id, EMode mode, float nearPlane, float farPlane, float fov, CScene scene) {
			mId = id;
			mMode = mode;
			mNear = nearPlane;
			mFar = farPlane;
			mFov = fov;
			mAspectRatio = CEngine.GetAspectRatio();
			mTarget = new TVector3(0.0f, 0.0f, 1.0f);
			mScene = scene;
			mViewport = Rectangle.Empty;
			mFrustum = new BoundingFrustum(Matrix.Identity);
		}

		public int GetId() { return mId; }
		public EMode GetMode() { return mMode; }
		public float GetFar() { return mFar; }

		public void SetTarget(TVector3 target) { mTarget = target; }
		public TVector3 GetTarget() { return mMode == EMode.QUATERNION ? GetPosition() + GetDirection() * mFar : mTarget; }

		public TVector3 GetDirection() {
			if(mMode == EMode.QUATERNION) {
				return base.GetRotation().GetLookAtDir();
			}
			return (mTarget - GetPosition()).GetNormalized();
		}

		/// <summary>
		/// For a camera with a target, the yaw and pitch that look at it.
		/// </summary>
		public new TAngle3 GetRotation() {
			if(mMode == EMode.QUATERNION) {
				return base.GetRotation();
			}
			TVector3 dir = GetDirection();
			return new TAngle3(dir.GetAngleXZ(), CMathUtils.Asin(-dir.mY), new TAngle());
		}

		public void MoveForward(float dist) { Move(GetDirection() * dist); }
		public void Strafe(float dist) { Move(GetRotation().GetRightDir() * dist); }
		public void MoveUp(float dist) { Move(new TVector3(0.0f, dist, 0.0f)); }

		void Move(TVector3 offset) {
			IncPosition(offset);
			mTarget += offset;
		}

		public void SetAspectRatio(float aspect) { mAspectRatio = aspect; }
		public void ScaleAspectRatio(float scale) { mAspectRatio *= scale; }
		/// <summary>
		/// In degrees.
		/// </summary>
		public void IncFOV(float degrees) { mFov += degrees; }

		/// <summary>
		/// In pixels of the scene's target.
		/// </summary>
		public void SetViewport(int x, int y, int width, int height) { mViewport = new Rectangle(x, y, width, height); }

		internal Viewport GetViewport() {
			Rectangle rect = new Rectangle(0, 0, mScene.GetRenderTargetWidth(), mScene.GetRenderTargetHeight());
			if(!mViewport.IsEmpty) {
				rect = Rectangle.Intersect(rect, mViewport);
			}
			return new Viewport(rect);
		}

		internal Matrix GetViewMatrix() {
			return Matrix.CreateLookAt(GetPosition().ToXnaVector3(), GetTarget().ToXnaVector3(), Vector3.Up);
		}

		internal Matrix GetProjectionMatrix() {
			float fov = MathHelper.ToRadians(CMathUtils.Clamp(mFov, 1.0f, 179.0f));
			if(mMode == EMode.ORTHO) {
				float height = 2.0f * (mTarget - GetPosition()).Length() * (float)System.Math.Tan(fov * 0.5f);
				return Matrix.CreateOrthographic(height * mAspectRatio, height, mNear, mFar);
			}
			return Matrix.CreatePerspectiveFieldOfView(fov, mAspectRatio, mNear, mFar);
		}

		/// <summary>
		/// One frustum per camera, moved with it: every node of the scene is tested against it.
		/// </summary>
		BoundingFrustum GetFrustum() {
			mFrustum.Matrix = GetViewMatrix() * GetProjectionMatrix();
			return mFrustum;
		}

		public bool BoundingSphereInFrustum(BoundingSphere sphere) { return GetFrustum().Intersects(sphere); }
		internal bool BoundingBoxInFrustum(BoundingBox box) { return GetFrustum().Intersects(box); }

		/// <summary>
		/// The point's position in pixels of the scene's target.
		/// </summary>
		public TVector2 Project3dTo2d(TVector3 point) {
			Vector3 screen = GetViewport().Project(point.ToXnaVector3(), GetProjectionMatrix(), GetViewMatrix(), Matrix.Identity);
			return new TVector2(screen.X, screen.Y);
		}
	}

}
