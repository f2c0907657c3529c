/*
 * Holds a segment between two 3D points, with its length, interpolated points along it, and a
 * crossing test made on the segments' XZ projections.
 */
namespace Framework
{
	/// <summary>
	/// A line segment between two points. Intersections are tested in the XZ plane.
	/// </summary>
	public struct TLine
	{
		//---------------------------------------------------------------------------------------------------------------------
		private TVector3 mStart;
		private TVector3 mEnd;

		//---------------------------------------------------------------------------------------------------------------------
		public TLine(TVector3 start, TVector3 end)
		{
			mStart = start;
			mEnd = end;
		}

		//---------------------------------------------------------------------------------------------------------------------
		public float Length()
		{
			return (mEnd - mStart).Length();
		}

		//---------------------------------------------------------------------------------------------------------------------
		// t runs from 0 at the start to 1 at the end.
		public TVector3 GetPoint(float t)
		{
			return mStart.Lerp(mEnd, t);
		}

		//---------------------------------------------------------------------------------------------------------------------
		public bool Intersects(TLine other)
		{
			TVector2 _r = (mEnd - mStart).ToVector2XZ();
			TVector2 _s = (other.mEnd - other.mStart).ToVector2XZ();
			TVector2 _d = (other.mStart - mStart).ToVector2XZ();
			// A 2D cross product of the two directions: zero for parallel or collinear lines, and
			// for a segment with no XZ extent.
			float _denom = _r.mX * _s.mY - _r.mY * _s.mX;
			// Parallel segments never cross.
			if (CMathUtils.FloatEquals(_denom, 0))
			{
				return false;
			}
			float _t = (_d.mX * _s.mY - _d.mY * _s.mX) / _denom;
			float _u = (_d.mX * _r.mY - _d.mY * _r.mX) / _denom;
			// _t and _u are how far the meeting point lies along each segment, and touching at an
			// end counts. XZ (0,0)-(2,0) against (1,-1)-(1,1) gives denom 4 and t = u = 0.5.
			return _t >= 0 && _t <= 1 && _u >= 0 && _u <= 1;
		}
	}
}
