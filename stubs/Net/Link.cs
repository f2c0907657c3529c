// Part of the stand-in for XNA 3.1's Microsoft.Xna.Framework.Net: one TCP connection on 127.0.0.1
// between a System Link host and a guest or searcher. Each frame is an Int32 body length, a kind
// byte and the body; a reading thread hands every frame to the session, and a last CLOSED frame
// when the connection ends.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Microsoft.Xna.Framework.Net
{
    internal enum FrameKind : byte
    {
        QUERY, INFO, JOIN, ACCEPT, REFUSE, JOINED, LEFT, READY, DATA, STARTED, ENDED, PING, PONG, CLOSED,
    }

    internal class Link
    {
        readonly TcpClient mClient;
        readonly BinaryReader mReader;
        readonly NetworkSession mSession;
        readonly object mSendLock = new object();

        public Link(TcpClient client, NetworkSession session)
        {
            mClient = client;
            mClient.NoDelay = true;
            mReader = new BinaryReader(client.GetStream());
            mSession = session;
        }

        public static byte[] Body(Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                write(writer);
            }
            return stream.ToArray();
        }

        /// <summary>A connection that has closed drops the frame; its CLOSED frame tells the session.</summary>
        public void Send(FrameKind kind, byte[] body)
        {
            byte[] frame = new byte[body.Length + 5];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            frame[4] = (byte)kind;
            body.CopyTo(frame, 5);
            try
            {
                lock (mSendLock)
                {
                    mClient.GetStream().Write(frame, 0, frame.Length);
                }
                if (mSession != null) mSession.CountSent(frame.Length);
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        public bool Receive(out FrameKind kind, out byte[] body)
        {
            kind = FrameKind.CLOSED;
            body = null;
            try
            {
                int length = mReader.ReadInt32();
                if (length < 0 || length > (1 << 20)) return false;
                kind = (FrameKind)mReader.ReadByte();
                body = mReader.ReadBytes(length);
                if (mSession != null) mSession.CountReceived(length + 5);
                return body.Length == length;
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public void Start()
        {
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Name = "System Link";
            reader.Start();
        }

        void Read()
        {
            FrameKind kind;
            byte[] body;
            while (Receive(out kind, out body))
            {
                mSession.OnFrame(this, kind, body);
            }
            mSession.OnFrame(this, FrameKind.CLOSED, null);
        }

        public void Close()
        {
            mClient.Close();
        }
    }
}
