namespace Obnevio.RepositoryAccess {
    using System;
    using System.IO;

    /// <summary>
    /// Represents abstract base class of all Obnevio objects. Not meant for public consumption.
    /// </summary>
    [Serializable]
    public abstract class ObnevioObject : MarshalByRefObject {
        /// <summary>
        /// The session this object will use to request information from or
        /// perform operations on the repository.
        /// </summary>
        [NonSerialized]
        internal Session mySession;

        /// <summary>
        /// True if this object has either properties or security that has been
        /// changed locally and hasn't been saved yet.
        /// </summary>
        [NonSerialized]
        private bool pending;

        /// <summary>
        /// True if this object should be deleted at the next save.
        /// </summary>
        [NonSerialized]
        private bool _willDelete;

        /// <summary>
        /// Gets or sets the session.
        /// </summary>
        /// <value>
        /// The session this object will use to request information from or perform 
        /// operations on the repository.
        /// </value>
        public Session Session {
            // Moving an object between sessions moves its pending registration with it, so that a
            // session's pending list holds only its own objects.
            get { return mySession; }
            set {
                // Check to see if it is already somewhere
                if (value == mySession)
                    return;

                // If pending, remove ourselves from old parent
                if (mySession != null && pending)
                    mySession.RemovePendingObject(this);

                // The old session has already been unregistered here, and the new one is
                // registered only after the field is set, so that Add sees the new owner.
                mySession = value;

                // If pending, register ourselves in new parent
                if (mySession != null && pending)
                    mySession.AddPendingObject(this);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this is connected to a repository.
        /// </summary>
        /// <value>
        /// <b>true</b> if this object is connected to a repository; otherwise <b>false</b>.
        /// </value>
        public bool IsConnected {
            // A session that is present but not authenticated still counts as disconnected.
            get { return mySession != null && mySession.IsAuthenticated; }
        }

        /// <summary>
        /// Gets a value indicating if this object has local state changes
        /// that have not been saved to the repository.
        /// </summary>
        /// <value>
        /// <b>true</b> if this object has local state changes that have not been saved to the repository; otherwise <b>false</b>.
        /// </value>
        public bool IsPending {
            // This is true from SetPending until ClearPending, whichever session the object
            // belongs to. The flag is not serialized, so a deserialized copy starts with no
            // pending state.
            get { return pending; }
        }

        /// <summary>
        /// Determines if the object has changes that have not been saved.
        /// </summary>
        /// <returns>
        /// <b>true</b> if the object has changes that have not been saved yet; otherwise <b>false</b>.
        /// </returns>
        /// <seealso cref="Save()"/>
        /// <seealso cref="Refresh(bool)"/>
        public abstract bool IsModified { get; }

        /// <summary>
        /// Determines if this object represents a new object to be created during the next batch commit.
        /// </summary>
        /// <returns>
        /// <b>true</b> if this object represents a new object to be created during the next batch commit; otherwise <b>false</b>.
        /// </returns>
        public abstract bool IsNew { get; }

        /// <summary>
        /// Gets a value indicating whether the object will be deleted
        /// in the repository during the next batch commit.
        /// </summary>
        /// <value>
        /// <b>true</b> if the object will be deleted in the repository during the next batch commit; otherwise <b>false</b>
        /// </value>
        protected bool WillDelete {
            // Marks the object for deletion at the next save.
            get {
                return _willDelete;
            }
            // Setting this to true also registers the object as pending, so the session will
            // include it in a commit. Setting it to false leaves the pending flag alone. Callers
            // clear that flag through ClearPending.
            set {
                if (value)
                    SetPending();
                _willDelete = value;
            }
        }

        /// <summary>
        /// Updates this object to the latest information from the repository.
        /// </summary>
        /// <param name="keepChanges">
        /// <b>true</b> if the local state changes to this object should be preserved if the object is no longer accessible in the repository;
        /// <b>false</b> if the local changes should be discarded.
        /// </param>
        /// <exception cref="NoSuchEntryException">Thrown if this object no longer exists in the repository.</exception>
        /// <exception cref="IOException">Thrown when there was an error communicating to the repository.</exception>
        /// <seealso cref="Save"/>
        /// <seealso cref="IsModified"/>
        public abstract void Refresh(bool keepChanges);

        /// <summary>
        /// Saves any local state changes to the repository and updates this object to reflect the repository state. 
        /// </summary>
        /// <exception cref="NoConnectionException">Thrown when there is no repository connection established.</exception>
        /// <exception cref="IOException">Thrown when there was an error communicating to the repository.</exception>
        /// <seealso cref="Refresh(bool)"/>
        public abstract void Save();

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        protected internal ObnevioObject() {
        }

        /// <summary>
        /// Initializes a new instance of the class with the session.
        /// </summary>
        /// <param name="session">The session this object will use.</param>
        protected internal ObnevioObject(Session session) {
            // Goes through the property, but pending is still false at this point, so nothing is
            // registered with the session yet.
            this.Session = session;
        }

        /// <summary>
        /// Registers that this Obnevio object has local changes that have not been saved to the repository.
        /// </summary>
        protected void SetPending() {
            // Only the first transition registers with the session, so repeated calls do not add
            // duplicate pending entries.
            if (!pending) {
                if (this.Session != null)
                    this.Session.AddPendingObject(this);
                pending = true;
            }
        }

        /// <summary>
        /// Registers that this Obnevio object has no local changes that have not been saved to the repository.
        /// </summary>
        protected void ClearPending() {
            // Only an object that is actually pending is removed from the session, so the calls
            // stay paired with SetPending.
            if (pending) {
                if (this.Session != null)
                    this.Session.RemovePendingObject(this);
                pending = false;
            }
        }
    }
}
