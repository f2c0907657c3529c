namespace Framework
{
    /// <summary>
    /// Stores degrees wrapped into [0, 360); ToDegrees(false) maps 180 and above to the negative
    /// range, e.g. 270 gives -90.
    /// </summary>
    public struct TAngle
    {
        private float mDegrees;

        public TAngle(float angle, bool degrees = true)
        {
            mDegrees = 0;

            Set(angle, degrees);
        }

        public TAngle(TAngle other)
        {
            mDegrees = other.mDegrees;
        }

        public static TAngle Zero()
        {
            return new TAngle();
        }

        public void Set(float angle, bool degrees)
        {
            mDegrees = degrees ? angle : CMathUtils.Rad2Deg(angle);
            Wrap();
        }

        public float ToDegrees(bool positive)
        {
            return positive == false && mDegrees >= 180 ? mDegrees - 360 : mDegrees;
        }

        public float ToRadians(bool positive = true)
        {
            return CMathUtils.Deg2Rad(ToDegrees(positive));
        }

        public void InvertClockwise()
        {
            // Zero stays zero; any other angle becomes 360 minus it, e.g. 30 becomes 330.
            if (mDegrees > 0)
            {
                mDegrees = 360 - mDegrees;
            }
        }

        public TAngle GetInvertedClockwise()
        {
            TAngle angle = new TAngle(this);
            angle.InvertClockwise();
            return angle;
        }

        public void Scale(float factor)
        {
            // Scales the signed form so a small negative turn stays small: 350 scaled by 2 is -20,
            // wrapping to 340, not 700.
            if (mDegrees < 180)
            {
                Set(mDegrees * factor, true);
            }
            else
            {
                Set((mDegrees - 360) * factor, true);
            }
        }

        public TAngle GetScaled(float factor)
        {
            TAngle angle = new TAngle(this);
            angle.Scale(factor);

            return angle;
        }

        private void Wrap()
        {
            if (mDegrees >= 360)
            {
                mDegrees = mDegrees % 360;
            }
            else if (mDegrees < 0)
            {
                // The remainder keeps the sign, so adding 360 brings it into range: -30 gives 330.
                // An exact -360 gives 0 + 360 = 360, which the last remainder takes back to 0.
                mDegrees = (mDegrees % 360 + 360) % 360;
            }
        }

        public static TAngle operator +(TAngle angle1, TAngle angle2)
        {
            return new TAngle(angle1.mDegrees + angle2.mDegrees, true);
        }

        public static TAngle operator -(TAngle angle1, TAngle angle2)
        {
            return new TAngle(angle1.mDegrees - angle2.mDegrees, true);
        }

        /// <summary>
        /// The distance is returned wrapped, so a -90 degree turn is stored as 270.
        /// </summary>
        public static TAngle GetShortestDistance(TAngle source, TAngle dest)
        {
            float angle = dest.mDegrees - source.mDegrees;

            if (angle > 180)
            {
                angle -= 360;
            }
            else if (angle < -180)
            {
                //remember this is the distance. so if it is greater than a negative 180...
                //it just means it's shorter to go the other way (positive).
                angle += 360;
            }

            return new TAngle(angle, true);
        }

        public static TAngle Lerp(TAngle source, TAngle dest, float param)
        {
            // Interpolates along the shorter arc: from 350 to 10 the step is +20, so a param of
            // 0.5 gives 0.
            param = CMathUtils.Clamp(param, 0, 1);

            //get closest distance from source to dest, then 
            //lerp along that path.
            float angle = dest.mDegrees - source.mDegrees;

            if (angle > 180)
            {
                angle -= 360;
            }
            else if (angle < -180)
            {
                //remember this is the distance. so if it is greater than a negative 180...
                //it just means it's shorter to go the other way (positive).
                angle += 360;
            }

            float newAngle = source.mDegrees + angle * param;

            return new TAngle(newAngle, true);
        }

        public TVector3 GetDirectionXZ()
        {
            // 0 degrees points along +Z and 90 along +X.
            float x = CMathUtils.Sin(ToRadians(true));
            float z = CMathUtils.Cos(ToRadians(true));

            return new TVector3(x, 0, z);
        }

        //XZ plane. Returns Positive angle.
        public static TAngle GetSlope(TVector3 point1, TVector3 point2)
        {
            float len = (point2 - point1).Length();

            // Coincident points give len 0 and a NaN angle.
            return CMathUtils.Asin((point2.mY - point1.mY) / len);
        }

        public bool IsZero()
        {
            return (CMathUtils.FloatEquals(mDegrees, 0));
        }
    }
}
