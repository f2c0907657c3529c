/*
 * Carries one player's car setup over the network. The sender builds it with the four-argument
 * constructor, and Pack writes the car name, colour, flag and a length-prefixed avatar byte array.
 * The receiver uses the empty constructor, and Unpack reads the fields back in the same order, so
 * the two methods must always change together.
 */
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Online;

namespace AvatarKarting
{
    public class CCarSetupMessage : CMessage
    {
        /// <summary>
        /// Receiving side; every field stays unset until Unpack runs.
        /// </summary>
        public CCarSetupMessage()
            : base( (int)EMessage.CAR_SETUP, true, true, true )
        {
        }

        public CCarSetupMessage( string carName, TColor color, string flag, AvatarDescription avatar )
            : base( (int)EMessage.CAR_SETUP, true, true, true ) 
        { 
            mCarName = carName;
            mColor = color;
            mFlag = flag;
            mAvatarDesc = avatar;
        }

        public override void Pack()
        {
            base.Pack();

            PackString( mCarName );
            PackColor( mColor );
            PackString( mFlag );
            // The length prefix tells Unpack how many avatar bytes follow.
            PackInt( mAvatarDesc.Description.Length );
            PackByteArray( mAvatarDesc.Description );
        }

        public override void Unpack()
        {
            base.Unpack();

            mCarName = UnpackString();
            mColor = UnpackColor();
            mFlag = UnpackString();
            int length = UnpackInt();
            AvatarDescription fallback = AvatarDescription.CreateRandom();
            // Accepts lengths from 1 up to a random avatar's description length. For 0, negative
            // or larger values the bytes are not read, and the random avatar is kept instead.
            if ( length > 0 && length <= fallback.Description.Length )
            {
                mAvatarDesc = new AvatarDescription( UnpackByteArray( length ) );
            }
            else
            {
                mAvatarDesc = fallback;
            }
        }

        public string GetCarName()
        {
            return mCarName;
        }

        public TColor GetColor()
        {
            return mColor;
        }

        public string GetFlag()
        {
            return mFlag;
        }

        public AvatarDescription GetAvatarDescription()
        {
            return mAvatarDesc;
        }

        //---------------------
        // Private Members
        //---------------------
	
        private string mCarName;        // The selected car's name.
        private TColor mColor;          // The selected car's color.
        private string mFlag;           // The selected flag's name.
        private AvatarDescription mAvatarDesc;

    } // class CCarSetupMessage

} // namespace AvatarKarting
