/*
 * Builds a ring of checkpoints, one at the start of each spline section, and splits the track into
 * fixed-length sectors, each tied to the checkpoint whose section it starts in. The constructor
 * walks the sections in order. AddCheckPoint links each checkpoint to the one before it and closes
 * the ring at the last section. AddSectors carries the unused part of a sector from one section to
 * the next through mNextSectorStart.
 */
using Framework;

public class CCheckPointList
{
    /// <summary>
    /// mDistanceAhead is how far the sector start lies before the end of its section, and
    /// mDistanceBehind is how far it lies past the section start.
    /// </summary>
    public struct TSectorData
    {
        public CCheckPoint mCheckPoint;
        public float mDistanceAhead;
        public float mDistanceBehind;
    }
        
    private CCheckPoint mFirst;
    private int mListSize;
    private float mLineLength;
    private TSectorData[] mSectors;
    /// <summary>
    /// Gap still owed to the next sector start at the end of the last section processed, read and
    /// rewritten by each AddSectors call.
    /// </summary>
    private float mNextSectorStart;
    
    public CCheckPointList(CBezierSpline spline, float lineLength, int numSectors, float sectorLength)
    {
        mFirst = null;
        mListSize = 0;
        mLineLength = lineLength;
        mSectors = new TSectorData[numSectors];
        
        int splineSectionCnt = spline.GetSectionCount();
        
        CCheckPoint cp = null;
        // The sector array keeps the size given, and this parameter now counts filled slots. Slots
        // the track is too short to reach stay at their default, with a null checkpoint.
        numSectors = 0;
        for(int i=0; i<splineSectionCnt; i++)
        {
            TVector3 pos, tangent, right;
            spline.GetSectionPoint(i, 0.0f, out pos, out tangent, out right);
            float sectionLen = spline.GetSectionLength(i);
            bool isLast = (i == splineSectionCnt-1);
            
            // Checkpoints sit at distance 0 of their section. mListSize is still the pre-increment
            // value here, so indices run 0 to n-1 in section order.
            cp = AddCheckPoint(pos, tangent, right, isLast, cp, i, 0, sectionLen);
            mListSize++;
            
            AddSectors(sectorLength, sectionLen, cp, ref numSectors);
        }
    }
    
    public void Release()
    {
        if(mFirst != null)
        {
            mFirst.Release(true);
            mFirst = null;
        }
    }
    
    private CCheckPoint AddCheckPoint(TVector3 pos, TVector3 tangent, TVector3 right, bool isLast, CCheckPoint prev, int section, float distance, float distanceAhead)
    {
        // The line is centred on pos with endpoints at pos plus and minus right times half of
        // mLineLength. With a unit right and length 20, each endpoint is 10 from pos.
        right = right * mLineLength * 0.5f;
        TLine line = new TLine(pos-right, pos+right);
        CCheckPoint cp = new CCheckPoint(line, tangent.GetAngleXZ(), mListSize, section, distance, distanceAhead);
        
        if(mFirst == null)
        {
            mFirst = cp;
        }
        else
        {
            if(prev != null)
            {
                cp.SetPrev(prev);
                prev.SetNext(cp);
            }
            
            // Linking the last checkpoint back to mFirst closes the ring, so walking by GetNext
            // wraps from the end of the lap to the start.
            if(isLast)
            {
                cp.SetNext(mFirst);
                mFirst.SetPrev(cp);
            }
        }
        
        return cp;
    }

    public CCheckPoint GetCheckPoint(int index)
    {
        // Walks the ring linearly from mFirst. If it comes back to mFirst without a match, or the
        // list is empty, it returns null.
        CCheckPoint checkPoint = mFirst;
        
        while(checkPoint != null && checkPoint.GetIndex() != index)
        {
            checkPoint = checkPoint.GetNext();
            if(checkPoint == mFirst)
            {
                checkPoint = null;
            }
        }

        return checkPoint;
    }
    
    private void AddSectors(float sectorLen, float sectionLen, CCheckPoint checkPoint, ref int counter)
    {
        float sectionLenCp = sectionLen;
        
        // Subtracts what the previous sector still needed: sector length 50, previous sector had
        // 20 of its section left to cover, so a 100 long section yields starts at 70 and 20
        // ahead. A section too short for a start passes the rest of the gap on to the next one.
        if(counter > 0 && counter <= mSectors.Length)
            sectionLen -= mNextSectorStart;
        
        // Example: with sector length 50, a 120 long section and no carried gap, starts fall at 0,
        // 50 and 100 (ahead 120, 70, 20). That leaves -30, so the next section's first start is 30
        // in.
        while(sectionLen > 0 && counter < mSectors.Length)
        {
            mSectors[counter].mCheckPoint = checkPoint;
            mSectors[counter].mDistanceAhead = sectionLen;
            mSectors[counter].mDistanceBehind = sectionLenCp - sectionLen;
            counter++;
        
            sectionLen -= sectorLen;
        }
        mNextSectorStart = -sectionLen;
    }
    
    public TSectorData GetSectorData(int sector)
    {
        // Out-of-range sector numbers are clamped to the first or last sector, never rejected.
        return(mSectors[CMathUtils.Clamp(sector, 0, mSectors.Length-1)]);
    }
}
