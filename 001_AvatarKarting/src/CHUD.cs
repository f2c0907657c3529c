#region File Description
//-----------------------------------------------------------------------------
// HUD.cs
//-----------------------------------------------------------------------------
#endregion

#region Using Statements
using System.Text;
using AvatarKarting;
#endregion

/// <summary>
/// Drives one player's race HUD. It looks up labels in a GUI window by name, keeps fixed-layout
/// StringBuilders that are edited in place and passed to ChangeText, and owns the HUD-scene sprites
/// for curves, wrong way, flag, final place and rewind.
/// </summary>
public class CHUD
{
  public CHUD(int numLaps, int numDrivers, int initialPos, string windowName, string minimapName, string suffix, bool splitScreen)
  {
    Framework.Gfx.CScene scene = Framework.Gfx.CEngine.GetScene(CGame.EScene.eHUD);

    ///////////////////////////
    // Lap indicator
    ///////////////////////////

    mNumLaps = numLaps;
    // Per-player labels are found as name plus suffix. The target, ranking, sector and minimap
    // lookups below take no suffix, so every suffix gets the same children for those.
    mLapLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Lap" + suffix) as Framework.Gui.CLabel;
    if (mLapLabel != null) mLapLabel.Hide(false);
    // The template is 11 characters long; SetCurrentLap writes its digits from index 6, where the
    // first '0' sits.
    mLapString = new StringBuilder(" LAP  00/00");
    mCurrentLap = -1; // Disable the check on this function
    // mNumLaps must be set before this call, because SetCurrentLap ignores any lap above it. With
    // numLaps 0 the template text is never written to the label.
    SetCurrentLap(1);

    ///////////////////////////
    // Position indicator
    ///////////////////////////

    mPosLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Position" + suffix) as Framework.Gui.CLabel;
    if (mPosLabel != null) mPosLabel.Hide(false);
    mPosString = new StringBuilder(" POS  1/1");
    // mNumDrivers is assigned before the call, so the -1 here is what makes SetCurrentPos write
    // the first value.
    mCurrentPos = -1;
    mNumDrivers = numDrivers;
    SetCurrentPos(initialPos, numDrivers);

    ///////////////////////////
    // Time
    ///////////////////////////

    mTimeString = new StringBuilder(" TIME  __:__.___");
    // SetCurrentTime lets delayed updates through only when this exceeds 4000 ms. From lap 2,
    // SetCurrentLap clears it, and Update adds elapsed time, so the shown time holds for about
    // four seconds after each new lap.
    mTimeUpdateDelay = new Framework.TTime(10000);

    mTimeLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Time" + suffix) as Framework.Gui.CLabel;
    if (mTimeLabel != null)
    {
      mTimeLabel.Hide(false);
      mTimeLabel.ChangeText(mTimeString);
    }

    mBestTimeLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "BestTime" + suffix) as Framework.Gui.CLabel;
    if (mBestTimeLabel != null)
    {
      mBestTimeLabel.Hide(false);
      // This string exists only when the label does; SetBestTime checks both.
      mBestTimeString = new StringBuilder(" BEST  __:__.___");
      mBestTimeLabel.ChangeText(mBestTimeString);
    }

    // Time trial shows the target and sector labels and hides the turbo label; other races do the
    // reverse.
    bool timeTrial = CRaceParams.Global().TimeTrial();

    mTargetTimeLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "TargetTime") as Framework.Gui.CLabel;
    mRankingLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Ranking") as Framework.Gui.CLabel;
    mIntermediate1Label = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Intermediate1") as Framework.Gui.CLabel;
    mIntermediate2Label = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Intermediate2") as Framework.Gui.CLabel;
    mIntermediate3Label = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Intermediate3") as Framework.Gui.CLabel;

    if (mTargetTimeLabel != null)
    {
      mTargetTimeLabel.Hide(!timeTrial);
      mTargetTimeString = new StringBuilder(" TARGET     __:__.___");
      mTargetTimeLabel.ChangeText(mTargetTimeString);
    }

    if (mIntermediate1Label != null)
    {
      mIntermediate1Label.Hide(!timeTrial);
      mIntermediate1String = new StringBuilder(" SECTOR 1   __:__.___");
      mIntermediate1Label.ChangeText(mIntermediate1String);
    }

    if (mIntermediate2Label != null)
    {
      mIntermediate2Label.Hide(!timeTrial);
      mIntermediate2String = new StringBuilder(" SECTOR 2   __:__.___");
      mIntermediate2Label.ChangeText(mIntermediate2String);
    }

    if (mIntermediate3Label != null)
    {
      mIntermediate3Label.Hide(!timeTrial);
      mIntermediate3String = new StringBuilder(" SECTOR 3   __:__.___");
      mIntermediate3Label.ChangeText(mIntermediate3String);
    }

    if (mRankingLabel != null)
    {
      // The ranking label's visibility is left as the window defines it; only its text is set
      // here.
      mRankingLabel.ChangeText("Not ranked");
    }

    ///////////////////////////
    // Gear
    ///////////////////////////

    mGearString = new StringBuilder("1");
    mGearLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Gear" + suffix) as Framework.Gui.CLabel;
    if (mGearLabel != null)
    {
      mGearLabel.ChangeText(mGearString);
      mGearLabel.Hide(false);
    }

    // This matches the "1" template, so a first SetGear(1) writes nothing.
    mGear = 1;

    ///////////////////////////
    // Speed
    ///////////////////////////

    mSpeedFormatLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "SpeedFormat" + suffix) as Framework.Gui.CLabel;
    if (mSpeedFormatLabel != null)
    {
      mSpeedFormatLabel.Hide(false);
      mSpeedFormatLabel.ChangeText(COptionsMenu.GetSpeedFormat());
    }

    // A fixed three-digit form; SetSpeed rewrites each character rather than building a new
    // string.
    mSpeedString = new StringBuilder("000");
    mSpeedLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Speed" + suffix) as Framework.Gui.CLabel;
    if (mSpeedLabel != null)
    {
      mSpeedLabel.Hide(false);
      mSpeedLabel.ChangeText(mSpeedString);
    }

    // This matches "000", so SetSpeed(0) writes nothing until the speed changes.
    mSpeed = 0;

    ///////////////////////////
    // Wrong Way indicator
    ///////////////////////////

    Framework.Gui.CWindow curveIndWnd = Framework.Gui.CWindowManager.GetChildWindow(windowName, "CurveIndicator" + suffix);
    // The curve indicator and the wrong-way sprite share this window's position and size. Without
    // the window neither exists, and the calls that use them skip them.
    if (curveIndWnd != null)
    {
      Framework.TVector2 screenPos = new Framework.TVector2(curveIndWnd.GetX(), curveIndWnd.GetY());
      int width = curveIndWnd.GetWidth();
      int height = curveIndWnd.GetHeight();
      mCurveIndicator = new CCurveIndicator(screenPos, width, height);

      mWrongWaySprite = scene.CreateSprite(@"gui\textures\WrongWay");
      if (mWrongWaySprite != null)
      {
        mWrongWaySprite.SetPosition(screenPos.mX, screenPos.mY, 0);
        mWrongWaySprite.SetDestWidth(width);
        mWrongWaySprite.SetDestHeight(height);
        mWrongWaySprite.Enable(false);
      }
    }

    ///////////////////////////
    // Checkered flag
    ///////////////////////////

    mCheckeredFlag = scene.CreateSprite(@"gui\textures\CheckeredFlag");
    if (mCheckeredFlag != null)
    {
      // Centred on the screen using the texture's own size.
      float x = (Framework.Gfx.CEngine.GetScreenWidth() - mCheckeredFlag.GetTextureWidth()) / 2f;
      float y = (Framework.Gfx.CEngine.GetScreenHeight() - mCheckeredFlag.GetTextureHeight()) / 2;
      mCheckeredFlag.SetPosition(x, y, 0);
      // Render orders 115, 125 and 126 give the rewind sprite, flag and big text a fixed order
      // relative to each other.
      mCheckeredFlag.SetRenderOrder(125);
      mCheckeredFlag.Enable(false);
    }

    ///////////////////////////
    // Big text
    ///////////////////////////

    mBigTextSprite = scene.CreateTextSprite(@"fonts\big", "", true);
    if (mBigTextSprite != null)
    {
      float y = 250f;
      mBigTextSprite.SetPosition(0, y, 0);
      // The text sprite spans the whole screen width at y = 250.
      mBigTextSprite.SetDestWidth(Framework.Gfx.CEngine.GetScreenWidth());
      mBigTextSprite.SetDestHeight(0);
      mBigTextSprite.SetColor(new Framework.TColor(.8f, .8f, 0, 1));
      mBigTextSprite.SetRenderOrder(126);
      mBigTextSprite.Enable(false);
    }

    ///////////////////////////
    // Rewind sprite
    ///////////////////////////

    mRewindSprite = scene.CreateSprite(@"gui\textures\Rewind");
    if (mRewindSprite != null)
    {
      float x = (Framework.Gfx.CEngine.GetScreenWidth() - mRewindSprite.GetTextureWidth()) / 2;
      // Horizontally centred, a quarter of the way down the screen.
      float y = Framework.Gfx.CEngine.GetScreenHeight() / 4;
      mRewindSprite.SetPosition(x, y, 0);
      mRewindSprite.SetRenderOrder(115);
      mRewindSprite.Enable(false);
    }

    ///////////////////////////
    // Minimap
    ///////////////////////////

    mMinimap = Framework.Gui.CWindowManager.GetChildWindow(windowName, "Minimap");
    if (mMinimap != null)
    {
      mMinimap.Hide(false);
      mMinimap.SetBackground(minimapName);
    }

    ///////////////////////////
    // Turbo indicator
    ///////////////////////////

    mTurboBar = Framework.Gui.CWindowManager.GetChildWindow(windowName, "TurboBar" + suffix) as Framework.Gui.CProgressBar;
    // The turbo bar starts empty; SetTurbo passes later values straight through.
    if (mTurboBar != null) mTurboBar.SetPercentComplete(0.0f);
    mTurboLabel = Framework.Gui.CWindowManager.GetChildWindow(windowName, "TurboLabel" + suffix) as Framework.Gui.CLabel;
    // The turbo label is hidden in time trial, matching the timeTrial flag read above.
    if (mTurboLabel != null) mTurboLabel.Hide(timeTrial);
  }

  /// <summary>
  /// Only the sprites created by this class and the curve indicator are released; the labels and
  /// windows found in the constructor are not touched.
  /// </summary>
  public void Release()
  {
    if(mCurveIndicator != null) mCurveIndicator.Release();
    if (mBigTextSprite != null) Framework.Gfx.CEngine.GetScene(CGame.EScene.eHUD).DestroySprite(ref mBigTextSprite);
    if (mCheckeredFlag != null) Framework.Gfx.CEngine.GetScene(CGame.EScene.eHUD).DestroySprite(ref mCheckeredFlag);
    if (mWrongWaySprite != null) Framework.Gfx.CEngine.GetScene(CGame.EScene.eHUD).DestroySprite(ref mWrongWaySprite);
    if (mRewindSprite != null) Framework.Gfx.CEngine.GetScene(CGame.EScene.eHUD).DestroySprite(ref mRewindSprite);
  }

  public void SetCurrentLap(int lap)
  {
    // A lap above mNumLaps, or the lap already shown, changes nothing, so the display never shows
    // more than the total.
    if (lap != mCurrentLap && lap <= mNumLaps)
    {
      int index1 = 6;
      int index2 = 7;
      // An earlier call may have shortened the text, so the length is restored to 11 before
      // writing indexes up to 10. Example: lap 3 of 12 writes '3' and '/' at 6 and 7, "12" at 8
      // and 9, then cuts the length to 10, giving " LAP  3/12".
      mLapString.Length = 11;

      // Set 'current' laps
      if (lap < 10)
      {
        mLapString[index1] = (char)('0' + lap);
        mLapString[index1 + 1] = '/';
        index2++;
      }
      else
      {
        mLapString[index1] = (char)('0' + lap / 10);
        mLapString[index1 + 1] = (char)('0' + lap % 10);
        mLapString[index1 + 2] = '/';
        index2 += 2;
      }

      // Set total laps
      if (mNumLaps < 10)
      {
        mLapString[index2] = (char)('0' + mNumLaps);
        index2++;
      }
      else
      {
        mLapString[index2] = (char)('0' + mNumLaps / 10);
        mLapString[index2 + 1] = (char)('0' + mNumLaps % 10);
        index2 += 2;
      }

      mLapString.Length = index2;

      if(mLapLabel != null)
      {
        mLapLabel.ChangeText(mLapString);
      }

      mCurrentLap = lap;

      // Allow time to update
      if (lap > 1) mTimeUpdateDelay.Clear();
    }
  }

  public void SetCurrentPos(int pos, int total)
  {
    // Each value fills one character, so the text reads correctly only for 0-9. For example, pos 3
    // of 8 writes '3' at index 6 and '8' at index 8, giving " POS  3/8".
    if (pos != mCurrentPos || total != mNumDrivers)
    {
      mPosString[6] = (char)('0' + pos);
      mPosString[8] = (char)('0' + total);

      if (mPosLabel != null)
      {
        mPosLabel.ChangeText(mPosString);
      }

      mCurrentPos = pos;
      mNumDrivers = total;
    }
  }

  /// <summary>
  /// Returns the last values passed to SetCurrentPos, or the constructor's initial position and
  /// driver count.
  /// </summary>
  public void GetCurrentPos(out int pos, out int total)
  {
    pos = mCurrentPos;
    total = mNumDrivers;
  }

  public void SetCurrentTime(Framework.TTime time, bool delayUpdate, Framework.TTime elapsed)
  {
    if (mTimeLabel != null)
    {
      // With delayUpdate false the time is always written. With true it is written only after the
      // delay counter passes 4000 ms.
      if (mTimeUpdateDelay.ToMilliseconds() > 4000 || !delayUpdate)
      {
        // Offset 7 is the index of the first '_' in " TIME  __:__.___".
        time.GetAsStopWatch(mTimeString, 7);
        mTimeLabel.ChangeText(mTimeString);
      }
    }
  }

  public void SetBestTime(Framework.TTime time)
  {
    if (mBestTimeLabel != null && mBestTimeString != null)
    {
      // Same offset 7 as the current time, matching the first '_' in " BEST  __:__.___".
      time.GetAsStopWatch(mBestTimeString, 7);
      mBestTimeLabel.ChangeText(mBestTimeString);
    }
  }

  public void SetTargetTime(Framework.TTime time)
  {
    if (mTargetTimeLabel != null && mTargetTimeString != null)
    {
      // A zero time puts the placeholder text back. The builder keeps its old digits until the
      // next non-zero time overwrites them.
      if (time.IsZero())
      {
        mTargetTimeLabel.ChangeText(" TARGET     __:__.___");
      }
      else
      {
        // Offset 12 is the first '_' in " TARGET     __:__.___"; the sector templates use the same
        // column.
        time.GetAsStopWatch(mTargetTimeString, 12);
        mTargetTimeLabel.ChangeText(mTargetTimeString);
      }
    }
  }

  public void SetIntermediateTime1(Framework.TTime time, bool signed)
  {
    if (mIntermediate1Label != null && mIntermediate1String != null)
    {
      if (time.IsZero())
      {
        mIntermediate1Label.ChangeText(" SECTOR 1   __:__.___");
      }
      else
      {
        if (signed)
        {
          // The signed form starts one character earlier, at the space before the digits, leaving
          // room for a sign.
          time.GetAsStopWatchSigned(mIntermediate1String, 11);
        }
        else
        {
          time.GetAsStopWatch(mIntermediate1String, 12);
        }
        mIntermediate1Label.ChangeText(mIntermediate1String);
      }
    }
  }

  public void SetIntermediateTime2(Framework.TTime time, bool signed)
  {
    if (mIntermediate2Label != null && mIntermediate2String != null)
    {
      if (time.IsZero())
      {
        mIntermediate2Label.ChangeText(" SECTOR 2   __:__.___");
      }
      else
      {
        if (signed)
        {
          time.GetAsStopWatchSigned(mIntermediate2String, 11);
        }
        else
        {
          time.GetAsStopWatch(mIntermediate2String, 12);
        }
        mIntermediate2Label.ChangeText(mIntermediate2String);
      }
    }
  }

  public void SetIntermediateTime3(Framework.TTime time, bool signed)
  {
    if (mIntermediate3Label != null && mIntermediate3String != null)
    {
      if (time.IsZero())
      {
        mIntermediate3Label.ChangeText(" SECTOR 3   __:__.___");
      }
      else
      {
        if (signed)
        {
          time.GetAsStopWatchSigned(mIntermediate3String, 11);
        }
        else
        {
          time.GetAsStopWatch(mIntermediate3String, 12);
        }
        mIntermediate3Label.ChangeText(mIntermediate3String);
      }
    }
  }

  public void SetRanking(int ranking)
  {
    if (mRankingLabel != null && ranking >= 0)
    {
      // The ranking is zero-based, so 0 shows "Rank: 1". Negative values leave the label
      // unchanged.
      mRankingLabel.ChangeText("Rank: " + (ranking + 1));
    }
  }

  public void SetGear(int gear)
  {
    if (gear != mGear)
    {
      mGear = gear;
      // Zero or negative gears show 'R'. Only one character is written, so only gears 1-9 appear
      // as digits.
      if (gear > 0)
      {
        mGearString[0] = (char)('0' + gear);
      }
      else
      {
        mGearString[0] = 'R';
      }
      if(mGearLabel != null)
      {
        mGearLabel.ChangeText(mGearString);
      }
    }
  }

  public void SetSpeed(int speed)
  {
    if (speed != mSpeed)
    {
      // Inputs to this function are always in KM/H, perform conversion here if needed
      mSpeed = Framework.CMathUtils.Clamp(speed, 0, 900);
      // The clamp to 0-900 keeps the value to three digits. For example, 137 writes '1', '3', '7';
      // -5 becomes "000".
      mSpeedString[0] = (char)('0' + mSpeed / 100);
      mSpeedString[1] = (char)('0' + (mSpeed / 10) % 10);
      mSpeedString[2] = (char)('0' + (mSpeed % 10));
      if (mSpeedLabel != null)
      {
        mSpeedLabel.ChangeText(mSpeedString);
      }
    }
  }

  public void SetTurbo(float percent)
  {
    if(mTurboBar != null) mTurboBar.SetPercentComplete(percent);
  }

  public void Update(Framework.TTime elapsed, float sectorDistance, float sectorLength, int nextsectionIndex, CTrackGuide.ESectionType nextSectionType)
  {
    // Update must run every frame, or the delay checked in SetCurrentTime never grows.
    mTimeUpdateDelay += elapsed;

    if (mCurveIndicator != null)
    {
      mCurveIndicator.Update(elapsed, sectorDistance, sectorLength, nextsectionIndex, nextSectionType);
    }
  }

  public void EnableWrongWaySign(bool enable)
  {
    if (mWrongWaySprite != null)
    {
      mWrongWaySprite.Enable(enable);
    }

    if (mCurveIndicator != null)
    {
      // The curve indicator is enabled only while the wrong-way sign is off, so at most one of
      // them shows.
      mCurveIndicator.Enable(!enable);
    }
  }

  public void EnableCheckeredFlag(bool enable)
  {
    if (mCheckeredFlag != null)
    {
      mCheckeredFlag.Enable(enable);
    }
  }

  public void EnableFinalPlaceText(bool enable)
  {
    if (mBigTextSprite != null)
    {
      // Set correct place number text
      if (enable)
      {
        // mCurrentPos is one-based and clamped to the eight entries. Position 3 gives "3rd",
        // anything above 8 gives "8th", and 0 or -1 gives "1st".
        int placeIndex = Framework.CMathUtils.Clamp(mCurrentPos - 1, 0, mPlaceNumbers.Length - 1);
        mBigTextSprite.SetText("  " + mPlaceNumbers[placeIndex] + "\nplace!");
      }

      mBigTextSprite.Enable(enable);
    }
  }

  public void EnableRewindIndicator(bool enable)
  {
    if (mRewindSprite != null)
    {
      mRewindSprite.Enable(enable);

      // Disable other indicators
      if (mCurveIndicator != null) mCurveIndicator.Enable(!enable);
      // The wrong-way sprite is turned off whether rewind is being enabled or disabled. All of
      // this happens only when the rewind sprite exists.
      if (mWrongWaySprite != null) mWrongWaySprite.Enable(false);
    }
  }

  public void RefreshSpeedFormat()
  {
    if (mSpeedFormatLabel != null)
    {
      mSpeedFormatLabel.ChangeText(COptionsMenu.GetSpeedFormat());
    }
  }

  public void Hide()
  {
    // Hides every label, bar and the minimap. The rewind sprite and the curve indicator are not
    // hidden here.
    if(mLapLabel != null) mLapLabel.Hide(true);
    if(mPosLabel != null) mPosLabel.Hide(true);
    if(mTimeLabel != null) mTimeLabel.Hide(true);
    
    if(mBestTimeLabel != null) mBestTimeLabel.Hide(true);
    if(mTargetTimeLabel != null) mTargetTimeLabel.Hide(true);
    if(mIntermediate1Label != null) mIntermediate1Label.Hide(true);
    if(mIntermediate2Label != null) mIntermediate2Label.Hide(true);
    if(mIntermediate3Label != null) mIntermediate3Label.Hide(true);
    if(mRankingLabel != null) mRankingLabel.Hide(true);

    if(mSpeedLabel != null) mSpeedLabel.Hide(true);
    if(mGearLabel != null) mGearLabel.Hide(true);
    if (mSpeedFormatLabel != null) mSpeedFormatLabel.Hide(true);
    
    if(mTurboBar != null) mTurboBar.Hide(true);
    if(mTurboLabel != null) mTurboLabel.Hide(true);

    if (mMinimap != null) mMinimap.Hide(true);

    // EnableWrongWaySign(false) also re-enables the curve indicator, so curve sprites can appear
    // after Hide if Update keeps being called.
    EnableWrongWaySign(false);
    EnableCheckeredFlag(false);
    EnableFinalPlaceText(false);
  }

  private int mNumLaps;
  private Framework.Gui.CLabel mLapLabel;
  private Framework.Gui.CLabel mPosLabel;
  private Framework.Gui.CLabel mTimeLabel;
  private Framework.Gui.CLabel mBestTimeLabel;
  private Framework.Gui.CLabel mTargetTimeLabel;
  private Framework.Gui.CLabel mIntermediate1Label;
  private Framework.Gui.CLabel mIntermediate2Label;
  private Framework.Gui.CLabel mIntermediate3Label;
  private Framework.Gui.CLabel mRankingLabel;
  private Framework.Gui.CLabel mGearLabel;
  private Framework.Gui.CLabel mSpeedLabel;
  private Framework.Gui.CLabel mSpeedFormatLabel;
  private Framework.Gui.CLabel mTurboLabel;
  private StringBuilder mLapString;
  private StringBuilder mPosString;
  private StringBuilder mTimeString;
  private StringBuilder mBestTimeString;
  private StringBuilder mTargetTimeString;
  private StringBuilder mIntermediate1String;
  private StringBuilder mIntermediate2String;
  private StringBuilder mIntermediate3String;
  private StringBuilder mGearString;
  private StringBuilder mSpeedString;

  private int mCurrentLap;
  private int mCurrentPos;
  private int mNumDrivers;
  private int mGear;
  private int mSpeed;

  private Framework.TTime mTimeUpdateDelay; // Toggle time updates for this time

  private CCurveIndicator mCurveIndicator;
  private Framework.Gfx.CSprite mWrongWaySprite;
  private Framework.Gfx.CSprite mCheckeredFlag;

  // Use "BIG" font
  private Framework.Gfx.CSprite mBigTextSprite;
  /// <summary>
  /// Indexed by EnableFinalPlaceText with a clamp to 0-7, one entry per place up to 8.
  /// </summary>
  private string[] mPlaceNumbers = { "1st", "2nd", "3rd", "4th", "5th", "6th", "7th", "8th" };

  private Framework.Gfx.CSprite mRewindSprite;

  private Framework.Gui.CWindow mMinimap;
  private Framework.Gui.CProgressBar mTurboBar;
}
