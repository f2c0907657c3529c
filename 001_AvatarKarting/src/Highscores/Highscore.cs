using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace Highscores {
    /// <summary>
    /// High score values
    /// </summary>
    public class Highscore : IComparable<Highscore> {
        public DateTime When;
        public string Gamer;
        public long Score;
        public string Message;
        /// <summary>
        /// IsLocal is never encoded or written, so it is not carried by Decode or Read.
        /// </summary>
        public bool IsLocal;

        /// <summary>
        /// Encode values as a string
        /// </summary>
        /// <returns>Encoded values</returns>
        public string Encode() {
            // Fields are joined with ';'. When.Ticks 5, Gamer "Al", Score 100, Message "hi" give
            // "5;Al;100;hi". A Gamer or Message containing ';' gives more than four parts, which
            // Decode rejects.
            return string.Format("{0};{1};{2};{3}",
                        When.Ticks, Gamer, Score, Message);
        }
        /// <summary>
        /// Extract values from string
        /// </summary>
        /// <param name="str">Encoded values</param>
        /// <returns>Decode results</returns>
        public bool Decode(string str) {
            string[] list;
            bool result;

            // If parsing fails partway, the fields already assigned keep their new values even
            // though false is returned.
            try {
                if( str == null )
                {
                    return false;
                }
                
                list = str.Split(';');
                if (list.Length != 4) {
                    return false;
                }
                
                When    = new DateTime(long.Parse(list[0]));
                Gamer   = list[1];
                Score   = long.Parse(list[2]);
                Message = list[3];
                
                result = true;
            }
            catch (Exception) {
                result = false;
            }

            return result;
        }
        /// <summary>
        /// Write values to buffer
        /// </summary>
        /// <param name="wr">Network buffer</param>
        /// <returns>Write results</returns>
        public bool Write(PacketWriter wr) {
            try {
                // limit to 32-chars
                if (Gamer.Length > 32) {
                    // Truncation changes this object's own fields, not just the copy that is sent.
                    Gamer = Gamer.Substring(0, 32);
                }
                // limit to 32-chars
                if (Message.Length > 32) {
                    Message = Message.Substring(0, 32);
                }

                // The write order must match Read: ticks, gamer, score, message.
                wr.Write(When.Ticks);
                wr.Write(Gamer);
                wr.Write(Score);
                wr.Write(Message);
            }
            catch (Exception) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Read values from buffer
        /// </summary>
        /// <param name="rd">Network buffer</param>
        /// <returns>Read results</returns>
        public bool Read(PacketReader rd) {
            try {
                When    = new DateTime(rd.ReadInt64());
                Gamer   = rd.ReadString();
                Score   = rd.ReadInt64();
                Message = rd.ReadString();

            }
            catch (Exception) {
                return false;
            }
            return true;
        }

        #region IComparable<Highscore> Members

        /// <summary>
        /// Compare highscores
        /// </summary>
        /// <param name="other">Highscore</param>
        /// <returns>Comparison status</returns>
        public int CompareTo(Highscore other) {
            // Validate
            if (other == null) {
                // A null other sorts after this entry.
                return -1;
            }

            // Check scores
            if (other.Score > Score) {
                // A higher score sorts first. Equal scores put the older time first, then order
                // gamer names in reverse. A null Gamer on other throws.
                return +1;
            }
            else if (other.Score < Score) {
                return -1;
            }

            // Check time (older is higher in list)
            if (other.When > When) {
                return -1;
            }
            else if (other.When < When) {
                return +1;
            }

            // Sort by gamer name
            return other.Gamer.CompareTo(Gamer);
        }

        #endregion
    }
}
