using System;
using System.Collections.Generic;
using System.Management;
using System.Security;

namespace Obnevio.RepositoryAccess.Admin
{
    /// <summary>
    /// A database that stores registered devices.
    /// </summary>
    [Serializable]
    public sealed class NamedDeviceDatabase
    {
        /// <summary>
        /// This field is not serialized. ConnectScope recreates it whenever it is null, such as
        /// after deserialization.
        /// </summary>
        [NonSerialized]
        private ManagementScope scope;
        /// <summary>
        /// The constructors set exactly one of serverInstance and serverManagement. Wherever both
        /// are tested, serverInstance is used first.
        /// </summary>
        private Server serverInstance;
        private ServerManagement serverManagement;
        /// <summary>
        /// This is a cache filled by Refresh. ReadOnlyCount must change whenever a read-only device
        /// enters or leaves it.
        /// </summary>
        private List<NamedDevice> namedDevices = new List<NamedDevice>();

        /// <summary>
        /// Gets the number of devices in the database.
        /// </summary>
        /// <value>The number of registered devices.</value>
        public int DeviceCount
        {
            get { return this.namedDevices.Count; }
        }

        /// <summary>
        /// Gets the number of devices that have read or write access.
        /// </summary>
        /// <value>The number of devices that have read and write access.</value>
        public int ReadWriteCount
        {
            // This is derived, not stored: 5 devices with 2 read-only gives 3.
            get { return this.DeviceCount - this.ReadOnlyCount; }
        }

        /// <summary>
        /// Gets the number of devices that have read-only access.
        /// </summary>
        /// <value>The number of devices that have read-only access.</value>
        public int ReadOnlyCount { get; private set; }

        /// <summary>
        /// Construct a new instance of the NamedDeviceDatabase class based
        /// on a server identified by its name.
        /// </summary>
        [SecurityCritical]
        public NamedDeviceDatabase(string serverName) : this(new Server(serverName))
        {
        }

        /// <summary>
        /// Construct a new instance of the NamedDeviceDatabase class based
        /// on a specific server.
        /// </summary>
        [SecurityCritical]
        public NamedDeviceDatabase(Server server)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            this.serverInstance = server;
            // The list is loaded at construction, so any error from loading propagates out of the
            // constructor.
            Refresh();
        }

        /// <summary>
        /// Construct a new instance of the NamedDeviceDatabase class based
        /// on a specific server.
        /// </summary>
        [SecurityCritical]
        public NamedDeviceDatabase(ServerManagement server)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            this.serverManagement = server;
            Refresh();
        }

        /// <summary>
        /// Set the read-only access right for an existing device.
        /// </summary>
        /// <param name="deviceId">The device id of a registered device.</param>
        /// <param name="readOnly">The new read-only right for the specified device.</param>
        /// <exception cref="ArgumentException">
        /// deviceId is null, or deviceId does not have the format xx-xx-xx-xx-xx-xx.</exception>
        /// <exception cref="ObnevioRepositoryException">The device does not exist.</exception>
        [SecurityCritical]
        public void UpdateNamedDevice(string deviceId, bool readOnly)
        {
            if (string.IsNullOrEmpty(deviceId))
                throw new ArgumentException("Device id cannot be null or empty.", "deviceId");

            if (!NamedDevice.IsValidId(deviceId))
                throw new ArgumentException("Device id is invalid.", "deviceId");

            string formattedId = NamedDevice.FormatDeviceId(deviceId);

            bool readOnlyOld = false;
            // Only the cached list is searched, so a device added on the server since the last
            // Refresh is reported as missing.
            int index = FindDevice(formattedId, ref readOnlyOld);
            if (index == -1)
                throw new ObnevioRepositoryException(ObnevioResource.LFCR_E_NAMED_DEVICE_NOT_FOUND);
            // The WMI call is skipped when the right is unchanged.
            if (readOnly == readOnlyOld)           // Nothing to do.
                return;

            // Use WMI to make the change.
            ConnectScope();
            // ConnectScope runs before this try, so COM errors it raises are not converted below.
            try
            {
                // The key is the fixed ServiceName plus the lower-case dashed id, so formattedId
                // must be used here, not deviceId.
                ManagementPath path = new ManagementPath("Lfcr_NamedDevice.ServiceName=\"LFS\",DeviceId=\"" + formattedId + "\"");
                using (ManagementObject mgmtObj = new ManagementObject(scope, path, null))
                {
                    mgmtObj.SetPropertyValue("ReadOnly", readOnly);
                    mgmtObj.Put();

                    // Update the local data.
                    NamedDevice newDevice = namedDevices[index];
                    // The cache changes only after Put succeeds. NamedDevice is a struct, so the
                    // copy is edited and added back, which moves the device to the end of the
                    // list.
                    namedDevices.RemoveAt(index);
                    // ReadOnly differs from readOnly at this point, so the old value alone decides
                    // which way the count moves.
                    if (newDevice.ReadOnly)
                        ReadOnlyCount--;
                    else
                        ReadOnlyCount++;
                    newDevice.ReadOnly = readOnly;
                    namedDevices.Add(newDevice);
                }
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                // This keeps the low 16 bits of the HRESULT as the error code: 0x80070005 gives 5.
                throw new ObnevioRepositoryException(comex.ErrorCode & 0xffff, comex);
            }
        }

        /// <summary>
        /// Add a device to the database, setting its read access right.
        /// </summary>
        /// <param name="name">New device name.</param>
        /// <param name="deviceId">The device id of a device to add to the database. Make sure that
        /// deviceId does not already exist in the device database.
        /// The format of deviceId must be xx-xx-xx-xx-xx-xx.</param>
        /// <param name="readOnly">Indicates whether device has read-only access.</param>
        [SecurityCritical]
        public void RegisterNamedDevice(string name, string deviceId, bool readOnly)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Device name cannot be null or empty.", "name");

            if (string.IsNullOrEmpty(deviceId))
                throw new ArgumentException("Device ID cannot be null or empty.", "deviceId");

            if (!NamedDevice.IsValidId(deviceId))
                throw new ArgumentException("Device id is invalid.", "deviceId");

            // The id is stored and sent in canonical form so that FindDevice and the WMI key both
            // match it.
            string formattedId = NamedDevice.FormatDeviceId(deviceId);

            ConnectScope();
            try
            {
                ManagementPath path = new ManagementPath("Lfcr_NamedDevice");
                using (ManagementClass mgmtClass = new ManagementClass(scope, path, null))
                {
                    using (ManagementBaseObject inParams = mgmtClass.GetMethodParameters("Register"))
                    {
                        inParams["Name"] = name;
                        inParams["DeviceID"] = formattedId;
                        inParams["ReadOnly"] = readOnly;

                        // The returned out-parameters object is disposed at once. The cache is
                        // updated only if InvokeMethod returns without throwing.
                        using (mgmtClass.InvokeMethod("Register", inParams, null))
                        {
                            // The cache takes the id as given, so callers must not register an id
                            // twice. FindDevice returns the first match.
                            namedDevices.Add(new NamedDevice { Name = name, DeviceId = formattedId, ReadOnly = readOnly });
                            if (readOnly)
                                ReadOnlyCount++;
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                throw new ObnevioRepositoryException(comex.ErrorCode & 0xffff, comex);
            }
        }

        /// <summary>
        /// Unregister an existing device from the database.
        /// </summary>
        /// <param name="deviceId">The device id of a device to remove from the database.
        /// Make sure that deviceId exists in the device database.
        /// The format of deviceId must be xx-xx-xx-xx-xx-xx.</param>
        /// <exception cref="ObnevioRepositoryException">The device does not exist.</exception>
        [SecurityCritical]
        public void UnregisterNamedDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                throw new ArgumentException("Device id cannot be null or empty.", "deviceId");

            if (!NamedDevice.IsValidId(deviceId))
                throw new ArgumentException("Device id is invalid.", "deviceId");

            bool readOnly = false;
            string formattedId = NamedDevice.FormatDeviceId(deviceId);
            // index comes from the cache before the WMI call and is removed after it, so the list
            // must not change in between.
            int index = FindDevice(formattedId, ref readOnly);
            if (index == -1)
                throw new ObnevioRepositoryException(ObnevioResource.LFCR_E_NAMED_DEVICE_NOT_FOUND);

            ConnectScope();
            try
            {
                ManagementPath path = new ManagementPath("Lfcr_NamedDevice");
                using (ManagementClass mgmtClass = new ManagementClass(scope, path, null))
                {
                    using (ManagementBaseObject inParams = mgmtClass.GetMethodParameters("UnRegister"))
                    {
                        inParams["DeviceID"] = formattedId;

                        using (mgmtClass.InvokeMethod("UnRegister", inParams, null))
                        {
                            namedDevices.RemoveAt(index);
                            if (readOnly)
                                ReadOnlyCount--;
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                throw new ObnevioRepositoryException(comex.ErrorCode & 0xffff, comex);
            }
        }

        /// <summary>
        /// Get a list of all registered named devices in the database.
        /// </summary>
        /// <returns>
        /// A new collection instance listing all registered devices in the database.
        /// Since the collection is a snapshot of the underlying database, subsequent
        /// changes to the database are not reflected in the returned collection.
        /// </returns>
        /// <remarks>
        /// <para>
        /// This method returns information about the devices in the database at the
        /// time the method is called. To get information about devices registered in
        /// the database afterwards, you must call this method again.
        /// </para>
        /// </remarks>
        /// <example><p>The following example illustrates how to get a collection of the registered
        /// devices on a server and print them out.</p>
        /// <code>
        /// // Open the database.
        /// NamedDeviceDatabase db = new NamedDeviceDatabase("");
        /// 
        /// // Get the list of all named devices.
        /// NamedDeviceCollection list = db.GetNamedDeviceCollection();
        /// 
        /// // Iterate through the named devices.
        /// Console.WriteLine("There are " + list.Count + " named devices:");
        /// for (int i = 0; i &lt; list.Count; i++)
        /// {
        ///    Console.WriteLine("   Name: " + list[i].Name);
        ///    Console.WriteLine("   Id: " + list[i].DeviceId);
        ///    Console.WriteLine("   Read-Only: " + list[i].ReadOnly);
        /// }
        /// </code>
        /// </example>
        /// <seealso cref="RegisterNamedDevice(string, string,bool)"/>
        /// <seealso cref="UpdateNamedDevice(string, bool)"/>
        /// <seealso cref="UnregisterNamedDevice(string)"/>
        /// <seealso cref="GetNamedDevice(string)"/>
        [SecurityCritical]
        public NamedDeviceCollection GetNamedDeviceCollection()
        {
            // A non-empty cache is returned without contacting the server. An empty one triggers
            // Refresh, so a server with no devices is queried on every call.
            if (namedDevices.Count > 0)
                return new NamedDeviceCollection(namedDevices);

            Refresh();
            return new NamedDeviceCollection(namedDevices);
        }

        /// <summary>
        /// Update the contents of this NamedDeviceDatabase instance by
        /// contacting the Obnevio Repository.
        /// </summary>
        /// <example>This example shows how to refresh the information in a
        /// database.
        /// <code>
        /// db.Refresh();
        /// </code>
        /// </example>
        /// <seealso cref="NamedDeviceDatabase(string)"/>
        /// <seealso cref="RegisterNamedDevice(string, string, bool)"/>
        /// <seealso cref="UnregisterNamedDevice(string)"/>
        [SecurityCritical]
        public void Refresh()
        {
            // The list is cleared before loading, so if loading throws, the database is left empty
            // with ReadOnlyCount at 0.
            this.namedDevices.Clear();
            // The count is reset so that it matches the reloaded list.
            this.ReadOnlyCount = 0;

            if (serverInstance != null)
                serverInstance.GetNamedDevices(this);
            else
                serverManagement.GetNamedDevices(this);
        }

        /// <summary>
        /// Search the database for a device and return it as a NamedDevice structure.
        /// </summary>
        /// <param name="deviceId">The identification of a device to look for.  
        /// The format of deviceId must be xx-xx-xx-xx-xx-xx.</param>
        /// <returns>A NamedDevice structure containing the attributes of the specified device.</returns>
        /// <exception cref="ObnevioRepositoryException">No such device registered.</exception>
        /// <exception cref="ArgumentException">deviceId is null, or deviceId does not have the format xx-xx-xx-xx-xx-xx.</exception>
        [SecurityCritical]
        public NamedDevice GetNamedDevice(string deviceId)
        {
            // A null id throws ArgumentNullException from the regex. The id is passed on
            // unformatted, and the server is asked directly instead of the cache.
            if (!NamedDevice.IsValidId(deviceId))
                throw new ArgumentException("Device ID is invalid.", "deviceId");

            if (serverInstance != null)
                return serverInstance.GetNamedDevice(deviceId);
            else
                return serverManagement.GetNamedDevice(deviceId);
        }

        [SecurityCritical]
        private void ConnectScope()
        {
            // A connected scope is reused, and a null or dropped one is rebuilt.
            if (scope != null && scope.IsConnected)
                return;

            // Get the server name.
            string serverName = null;
            if (serverInstance != null)
                serverName = serverInstance.Name;
            else
                serverName = serverManagement.Name;

            // Create a ManagementScope object and connection options.
            scope = ProtocolUtil.ConnectToWmiScope(serverName);
        }

        /// <summary>
        /// This keeps ReadOnlyCount in step with each device put into the list.
        /// </summary>
        internal void Add(NamedDevice device)
        {
            this.namedDevices.Add(device);
            if (device.ReadOnly)
                ReadOnlyCount++;
        }

        /// <summary>
        /// This is a linear search that returns the first match's index. When nothing matches it
        /// returns -1 and leaves readOnly as passed in.
        /// </summary>
        private int FindDevice(string deviceId, ref bool readOnly)
        {
            int index = -1;
            for (int i = 0; i < namedDevices.Count; i++)
            {
                NamedDevice d = namedDevices[i];

                // Ignore case, since FormatDeviceId makes all letters lower case anyway.
                if (string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    readOnly = namedDevices[i].ReadOnly;
                    break;
                }
            }
            return index;
        }
    }
}
