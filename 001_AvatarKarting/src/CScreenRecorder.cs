/*
 * Copies the rendered screen into a pixel array on demand. Initialize sizes a resolve texture and
 * a Color array from the back buffer's presentation parameters. Capture then resolves the back
 * buffer into that texture and reads its pixels into the array. The most recently constructed
 * instance is reachable through Global(). Capture does nothing before Initialize, because the
 * texture is still null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Framework;
using Framework.Online;

public class CScreenRecorder : GameComponent
{
    /// <summary>
    /// Set by the constructor, so a second instance would replace the first as the one Global
    /// returns.
    /// </summary>
    static private CScreenRecorder	                mInstance       = null;
	private ResolveTexture2D				        mResolveTexture = null;
	private int										mScreenWidth;
	private int										mScreenHeight;
	private Color[]									mPixelBuffer	= null;
    
    public CScreenRecorder(Game game) : base(game)
    {
        mInstance = this;
    }

    public override void Initialize()
    {
        base.Initialize();

		mScreenWidth	= Game.GraphicsDevice.PresentationParameters.BackBufferWidth; 
		mScreenHeight	= Game.GraphicsDevice.PresentationParameters.BackBufferHeight; 
		mResolveTexture = new ResolveTexture2D(Game.GraphicsDevice, mScreenWidth, mScreenHeight, 1, Game.GraphicsDevice.PresentationParameters.BackBufferFormat);
		// One Color per back buffer pixel, for example 1280 by 720 gives 921,600 entries, so
		// GetData fills the buffer exactly.
		mPixelBuffer	= new Color[mScreenWidth * mScreenHeight];
    }

    override public void Update(GameTime gameTime)
    {
        base.Update(gameTime);
    }

    static public CScreenRecorder Global()
    {
        return mInstance;
    }

	public void Capture()
	{
		// Take snapshot
		if(mResolveTexture != null)
		{
			Game.GraphicsDevice.ResolveBackBuffer(mResolveTexture);
			mResolveTexture.GetData<Color>(mPixelBuffer);
		}
	}

	private void SaveFrameToDisk(object stateInfo)
	{
	}
}
