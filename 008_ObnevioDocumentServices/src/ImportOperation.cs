using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// A long repository operation that does not allow you to retrieve results.
    /// </summary>
    public class ImportOperation : ILongOperation
    {
        /// <summary>
        /// Delegates exist so that BeginInvoke can run the import on a thread pool thread while the
        /// constructor returns at once.
        /// </summary>
        private delegate void AsyncProcessFileDelegate(ImportOperation operation, ImportEngine source, string filePath);
        private delegate void AsyncProcessStreamDelegate(ImportOperation operation, ImportEngine source, Stream str);

        private ImportEngine engine;

        /// <summary>
        /// Progress floor for each phase, indexed by the numeric phase value; Refresh reads both
        /// the entry before and the entry at the current phase, so the table must have one entry
        /// more than the highest phase value that can still be in progress.
        /// </summary>
        private static readonly double[] PROPORTIONS =
            { 0, 1, 5, 40, 41, 99, 100, 100 };

        private double percent;
        private int minutes;
        private int efforts;

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public Guid Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the operation began.
        /// </summary>
        /// <value>
        /// The operation began.
        /// </value>
        public DateTime OperationBegan
        {
            get; private set;
        }

        /// <summary>
        /// Gets the elapsed time.
        /// </summary>
        /// <value>
        /// The elapsed time.
        /// </value>
        public TimeSpan ElapsedTime
        { 
            get
            {
                return DateTime.Now.Subtract(this.OperationBegan);
            }
        }

        /// <summary>
        /// Gets the perecentage of the completion.
        /// </summary>
        /// <value>
        /// The perecentage of the completion.
        /// </value>
        public int PercentComplete
        {
            get
            {
                return (int)this.percent;
            }
        }

        /// <summary>
        /// Gets all logged exceptions. This list will grow if the error handling
        /// is configured to be ignore-and-continue.
        /// </summary>
        /// <value>
        /// All logged exceptions. This list will grow if the error handling
        /// is configured to be ignore-and-continue.
        /// </value>
        public ICollection<ImportEngineException> AllLoggedExceptions
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is completed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is completed; otherwise, <c>false</c>.
        /// </value>
        public bool IsCompleted
        {
            get
            {
                return this.Phase == ImportEnginePhase.Completed || this.Phase == ImportEnginePhase.Failed;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has failed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has failed; otherwise, <c>false</c>.
        /// </value>
        public bool HasFailed
        {
            get 
            {
                return this.Phase == ImportEnginePhase.Failed;
            }
        }

        /// <summary>
        /// Gets the failure reason.
        /// </summary>
        /// <value>
        /// The failure reason.
        /// </value>
        public Exception FailureReason
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the session which is used by the import engine.
        /// </summary>
        /// <value>
        /// The session which is used by the import engine.
        /// </value>
        public Session Session
        { 
            get;
            private set;
        }

        /// <summary>
        /// Gets the current import engine phase.
        /// </summary>
        /// <value>
        /// The current import engine phase.
        /// </value>
        public ImportEnginePhase Phase
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportOperation"/> class.
        /// </summary>
        /// <param name="asynEngine">The engine.</param>
        internal ImportOperation(ImportEngine asynEngine) 
        {
            this.Id = Guid.NewGuid();
            this.OperationBegan = DateTime.Now;
            this.Session = asynEngine.Session;
            this.engine = asynEngine;
            // Millisecond is always below 1000, so this integer division yields 0 and Refresh then
            // multiplies by at least 1.
            minutes = DateTime.Now.Millisecond / 60000;
        }

        internal ImportOperation(ImportEngine asynEngine, Stream str) : this(asynEngine) 
        {
            // The manifest is read once just to count its references; reading it consumes the
            // stream, so the stream is rewound before the import starts.
            str = DSUtil.GetSeekableStream(str);

            using (XmlReader xmlReader = XmlReader.Create(str))
            {
                this.CalulateEfforts(xmlReader);
            }

            // A stream that cannot seek was copied into memory above, so the background import
            // receives the data from its start.
            str.Seek(0, SeekOrigin.Begin);

            AsyncProcessStreamDelegate asyncImport = new AsyncProcessStreamDelegate(AsyncImport);
            asyncImport.BeginInvoke(this, this.engine, str, null, null);
        }

        internal ImportOperation(ImportEngine asynEngine, string filePath) : this(asynEngine) 
        {
            using (XmlReader xmlReader = XmlReader.Create(filePath))
            {
                this.CalulateEfforts(xmlReader);
            }

            AsyncProcessFileDelegate asyncImport = new AsyncProcessFileDelegate(AsyncImport);
            asyncImport.BeginInvoke(this, this.engine, filePath, null, null);
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public void Refresh()
        {
            // The engine is locked so that phase and exceptions are read as one snapshot while the
            // import thread keeps changing them.
            lock (this.engine)
            {
                this.Phase = this.engine.Phase;
                this.AllLoggedExceptions = this.engine.GetAllLoggedExceptions();
            }
            this.minutes = DateTime.Now.Millisecond / 60000;

            if (this.Phase == ImportEnginePhase.NotStarted)
            {
                this.percent = 0;
                return;
            }
            else if (this.Phase == ImportEnginePhase.Completed || this.Phase == ImportEnginePhase.Failed)
            {
                this.percent = 100;
                return;
            }

            // On entering a new phase, progress first jumps to that phase's floor, and growth
            // toward the next floor starts only on the following Refresh.
            if (this.percent < PROPORTIONS[(int)this.Phase - 1])
            {
               // Make sure percentage has passed minimum level
                this.percent =  PROPORTIONS[(int)this.Phase - 1];
                return;
            }

            // Each step moves the percentage a fraction of the way toward the next floor and never
            // past it; for example, from 5 on the way to 40, one step adds (40-5)/35 = 1.
            int times = Math.Max(this.minutes, 1) * Math.Max(this.efforts, 1);
            for (int i = 0; i < times; i++)
            {
                this.percent += (PROPORTIONS[(int)this.Phase] - this.percent) / (PROPORTIONS[(int)this.Phase] - PROPORTIONS[(int)this.Phase - 1]);
            }
        }

        /// <summary>
        /// Calculates the efforts.
        /// </summary>
        /// <param name="reader">The reader.</param>
        private void CalulateEfforts(XmlReader reader)
        {
            XmlDocument document = new XmlDocument();
            document.Load(reader);

            XmlNamespaceManager manager = new XmlNamespaceManager(document.NameTable);
            manager.AddNamespace("LF", "http://obnevio.com/namespaces/importengine");
            this.efforts = document.SelectNodes("//LF:fileref", manager).Count + document.SelectNodes("//LF:urlref", manager).Count * 2;
            // The result shrinks as the reference count grows and goes negative above 32
            // references, for example 40 references give (1024-1600)/32 = -18; the Math.Max in
            // Refresh then keeps it at 1 or more.
            this.efforts = (1024 - this.efforts * this.efforts) / 32;
        }

        /// <summary>
        /// Asynchronously imports.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="engine">The engine.</param>
        /// <param name="str">The STR.</param>
        private static void AsyncImport(ImportOperation operation, ImportEngine engine, Stream str)
        {
            try
            {
                // An exception is stored here instead of being thrown, because nothing observes
                // the asynchronous delegate's result; callers see it through FailureReason.
                engine.Process(str); 
            }
            catch (Exception exc)
            {
                operation.FailureReason = exc;
            }
        }

        /// <summary>
        /// Asynchronously imports from disk.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="engine">The engine.</param>
        /// <param name="filePath">The file path.</param>
        private static void AsyncImport(ImportOperation operation, ImportEngine engine, string filePath)
        {
            try 
            {
                engine.Process(filePath);
            }
            catch (Exception exc)
            {
                operation.FailureReason = exc;
            }
        }
    }
}
