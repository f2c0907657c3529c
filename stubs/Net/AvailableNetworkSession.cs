// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Net.AvailableNetworkSession(Collection),
// QualityOfService and NetworkSessionProperties: what a search learns of a host's session (its
// port on 127.0.0.1, host, gamers, free slots, properties) and the round trip of the host's answer.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>Eight integer properties, each null while unset; a null in a search matches any value.</summary>
    public class NetworkSessionProperties
    {
        readonly int?[] mValues = new int?[8];

        public int? this[int index]
        {
            get { return mValues[index]; }
            set { mValues[index] = value; }
        }

        internal bool Matches(NetworkSessionProperties search)
        {
            for (int i = 0; i < mValues.Length; i++)
            {
                if (search != null && search.mValues[i] != null && search.mValues[i] != mValues[i]) return false;
            }
            return true;
        }

        internal void Write(BinaryWriter writer)
        {
            foreach (int? value in mValues)
            {
                writer.Write(value.HasValue);
                writer.Write(value.GetValueOrDefault());
            }
        }

        internal static NetworkSessionProperties Read(BinaryReader reader)
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            for (int i = 0; i < properties.mValues.Length; i++)
            {
                bool set = reader.ReadBoolean();
                int value = reader.ReadInt32();
                properties.mValues[i] = set ? value : (int?)null;
            }
            return properties;
        }
    }

    public class QualityOfService
    {
        /// <summary>
        /// IsAvailable is true as soon as the object is made, and AverageRoundtripTime is the one
        /// roundtrip it is given; in XNA, IsAvailable stays false until the quality-of-service
        /// probes have come back.
        /// </summary>
        internal QualityOfService(TimeSpan roundtrip) { AverageRoundtripTime = roundtrip; IsAvailable = true; }
        public TimeSpan AverageRoundtripTime { get; private set; }
        public bool IsAvailable { get; private set; }
    }

    public class AvailableNetworkSession
    {
        internal readonly int mPort;
        internal readonly NetworkSessionType mType;

        // Reads the host's answer to a search (NetworkSession.Describe).
        internal AvailableNetworkSession(int port, TimeSpan roundtrip, BinaryReader reader)
        {
            mPort = port;
            mType = (NetworkSessionType)reader.ReadByte();
            HostGamertag = reader.ReadString();
            CurrentGamerCount = reader.ReadInt32();
            OpenPublicGamerSlots = reader.ReadInt32();
            SessionProperties = NetworkSessionProperties.Read(reader);
            QualityOfService = new QualityOfService(roundtrip);
        }

        public string HostGamertag { get; private set; }
        public int CurrentGamerCount { get; private set; }
        public int OpenPublicGamerSlots { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public QualityOfService QualityOfService { get; private set; }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions) : base(sessions)
        {
        }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
