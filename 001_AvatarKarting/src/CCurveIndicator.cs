#region File Description
//-----------------------------------------------------------------------------
// CCurveIndicator.cs
//-----------------------------------------------------------------------------
#endregion

#region Using Statements

using Framework;
using Framework.Gfx;
using AvatarKarting;
#endregion

/// <summary>
/// Shows one curve warning sprite on the HUD for each upcoming non-straight track section, then
/// hides it once mMaxTime has passed.
/// </summary>
public class CCurveIndicator
{
  public CCurveIndicator(TVector2 screenPos, int width, int height)
  {
    // The six slots use three textures twice; the loop below mirrors slots 0-2, so they are
    // flipped copies of slots 3-5.
    mSprites = new CSprite[6];
    mCurrentSprite = null;

    // This is how long a sprite stays visible; Update compares the accumulated mCurrentTime
    // against it.
    mMaxTime = new TTime(1500);
    // Starts at -1 so that the first section index Update sees differs from it.
    mLastSectionIndex = -1;

    mEnabled = true;

    CScene scene = Framework.Gfx.CEngine.GetScene((int)CGame.EScene.eHUD);

    mSprites[0] = scene.CreateSprite(@"gui\textures\CurveWideRight");
    mSprites[1] = scene.CreateSprite(@"gui\textures\Curve90Right");
    mSprites[2] = scene.CreateSprite(@"gui\textures\CurveClosedRight");
    mSprites[3] = scene.CreateSprite(@"gui\textures\CurveWideRight");
    mSprites[4] = scene.CreateSprite(@"gui\textures\Curve90Right");
    mSprites[5] = scene.CreateSprite(@"gui\textures\CurveClosedRight");

    for (int i = 0; i < mSprites.Length; ++i)
    {
      mSprites[i].SetPosition(screenPos.mX, screenPos.mY, 0);
      mSprites[i].Enable(false);
      // This is true for i = 0, 1 and 2 only.
      mSprites[i].SetFlipHorizontal(i < 3);
      mSprites[i].SetDestWidth(width);
      mSprites[i].SetDestHeight(height);
    }
  }

  public void Update(TTime elapsed, float sectorDistance, float sectorLength, int nextsectionIndex, CTrackGuide.ESectionType nextSectionType)
  {
    if (mEnabled)
    {
      if (mCurrentSprite != null)
      {
        mCurrentTime += elapsed;
        // Only one sprite shows at a time; while it is up, the section checks in the else branch
        // are skipped.
        if (mCurrentTime > mMaxTime)
        {
          // No need for certain curves anymore
          mCurrentSprite.Enable(false);
          mCurrentSprite = null;
        }
      }
      else
      {
        // Enable the next sprite for this section once we reach the halfway point
        if (nextsectionIndex != mLastSectionIndex && nextSectionType != CTrackGuide.ESectionType.STRAIGHT && sectorDistance > sectorLength * 0.5f)
        {
          // The sprite index is the section type's integer value minus one, so the type's value
          // must lie between 1 and 6. For example, value 4 selects slot 3.
          mCurrentSprite = mSprites[(int)nextSectionType - 1];
          mCurrentSprite.Enable(true);
          mCurrentTime = new TTime();
          // Recording the section index stops the same section from showing its sprite again after
          // the sprite times out.
          mLastSectionIndex = nextsectionIndex;
        }
      }
    }
  }

  public void Release()
  {
    // Cleared first because this field points into mSprites, whose entries are destroyed below.
    mCurrentSprite = null;
    for (int i = 0; i < mSprites.Length; ++i)
    {
      if(mSprites[i] != null) 
      {
        Framework.Gfx.CEngine.GetScene((int)CGame.EScene.eHUD).DestroySprite(ref mSprites[i]);
      }
    }
  }

  public void Enable(bool enabled)
  {
    mEnabled = enabled;
    // Disabling hides an active sprite at once. Enabling shows nothing by itself; it only lets the
    // next Update pick a sprite.
    if (!enabled && mCurrentSprite != null)
    {
      mCurrentSprite.Enable(false);
      mCurrentSprite = null;
    }
  }

  private CSprite[] mSprites;
  private CSprite mCurrentSprite;
  private TTime mCurrentTime;
  private TTime mMaxTime;
  private int mLastSectionIndex;
  private bool mEnabled;
}
