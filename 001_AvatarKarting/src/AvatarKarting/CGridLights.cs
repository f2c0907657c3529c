/*
 * Animates the race-start light panel on a sprite in the windows scene. Start creates a
 * transparent sprite placed over the "Semaphore" child of the named window. Each Update then adds
 * elapsed time and picks a phase from the running total: fade in over the scroll time, three red
 * stages spread evenly over the light-up time, green for the green-light time, then fade out over
 * the scroll time again. After the fade-out Update calls Stop, which destroys the sprite. Update
 * does nothing until Start has created the sprite.
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;

namespace AvatarKarting
{
    public class CGridLights
    {
        //---------------------
        // Public Interface
        //---------------------

        public CGridLights( TTime scrollTime, TTime lightUpTime, TTime greenLightTime, string windowName )
        {
            mSprite = null;
            mScrollTime = scrollTime;
            mLightUpTime = lightUpTime;
            mGreenLightTime = greenLightTime;
            mCurrentTime = new TTime();
            mLastIndex = -1;
            mWindowName = windowName;
        }

        public void Start()
        {
            // Starts with the black texture and zero alpha, so the panel is invisible until
            // ScrollIn raises its alpha.
            mSprite = CEngine.GetScene( CEngine.EScene.WINDOWS ).CreateSprite( mBlackTexture, null );
            mSprite.SetRenderOrder( 190 );
            mSprite.SetColor( new TColor( 0, 0, 0, 0 ) );

            CWindow window = CWindowManager.GetChildWindow( mWindowName, "Semaphore" );
            if ( window != null )
            {
                mSprite.SetPosition( window.GetX(), window.GetY(), 0.0f );
            }

            // Clearing the time and last index lets the panel be restarted. The zero time also
            // makes the next Update play the "ready" sound.
            mCurrentTime.Clear();
            mLastIndex = -1;
        }

        public void Stop()
        {
            if ( mSprite != null )
            {
                CEngine.GetScene( CEngine.EScene.WINDOWS ).DestroySprite( ref mSprite );
            }
        }

        public void Update( TTime elapsed )
        {
            if( mSprite == null ) return;
                
            // True on the first Update after Start, before any elapsed time has been added.
            if( mCurrentTime.IsZero() ) 
            {
                Framework.Audio.CEngine.PlaySound( "ready" );
            }
            mCurrentTime += elapsed;
            if(mCurrentTime <= mScrollTime)
            {
                ScrollIn((float)mCurrentTime.ToMilliseconds()/(float)mScrollTime.ToMilliseconds());
                return;
            }

            // From here each delta is measured from the end of the earlier phases, so each
            // comparison is against a single phase length.
            TTime currentDeltaTime = mCurrentTime - mScrollTime;
            if(currentDeltaTime <= mLightUpTime)
            {
                SwitchOnRedLights((float)currentDeltaTime.ToMilliseconds()/(float)mLightUpTime.ToMilliseconds());
                return;
            }

            currentDeltaTime -= mLightUpTime;
            if(currentDeltaTime <= mGreenLightTime)
            {
                mSprite.SetTexture(mGreenTexture);
                return;
            }

            currentDeltaTime -= mGreenLightTime;
            // The fade-out reuses the scroll time, and ScrollOut runs alpha from 1 down to 0.
            if(currentDeltaTime <= mScrollTime)
            {
                ScrollOut((float)currentDeltaTime.ToMilliseconds()/(float)mScrollTime.ToMilliseconds());
                return;
            }

            Stop();
        }

        private void ScrollIn(float alpha)
        {
            mSprite.SetColor(new TColor(1, 1, 1, alpha));
        }

        private void ScrollOut(float alpha)
        {
            mSprite.SetColor(new TColor(1, 1, 1, 1 - alpha));
        }

        private void SwitchOnRedLights(float alpha)
        {
            // Maps light-up progress in [0,1] to stages 0 to 2. For example, with a light-up time
            // of 3000 ms and 1500 ms elapsed, alpha is 0.5 and floor(1.5) = 1, giving texture
            // suffix "2" and sound "2". At exactly alpha 1 the index is 3, which no case handles,
            // so the last red texture stays.
            int index = CMathUtils.Floor(alpha * 3.0f);

            // Texture and sound change only when the stage changes, not on every frame.
            if(index != mLastIndex)
            {
                mLastIndex = index;
                switch(index)
                {
                    case 0:
                        {
                            mSprite.SetTexture(mRedTexture + "3");
                            Framework.Audio.CEngine.PlaySound("3");
                            break;
                        }
                    case 1:
                        {
                            mSprite.SetTexture(mRedTexture + "2");
                            Framework.Audio.CEngine.PlaySound("2");
                            break;
                        }
                    case 2:
                        {
                            mSprite.SetTexture(mRedTexture + "1");
                            Framework.Audio.CEngine.PlaySound("1");
                            break;
                        }
                }
            }
        }

        //---------------------
        // Private Members
        //---------------------

        private const string mBlackTexture = "textures\\GridLight_black";
        private const string mGreenTexture = "textures\\GridLight_green";
        private const string mRedTexture = "textures\\GridLight_red";

        private CSprite mSprite;
        private TTime mScrollTime;
        private TTime mLightUpTime;
        private TTime mGreenLightTime;
        private TTime mCurrentTime;
	    private int mLastIndex;
	    private string mWindowName;

    } // class CGridLights

} // namespace AvatarKarting
