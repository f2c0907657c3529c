/*
 * Draws queued scene nodes in two passes, using two lists that are refilled each frame: one for
 * sprites and one for all other nodes. Render3d sorts the non-sprite nodes, draws them with the
 * camera and empties the list. Render2d first lets the post-processor draw, then sorts the sprites
 * and draws them inside one SpriteBatch pass, runs the registered sprite callbacks on that same
 * batch, and empties the sprite list. Both lists are cleared after drawing, so a node must be
 * added again through AddNode for every frame in which it should appear.
 */
namespace Framework.Gfx
{
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework;

	internal class CSceneRenderer
	{
		private CArray<CSceneNode>				mNodes;
		private CArray<CSceneNode>				mSprites;
		private SpriteBatch						mBatch;
		private CEngine.DrawSpriteCallback		mSpriteCallback;
		private CPostProcessor					mPostProcessor;
		/// <summary>
		/// The comparisons are wrapped in delegates once here, so each per-frame Sort reuses these
		/// instances instead of converting the method group on every call.
		/// </summary>
		private System.Comparison<CSceneNode>	mNodeComparison;
		private System.Comparison<CSceneNode>	mSpriteComparison;

		internal CSceneRenderer()
		{
			mNodes					= new CArray<CSceneNode>();
			mSprites				= new CArray<CSceneNode>();
			mBatch					= new SpriteBatch( CEngine.GetDevice() );
			mSpriteCallback			= null;
			mPostProcessor			= null;
			mNodeComparison			= new System.Comparison<CSceneNode>( CompareNodes );
			mSpriteComparison		= new System.Comparison<CSceneNode>( CompareSprites );
		}

		internal void SetPostProcessor( CPostProcessor post )
		{
			mPostProcessor			= post;
		}

		internal CPostProcessor GetPostProcessor()
		{
			return mPostProcessor;
		}

		internal void AddDrawSpriteCallback( CEngine.DrawSpriteCallback callback )
		{
			// Delegates combine with +=, so several callbacks can be registered; all of them run
			// in registration order after the sprites, while the batch is still open.
			mSpriteCallback += callback;
		}

		internal void AddNode( CSceneNode node )
		{
			if ( node != null ) {
				// Sprites go to the 2D list because they draw through the shared SpriteBatch
				// rather than with the 3D camera pass.
				if ( node is CSprite ) {
					mSprites.Add( node );
				}
				else {
					mNodes.Add( node );
				}
			}
		}

		internal void Render3d( CCamera cam )
		{
			if ( mNodes.Size() > 0 ) {
				mNodes.Sort( mNodeComparison );
				for ( int i = 0; i < mNodes.Size(); ++i ) {
					mNodes.Get(i).Render( cam );
				}
				mNodes.Clear();
			}
		}

		internal void Render2d( CCamera cam )
		{
			if ( mPostProcessor != null ) {
				mPostProcessor.Render( mBatch );
			}

			if ( mSprites.Size() > 0 ) {
				CEngine.EnableAlphaTest( true );
				// The batch is handed to CSprite before any sprite renders, because CSprite.Render
				// does nothing while its static batch is null.
				CSprite.SetBatch( mBatch );
				// Deferred mode draws in call order, so the order produced by the sort below is
				// the order on screen; SaveState restores the device state when End is called.
				mBatch.Begin( SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState );
				mSprites.Sort( mSpriteComparison );

                for (int i = 0; i < mSprites.Size(); ++i)
                {
					mSprites.Get(i).Render( cam );
				}
				if ( mSpriteCallback != null ) {
					mSpriteCallback( mBatch );
				}
				mBatch.End();
				mSprites.Clear();
				CEngine.EnableAlphaTest( false );
			}
		}

		private static int CompareNodes( CSceneNode node1, CSceneNode node2 )
		{
			int zOrder;
			// Opaque nodes sort before transparent ones. Within each group, a lower render order
			// comes first. Transparent nodes with equal render order are drawn farthest first.
			// Example: squared distances 25 and 9 give dist 16 > 0, so the result is -1 and the
			// farther node1 is drawn before node2.
			if ( node1.IsTransparent() ) {
				if ( node2.IsTransparent() ) {
					int renderOrder = node1.GetRenderOrder() - node2.GetRenderOrder();
					if ( renderOrder == 0 ) {
						float dist = node1.GetSqDistToCam() - node2.GetSqDistToCam();
						zOrder = ( dist > 0 ) ? -1 : ( ( dist < 0 ) ? 1 : 0 );
					}
					else {
						// Clamping turns the raw difference into -1, 0 or +1; for example, orders
						// 7 and 2 give 5, which becomes +1, so node1 sorts after node2.
						zOrder = CMathUtils.Clamp( renderOrder, -1, +1 );
					}
				}
				else {
					zOrder = 1;
				}
			}
			else if ( node2.IsTransparent() ) {
				zOrder = -1;
			}
			else {
				int renderOrder = node1.GetRenderOrder() - node2.GetRenderOrder();
				zOrder = CMathUtils.Clamp( renderOrder, -1, +1);
			}
			return zOrder;
		}

		private static int CompareSprites( CSceneNode node1, CSceneNode node2 )
		{
			// Sprites are ordered only by render order, with no transparency or distance rule,
			// because the sprite batch blends everything alpha-wise anyway.
			int renderOrder = node1.GetRenderOrder() - node2.GetRenderOrder();
			return CMathUtils.Clamp( renderOrder, -1, +1);
		}

	}

}
