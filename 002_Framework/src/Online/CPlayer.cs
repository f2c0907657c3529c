/*
 * Holds a network player's id, local flag and name, and passes incoming messages on to the
 * receivers registered with it. Readiness is read live from the global session by id and is not
 * stored. Dispatch calls each receiver in list order, and FindMessageReceiver returns the first
 * receiver of a given type.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework.Net; // Contains the NetworkGamer class

namespace Framework.Online
{
    public class CPlayer
    {
        // The unique ID of the player
        byte mId;

        // True if the player is a local one
        // This is used to validate messages can only be sent from local players
        bool mLocal;

        // The gamer's name
        string mName;

        // List of message receivers
        CArray<IMessageReceiver> mReceivers;

        internal CPlayer( byte id, bool local, string name )
        {
            mId = id;
            mLocal = local;
            mName = name;
            mReceivers = new CArray<IMessageReceiver>();
        }

        public bool IsLocal()
        {
            return mLocal;
        }

        public string GetName()
        {
            return mName;
        }

        public byte GetId()
        {
            return mId;
        }

        public bool IsReady()
        {
            // Readiness is looked up in the global session by id on each call, and is false when
            // no gamer has that id.
            NetworkGamer gamer = CSession.Global().FindGamerById( mId );
            return gamer != null && gamer.IsReady;
        }

        #region Messaging

        public void AddMessageReceiver(IMessageReceiver receiver)
        {
            mReceivers.Add(receiver);
        }

        public void RemoveMessageReceiver(IMessageReceiver receiver)
        {
            if (mReceivers.Size() > 0)
            {
                mReceivers.Remove( receiver );
            }
        }

        internal void Dispatch( CMessage msg )
        {
            // Each non-null receiver gets the message in registration order, with this player
            // passed as the sender.
            for( int receiverIndex=0;
                receiverIndex<mReceivers.Size();
                receiverIndex++ )
            {
                IMessageReceiver curr = mReceivers.Get(receiverIndex);
                if( curr != null )
                {
                    curr.OnMessage(msg, this);
                }
            }
        }

        public T FindMessageReceiver<T>() where T : class
        {
            T found = default(T);
            // The loop ends at the first receiver castable to T. Receivers of other types give
            // null through as, so the search goes on, and null is returned if none match.
            for (int receiverIndex = 0, receiverCount = mReceivers.Size();
                receiverIndex < receiverCount && found == null;
                receiverIndex++)
            {
                found = mReceivers.Get(receiverIndex) as T;
            }

            return found;
        }
        #endregion
    }
}
