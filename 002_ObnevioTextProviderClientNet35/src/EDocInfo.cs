/*
 * Caches which file extensions the 32-bit and 64-bit text providers can handle, and turns each
 * entry into an EDocInfo. Update parses two newline-separated lists into a new dictionary, then
 * swaps it in and stamps the time under innerLock. Query and ConvertToList copy that reference
 * under the lock and read it unlocked, which works because a published dictionary is never changed
 * afterwards. InRange judges how fresh the last update is.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.TextProviderClient.Net35
{
    class CacheListWrapper : IDisposable
    {
        // Nullable<long> will save the datetime from DateTime.Now.Ticks, if it has not been set, then HasValue() will return false.
        private Nullable<long> lastUpdatedTime = null;

        /// <summary>
        /// Publishes a new empty dictionary instead of clearing the old one, so a reader holding
        /// the old reference is unaffected; afterwards Query gives BothNotSupported and InRange
        /// false until the next Update.
        /// </summary>
        public void Dispose()
        {
            lock (innerLock)
            {
                this.cachedExtInfos = new Dictionary<string, ExtensionValue>();
                this.lastUpdatedTime = null;
            }
        }

        /// <summary>
        /// time is an age limit in milliseconds. Ticks are 100 ns, so an update 5 s ago is
        /// 50,000,000 ticks, or 5000 ms: InRange(10000) is true and InRange(5000) is false. Never
        /// updated, or disposed, gives false.
        /// </summary>
        public bool InRange(long time)
        {
            Nullable<long> updateTime = null;

            lock (innerLock)
            {
                updateTime = this.lastUpdatedTime;
            }

            if (updateTime.HasValue)
            {
                // convert a ticket into milliseconds.
                return (((DateTime.Now.Ticks - updateTime.Value) / 10000) < time);
            }

            return false;
        }

        public IEnumerable<EDocInfo> ConvertToList()
        {
           Dictionary<string, ExtensionValue> cloneOutInfos = null;
            lock (innerLock)
            {
               cloneOutInfos = cachedExtInfos;
            }

            // Select is deferred: new EDocInfo objects are built from the captured snapshot each
            // time the sequence is enumerated, and a later Update does not change a sequence
            // already returned.
            IEnumerable<EDocInfo> cloneList = cloneOutInfos.Select(item => { EDocInfo eDocInfo = new EDocInfo(item.Key, item.Value.mime32, item.Value.mime64, item.Value.desc32, item.Value.desc64, item.Value.supportedType); eDocInfo.SetMimeType(); return eDocInfo; } );

            return cloneList;
        }

        /// <summary>
        /// The dictionary is built outside the lock and swapped in whole with the timestamp, so
        /// readers see the old or the new set, never a half-filled one. The 64-bit list must go
        /// first: the 32-bit pass merges into existing entries, while the 64-bit pass assigns with
        /// the indexer. Example: "pdf\nPDF\napplication/pdf\n" in both lists gives one BothSupport
        /// entry with both MIME types set.
        /// </summary>
        public void Update(string list64, string list32)
        {
            Dictionary<string, ExtensionValue> cloneOutInfos = new Dictionary<string, ExtensionValue>();
            this.Attach(cloneOutInfos, list64, true);
            this.Attach(cloneOutInfos, list32, false);

            lock (innerLock)
            {
                cachedExtInfos = cloneOutInfos;
                lastUpdatedTime = DateTime.Now.Ticks;
            }
        }

        public EDocInfo.EDocSupportedType Query(string extension)
        {
            string interedExtension = Normalize(extension);
            Dictionary<string, ExtensionValue> cloneOutInfos = null;
            lock (innerLock)
            {
                cloneOutInfos = cachedExtInfos;
            }

            // The lookup key is normalized (".PDF" becomes "pdf"), so it matches only list entries
            // stored in that form; anything absent counts as BothNotSupported.
            if (!cloneOutInfos.ContainsKey(interedExtension))
            {
                return EDocInfo.EDocSupportedType.BothNotSupported;
            }

            return cloneOutInfos[interedExtension].supportedType;
        }

        /// <summary>
        /// Reads repeated triples of extension, description and MIME type, each ended by '\n'. A
        /// missing description ends the loop and a missing MIME type returns; in both cases,
        /// triples already added stay. Text after the last '\n' is ignored, and a null or empty
        /// list adds nothing.
        /// </summary>
        private void Attach(Dictionary<string, ExtensionValue> extInfos, string list, bool is64)
        {
            if (string.IsNullOrEmpty(list))
            {
                return;
            }

            string desc = string.Empty;
            string mime = string.Empty;
            string outext = string.Empty;

            int subStrPos = 0;
            while (GetSubString(list, ref subStrPos, ref outext))
            {
                if (!GetSubString(list, ref subStrPos, ref desc))
                {
                    break;
                }

                if (!GetSubString(list, ref subStrPos, ref mime))
                {
                    return; // make it atomic;
                }

                if (is64)
                {
                    extInfos[outext] = new ExtensionValue(true, mime, desc, EDocInfo.EDocSupportedType.OnlySupport64Bit);
                }
                else
                {
                    // An extension already in the dictionary is merged, which marks it
                    // BothSupport.
                    if (extInfos.ContainsKey(outext))
                    {
                        extInfos[outext].Merge32Info(mime, desc);
                    }
                    else
                    {
                        extInfos.Add(outext, new ExtensionValue(false, mime, desc, EDocInfo.EDocSupportedType.OnlySupport32Bit));
                    }
                }

            }
        }

        /// <summary>
        /// Strips one leading dot and lower-cases, so ".PDF" and "pdf" both become "pdf"; null or
        /// empty input comes back unchanged.
        /// </summary>
        private static string Normalize(string extension)
        {
            // Not empty.
            if (string.IsNullOrEmpty(extension))
            {
                return extension;
            }

            return (extension.StartsWith(".") ? extension.Substring(1) : extension).ToLower();
        }

        /// <summary>
        /// Takes the text from startPos up to the next '\n' and moves startPos just past it:
        /// "a\nb\n" from 0 yields "a" and 2. With no further '\n' it returns false and leaves both
        /// ref arguments unchanged.
        /// </summary>
        private static bool GetSubString(string list, ref int startPos, ref string subString)
        {
            int nextPos = list.IndexOf('\n', startPos);
            if (nextPos == -1)
            {
                return false;
            }

            subString = list.Substring(startPos, nextPos - startPos);
            startPos = nextPos + 1;
            return true;
        }

        /// <summary>
        /// The side not passed to the constructor gets empty strings, which lets
        /// EDocInfo.SetMimeType fall back from 64-bit to 32-bit.
        /// </summary>
        private class ExtensionValue
        {

            // data
            public string mime32 = null;
            public string mime64 = null;
            public string desc32 = null;
            public string desc64 = null;

            // status
            public EDocInfo.EDocSupportedType supportedType;

            public ExtensionValue(bool is64, string mime, string desc, EDocInfo.EDocSupportedType type)
            {
                supportedType = type;

                if (is64)
                {
               
                    this.desc64 = desc;
                    this.mime64 = mime;
                    this.desc32 = string.Empty;
                    this.mime32 = string.Empty;
                }
                else
                {
                    this.desc32 = desc;
                    this.mime32 = mime;
                    this.desc64 = string.Empty;
                    this.mime64 = string.Empty;
                }
            }

            public void Merge32Info(string mime32, string desc32)
            {
                this.mime32 = mime32;
                this.desc32 = desc32;
                this.supportedType = EDocInfo.EDocSupportedType.BothSupport;
            }

        }

        private object innerLock = new object();
        private Dictionary<string, ExtensionValue> cachedExtInfos = new Dictionary<string, ExtensionValue>();
    }

    public class EDocInfo
    {
        public enum EDocSupportedType
        {
            OnlySupport32Bit,
            OnlySupport64Bit,
            BothSupport,
            BothNotSupported
        }

        public EDocSupportedType eDocSupportedType;
        public string extensionName = string.Empty;
        public string mimeType = string.Empty;
        public string mimeType32 = string.Empty;
        public string mimeType64 = string.Empty;
        public string desc32 = string.Empty;
        public string desc64 = string.Empty;

        public EDocInfo()
        {
            this.eDocSupportedType = EDocSupportedType.OnlySupport32Bit;
        }

        public EDocInfo(string extensionName, string mimeType32, string mimeType64, string desc32, string desc64, EDocSupportedType eDocSupportedType)
        {
            this.extensionName = extensionName;
            this.mimeType32 = mimeType32;
            this.mimeType64 = mimeType64;
            this.eDocSupportedType = eDocSupportedType;
            this.desc32 = desc32;
            this.desc64 = desc64;
        }

        /// <summary>
        /// Uses the 64-bit MIME type when it is non-empty, otherwise the 32-bit one, which may
        /// itself be empty.
        /// </summary>
        public void SetMimeType()
        {
            if (!string.IsNullOrEmpty(mimeType64))
            {
                mimeType = this.mimeType64;
            }
            else
            {
                mimeType = this.mimeType32;
            }
        }

        /// <summary>
        /// Returns the stored value for the chosen side, with no fallback to the other.
        /// </summary>
        public string GetMinmeType(bool is64)
        {
            if (!is64)
            {
                return this.mimeType32;
            }
            return this.mimeType64;
        }

        public string GetDescription(bool is64)
        {
            if (!is64)
            {
                return this.desc32;
            }
            return this.desc64;
        }
    }
}
