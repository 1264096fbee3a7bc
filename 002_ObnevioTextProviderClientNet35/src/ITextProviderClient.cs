using System;
using System.Collections.Generic;

namespace Obnevio.TextProviderClient.Net35
{
    /// <summary>
    /// This interface is structure of the text provider client, including some basic functions for accessing text provider. All operating system must implement this interface.
    /// </summary>
    public interface ITextProviderClient
    {
        /// <summary>
        /// Start a text provider for text extracting.
        /// </summary>
        /// <returns>True if the text provider started successfully, false otherwise.</returns>
        bool Init();

        /// <summary>
        /// Stop text provider, it is called automatically when the instance is destroyed.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Gets a value indicating whether text provider is running.
        /// </summary>
        bool IsInited { get; }

        /// <summary>
        /// In the first TPC, it was introduced a mechanism to cache the list of extensions for which the text provider claims to be able to extract text. This check is performed at the text provier start up (SetUp). Later, since there can be some dynamic changes in text providers and extensions they are able to extract text from, SetUp only has a "regular" and "failed-retrieval" life span before it regards the cache as stale and gets that information from the text provider again before it returns cached values.
        /// </summary>
        /// <param name="regularLifeSpan">Ex: default 60*60*1000 (Number of milliseconds that extension info cache remains fresh)</param>
        /// <param name="failureLifeSpan">Ex: default 60*1000 (Number of milliseconds text provider will wait before it re-checks its text providers in case of failure of last one)</param>
        void SetLifeSpanForCache(int regularLifeSpan, int failureLifeSpan);

        /// <summary>
        /// Get the information that whether the tcp supports the extension list.
        /// </summary>
        /// <returns>The list of availibility.</returns>
        IEnumerable<EDocInfo> ExtractList();

        /// <summary>
        /// The extension is support or not.
        /// </summary>
        /// <param name="extension">The extension want to extract.</param>
        /// <returns>Support or not</returns>
        bool CanExtractText(string extension);

        /// <summary>
        /// The text whole text is extracted from the specific document and stored to the specific file.
        /// </summary>
        /// <param name="srcFile">Source file path</param>
        /// <param name="destFile">File path of the extracted ASCII text</param>
        void ExtractTextFromFile(string srcFile, string destFile);

        /// <summary>
        /// The text whole text is extracted from the specific document and stored to the specific file.
        /// The '\x'+FF+'\x'+0A+'\x'+0C+'\x'+0C' is inserted after one page's text for every page.
        /// </summary>
        /// <param name="srcFile">Source file path</param>
        /// <param name="destFile">File path of the extracted ASCII text</param>
        void ExtractPagesFromFile(string srcFile, string destFile);

        /// <summary>
        /// Extracts the title from the indicated file. 
        /// </summary>	
        /// <param name="srcFile">The full path of the source file.</param>
        /// <returns>The title.</returns>
        string ExtractTitle(string srcFile);

        /// <summary>
        /// The text whole text is extracted form the specific document and stored to the specific file.
        /// </summary>
        /// <param name="srcFile">Source file path</param>
        /// <param name="destFile">File path of the extracted ASCII text</param>
        /// <returns>The task instance.</returns>
        IAsyncResult BeginExtractTextFromFile(string srcFile, string destFile);

        /// <summary>
        /// Block the current thread until the text extract to the file is completed.
        /// </summary>
        /// <param name="result">The return value of BeginExtractTextFromFile</param>
        void EndExtractTextFromFile(IAsyncResult result);

        /// <summary>
        /// The text whole text is extracted from the specific document and stored to the specific file, page by page.
        /// Async version of ExtractPagesFromFile
        /// </summary>
        /// <param name="srcFile">Source file path</param>
        /// <param name="destFile">File path of the extracted ASCII text</param>
        /// <returns>The task instance.</returns>
        IAsyncResult BeginExtractPagesFromFile(string srcFile, string destFile);

        /// <summary>
        /// Block the current thread until the text extract to the file is completed.
        /// </summary>
        /// <param name="result">The return value of BeginExtractPagesFromFile</param>
        void EndExtractPagesFromFile(IAsyncResult result);

        /// <summary>
        /// Cancel any extraction in progress
        /// </summary>
        /// <param name="result">The return value of Begin ... Extract...</param>
        /// <returns>True if the operation cancel successfully, false or exception is thrown otherwise.</returns>
        bool CancelExtract(IAsyncResult result);
    }
}
