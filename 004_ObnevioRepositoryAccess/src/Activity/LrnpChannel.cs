/*
 * Keeps the frames received for one channel of an LrnpSession in a list guarded by a lock, and
 * hands them out in arrival order or picks them by message number. Closing asks the session to
 * close this channel id and then marks the channel disconnected.
 */
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess.Activity
{
  internal sealed class LrnpChannel : System.IDisposable
  {
    public bool IsConnected { get; internal set; }
    public int ChannelId { get; private set; }

    public LrnpChannel(LrnpSession session, int channelId)
    {
      Session = session;
      ChannelId = channelId;
      IsConnected = true;
    }

    public void Close()
    {
      if (Session != null)
      {
        Session.CloseChannel(ChannelId);
      }
      IsConnected = false;
    }

    public LrnpSession Session { get; private set; }


    private List<LrnpFrame> rcvQueue = new List<LrnpFrame>(16);

    public int GetQueuedFrameCount()
    {
      lock (rcvQueue)
      {
        return rcvQueue.Count;
      }
    }

    public void EnqueueFrame(LrnpFrame frame)
    {
      lock (rcvQueue)
      {
        // New frames go in at index 0 and DequeueFrame takes the last element, so frames leave in
        // arrival order. For example, queuing A then B gives [B, A], and A is dequeued first.
        rcvQueue.Insert(0, frame);
      }
    }

    public bool DequeueFrame(out LrnpFrame frame)
    {
      frame = null;

      lock (rcvQueue)
      {
        if (rcvQueue.Count == 0)
        {
          return false;
        }

        frame = rcvQueue[rcvQueue.Count - 1];
        rcvQueue.Remove(frame);
        return true;
      }
    }

    public bool FindMessage(int messageNo, out LrnpFrame frame)
    {
      frame = null;

      lock (rcvQueue)
      {
        if (rcvQueue.Count == 0)
        {
          return false;
        }

        foreach (var frameInQueue in rcvQueue)
        {
          if (frameInQueue.MessageNumber == messageNo)
          {
            frame = frameInQueue;
            // Removing inside the foreach works only because the method returns at once, before
            // the enumerator advances again.
            rcvQueue.Remove(frame);
            return true;
          }
        }
        return false;
      }
    }

    #region IDisposable Members

    void System.IDisposable.Dispose()
    {
      Close();
    }

    #endregion
  }
}
