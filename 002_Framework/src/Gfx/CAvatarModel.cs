/*
 * Scene node that draws an avatar through AvatarRenderer, feeding it the bones and expression held
 * by its CAvatarAnimation on each Render. The public animation calls only pass through to that
 * animation object. Its world transform is inherited from the parent node and has a uniform scale
 * applied first. Frustum culling uses a sphere whose radius is the avatar height and whose centre
 * follows the node position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Framework.Gfx {
	public class CAvatarModel : CSceneNode	{

		AvatarRenderer mRenderer;
		BoundingSphere mSphere;
		CAvatarAnimation mAnim;
		Matrix mMatScale;

		internal CAvatarModel(AvatarDescription avatarDesc) {
			mRenderer = new AvatarRenderer(avatarDesc, true);
			// The centre given here is replaced by the node position on every culling test.
			mSphere = new BoundingSphere(Vector3.Zero, avatarDesc.Height);
			mAnim = new CAvatarAnimation();
			mMatScale = Matrix.Identity;
		}

		public override bool IsRenderable() {
			return true;
		}
		public override bool IsTransparent() {
			return true;
		}

		internal override void Render(CCamera cam) {
			if(cam != null) {
				mRenderer.View = cam.GetViewMatrix();
				mRenderer.Projection = cam.GetProjectionMatrix();
				// The scale matrix comes first, so the avatar is scaled in its own space before
				// placement, e.g. SetScale(2) doubles its size but not its offset from the parent.
				mRenderer.World = mMatScale * GetWorldMatrix().ToXnaMatrix();

				mRenderer.Draw(mAnim.GetBones(), mAnim.GetExpression());
			}
		}

		protected override bool InheritTransforms() {
			return true;
		}

		internal override bool InCameraFrustum(CCamera cam) {
			// Without a camera the avatar counts as visible.
			return cam != null ? cam.BoundingSphereInFrustum(GetBoundingSphere()) : true;
		}

		BoundingSphere GetBoundingSphere() {
			// Because InheritTransforms returns true, GetPosition is the world position, which
			// moves the stored sphere before it is returned.
			mSphere.Center = GetPosition().ToXnaVector3();
			return mSphere;
		}

		public void SetAmbientColor(TColor color) { mRenderer.AmbientLightColor = color.ToXnaColor().ToVector3(); }
		public void SetLight(TVector3 dir, TColor color) {
			mRenderer.LightDirection = dir.ToXnaVector3();
			mRenderer.LightColor = color.ToXnaColor().ToVector3();
		}
		
		public void SetScale(float scale) { mMatScale = Matrix.CreateScale(scale); }
		
		public void UpdateAnimation(TTime delta, bool loop) { mAnim.Update(delta, loop); }
		public void SetAnimationTime(TTime time) { mAnim.SetTime(time); }
		public void PlayDefaultAnimation(AvatarAnimationPreset anim) { mAnim.PlayDefault(anim); }
		public void PlayCustomAnimation(string name) { mAnim.PlayCustom(name); }
		public void RemoveCustomAnimation() { mAnim.RemoveCustom(); }

		public void CacheAnimationFrames(TTime startTime, TTime endTime, TTime interval) { mAnim.CacheKeyFrames(startTime, endTime, interval); }
		public void ClearAnimationCache() { mAnim.ClearCache(); }
	}

}
