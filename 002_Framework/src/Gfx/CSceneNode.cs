/*
 * Scene graph node that keeps its children as a first-child link followed by a chain of sibling
 * links, which Attach and Detach splice. It stores local position and rotation, and rebuilds the
 * world matrix on request, walking up through the parents when InheritTransforms is true. Culling
 * state is a squared camera distance, which CalcSqDistToCam must refresh before WithinViewDistance
 * reads it, plus an overridable frustum test.
 */
using Microsoft.Xna.Framework;

namespace Framework.Gfx {
	public class CSceneNode {

		CSceneNode mParent;
		/// <summary>
		/// Next node in the parent's child chain, not a child of this node.
		/// </summary>
		CSceneNode mSibling;
		/// <summary>
		/// First child only; the remaining children hang off its sibling chain.
		/// </summary>
		CSceneNode mChild;
		TVector3 mPosition;		
		TAngle3 mRotation;
		CMatrix mWorldMatrix;		
		int mRenderOrder;
		float mMinDistance;
		float mMaxDistance;
		/// <summary>
		/// Cached value that stays stale until CalcSqDistToCam runs again.
		/// </summary>
		float mSqDistToCam;

		// constructor

		internal CSceneNode() {
			mParent = null;
			mSibling = null;
			mChild = null;
			mPosition = new TVector3();
			mRotation = new TAngle3();
			mWorldMatrix = new CMatrix();
			mRenderOrder = 0;
			mMinDistance = 0;
			mMaxDistance = 100000;
			mSqDistToCam = 0;
		}

		// methods related to scene hierarchy

		public CSceneNode GetParent() { return mParent; }
		public CSceneNode GetChild() { return mChild; }
		public CSceneNode GetSibling() { return mSibling; }

		public CSceneNode GetRoot() {
			if(mParent != null) {
				return mParent.GetRoot();
			}
			return this;
		}

		/// <summary>
		/// The node is detached first so it never sits in two child chains; a null parent leaves it
		/// where it is.
		/// </summary>
		public void Attach(CSceneNode parent) {
			if(parent != null) {
				Detach();
				parent.AddChild(this);
				mParent = parent;
			}
		}

		/// <summary>
		/// New children go to the end of the chain, so the chain keeps attach order.
		/// </summary>
		void AddChild(CSceneNode child) {
			if(child != null) {
				if(mChild == null) {
					mChild = child;
				}
				else {
					mChild.AddSibling(child);
				}
			}
		}

		void AddSibling(CSceneNode sibling) {
			if(sibling != null) {
				if(mSibling == null) {
					mSibling = sibling;
				}
				else {
					mSibling.AddSibling(sibling);
				}
			}
		}

		public void Detach() {
			if(mParent != null) {
				// The parent must unlink this node before mSibling is cleared, because the splice
				// copies this node's sibling link into the previous link.
				mParent.RemoveChild(this);
				mParent = null;
				mSibling = null;
			}
		}

		/// <summary>
		/// A node that is not in the chain leaves the chain unchanged.
		/// </summary>
		void RemoveChild(CSceneNode child) {
			if(child != null) {
				if(mChild != null) {
					if(mChild == child) {
						mChild = child.GetSibling();
					}
					else {
						mChild.RemoveSibling(child);
					}
				}
			}
		}		

		void RemoveSibling(CSceneNode sibling) {
			if(sibling != null) {
				if(mSibling != null) {
					if(mSibling == sibling) {
						mSibling = sibling.GetSibling();
					}
					else {
						mSibling.RemoveSibling(sibling);
					}
				}
			}
		}

		// general methods

		public void SetPosition(TVector3 pos) { mPosition = pos; }
		public void SetPosition(float x, float y, float z) { SetPosition(new TVector3(x, y, z)); }

		public void IncPosition(TVector3 pos) { mPosition += pos; }
		public void IncPosition(float x, float y, float z) { IncPosition(new TVector3(x, y, z)); }
		
		public void SetRotation(TAngle3 rot) { mRotation = rot; }
		public TAngle3 GetRotation() { return mRotation; }		
		public void IncRotation(TAngle3 rot) { mRotation += rot; }
		
		// if this scene node has to inherit transforms from its parent, we need to calculate its WORLD position, otherwise LOCAL
		public TVector3 GetPosition() { return InheritTransforms() ? GetWorldMatrix().GetPosition() : mPosition; }

		internal CMatrix GetWorldMatrix() {
			// The matrix is rebuilt on every call and recurses up to the root, with the parent's
			// matrix applied after the local transform.
			mWorldMatrix.FromPositionRotation(mPosition, mRotation);
			if(InheritTransforms() && GetParent() != null) {
				mWorldMatrix.Multiply(GetParent().GetWorldMatrix());
			}
			return mWorldMatrix;
		}

		public int GetRenderOrder() { return mRenderOrder; }
		public void SetRenderOrder(int order) { mRenderOrder = order; }

		public void SetMinDistance(float dist) { mMinDistance = dist; }
		public void SetMaxDistance(float dist) { mMaxDistance = dist; }
		
		/// <summary>
		/// Squared length avoids a square root, and the ranges are squared in the same way when
		/// compared.
		/// </summary>
		internal void CalcSqDistToCam(TVector3 camPos) { mSqDistToCam = (camPos - GetPosition()).LengthSq(); }
		public float GetSqDistToCam() { return mSqDistToCam; }

		public virtual bool IsRenderable() {
			return false;
		}

		public virtual bool IsTransparent() {
			return false;
		}
				
		// overridables

		internal virtual void Render(CCamera cam) {}
		
		protected virtual bool InheritTransforms() {
			return false;
		}

		// this one can be overridden for meshes that use in-camera-frustum test for visibility
		internal virtual bool InCameraFrustum(CCamera cam) {
			return true;
		}

		internal virtual bool WithinViewDistance() {
			// Half-open range: with min 0 and max 100000, squared distance d is visible when 0 <=
			// d < 10^10.
			return mSqDistToCam >= (mMinDistance * mMinDistance) && mSqDistToCam < (mMaxDistance * mMaxDistance);
		}
	}

}
