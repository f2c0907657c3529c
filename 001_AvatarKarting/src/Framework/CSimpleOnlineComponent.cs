/*
 * Polls a network session for a local gamer, turning each received packet into a CMessage and
 * queuing it. HandleMessages must be called repeatedly with the current session and gamer. It also
 * watches the session and sets the quit flag when the session has ended or its game starts.
 * AskForQuit sets the same flag from outside.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Framework
{
    namespace Online
    {
        public class CSimpleOnlineComponent
        {
            private NetworkSession mNetSession;
            private LocalNetworkGamer mLocalGamer;
            private List<CMessage> mTaskList;
            private bool mQuitAsked;

            public CSimpleOnlineComponent()
                : base()
            {
                mNetSession = null;
                mLocalGamer = null;
                mTaskList = new List<CMessage>();
                mQuitAsked = false;
            }

            private void OnMessage(object sender, GotMessageEventArgs args)
            {
                CMessage message = CMessage.CreateFromByteArray(args.Message);
                mTaskList.Add(message);
            }

            public void AskForQuit()
            {
                mQuitAsked = true;
            }

            /// <summary>
            /// The session and gamer are stored on each call, so the start handler detaches from
            /// the session most recently passed in.
            /// </summary>
            public void HandleMessages(NetworkSession net, LocalNetworkGamer lgamer)
            {
                mNetSession = net;
                mLocalGamer = lgamer;

                if (mNetSession != null)
                {
                    if (mNetSession.SessionState == NetworkSessionState.Ended)
                    {
                        mQuitAsked = true;
                    }
                    else
                    {
                        // Removed first, so the handler is attached once however often this runs.
                        mNetSession.GameStarted -= new EventHandler<GameStartedEventArgs>(this.OnSessionStart);
                        mNetSession.GameStarted += new EventHandler<GameStartedEventArgs>(this.OnSessionStart);

                        try
                        {
                            if (mLocalGamer != null)
                            {
                                // Drains all waiting packets in one call; an exception stops the
                                // loop and is written to debug output.
                                while (mLocalGamer.IsDataAvailable)
                                {
                                    OnMessage(this, mLocalGamer.ReceiveData());
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Debug.WriteLine("Exception from HandleMessages:");
                            System.Diagnostics.Debug.WriteLine(e.Message);
                        }
                    }
                }
            }

            private void OnSessionStart(object sender, GameStartedEventArgs args)
            {
                System.Diagnostics.Debug.WriteLine("Game Session Started!");
                // The handler detaches itself, so a started game sets the quit flag once per
                // attachment; HandleMessages attaches it again on its next call while the session
                // lasts.
                mNetSession.GameStarted -= new EventHandler<GameStartedEventArgs>(this.OnSessionStart);
                mQuitAsked = true;
            }
        }
    } // namespace Online
} // namespace Framework
