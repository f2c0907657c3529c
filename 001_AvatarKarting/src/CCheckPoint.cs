using Framework;

/// <summary>
/// Represents a node in a doubly linked list of check points.
/// </summary>
public class CCheckPoint
{
    public CCheckPoint(TLine line, TAngle angle, int index, int section, float distance, float distanceAhead)
    { mLine = line; mAngle = angle; mPrev = null; mNext = null; mIndex = index; mSplineSection = section; mSplineDistance = distance; mSplineDistanceAhead = distanceAhead; }

    /// <summary>
    /// Clearing both links lets the chain be released node by node; with recurse every following
    /// node is also released, recursing once per node.
    /// </summary>
    public void Release(bool recurse)
    {
        mPrev = null;
        CCheckPoint next = mNext;
        mNext = null;
        if (recurse && (next != null)) next.Release(recurse);
    }

    public void       SetNext  (CCheckPoint next) { mNext  = next;   }
    public CCheckPoint GetNext () { return mNext;   }
    public void       SetPrev  (CCheckPoint prev) { mPrev  = prev;   }
    public CCheckPoint GetPrev () { return mPrev;   }
    public int        GetIndex () { return mIndex;  }

    public bool Intersects(TLine line)
    {
        return mLine.Intersects(line);
    }

    public bool Intersects(TVector3 start, TVector3 end)
    {
        return Intersects(new TLine(start, end));
    }

    /// <summary>
    /// Computes a point at a specific distance from the center of the check point.
    /// </summary>
    /// <param name="offsetFromCenter">
    /// Distance from center to the point in the spline. 
    /// It has a sign, so along with the orientation of the check point one can determine
    /// whether the point is to the left or to the right or even backwards.
    /// </param>
    /// <returns>The resulting point.</returns>
    public TVector3 GetPos(float offsetFromCenter)
    {
        // t is 0.5 at the line's midpoint, so an offset of half the line length reaches an end;
        // e.g. length 10, offset 2.5 gives t = 0.75.
        float t = 0.5f + offsetFromCenter / mLine.Length();
        return mLine.GetPoint(t);
    }

    public int   GetSplineSection() { return mSplineSection; }
    public float GetSplineDistance() { return mSplineDistance; }
    public float GetSplineDistanceAhead() { return mSplineDistanceAhead; }

    public TAngle GetAngle() { return mAngle; }

    private TLine      mLine;
    private TAngle     mAngle;
    private CCheckPoint mPrev;
    private CCheckPoint mNext;
    private int        mIndex;
    private int        mSplineSection;
    private float      mSplineDistance;
    private float      mSplineDistanceAhead;
}
