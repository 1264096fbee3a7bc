/*
 * Exchanges key/value messages as UTF-16 text over a message-mode named pipe server. Each message
 * is the key padded with '\0' or cut to 31 characters, then a '\0', the value and a final '\0', so
 * the value always starts at character 32. Write first drains messages that have already arrived
 * into taskQueue, then writes synchronously. Read hands out queued messages before it touches the
 * pipe. Reads are overlapped, and a read left pending by a timeout or the terminator is resumed by
 * the next call rather than restarted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Linq;

namespace Obnevio.TextProviderClient.Net35
{
    class LFPipe : LFPipeBase, IDisposable
    {
        const int MaxLengthOfKey = 31;
        const int MaxLengthOfPath = 32767;
        /// <summary>
        /// 32801 = 32767 (longest path) + 31 (key) + 3 UTF-16 characters, two bytes each, so the
        /// longest message fits in one read.
        /// </summary>
        const int ReadBufferSize = 32801 * 2;
        string keyRead = null;
        string valueRead = null;
        bool isReadingKey = true;

        private byte[] readBuffer = new byte[ReadBufferSize];
        private Queue<KeyValuePair<string, string>> taskQueue = new Queue<KeyValuePair<string, string>>();

        public LFPipe(string name = "") : base(name, true) 
        {
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Read and Write both hold pipeLock, so Write's filling of the queue and this dequeue
        /// never interleave.
        /// </summary>
        public bool Read(ref string key, ref string value, int timeout = -1, WaitHandle terminator = null)
        {
            lock (pipeLock)
            {
                if (taskQueue.Count > 0)
                {
                     key = taskQueue.Peek().Key;
                     value = taskQueue.Peek().Value;
                     taskQueue.Dequeue();
                     return true;
                }

                return InternalRead(ref key, ref value, timeout, terminator);
            }
        }

        /// <summary>
        /// areWaiting marks a read still pending from an earlier call; no new BeginRead is issued
        /// then and the partial key/value state is kept. WaitAny gives 0 only when the read
        /// signals; a terminator or timeout leaves areWaiting true and returns false. With timeout
        /// 0, as Write uses, it returns at once unless a read has completed.
        /// </summary>
        private bool InternalRead(ref string key, ref string value, int timeout, WaitHandle terminator)
        {
            if (!IsConnected()) return false;

            key = string.Empty;
            value = string.Empty;

            if (!areWaiting)
            {
                if (!InitiateOverlappedRead())
                {
                    return false;
                }
                keyRead = string.Empty;
                valueRead = string.Empty;
                isReadingKey = true;
            }

            while (true)
            {
                WaitHandle[] handlers = { readResult.AsyncWaitHandle, terminator };
                int waitResult = WaitHandle.WaitAny(handlers.Where(item => null != item).ToArray(), timeout);
                if (waitResult != 0)
                {
                    areWaiting = true;
                    return false;
                }

                bool wasWaiting = areWaiting;
                areWaiting = false;

                if (readResult.IsCompleted)
                {
                    int bytesRead = pipeServer.EndRead(readResult);

                    if (isReadingKey)
                    {
                        // In the single-read case, "open" and "a.txt" arrive as 31+1+5+1 = 38
                        // characters: the key is the text up to the first '\0', and the value is
                        // the text from character 32 up to its next '\0'. A read of 32 bytes or
                        // fewer is refused.
                        if (bytesRead <= MaxLengthOfKey + 1) return false;
                        string strWhole = Encoding.Unicode.GetString(readBuffer);
                        key = strWhole.Split('\0')[0];
                        value = strWhole.Substring(MaxLengthOfKey + 1).Split('\0')[0];
                    }
                    else
                    {
                        key = keyRead;
                        // Last read of a message that took several: the value is what was gathered
                        // so far plus this chunk up to its '\0'.
                        value = valueRead + Encoding.Unicode.GetString(readBuffer, 0, bytesRead).Split('\0')[0];
                    }

                    WriteLog(false, key, value);
                    return true;
                }
                else if (!wasWaiting)
                {
                    if (pipeServer.IsMessageComplete)
                    {
                        return false;
                    }
                    // The first partial chunk splits the key from the start of the value, and
                    // later ones extend the value; the loop then starts another read for the rest.
                    if (isReadingKey)
                    {
                         isReadingKey = false;
                         keyRead = Encoding.Unicode.GetString(readBuffer).Split('\0')[0];
                         valueRead = Encoding.Unicode.GetString(readBuffer).Substring(MaxLengthOfKey + 1);
                    }
                    else
                    {
                        valueRead += Encoding.Unicode.GetString(readBuffer);
                    }
                }
                if (!InitiateOverlappedRead()) return false;
            }
        }

        private bool InitiateOverlappedRead()
        {
            try
            {
                readResult = pipeServer.BeginRead(readBuffer, 0, ReadBufferSize, null, null);
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
            return true;
        }

        private void WriteLog(bool write, string key, string value)
        {
            if (null == logFile) return;

            string nextLine = string.Format("{0} {1} {2}={3}", DateTime.Now.ToString(), write ? "TX" : "RX", key, value);
            var writer = new StreamWriter(logFile);
            writer.WriteLine(nextLine);
            writer.Flush();
        }

        /// <summary>
        /// Builds the fixed 31-character key field: "open" becomes "open" plus 27 '\0', and a
        /// 40-character key keeps its first 31.
        /// </summary>
        private string GetOutoutKey(string key)
        {
            if (key.Length > MaxLengthOfKey)
            {
                return key.Substring(0, MaxLengthOfKey);
            }

            return key.PadRight(MaxLengthOfKey, '\0');
        }

        public bool Write(string key, string value, int timeout = -1, WaitHandle terminator = null)
        {
            lock (pipeLock)
            {
                if (!IsConnected()) return false;

                string destKey = string.Empty;
                string destValue = string.Empty;

                // Zero-timeout reads take only messages that have already arrived; queuing them
                // keeps their order for Read.
                while (InternalRead(ref destKey, ref destValue, 0, terminator))
                {
                    taskQueue.Enqueue(new KeyValuePair<string, string>(destKey, destValue));
                }

                string identifier = string.Format("{0}\0{1}\0", GetOutoutKey(key), value);
                byte[] messageBuffer = Encoding.Unicode.GetBytes(identifier);

                pipeServer.Write(messageBuffer, 0, messageBuffer.Length);
                WriteLog(true, key, value);
            }

            return true;
        }
    }
}
