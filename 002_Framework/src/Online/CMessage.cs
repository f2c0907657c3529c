using Microsoft.Xna.Framework.Net;

namespace Framework.Online
{
    /// <summary>
    /// A network message: a code and its delivery flags. Pack writes it into the session's
    /// PacketWriter and Unpack reads it back from the session's PacketReader; subclasses call the
    /// base first and then pack or unpack their own fields in the same order.
    /// </summary>
    public class CMessage
    {
        // Codes as the game's EMessage numbers them, under the names the message classes use.
        public static class TCode
        {
            public const int CAR_SETUP = 1;
            public const int PLAYER_SCORE = 2;
            // A player leaving the race goes back to the lobby (PLAYER_LEFT_RACE).
            public const int LOBBY_EXIT_MSG = 8;
        }

        public static class EType
        {
            public const int RACE_SETUP = 0;
        }

        public static class EMessageType
        {
            public const int CAR_POSITION = 9;
        }

        // The message code (EMessage)
        int mCode;

        // Delivery flags
        bool mReliable;
        bool mInOrder;

        // True if the receiver hands the message to the sender's player rather than to its own
        // local player
        bool mDispatchToSender;

        public CMessage( int code, bool reliable, bool inOrder, bool dispatchToSender )
        {
            mCode = code;
            mReliable = reliable;
            mInOrder = inOrder;
            mDispatchToSender = dispatchToSender;
        }

        public int GetCode()
        {
            return mCode;
        }

        internal SendDataOptions GetSendOptions()
        {
            if ( mReliable )
            {
                return mInOrder ? SendDataOptions.ReliableInOrder : SendDataOptions.Reliable;
            }
            return mInOrder ? SendDataOptions.InOrder : SendDataOptions.None;
        }

        /// <summary>
        /// Writes the header CSession reads first: the code as an Int32, then the broadcast flag.
        /// </summary>
        public virtual void Pack()
        {
            PackInt( mCode );
            PackBool( mDispatchToSender );
        }

        /// <summary>
        /// The header has already been read by CSession, so the base reads nothing.
        /// </summary>
        public virtual void Unpack()
        {
        }

        /// <summary>
        /// Decodes a whole packet the way CSession receives one: the header, then the message the
        /// session's factory makes for that code, unpacked. Null for a code the factory doesn't know.
        /// </summary>
        public static CMessage CreateFromByteArray( byte[] data )
        {
            PacketReader reader = Reader();
            reader.BaseStream.SetLength( 0 );
            reader.BaseStream.Write( data, 0, data.Length );
            reader.BaseStream.Position = 0;

            int code = reader.ReadInt32();
            reader.ReadBoolean();
            CMessage msg = CSession.Global().GetMessageFactory().CreateMessage( code, false, false, false );
            if ( msg != null )
            {
                msg.Unpack();
            }
            return msg;
        }

        #region Packing

        static PacketWriter Writer()
        {
            return CSession.Global().GetPacketWriter();
        }

        static PacketReader Reader()
        {
            return CSession.Global().GetPacketReader();
        }

        protected void PackInt( int value )
        {
            Writer().Write( value );
        }

        protected void PackFloat( float value )
        {
            Writer().Write( value );
        }

        protected void PackBool( bool value )
        {
            Writer().Write( value );
        }

        protected void PackString( string value )
        {
            Writer().Write( value );
        }

        protected void PackColor( TColor value )
        {
            PackFloat( value.GetRed() );
            PackFloat( value.GetGreen() );
            PackFloat( value.GetBlue() );
            PackFloat( value.GetAlpha() );
        }

        protected void PackVector2( TVector2 value )
        {
            PackFloat( value.mX );
            PackFloat( value.mY );
        }

        // The length is not written: the caller packs it first and unpacks it to read the bytes.
        protected void PackByteArray( byte[] value )
        {
            Writer().Write( value );
        }

        protected int UnpackInt()
        {
            return Reader().ReadInt32();
        }

        protected float UnpackFloat()
        {
            return Reader().ReadSingle();
        }

        protected bool UnpackBool()
        {
            return Reader().ReadBoolean();
        }

        protected string UnpackString()
        {
            return Reader().ReadString();
        }

        protected TColor UnpackColor()
        {
            float red = UnpackFloat();
            float green = UnpackFloat();
            float blue = UnpackFloat();
            return new TColor( red, green, blue, UnpackFloat() );
        }

        protected TVector2 UnpackVector2()
        {
            float x = UnpackFloat();
            return new TVector2( x, UnpackFloat() );
        }

        protected byte[] UnpackByteArray( int length )
        {
            return Reader().ReadBytes( length );
        }

        #endregion
    }

    /// <summary>
    /// Other spellings of the game's EMessage codes.
    /// </summary>
    public enum EMessageCode
    {
        READY_TO_START_RACE = 4,
        PLAYER_LEAVING = 8,
        CAR_POSITION = 9,
    }

    public static class CMessageEngine
    {
        public static class EType
        {
            public const int eType_ScoreBoard = 11;
        }
    }
}
