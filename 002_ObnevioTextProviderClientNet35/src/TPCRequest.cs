/*
 * Request objects that carry one provider operation's arguments and run it, via Send, against
 * whichever adapter the worker thread picked; the base Send throws NotSupportedException. Title
 * requests keep the extracted title for reading after the task completes, and file requests return
 * the adapter's result.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.TextProviderClient.Net35
{
    internal abstract class TPCRequest
    {
        public virtual int Send(TPCAdapter adapter)
        {
            throw new NotSupportedException();
        }
    }

    internal class ExtractListRequest : TPCRequest
    {
        private string list;

        public ExtractListRequest(string list)
        {
            this.list = list;
        }

        public override int Send(TPCAdapter adapter)
        {
            list = adapter.ExtractExtList();
            return 0;
        }

        public override string ToString()
        {
            return string.Format("[ExtractListRequest]> Extract List");
        }
    }

    internal class ExtractTitleRequest : TPCRequest
    {
        string srcFile;
        string title;

        /// <summary>
        /// The title stays at its initial value, empty by default, until Send stores the adapter's
        /// result.
        /// </summary>
        public ExtractTitleRequest(string srcFile, string title = "")
        {
            this.srcFile = srcFile;
            this.title = title;
        }

        public override int Send(TPCAdapter adapter)
        {
            // Any exception from the adapter passes out of Send, leaving the previous title in
            // place.
            title = adapter.ExtractTitle(srcFile);
            return 0;
        }

        public string GetExtractedTitle()
        {
            return title;
        }

        public override string ToString()
        {
            return string.Format("[ExtractTitleRequest]> Extract Title From {0}", srcFile);
        }
    }

    internal class ExtractFileRequest : TPCRequest
    {
        string srcFile;
        string destFile;
        bool isPage;

        public ExtractFileRequest(string srcFile, string destFile, bool isPage)
        {
            this.srcFile = srcFile;
            this.destFile = destFile;
            this.isPage = isPage;
        }

        public override int Send(TPCAdapter adapter)
        {
            // Returns the adapter's result unchanged; for the command-line adapter this is the
            // provider's exit code.
            return adapter.ExtractFromFile(srcFile, destFile, isPage);
        }

        public override string ToString()
        {
            return string.Format("[ExtractFileRequest]> Extract {0} From {1} To {2}", isPage?"Page":"File", srcFile, destFile);
        }
    }
}
