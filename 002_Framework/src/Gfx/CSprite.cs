/*
 * Provides a 2D scene node that draws either a texture rectangle or a text string through one
 * SpriteBatch shared by all sprites, which CSceneRenderer installs before its sprite pass. A
 * sprite built with a font always draws text; one built without a font draws its texture. Render
 * does nothing for disabled sprites or while no batch has been set. Text is scaled by
 * CWindowManager's scale factors. When centring is on, the text offset is recomputed whenever the
 * text or the destination size changes.
 */
namespace Framework.Gfx
{
	using System.Text;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework;
    using Framework.Gui;

	public class CSprite : CSceneNode
	{
		private Texture2D				mTexture;
		private TColor					mColor;
		private SpriteFont				mFont;
		private StringBuilder			mText;
		private int						mSourceWidth;
		private int						mSourceHeight;
		private int						mDestWidth;
		private int						mDestHeight;
		private Vector2					mTextOffset;
		private bool					mCenterText;
		private bool					mFlipHorizontal;
		private bool					mEnabled;
		private bool					mBorder;
		private TAngle					mRotation;

		/// <summary>
		/// Static, so one batch serves every sprite; it stays set after the batch's End, and
		/// drawing outside a Begin/End pair is the caller's concern.
		/// </summary>
		private static SpriteBatch		mBatch;

		internal CSprite( Texture2D texture )
		{
			mTexture			= texture;
			mColor				= new TColor( 1.0f );
			mFont				= null;
			mText				= null;
			mSourceWidth		= 0;
			mSourceHeight		= 0;
			mDestWidth			= 0;
			mDestHeight			= 0;
			mTextOffset			= new Vector2();
			mCenterText 		= false;
			mFlipHorizontal		= false;
			mEnabled			= true;
			mBorder				= false;
		}

		internal CSprite( SpriteFont font, string text, bool center )
		{
			mTexture			= null;
			mColor				= new TColor( 1.0f );
			mFont				= font;
			mText				= new StringBuilder( text );
            
			mSourceWidth		= 0;
			mSourceHeight		= 0;
			mDestWidth			= 0;
			mDestHeight			= 0;
			mTextOffset			= new Vector2();
			mCenterText			= center;
			mFlipHorizontal		= false;
			mEnabled			= true;
			mBorder				= false;

            if (mFont != null)
            {
                // With a default character set, XNA's SpriteFont draws and measures characters
                // missing from the font as a space instead of throwing. This changes the font
                // object itself, so it affects every user of that font.
                mFont.DefaultCharacter = ' ';
            }

			// The offset is only computed when centring is requested; at construction the
			// destination size is still 0, so the offset stays zero until SetDestWidth or
			// SetDestHeight is called.
			CalcTextOffset();
		}

		internal static void SetBatch( SpriteBatch batch )
		{
			mBatch = batch;
		}

		public override bool IsRenderable()
		{
			return true;
		}
		
		internal override void Render( CCamera cam )
		{
			if ( mBatch != null && mEnabled ) {
				// The font decides the mode: a text sprite never draws its texture, even if one
				// was set with SetTexture.
				if ( mFont == null ) {
					RenderSprite();
				}
				else {
					if ( mText != null && mText.Length > 0 ) {
						RenderText();
					}
				}
			}
		}

		private void RenderSprite()
		{
			Rectangle sourceRect	= new Rectangle();
			Rectangle destRect		= new Rectangle();
			Vector2 origin			= Vector2.Zero;
			float rotation 			= 0.0f;

			sourceRect.X			= 0;
			sourceRect.Y			= 0;
			// A zero source or destination size means the full texture size; for example, a 64x32
			// texture with no sizes set is drawn 64x32 from its top-left corner.
			sourceRect.Width		= ( mSourceWidth == 0 ) ? mTexture.Width : mSourceWidth;
			sourceRect.Height		= ( mSourceHeight == 0 ) ? mTexture.Height : mSourceHeight;
            // The position is truncated to whole pixels, because the destination is an integer
            // Rectangle.
            destRect.X				= (int)GetPosition().mX;
			destRect.Y				= (int)GetPosition().mY;
			destRect.Width			= ( mDestWidth == 0 ) ? mTexture.Width : mDestWidth;
			destRect.Height			= ( mDestHeight == 0 ) ? mTexture.Height : mDestHeight;
			SpriteEffects effects	= ( mFlipHorizontal ) ? SpriteEffects.FlipHorizontally : SpriteEffects.None ;

			if ( !mRotation.IsZero() ) {
				rotation			= mRotation.ToRadians(true);
				// Rotation pivots on the sprite centre; the destination is moved to its own centre
				// so an unrotated position still marks the top-left corner.
				origin				= new Vector2( sourceRect.Width / 2, sourceRect.Height / 2 );
				// Example: a destination 64 wide at X 100 moves to X 132, its centre, matching the
				// origin at half the source width.
				destRect.X			+= destRect.Width / 2;
				destRect.Y			+= destRect.Height / 2;
			}

			mBatch.Draw( mTexture, destRect, sourceRect, mColor.ToXnaColor(), rotation, origin, effects, 0.0f );
		}

		private void RenderText()
		{
			Vector2 position	= GetPosition().ToXnaVector2XY() + mTextOffset;
			Vector2 scale		= CWindowManager.GetScaleVector();
			Vector2 origin;
			// The outline colour is black but keeps the sprite's alpha, so fading the sprite fades
			// its border too.
			Color blackAlpha	= new Color( Color.Black, mColor.GetAlphaAsByte() );

            origin              = Vector2.Zero;

			if ( mBorder ) {
				// The border is four black copies offset one pixel diagonally. They are drawn
				// before the main text so that, in deferred order, the coloured text lies on top.
				mBatch.DrawString( mFont, mText, position + Vector2.One, blackAlpha, 0.0f, origin, scale, SpriteEffects.None, 0.0f );
				mBatch.DrawString( mFont, mText, position - Vector2.One, blackAlpha, 0.0f, origin, scale, SpriteEffects.None, 0.0f );
				mBatch.DrawString( mFont, mText, position + new Vector2( +1, -1 ), blackAlpha, 0.0f, origin, scale, SpriteEffects.None, 0.0f );
				mBatch.DrawString( mFont, mText, position + new Vector2( -1, +1 ), blackAlpha, 0.0f, origin, scale, SpriteEffects.None, 0.0f );
			}

			mBatch.DrawString( mFont, mText, position, mColor.ToXnaColor(), 0.0f, origin, scale, SpriteEffects.None, 0.0f );
		}

		internal override bool WithinViewDistance()
		{
			return true;
		}

		public void SetColor( TColor color )
		{
			mColor = color; 
		}

		public TColor GetColor()
		{
			return mColor;
		}

		public void SetSourceWidth( int width )
		{
			mSourceWidth = width;
		}

		public void SetSourceHeight( int height )
		{
			mSourceHeight = height;
		}

		public void SetFlipHorizontal( bool flip )
		{
			mFlipHorizontal = flip;
		}

		public void Enable( bool enabled )
		{
			mEnabled = enabled;
		}

		public void SetBorder( bool border )
		{
			mBorder = border;
		}

		public void SetSpriteRotation( TAngle angle )
		{
			mRotation = angle;
		}

		public TAngle GetSpriteRotation()
		{
			return mRotation;
		}

		public void SetText( string text )
		{
			mText = new StringBuilder( text );
			// The offset is recalculated because a new string has a different measured size.
			CalcTextOffset();
		}

		public void SetText( StringBuilder text )
		{
			mText = text;
			CalcTextOffset();
		}

		public void SetDestWidth( int width )
		{
			mDestWidth = width;
			// Changing the destination box moves where centred text belongs.
			CalcTextOffset();
		}

		public void SetDestHeight( int height )
		{
			mDestHeight = height;
			CalcTextOffset();
		}

		public void SetTexture( string textureName )
		{
			mTexture = CEngine.LoadTexture( textureName );
		}

		internal void SetTexture( Texture2D tex )
		{
			mTexture = tex;
		}

		public int GetTextureWidth()
		{
			if ( mTexture == null ) {
				return 0;
			}
			return mTexture.Width;
		}

		public int GetTextureHeight()
		{
			if ( mTexture == null ) {
				return 0;
			}
			return mTexture.Height;
		}

		private void CalcTextOffset()
		{
			if ( mText != null && mFont != null ) {
				if ( mCenterText ) {
					// Example: destination width 200, measured width 80 at scale X 1.5 gives 120,
					// so offset X = (200 - 120) / 2 = 40. The division is integer, and a dimension
					// left at 0 keeps its previous offset.
					Vector2 textDim = mFont.MeasureString( mText );
					textDim.X *= CWindowManager.GetScaleX();
					textDim.Y *= CWindowManager.GetScaleY();
					if ( mDestWidth > 0 ) {
						mTextOffset.X = ( mDestWidth - (int)textDim.X ) / 2;
					}
					if ( mDestHeight > 0 ) {
						mTextOffset.Y = ( mDestHeight - (int)textDim.Y ) / 2;
					}
				}
			}
		}

		public TVector2 GetTextDimensions()
		{
			if ( mText != null && mFont != null ) {
				// Unlike CalcTextOffset, this returns the raw font measurement without the window
				// scale applied.
				return new TVector2( mFont.MeasureString( mText ) );
			}
			return new TVector2();
		}
	
	}

}
