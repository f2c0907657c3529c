namespace Framework
{
    // ----------------------------------------------------------------------------------------------------

    public class CBezierSpline
{
    // Declaration of a single line or curve section.
    struct TSection
    {
        public bool mCurve;
        /// <summary>
        /// For a line, mP0 is the start and mP1 is the end.
        /// </summary>
        public TVector3 mP0, mP1, mP2, mP3; // For line, P2 and P3 are ignored.
        /// <summary>
        /// Filled only by ComputeSectionLength(); it stays 0 until EndConstruction() or ScaleTo()
        /// runs.
        /// </summary>
        public float mLength; // Curve length (computed when constructed).

        // Line construction.

        public TSection(TVector3 p0, TVector3 p1)
        {
            mCurve = false;
            mP0 = p0;
            mP1 = p1;
            mP2 = default(TVector3);
            mP3 = default(TVector3);
            mLength = 0f;
        }

        // Curve construction.

        public TSection(TVector3 p0, TVector3 p1, TVector3 p2, TVector3 p3)
        {
            mCurve = true;
            mP0 = p0;
            mP1 = p1;
            mP2 = p2;
            mP3 = p3;
            mLength = 0f;
        }

        // Gets position of end-point.

        public TVector3 GetEndPoint()
        {
            return mCurve ? mP3 : mP1;
        }

        // Calculates the point coordinates at the specified parametric position alpha.

        public TVector3 InterpolatePoint(float alpha)
        {
            // Out-of-range alpha is clamped, so the result is always on the section.
            alpha = CMathUtils.Clamp(alpha, 0f, 1f);

            if (mCurve)
            {
                // Bezier curve interpolation.

                float c = 1f - alpha;
                // Cubic Bernstein form. At alpha 0 it is mP0, at 1 it is mP3, and at 0.5 it is (P0
                // + 3 P1 + 3 P2 + P3) / 8.
                return mP0 * c * c * c + mP1 * 3f * alpha * c * c + mP2 * 3f * alpha * alpha * c +
                    mP3 * alpha * alpha * alpha;
            }
            else
            {
                // Line interpolation.

                return mP0.Lerp(mP1, alpha);
            }
        }

        /* Calculates tangent vector at the specified parametric position alpha. The tangent
           vector direction depends on the direction of curve drawing (reverting creates
           mirrored tangent vectors). */

        public TVector3 InterpolateTangent(float alpha)
        {
            TVector3 tangent;

            if (mCurve)
            {
                alpha = CMathUtils.Clamp(alpha, 0f, 1f);

                // Two de Casteljau levels; the difference of the last two points is parallel to
                // the curve derivative.
                TVector3 a = mP0.Lerp(mP1, alpha);
                TVector3 b = mP1.Lerp(mP2, alpha);
                TVector3 c = mP2.Lerp(mP3, alpha);
                TVector3 aa = a.Lerp(b, alpha);
                TVector3 bb = b.Lerp(c, alpha);
                tangent = bb - aa;
            }
            else
            {
                tangent = mP1 - mP0;
            }

            // If the control points coincide, the direction is zero, and the normalized result
            // depends on TVector3.Normalize().
            tangent.Normalize();
            return tangent;
        }

        // Scale position of nodes. The curve is stretched along x and z scaled by specified factors.

        public void Scale(float factorX, float factorZ)
        {
            // Y is left unchanged; only the XZ plan view is stretched.
            mP0.mX *= factorX; mP0.mZ *= factorZ;
            mP1.mX *= factorX; mP1.mZ *= factorZ;
            mP2.mX *= factorX; mP2.mZ *= factorZ;
            mP3.mX *= factorX; mP3.mZ *= factorZ;
        }

        // Reverse order of points.

        public void Reverse()
        {
            if (mCurve)
            {
                // For a curve, reversing swaps both the endpoints and the control points so the
                // same shape is traced backwards.
                TVector3.Swap(ref mP0, ref mP3);
                TVector3.Swap(ref mP1, ref mP2);
            }
            else
            {
                TVector3.Swap(ref mP0, ref mP1);
            }
        }
    }

    float mCanvasWidth;
    float mCanvasHeight;

    // Starting point.
    TVector3 mStartPoint;

    // Sections of the spline; each with different parametric position.
    CArray<TSection> mSections;

    // Whether we are in the process of constructing the spline.
    bool mAdding;

    // Total length of the spline (sum of all sections).
    float mTotalLength;

    // Optional label that identifies this spline (instead of pointer or index).
    string mLabel;

    // ----------------------------------------------------------------------------------------------------

    // Constructs the spline and sets its canvas size in abstract units which is required by
    // the 'stretch to canvas size' operations. Construct the spline with BeginConstruction(),
    // AddLine(), AddCurve(), and EndConstruction() methods.
    public CBezierSpline(int canvasWidth, int canvasHeight)
    {
        mCanvasWidth = canvasWidth;
        mCanvasHeight = canvasHeight;
        mSections = new CArray<TSection>();
        mAdding = false;
        mTotalLength = 0f;
        mLabel = null;
    }

    // ----------------------------------------------------------------------------------------------------

    public int GetCanvasWidth()
    {
        return (int)mCanvasWidth;
    }

    // ----------------------------------------------------------------------------------------------------

    public int GetCanvasHeight()
    {
        return (int)mCanvasHeight;
    }

    // ----------------------------------------------------------------------------------------------------

    public TVector3 GetStartPoint()
    {
        return mStartPoint;
    }

    // ----------------------------------------------------------------------------------------------------

    // Starts spline construction. Always paired with one or more AddLine()/AddCurve() calls
    // and then closed with EndConstruction().
    public void BeginConstruction(TVector3 startPoint)
    {
        // Any earlier sections are dropped. mTotalLength keeps its old value until
        // EndConstruction().
        mSections.Clear();
        mAdding = true;
        mStartPoint = startPoint;
    }

    // ----------------------------------------------------------------------------------------------------

    public void BeginConstruction(float x, float y, float z) // Convenient.
    {
        BeginConstruction(new TVector3(x, y, z));
    }

    // ----------------------------------------------------------------------------------------------------

    /* Adds a line ending in endPoint. The line starts at the end point of the previous
       section (or at the start point if this is the first section). */
    public void AddLine(TVector3 endPoint)
    {
        // Each section starts where the previous one ends, so the spline has no gaps.
        if (mSections.Size() == 0)
            mSections.Add(new TSection(mStartPoint, endPoint));
        else
        {
            // Otherwise start the line at the end point of the last section (continuous spline).
            TVector3 startPoint = mSections.GetLast().GetEndPoint();
            mSections.Add(new TSection(startPoint, endPoint));
        }
    }

    // ----------------------------------------------------------------------------------------------------

    /* Adds a curve. Specifies two control points and the end-point. The resulting spline is
       automatically continuous as if the start-point of this curve was the end point of the
       previous section (or pre-defined start point). Curve is calculated as cubic Bezier spline. */

    public void AddCurve(
        TVector3 controlPoint1, TVector3 controlPoint2, TVector3 endPoint)
    {
        if (mSections.Size() == 0)
            mSections.Add(new TSection(mStartPoint, controlPoint1, controlPoint2, endPoint));
        else
        {
            // Otherwise start the line at the end point of the last section (continuous spline).
            TVector3 startPoint = mSections.GetLast().GetEndPoint();
            mSections.Add(new TSection(startPoint, controlPoint1, controlPoint2, endPoint));
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public void EndConstruction()
    {
        mAdding = false;
        // Lengths are cached here; GetPoint() reads mLength and would see zeros if this were not
        // called.
        mTotalLength = ComputeTotalLength();
    }

    // ----------------------------------------------------------------------------------------------------

    float ComputeSectionLength(ref TSection section)
    {
        section.mLength = 0f;

        if (section.mCurve)
        {
            // Cubically interpolated section - bezier spline.

            int pointsCount = 1000;
            TVector3 last = section.mP0;
            for (int i = 1; i <= pointsCount; i++)
            {
                float param = (float)i / pointsCount;
                TVector3 current = section.InterpolatePoint(param);
                section.mLength += (current - last).Length();
                last = current;
            }
        }
        else
        {
            // Linear section.

            section.mLength = (section.mP1 - section.mP0).Length();
        }

        return section.mLength;
    }

    // ----------------------------------------------------------------------------------------------------
    /* Computes the total length of the spline. */

    float ComputeTotalLength()
    {
        float total = 0f;

        // TSection is a struct, so each one is copied out, updated and written back.
        for (int i = 0; i < mSections.Size(); i++)
        {
            TSection section = mSections.Get(i);
            total += ComputeSectionLength(ref section);
            mSections.Set(i, section);
        }

        return total;
    }

    // ----------------------------------------------------------------------------------------------------

    /* Returns the coordinates of the point on spline. distance is a signed number from
       zero to spline length measured in abstract units.
       Params: section must be in range [0, count of sections-1].
       distance is in range [0,spline length].
       Result: point is the (x,y,z) position of the spline point, section is the index
       of section that the (x,y,z) point lies in, distance is relative distance from
       the start of the section to the point. tangent is tangent vector of the point,
       e.g. unit vector pointing from current spline point to the next spline point along
       the spline path. */

    public void GetPoint(ref int section, ref float distance, out TVector3 point, out TVector3 tangent, out TVector3 right)
    {
        if (distance >= 0f)
        {
            // Find the spline section we are in.
            while (distance >= mSections.Get(section).mLength)
            {
                distance -= mSections.Get(section).mLength;
                section = (section + 1) % mSections.Size();
            }
            // Arc distance becomes a parametric alpha linearly; on curves this is only approximate
            // because the parameter is not arc-length.
            float p = distance / mSections.Get(section).mLength;
            point = mSections.Get(section).InterpolatePoint(p);
            tangent = mSections.Get(section).InterpolateTangent(p);
            // right is the tangent crossed with world up (+Y), which makes it perpendicular in the
            // XZ plane.
            right = tangent.Cross(new TVector3(0f, 1f, 0f));
        }
        else
        {
            // For negative distance, just give left-edge point.
            point = mSections.Get(section).mP0;
            // A negative distance gives a fixed +Z tangent regardless of the section's direction.
            tangent = new TVector3(0f, 0f, 1f);
            right = tangent.Cross(new TVector3(0f, 1f, 0f));
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public float GetTotalLength()
    {
        return mTotalLength;
    }

    // ----------------------------------------------------------------------------------------------------

    public int GetSectionCount()
    {
        return mSections.Size();
    }

    // ----------------------------------------------------------------------------------------------------

    public float GetSectionLength(int section)
    {
        return mSections.Get(section).mLength;
    }

    // ----------------------------------------------------------------------------------------------------

    public bool SectionIsCurve(int section)
    {
        return mSections.Get(section).mCurve;
    }

    // ----------------------------------------------------------------------------------------------------

    /* Divides given section into points such that distance between them is at most
       maxEdgeLen, but at least two points are output. Returns points, tangents and
       rights of the result. */

    public void GetSectionPoints(int section, float maxEdgeLen, out TVector3[] points,
        out TVector3[] tangents, out TVector3[] rights)
    {
        TSection sect = mSections.Get(section);
        // For example, length 10 and maxEdgeLen 3 gives 1 + 4 = 5 points at alpha 0, 0.25, 0.5,
        // 0.75 and 1. A zero length still gives 2 points.
        int pointCount = 1 + CMathUtils.Max(CMathUtils.Ceiling(sect.mLength / maxEdgeLen), 1);
        points = new TVector3[pointCount];
        tangents = new TVector3[pointCount];
        rights = new TVector3[pointCount];

        for (int i = 0; i < pointCount; i++)
        {
            float alpha = (float)i / (pointCount - 1);
            points[i] = sect.InterpolatePoint(alpha);
            tangents[i] = sect.InterpolateTangent(alpha);
            rights[i] = tangents[i].Cross(new TVector3(0f, 1f, 0f));
        }
    }

    // ----------------------------------------------------------------------------------------------------

    /* Returns coordinates and tangent vector at point of specified section and parametric
       position alpha from left edge of that section. Tangent is unit vector pointing from current
       spline point to the next spline point along the spline path.
       Params: section must be in range [0, count of sections-1],
       alpha must be in range [0, 1]. */

    public void GetSectionPoint(int section, float alpha, out TVector3 point, out TVector3 tangent, out TVector3 right)
    {
        TSection sec = mSections.Get(section);
        point = sec.InterpolatePoint(alpha);
        tangent = sec.InterpolateTangent(alpha);
        right = tangent.Cross(new TVector3(0f, 1f, 0f));
    }

    // ----------------------------------------------------------------------------------------------------

    // Returns tangent vector for specified section and parametric position alpha from the left edge.
    // Params: section in the range [0, count of sections-1], alpha in the range [0,1].
    public TVector3 GetSectionTangent(int section, float alpha)
    {
        return mSections.Get(section).InterpolateTangent(alpha);
    }

    // ----------------------------------------------------------------------------------------------------

    /* Takes spline that passes through points of one size (e.g. screen-size of 800x600), and
       transforms it to another size (multiple screens/levels) by scaling in the direction of
       both x and z axes.
       Params: canvasWidth, canvasHeight is the new canvas size, is expected to be different
       from canvas size assigned in the constructor. */
    public void ScaleTo(float canvasWidth, float canvasHeight)
    {
        // Dividing by the stored canvas makes the scale factor relative to the current canvas
        // size, which then becomes the new one.
        float factorX = canvasWidth / mCanvasWidth;
        float factorZ = canvasHeight / mCanvasHeight;
        mCanvasWidth = canvasWidth;
        mCanvasHeight = canvasHeight;

        for (int i = 0; i < mSections.Size(); i++)
        {
            TSection sect = mSections.Get(i);
            sect.Scale(factorX, factorZ);
            mSections.Set(i, sect);
        }

        // The start point is scaled too, so a later BeginConstruction-free AddLine() still matches
        // the scaled sections.
        mStartPoint.mX *= factorX;
        mStartPoint.mZ *= factorZ;
        // Lengths change under non-uniform scaling, so they are recomputed.
        mTotalLength = ComputeTotalLength();
    }

    // ----------------------------------------------------------------------------------------------------

    // Reverses the point order (spline orientation) - e.g. a -> b -> c becomes c -> b -> a.
    public void Reverse()
    {
        // Reversing requires both the list order and each section's points to be reversed. The
        // section lengths are unchanged, so mTotalLength stays valid.
        mSections.Reverse();
        for (int i = 0; i < mSections.Size(); i++)
        {
            TSection section = mSections.Get(i);
            section.Reverse();
            mSections.Set(i, section);
        }
    }

    // ----------------------------------------------------------------------------------------------------

    public void SetLabel(string label)
    {
        mLabel = label;
    }

    // ----------------------------------------------------------------------------------------------------

    public string GetLabel()
    {
        return mLabel;
    }

    // ----------------------------------------------------------------------------------------------------
    }
}
