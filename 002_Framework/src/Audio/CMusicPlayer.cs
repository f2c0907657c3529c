using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace Framework.Audio
{
    /// <summary>
    /// Plays songs through MediaPlayer and queues requests made while another song plays. The
    /// constructor overwrites the static instance, so the last one created wins.
    /// </summary>
    public class CMusicPlayer : GameComponent
{
    // Singleton, one per application.
    static CMusicPlayer mInstance;

    ContentManager mContent;

    // Songs are stored as streams and are rapidly loaded on demand
    CDictionary<int, Song> mSongs;

    // How fast will music be faded out in or out (0 means not fading).
    float mFadeSpeed;

    // Music volume in range [0,1].
    float mVolume;

    // Whether it is allowed to resume the player when phone call in over.
    bool mAllowResume;

    // Song requests are not immediately executed, instead they are enqueued.
    // This is used when another song is already being played.
    CArray<TQueueItem> mQueue;

    // Item of the queue. Song is played when another song ends or player stops.
    private struct TQueueItem
    {
        public int mSongId;
        public bool mLoop;

        public TQueueItem(int songId, bool loop)
        {
            mSongId = songId;
            mLoop = loop;
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public CMusicPlayer(Game game, ContentManager content)
        : base(game)
    {
        mInstance = this;
        mContent = content;
        mSongs = new CDictionary<int, Song>();
        mFadeSpeed = 0f;
        mVolume = 1f;
        mAllowResume = true;
        mQueue = new CArray<TQueueItem>();
    }

    // ----------------------------------------------------------------------------------------------------

    public static CMusicPlayer Global()
    {
        return mInstance;
    }

    // ----------------------------------------------------------------------------------------------------

    public override void Initialize()
    {
        base.Initialize();
    }

    // ----------------------------------------------------------------------------------------------------

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        // When the user's own music has control, fading and the queue are frozen rather than
        // changing someone else's playback.
        if (MediaPlayer.GameHasControl)
        {
            TTime elapsed = new TTime(gameTime.ElapsedGameTime);
            UpdateFade(elapsed);
            UpdateQueue();
        }
    }

    // ----------------------------------------------------------------------------------------------------

    // Eventually modifies volume according to fading in progress.
    void UpdateFade(TTime elapsed)
    {
        if (mFadeSpeed > 0f) // Fade in.
        {
            MediaPlayer.Volume += mFadeSpeed * elapsed.ToFloatSeconds();
            // A fade-in stops at mVolume, not at 1.
            if (MediaPlayer.Volume >= mVolume)
            {
                mFadeSpeed = 0f;
                MediaPlayer.Volume = mVolume;
            }
        }
        else if (mFadeSpeed < 0f) // Fade out.
        {
            MediaPlayer.Volume += mFadeSpeed * elapsed.ToFloatSeconds();
            if (MediaPlayer.Volume <= 0f)
            {
                mFadeSpeed = 0f;
                MediaPlayer.Volume = 0f;
                // A finished fade-out pauses the song. Because the state is no longer Playing, the
                // next queued song can start in UpdateQueue().
                Pause();
            }
        }
    }

    // ----------------------------------------------------------------------------------------------------

    // Plays scheduled songs according to the queue.
    void UpdateQueue()
    {
        // Paused or stopped both count as not playing, so pausing also lets the next queued item
        // start.
        if (mQueue.Size() > 0 && MediaPlayer.State != MediaState.Playing)
        {
            TQueueItem item = mQueue.Get(0);
            mQueue.RemoveAt(0);
            // Any fade in progress is cancelled; the queued song starts at mVolume inside Play().
            mFadeSpeed = 0f;
            Play(item.mSongId, item.mLoop);
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public void LoadSong(int id, string fileName)
    {
        mSongs.Add(id, mContent.Load<Song>(fileName));
    }

    // ----------------------------------------------------------------------------------------------------

    public void Play(int id, bool loop)
    {
        // Start the song immediately (GameHasControl checks that MP is not playing some other song).
        if (MediaPlayer.GameHasControl && MediaPlayer.State != MediaState.Playing)
        {
            Song song;
            // An unknown id is ignored silently and is not queued.
            if (mSongs.Get(id, out song))
            {
                MediaPlayer.IsRepeating = loop;
                // Each new song starts at full mVolume, overriding a volume left at 0 by a
                // fade-out.
                MediaPlayer.Volume = mVolume;
                MediaPlayer.Play(song);
            }
        }

        // As soon as the (eventually) current song is stopped, this song will be played.
        // This happens in UpdateQueue().
        else
        {
            // Requests are also queued when the game lacks control of the player; they play only
            // once control returns and nothing is playing.
            mQueue.Add(new TQueueItem(id, loop));
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public void Pause()
    {
        if (MediaPlayer.GameHasControl)
        {
            MediaPlayer.Pause();
        }
    }

    // ----------------------------------------------------------------------------------------------------

    // Resumes music paused with Pause(), but only if allowed by AllowResume() - e.g. set to false when phone
    // call is incoming, which means game goes to Paused state.
    public void Resume()
    {
        if (MediaPlayer.GameHasControl && mAllowResume)
        {
            MediaPlayer.Resume();
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public void AllowResume(bool allow)
    {
        mAllowResume = allow;
    }

    // ----------------------------------------------------------------------------------------------------

    public void Stop()
    {
        if (MediaPlayer.GameHasControl)
        {
            MediaPlayer.Stop();
            mFadeSpeed = 0f;
            MediaPlayer.Volume = mVolume;
            // Stop() also drops all pending songs, so queued items do not start right after
            // stopping.
            mQueue.Clear();
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public void FadeIn(TTime duration)
    {
        // Speed is volume per second. For example, volume 0.8 over 2 s gives 0.4/s. The fade
        // starts from the current volume, and a zero duration gives an infinite speed that
        // finishes in one frame.
        mFadeSpeed = mVolume / duration.ToFloatSeconds();
    }

    // ----------------------------------------------------------------------------------------------------

    public void FadeOut(TTime duration)
    {
        // The speed is based on the current volume, so a fade-out from 0.5 over 1 s runs at -0.5/s
        // and reaches 0 on time.
        mFadeSpeed = -MediaPlayer.Volume / duration.ToFloatSeconds();
    }

    // ----------------------------------------------------------------------------------------------------

    public void SetVolume(float vol)
    {
        if (MediaPlayer.GameHasControl)
        {
            // Windows builds keep a tiny nonzero minimum instead of 0.
            float min = CPlatform.IsXbox() ? 0f : 0.0001f;
            // Requests made without control are dropped entirely, including the stored mVolume.
            mVolume = CMathUtils.Clamp(vol, min, 1f);
            MediaPlayer.Volume = mVolume;
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public float GetVolume()
    {
        return mVolume;
    }

    // ----------------------------------------------------------------------------------------------------
    }
}
