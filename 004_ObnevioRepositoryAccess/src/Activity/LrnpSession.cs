/*
 * Multiplexes one LRNP notification connection into numbered channels. Connect opens the socket
 * and runs the HELLO handshake; CreateNewChannel, UpdateChannel, CloseChannel and Close then send
 * control messages on channel 0. Every outgoing frame goes through SendFrame, which blocks until
 * the frame carrying its message number arrives and parks any other frames read meanwhile in
 * channel0 or the per-channel queues. EnqueueNotifications and WaitForMessage later drain those
 * queues and the socket for callers. ERR frames seen while receiving update ErrorCode and
 * ErrorMessage, and the queues are shared across threads under locks on channel0 and channels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Obnevio.RepositoryAccess.Activity
{
	internal sealed class LrnpSession : IDisposable
	{
		//constants
		const string CONTENT_TYPE = "Content-type: application/vnd.obnevio.lrnp\r\n\r\n";
        /// <summary>
        /// Error code and message both start at byte 46 of an ERR payload, right after the
        /// content-type header; the code is the three ASCII digits there.
        /// </summary>
        const int ERROR_CODE_OFFSET = 46;
        const int ERROR_MESSAGE_OFFSET = 46;
        const int SEND_PERIOD = 100;

		//queue 0
		LrnpChannel channel0 = new LrnpChannel(null, 0);
		/// <summary>
		/// channel0 and this dictionary double as the lock objects for their own queues, so code
		/// that touches either queue takes lock on that object first.
		/// </summary>
		Dictionary<int, LrnpChannel> channels = new Dictionary<int, LrnpChannel>(8);

		/// <summary>
		/// Starts at -1 so the first += 2 in CreateNewChannel yields 1; channel ids are then 1, 3,
		/// 5 and so on.
		/// </summary>
		int channelId = -1;
		/// <summary>
		/// Byte position of the next outgoing payload; SendFrame stamps it on each frame and then
		/// advances it by the payload's ASCII byte count.
		/// </summary>
		uint seqNumber;
		/// <summary>
		/// Post-incremented for each sent frame, so the first frame gets 0; replies are matched to
		/// requests by this number.
		/// </summary>
		int msgNumber;

		LrnpConnection connection;
		public int ErrorCode { get; private set; }
		public string ErrorMessage { get; private set; }

	    public bool IsConnected { get; private set; }

        /// <summary>
        /// Each queue is counted under its own lock, so the total is not one atomic snapshot if
        /// another thread is enqueuing at the same time.
        /// </summary>
        public int GetQueuedFrameCount()
        {
            int count = 0;
            lock (channel0)
            {
                count += channel0.GetQueuedFrameCount();
            }
            lock (channels)
            {
                foreach (LrnpChannel channel in channels.Values)
                {
                    count += channel.GetQueuedFrameCount();
                }
            }

            return count;
        }

        public Session Session { get; private set; }

		public LrnpSession(Session session)
		{
            Session = session;
		}

		public void Close()
		{
			if(!IsConnected) return;
			else
			{
				// Order matters: CLOSE 0 must go out through SendFrame while the connection is
				// still open, and IsConnected is cleared only after the socket is closed.
				CloseChannel(0);
				channel0.Close();
				connection.Close();
				IsConnected = false;
			}
		}

		public void CloseChannel(int channelId)
		{
			if(!IsConnected) return;
			// Channel 0 is never in the channels dictionary, so here it only gets a CLOSE message;
			// Close tears down its queue.
			if(channelId == 0)
				SendFrame(0, MessageType.MSG, CloseMessagePayload(0));
			else
			{
				LrnpChannel channel;
				if(channels.TryGetValue(channelId, out channel))
				{
					// An already disconnected channel is left alone; otherwise CLOSE is sent and
					// the channel is unregistered, so later frames for its id are dropped.
					if(!channel.IsConnected) return;
					SendFrame(0, MessageType.MSG, CloseMessagePayload(channel.ChannelId));
				    RemoveChannel(channel.ChannelId);
                    channel.IsConnected = false;
				}
			}

		}
		//creates a connection and does the handshake
		public void Connect()
		{
			if(IsConnected) return;

			//create connection
			connection = new LrnpConnection();
		    // Non-secure sessions pass an empty thumbprint.
		    string thumbprint = Session.IsSecure ? Session.ServerCertificateInfo.Thumbprint : "";
            connection.Connect(Session.Repository.ServerName, Session.Repository.NotificationsPort, thumbprint);

			//send/receive HELLO messages
		    Session.LogOutEvent += SessionLogout;
			// IsConnected is set only inside the handshake, so if it fails the flag stays false
			// and calls that check it return early or throw.
			Handshake();
		}

        /// <summary>
        /// Hooked to the session's LogOutEvent in Connect, so logging out of the session closes
        /// this LRNP session.
        /// </summary>
        public void SessionLogout(object sender, LogOutEventArgs args)
	    {
	        Close();
	    }

	    public LrnpChannel CreateNewChannel(string subscriptionData)
	    {
	        if (!IsConnected) throw new NoConnectionException();
	        channelId += 2;
	        // Overflow wraps negative: from int.MaxValue (2147483647, odd) adding 2 gives
	        // -2147483647, which restarts the sequence at 1.
	        if (channelId < 0)
	            channelId = 1;
	        LrnpChannel newChannel = new LrnpChannel(this, channelId);
	        // Registered before SUBSCRIBE is sent, so frames for the new id that arrive while the
	        // reply is awaited are queued rather than dropped.
	        AddChannel(channelId, newChannel);

	        string frameData = CONTENT_TYPE + "SUBSCRIBE " + channelId.ToString(CultureInfo.InvariantCulture) + "\r\n" + subscriptionData;
	        LrnpFrame reply = SendFrame(0, MessageType.MSG, frameData);
	        // An RPY acknowledges the request; the method then waits for the first frame on the
	        // new channel itself, which may be an ERR.
	        if (reply.Type == MessageType.RPY)
	        {
	            reply = ReceiveFrameForChannel(channelId);
	        }

	        // ErrorMessage was already filled by the receive loop that read the ERR frame.
	        if (reply.Type == MessageType.ERR)
	            throw new NotificationException(ErrorMessage);

	        return newChannel;
	    }

	    #region IDisposable Members

		void IDisposable.Dispose()
		{
			Close();
		}
		#endregion

		public void UpdateChannel(int channelId, string subscriptionData)
		{
            UpdateChannel(channelId, CONTENT_TYPE, subscriptionData);
		}

		public void UpdateChannel(int channelId, string contentType, string subscriptionData)
		{
			// For id 3 and data "x", the text after contentType is "UPDATE 3 x\r\n".
			string frameData = contentType + "UPDATE " + channelId.ToString(CultureInfo.InvariantCulture) + " " + subscriptionData + "\r\n";

			LrnpFrame reply = SendFrame(0, MessageType.MSG, frameData);

			if(reply.Type == MessageType.ERR)
				throw new NotificationException(ErrorMessage);
		}

		//reads available notifications into the queues
		public void EnqueueNotifications()
		{
			LrnpFrame frame;

			// WaitForData(0) polls without blocking, so the loop ends as soon as the socket buffer
			// is empty or a frame cannot be read.
			while(connection.WaitForData(0))
			{
				if(!LrnpFrame.FromConnection(connection, out frame)) return;
				if(frame.Type == MessageType.ERR)
				{
					// An ERR here throws at once; frames already queued during this call stay
					// queued.
					ErrorCode = ParseErrorCode(frame);
					ErrorMessage = ParseErrorMessage(frame);
					throw new NotificationException(ErrorMessage);
				}
				if(frame.ChannelNumber == 0)
				{
					lock(channel0) channel0.EnqueueFrame(frame);
				}
				else
				{
					lock(channels)
					{
						LrnpChannel channel;
						// Frames for ids that are no longer registered are discarded.
						if(channels.TryGetValue(frame.ChannelNumber, out channel))
							channel.EnqueueFrame(frame);
					}
				}
			}
		}

		//if there are no notifications on queue, it waits
		//up to <milliseconds>, to see if we receive some
		public LrnpFrame WaitForMessage(int milliseconds)
		{
			//see queue 0 first - this one has priority
			lock(channel0)
			{
				LrnpFrame frame;
				if(channel0.DequeueFrame(out frame)) return frame;
			}
			// Channels are checked in dictionary enumeration order, so an earlier busy channel can
			// be served ahead of later ones.
			lock(channels)
			{
				foreach(LrnpChannel channel in channels.Values)
				{
					LrnpFrame frame;
					if(channel.DequeueFrame(out frame)) return frame;
				}
			}
			//see if we have something in TCP receive buffer
			if(!connection.WaitForData(milliseconds)) return null;
			return ReceiveFrameForChannel(-1);

		}

		private void AddChannel(int channelId, LrnpChannel newChannel)
		{
			lock(channels)
			{
				channels.Add(channelId, newChannel);
			}
		}

		private void RemoveChannel(int channelId)
	    {
	        lock (channels)
	        {
	            LrnpChannel result;
	            if (channels.TryGetValue(channelId, out result))
	            {
	                result.IsConnected = false;
	                channels.Remove(channelId);
	            }
	        }
	    }

	    private LrnpFrame SendFrame(int channelNo, MessageType type, string payLoad)
		{
			//sends the request frame
			LrnpFrame frameRequest = new LrnpFrame(type, channelNo, msgNumber++, seqNumber, false, payLoad);
			frameRequest.SequenceNumber = seqNumber;
			seqNumber += (uint) Encoding.ASCII.GetByteCount(payLoad);
		    connection.Send(frameRequest.ToByteArray());

            //gets the answer
		    LrnpFrame reply = ReceiveFrameForMessage(frameRequest.MessageNumber);
		    return reply;
	    }

        //reads frames from TCP buffer and enqueues them (except for the 'wanted' message frame) until it finds the frame wanted
		private LrnpFrame ReceiveFrameForChannel(int channelNo)
		{
			// channelNo -1 means any channel, 0 the control queue and a positive value one
			// subscribed channel; queues are checked first, then one frame is read from the socket
			// and parked if it is not wanted.
			while(true)
			{
				//check queue first
				if(channelNo == 0 || channelNo == -1)
				lock(channel0)
				{
					LrnpFrame frame;
					if(channel0.DequeueFrame(out frame)) return frame;
				}
				if(channelNo > 0)
				{
					lock(channels)
					{
						LrnpChannel channel;
						if(channels.TryGetValue(channelNo, out channel))
						{
							LrnpFrame frame;
							if(channel.DequeueFrame(out frame)) return frame;
						}
					}
				}
				else if(channelNo == -1)
				{
					lock(channels)
					{
						foreach(LrnpChannel channel in channels.Values)
						{
							LrnpFrame frame;
							if(channel.DequeueFrame(out frame)) return frame;
						}
					}

				}
				//if not found, we read from TCP
				LrnpFrame frameRead;
				if(LrnpFrame.FromConnection(connection, out frameRead))
				{
					if(frameRead.Type == MessageType.ERR)
					{
						ErrorCode = ParseErrorCode(frameRead);
						ErrorMessage = ParseErrorMessage(frameRead);
						// An ERR is returned only when its channel equals channelNo; otherwise it
						// is recorded in ErrorCode and ErrorMessage, not queued, and the loop
						// retries.
						if(frameRead.ChannelNumber == channelNo) return frameRead;
						continue;
					}
					if(channelNo == -1 || frameRead.ChannelNumber == channelNo) return frameRead;
					else if(frameRead.ChannelNumber == 0) lock(channel0) channel0.EnqueueFrame(frameRead);
					else lock(channels)
					{
						LrnpChannel channel;
						if(channels.TryGetValue(frameRead.ChannelNumber, out channel))
							channel.EnqueueFrame(frameRead);
					}
				}
				// A short pause per pass keeps the loop from spinning while waiting on the socket.
				Thread.Sleep(1);
			}
		}

        //reads frames from TCP buffer and enqueues them (except for the 'wanted' message frame) until it finds the frame wanted
		private LrnpFrame ReceiveFrameForMessage(int messageNo)
		{
			// Matches on message number instead of channel; unlike ReceiveFrameForChannel it does
			// not sleep, and an ERR is recorded and then routed like any other frame.
			while(true)
			{
				//check queue first
				lock(channel0)
				{
					LrnpFrame frame;
					if(channel0.FindMessage(messageNo, out frame)) return frame;
				}
				lock(channels)
				{
					foreach(LrnpChannel channel in channels.Values)
					{
						LrnpFrame frame;
						if(channel.FindMessage(messageNo, out frame)) return frame;
					}
				}

				//if not found, we read from TCP
				LrnpFrame frameRead;
				if(LrnpFrame.FromConnection(connection, out frameRead))
				{
					if(frameRead.Type == MessageType.ERR)
					{
						ErrorCode = ParseErrorCode(frameRead);
						ErrorMessage = ParseErrorMessage(frameRead);
					}
					if(frameRead.MessageNumber == messageNo) return frameRead;
					else if(frameRead.ChannelNumber == 0) lock(channel0) channel0.EnqueueFrame(frameRead);
					else lock(channels)
					{
						LrnpChannel channel;
						if(channels.TryGetValue(frameRead.ChannelNumber, out channel))
							channel.EnqueueFrame(frameRead);
					}
				}
			}

		}

        //performs LRNP handshake with server
		private void Handshake()
		{
			//send HELLO message
			LrnpFrame reply = SendFrame(0, MessageType.HLO, HandshakePayload());

			//send finish message
			if(reply.Type == MessageType.HLO) 
				reply = SendFrame(0, MessageType.RPY, HelloReplyPayload());

			// The exchange is our HLO, a server HLO, then our RPY; the session counts as connected
			// only if the final reply is RPY.
			if(reply.Type == MessageType.RPY) IsConnected = true;
		}

		private string HandshakePayload()
		{
			return
				CONTENT_TYPE
				+ "LRNP/1.1\r\n"
				+ "sesstoken=" + Session.SessionToken + "\r\n"
				+ Session.HostName + "\r\n";
		}

		private static int ParseErrorCode(LrnpFrame frame)
		{
			// Returns 0 unless the payload is longer than 48 bytes, enough to hold the three
			// digits at 46..48.
			if(frame.PayloadSize <= ERROR_CODE_OFFSET + 2) return 0;
			// For payload bytes '4','0','4' at 46..48 the result is 4*100 + 0*10 + 4 = 404.
			return 
				(frame.Payload[ERROR_CODE_OFFSET] - '0') * SEND_PERIOD
				+ (frame.Payload[ERROR_CODE_OFFSET + 1] - '0') * 10
				+ (frame.Payload[ERROR_CODE_OFFSET + 2] - '0');
		}

		private static string ParseErrorMessage(LrnpFrame frame)
		{
			if(frame.PayloadSize <= ERROR_MESSAGE_OFFSET) return null;
			// The text starts at the same offset as the code, so it includes the three digits; a
			// 52-byte payload yields a 6-character string.
			return Encoding.ASCII.GetString(frame.Payload, ERROR_MESSAGE_OFFSET, frame.PayloadSize - ERROR_MESSAGE_OFFSET);
		}

		private static string HelloReplyPayload()
		{
			// Substring(5) of "LRNP/1.1" is "1.1", so the reply body is just that version line.
			return CONTENT_TYPE + "LRNP/1.1".Substring(5) + "\r\n";
		}

		private static string CloseMessagePayload(int channelId)
		{
			return
				"Content-type: application/vnd.obnevio.lrnp\r\n\r\n"
				+ "CLOSE " + channelId.ToString(CultureInfo.InvariantCulture) + "\r\n";
		}
	}
}
