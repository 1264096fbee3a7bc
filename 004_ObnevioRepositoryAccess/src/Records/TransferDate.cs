/*
 * Carries the dates of one transfer step as a serializable value object that the library fills
 * through internal setters and callers only read. Unset values keep their defaults: a transfer
 * number of -1 and DateTime.MinValue for both dates.
 */
using System;

namespace Obnevio.RepositoryAccess.Records
{
    [Serializable]
    public class TransferDate
    {
        private int transferId;
        private bool transferred;
        private int transferNum = -1;
        private DateTime dt = DateTime.MinValue;
        private DateTime eligDate = DateTime.MinValue;

        public int TransferId
        {
            get { return transferId; }
            internal set { transferId = value; }
        }

        public int TransferNumber
        {
            get { return transferNum; }
            internal set { transferNum = value; }
        }

        public DateTime Date
        {
            get { return dt; }
            internal set { dt = value; }
        }

        public DateTime EligibleDate
        {
            get { return eligDate; }
            internal set { eligDate = value; }
        }

        public bool Transferred
        {
            get { return transferred; }
            internal set { transferred = value; }
        }

        public TransferDate()
        {
        }
    }
}
