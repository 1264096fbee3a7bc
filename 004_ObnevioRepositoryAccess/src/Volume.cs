using System;
using System.Net;
using System.Xml;
using System.Security.Principal;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provides support for volume related service.
    /// </summary>
    public static class Volume
    {
        /// <summary>
        /// Creates a volume with the specified information and the session context.
        /// </summary>
        /// <param name="info">The information of the new volume to be created.</param>
        /// <param name="session">The session context.</param>
        /// <returns>A newly created volume.</returns>
        public static VolumeInfo Create(VolumeInfo info, Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // A copy of the caller's info is saved, so the returned object, not the argument,
            // receives the server-assigned id.
            VolumeInfo vol = new VolumeInfo(info);
            // The session must be attached before Save, which needs it to reach the server.
            vol.mySession = session;
            vol.Save();

            // The result is a different instance from info, and info itself is not updated.
            return vol;
        }

        /// <summary>
        /// Updates the volume with the specified volume ID and information.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="info">The updated volume information.</param>
        /// <param name="session">The session context.</param>
        public static void Update(int volumeId, VolumeInfo info, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // Sent as a non-create, synchronous save, so Overwrite is T and the returned operation
            // is always null and discarded.
            SaveToServer(info, GetUri(volumeId), false, false, session);
        }

        /// <summary>
        /// Updates the volume with the specified volume name and information.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="info">The updated volume information.</param>
        /// <param name="session">The session context.</param>
        public static void Update(string volumeName, VolumeInfo info, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // The name becomes a path component of the URL, while ids go in the query string.
            SaveToServer(info, GetUri(volumeName), false, false, session);
        }

        /// <summary>
        /// Deletes a volume with the specified volume ID and session context.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="session">The session context.</param>
        public static void Delete(int volumeId, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            // With no options the DeleteFiles header is sent as F, so the volume's files are kept.
            DeleteFromServer(GetUri(volumeId), VolumeDeleteOptions.None, session);
        }

        /// <summary>
        /// Deletes a volume with the specified volume name and session context.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="session">The session context.</param>
        public static void Delete(string volumeName, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (session == null)
                throw new ArgumentNullException("session");

            // With no options the DeleteFiles header is sent as F, so the volume's files are kept.
            DeleteFromServer(GetUri(volumeName), VolumeDeleteOptions.None, session);
        }

        /// <summary>
        /// Deletes a volume with the specified volume ID and session context.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="options">A bitwise combination of <see cref="VolumeDeleteOptions"/> values that specifies the delete options.</param>
        /// <param name="session">The session context.</param>
        public static void Delete(int volumeId, VolumeDeleteOptions options, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(volumeId), options, session);
        }

        /// <summary>
        /// Deletes a volume with the specified volume name and session context.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="options">A bitwise combination of <see cref="VolumeDeleteOptions"/> values that specifies the delete options.</param>
        /// <param name="session">The session context.</param>
        public static void Delete(string volumeName, VolumeDeleteOptions options, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(volumeName), options, session);
        }

        /// <summary>
        /// Gets the volume information with the specified volume ID and session context.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The information of the specified volume.</returns>
        public static VolumeInfo GetInfo(int volumeId, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            // The object is constructed with only the id and then filled by Refresh, so any server
            // failure surfaces from Refresh.
            VolumeInfo vol = new VolumeInfo(volumeId, session);
            vol.Refresh(false);

            return vol;
        }

        /// <summary>
        /// Gets the volume information with the specified volume name and session context.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The information of the specified volume.</returns>
        public static VolumeInfo GetInfo(string volumeName, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (session == null)
                throw new ArgumentNullException("session");

            // Same as the id overload, but the volume is addressed by name in the URL path.
            VolumeInfo vol = new VolumeInfo(volumeName, session);
            vol.Refresh(false);

            return vol;
        }

        /// <summary>
        /// Gets the security information about the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The security information about the specified volume.</returns>
        public static VolumeSecurity GetAccessControl(int volumeId, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity volSec = new VolumeSecurity();
            // Reads the Common rights section for a specific volume, while the default-ACL call
            // reads the Access section.
            ObnevioObjectSecurity.GetSecurityFromServer(volSec, GetUri(volumeId), LFRightsSections.Common, session);

            return volSec;
        }

        /// <summary>
        /// Gets the security information about the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The security information about the specified volume.</returns>
        public static VolumeSecurity GetAccessControl(string volumeName, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity volSec = new VolumeSecurity();
            ObnevioObjectSecurity.GetSecurityFromServer(volSec, GetUri(volumeName), LFRightsSections.Common, session);

            return volSec;
        }

        /// <summary>
        /// Gets the default access control list for new volume.
        /// </summary>
        /// <param name="session">The session context.</param>
        /// <returns> The default access control list for new volume.</returns>
        public static VolumeSecurity GetDefaultAccessControl(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity volSec = new VolumeSecurity();
            // Id 0 addresses the default entry used for new volumes. See GetUri(int).
            ObnevioObjectSecurity.GetSecurityFromServer(volSec, GetUri(0), LFRightsSections.Access, session);

            return volSec;
        }

        /// <summary>
        /// Sets the default access control list for new volume with the specified security information.
        /// </summary>
        /// <param name="volSecurity">The security information about the volume.</param>
        /// <param name="session">The session context.</param>
        public static void SetDefaultAccessControl(VolumeSecurity volSecurity, Session session)
        {
            if (volSecurity == null)
                throw new ArgumentNullException("volSecurity");
            if (session == null)
                throw new ArgumentNullException("session");

            // Writing to id 0 changes the template ACL for volumes created later, not any existing
            // volume.
            ObnevioObjectSecurity.SaveSecurityToServer(volSecurity, GetUri(0), session);
        }

        /// <summary>
        /// Gets the effective security rights for the active session account to the default volume.
        /// </summary>
        /// <param name="session">The session context.</param>
        /// <returns>The effective security rights for the default volume.</returns>
        public static VolumeRights GetDefaultEffectiveRights(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity security = new VolumeSecurity();
            // Returns rights for the account of the session itself, not for a named trustee.
            ObnevioObjectSecurity.GetSecurityFromServer(security, GetUri(0), LFRightsSections.CurrentUserRights, session);
            return security.EffectiveRights;
        }

        /// <summary>
        /// Gets the display rights for the specified trustee's security rights to the default volume.
        /// </summary>
        /// <param name="lfAcct">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The permissions for the specified trustee to the default volume.</returns>
        public static VolumeRights GetDefaultAclDisplayRights(AccountReference lfAcct, Session session)
        {
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity security = new VolumeSecurity();

            // The true flag requests display rights, while GetEffectiveRights passes false for
            // effective rights. Apart from that flag the two calls are identical.
            return (VolumeRights)ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetUri(0), lfAcct, true, session);
        }

        /// <summary>
        /// Gets the display rights for the specified trustee's security rights to the default volume.
        /// </summary>
        /// <param name="ident">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The permissions for the specified trustee to the default volume.</returns>
        public static VolumeRights GetDefaultAclDisplayRights(IdentityReference ident, Session session)
        {
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");

            // The identity is translated to a SID first, so an account name that cannot be mapped
            // throws before any request is sent.
            SecurityIdentifier sidIdent = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetDefaultAclDisplayRights(new AccountReference(sidIdent, session), session);
        }

        /// <summary>
        /// Sets the security information of the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="volumeSecurity">The security information about the volume.</param>
        /// <param name="session">The session context.</param>
        public static void SetAccessControl(int volumeId, VolumeSecurity volumeSecurity, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (volumeSecurity == null)
                throw new ArgumentNullException("volumeSecurity");
            if (session == null)
                throw new ArgumentNullException("session");

            ObnevioObjectSecurity.SaveSecurityToServer(volumeSecurity, GetUri(volumeId), session);
        }

        /// <summary>
        /// Sets the security information of the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="volumeSecurity">The security information about the volume.</param>
        /// <param name="session">The session context.</param>
        public static void SetAccessControl(string volumeName, VolumeSecurity volumeSecurity, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (volumeSecurity == null)
                throw new ArgumentNullException("volumeSecurity");
            if (session == null)
                throw new ArgumentNullException("session");

            ObnevioObjectSecurity.SaveSecurityToServer(volumeSecurity, GetUri(volumeName), session);
        }

        /// <summary>
        /// Gets the effective security rights for the active session account to the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The effective security rights for the specified volume.</returns>
        public static VolumeRights GetEffectiveRights(int volumeId, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity security = new VolumeSecurity();
            ObnevioObjectSecurity.GetSecurityFromServer(security, GetUri(volumeId), LFRightsSections.CurrentUserRights, session);
            return security.EffectiveRights;
        }

        /// <summary>
        /// Gets the effective security rights for the active session account to the volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The effective security rights for the specified volume.</returns>
        public static VolumeRights GetEffectiveRights(string volumeName, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity security = new VolumeSecurity();
            ObnevioObjectSecurity.GetSecurityFromServer(security, GetUri(volumeName), LFRightsSections.CurrentUserRights, session);
            return security.EffectiveRights;
        }

        /// <summary>
        /// Gets the effective security rights for the specified trustee's security rights to the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="lfAcct">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The permissions for the specified trustee to the specified volume.</returns>
        public static VolumeRights GetEffectiveRights(int volumeId, AccountReference lfAcct, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity security = new VolumeSecurity();
            // The false flag asks for effective rights, where the display-rights methods pass
            // true.
            return (VolumeRights)ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetUri(volumeId), lfAcct, false, session);
        }

        /// <summary>
        /// Gets the effective security rights for the specified trustee's security rights to the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="ident">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The permissions for the specified trustee to the specified volume.</returns>
        public static VolumeRights GetEffectiveRights(int volumeId, IdentityReference ident, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");

            // Translation to a SID happens on the client, so any NTAccount must be resolvable on
            // this machine.
            SecurityIdentifier sidIdent = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetEffectiveRights(volumeId, new AccountReference(sidIdent, session), session);
        }

        /// <summary>
        /// Gets the effective security rights for the specified trustee's security rights to the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="lfAcct">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The permissions for the specified trustee to the specified volume.</returns>
        public static VolumeRights GetEffectiveRights(string volumeName, AccountReference lfAcct, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity security = new VolumeSecurity();
            return (VolumeRights)ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetUri(volumeName), lfAcct, false, session);
        }

        /// <summary>
        /// Gets the effective security rights for the specified trustee's security rights to the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="ident">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The permissions for the specified trustee to the specified volume.</returns>
        public static VolumeRights GetEffectiveRights(string volumeName, IdentityReference ident, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");

            SecurityIdentifier sidIdent = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetEffectiveRights(volumeName, new AccountReference(sidIdent, session), session);
        }

        /// <summary>
        /// Gets the display rights for the specified trustee's security rights to the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="lfAcct">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The display rights for the specified trustee to the specified volume.</returns>
        public static VolumeRights GetAclDisplayRights(int volumeId, AccountReference lfAcct, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity security = new VolumeSecurity();

            return (VolumeRights)ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetUri(volumeId), lfAcct, true, session);
        }

        /// <summary>
        /// Gets the display rights for the specified trustee's security rights to the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="ident">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The display rights for the specified trustee to the specified volume.</returns>
        public static VolumeRights GetAclDisplayRights(int volumeId, IdentityReference ident, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");

            SecurityIdentifier sidIdent = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetAclDisplayRights(volumeId, new AccountReference(sidIdent, session), session);
        }

        /// <summary>
        /// Gets the display rights for the specified trustee's security rights to the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="lfAcct">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The display rights for the specified trustee to the specified volume.</returns>
        public static VolumeRights GetAclDisplayRights(string volumeName, AccountReference lfAcct, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");

            VolumeSecurity security = new VolumeSecurity();

            return (VolumeRights)ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetUri(volumeName), lfAcct, true, session);
        }

        /// <summary>
        /// Gets the display rights for the specified trustee's security rights to the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="ident">The trustee.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The display rights for the specified trustee to the specified volume.</returns>
        public static VolumeRights GetAclDisplayRights(string volumeName, IdentityReference ident, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");

            SecurityIdentifier sidIdent = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetAclDisplayRights(volumeName, new AccountReference(sidIdent, session), session);
        }

        /// <summary>
        /// Gets the statistics about the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The statistics about the specified volume.</returns>
        public static VolumeStatistics GetVolumeStatistics(int volumeId, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl uri = GetUri(volumeId);
            // l=2 is always added to statistics requests. Its meaning is fixed by the server.
            uri.InsertQuery("l", 2);

            VolumeStatistics volStats = new VolumeStatistics(session);
            GetFromServer(volStats, uri, session);
            return volStats;
        }

        /// <summary>
        /// Gets the statistics about the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="flags">The flags that controlls the details of volume statistics.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The statistics about the specified volume.</returns>
        public static VolumeStatistics GetVolumeStatistics(int volumeId, VolumeStatistics.Flags flags, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl uri = GetUri(volumeId);
            uri.InsertQuery("l", 2);

            // A None flags value leaves the query out, so the request matches the overload without
            // flags.
            if (flags != VolumeStatistics.Flags.None)
                uri.InsertQuery("flags", (int)flags);

            VolumeStatistics volStats = new VolumeStatistics(session);
            GetFromServer(volStats, uri, session);
            return volStats;
        }

        /// <summary>
        /// Gets the statistics about the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The statistics about the specified volume.</returns>
        public static VolumeStatistics GetVolumeStatistics(string volumeName, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl uri = GetUri(volumeName);
            uri.InsertQuery("l", 2);

            VolumeStatistics volStats = new VolumeStatistics(session);
            GetFromServer(volStats, uri, session);
            return volStats;
        }

        /// <summary>
        /// Gets the statistics about the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="flags">The flags that controlls the details of volume statistics.</param>
        /// <param name="session">The session context.</param>
        /// <returns>The statistics about the specified volume.</returns>
        public static VolumeStatistics GetVolumeStatistics(string volumeName, VolumeStatistics.Flags flags, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl uri = GetUri(volumeName);
            uri.InsertQuery("l", 2);

            if (flags != VolumeStatistics.Flags.None)
                uri.InsertQuery("flags", (int)flags);

            VolumeStatistics volStats = new VolumeStatistics(session);
            GetFromServer(volStats, uri, session);
            return volStats;
        }

        /// <summary>
        /// Creates export task for the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="settings">The export settings.</param>
        /// <param name="session">The session context.</param>
        /// <returns>A volume export task.</returns>
        public static LongOperation Export(int volumeId, VolumeExportSettings settings, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (settings == null)
                throw new ArgumentNullException("settings");
            if (session == null)
                throw new ArgumentNullException("session");

            // Export only starts the work; the returned LongOperation tracks it, and the request
            // has already been accepted by then.
            return new LongOperation(SendExportRequest(settings, GetUri(volumeId), session), session);
        }

        /// <summary>
        /// Creates export task for the specified volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="settings">The export settings.</param>
        /// <param name="session">The session context.</param>
        /// <returns>A volume export task.</returns>
        public static LongOperation Export(string volumeName, VolumeExportSettings settings, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (settings == null)
                throw new ArgumentNullException("settings");
            if (session == null)
                throw new ArgumentNullException("session");

            return new LongOperation(SendExportRequest(settings, GetUri(volumeName), session), session);
        }

        /// <summary>
        /// Creates attach task for the specified volume.
        /// </summary>
        /// <param name="newVolumeName">The volume name.</param>
        /// <param name="settings">The attach settings.</param>
        /// <param name="session">The session context.</param>
        /// <returns>A volume attach task.</returns>
        public static LongOperation Attach(string newVolumeName, VolumeAttachSettings settings, Session session)
        {
            if (String.IsNullOrEmpty(newVolumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "newVolumeName");
            if (settings == null)
                throw new ArgumentNullException("settings");
            if (session == null)
                throw new ArgumentNullException("session");

            // The new volume is addressed by name even though it does not exist yet.
            return new LongOperation(SendAttachRequest(settings, GetUri(newVolumeName), session), session);
        }

        /// <summary>
        /// Rolles over the current writable volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="session">The session context.</param>
        public static void Rollover(int volumeId, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            // Rollover succeeds only on 200; any other status becomes an exception from the
            // helper.
            SendRolloverRequest(GetUri(volumeId), session);
        }

        /// <summary>
        /// Rolles over the current writable volume.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="session">The session context.</param>
        public static void Rollover(string volumeName, Session session)
        {
            if (String.IsNullOrEmpty(volumeName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "volumeName");
            if (session == null)
                throw new ArgumentNullException("session");

            SendRolloverRequest(GetUri(volumeName), session);
        }

        /// <summary>
        /// Enumerates all the logical volumes in the repository.
        /// </summary>
        /// <param name="session">The session context.</param>
        /// <returns>An enumerator of <see cref="VolumeInfo"/> objects.</returns>
        public static VolumeInfoReader EnumAll(Session session)
        {
            // Lists all volumes of every type filter default with no extra properties.
            return EnumAll(VolumeReaderOptions.None, session);
        }

        /// <summary>
        /// Enumerates all the logical volumes in the repository.
        /// </summary>
        /// <param name="options">Additional options that controls the return volumes.</param>
        /// <param name="session">The session context.</param>
        /// <returns>An enumerator of <see cref="VolumeInfo"/> objects.</returns>
        public static VolumeInfoReader EnumAll(VolumeReaderOptions options, Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            return Volume.EnumAll(options, VolumeReaderProperties.None, session);
        }

        /// <summary>
        /// Enumerates all the logical volumes in the repository.
        /// </summary>
        /// <param name="options">Additional options that controls the return volumes.</param>
        /// <param name="properties">Additional properties that controls the return volumes.</param>
        /// <param name="session">The session context.</param>
        /// <returns>An enumerator of <see cref="VolumeInfo"/> objects.</returns>
        public static VolumeInfoReader EnumAll(VolumeReaderOptions options, VolumeReaderProperties properties, Session session)
        {
            // This overload builds its URL without the session check the shorter overloads make,
            // so a null session reaches the reader as it is.
            HttpUrl uri = new HttpUrl("/+LF/vol");
            uri.InsertQuery("type", (int)options);
            if (properties != VolumeReaderProperties.None)
                uri.InsertQuery("propertymask", (int)properties | 1);

            return new VolumeInfoReader(uri, session);
        }

        /// <summary>
        /// Enumerates physical volumes in this logical volume.
        /// </summary>
        /// <param name="logicalVolumeId">The logical volume ID.</param>
        /// <param name="session">The session context.</param>
        /// <returns>An enumerator of <see cref="VolumeInfo"/> objects.</returns>
        public static VolumeInfoReader EnumPhysicalVolumes(int logicalVolumeId, Session session)
        {
            if (logicalVolumeId < 1)
                throw new ArgumentOutOfRangeException("logicalVolumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            // Physical volumes are selected by a sourceid query on the volume root, not by a path
            // under the logical volume.
            return new VolumeInfoReader(GetUriSourceId(logicalVolumeId), session);
        }

        /// <summary>
        /// Determines if the volume at the specified path can be attached given the specified volume 
        /// encryption password.
        /// </summary>
        /// <param name="volumePath">The volume path.</param>
        /// <param name="password">The volume encryption password</param>
        /// <param name="session">The session context.</param>
        /// <returns><see langword="true"/> if the volume can be attached, <see langword="false"/> otherwise.</returns>
        public static bool ValidateExportedVolumePassword(string volumePath, string password, Session session)
        {
            if (String.IsNullOrEmpty(volumePath))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_VOLUME_EXPORT_PATH, "volumePath");
            if (session == null)
                throw new ArgumentNullException("session");

            try
            {
                // Both validation methods post to this query endpoint with no explicit method set,
                // relying on the request default.
                HttpUrl uri = new HttpUrl("/+LF/volxmlquery");
                using (HttpRequest request = session.CreateRequest(uri))
                {
                    request.ContentType = "application/xml; charset=\"utf-8\"";
                    XmlWriter xw = XmlWriter.Create(request.GetRequestStream());
                    xw.WriteStartElement("LF", "volume", "http://obnevio.com/namespaces/cr/");
                    xw.WriteElementString("attachpath", "http://obnevio.com/namespaces/cr/", volumePath);
                    // A null password is sent as an empty element. The server therefore always
                    // receives a passwd element, and null and "" behave the same.
                    xw.WriteElementString("passwd", "http://obnevio.com/namespaces/cr/", password == null ? "" : password);
                    xw.WriteEndElement();
                    xw.Close();

                    using (HttpResponse response = session.SendRequest(request))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(response);

                        // We don't have to parse response body.
                        return true;
                    }
                }
            }
            catch (ObnevioRepositoryException ex)
            {
                // These two server codes turn into a false result. Every other repository error is
                // rethrown, so callers must still expect exceptions.
                if (ex.ErrorCode == ObnevioResource.LFCR_E_VOLUME_ENCRYPTED || ex.ErrorCode == ObnevioResource.LFCR_E_FILE_ENCRYPTED)
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Determines if the volume at the specified path is encrypted and can be attached.
        /// </summary>
        /// <param name="volumePath">The volume path.</param>
        /// <param name="isEncrypted">When this method returns, contains <see langword="true"/> if the volume is encrypted;
        /// <see langword="false"/> otherwise. This parameter is passed uninitialized.</param>
        /// <param name="session">The session context.</param>
        /// <returns><see langword="true"/> if the volume can be attached, <see langword="false"/> otherwise.</returns>
        public static bool ValidateExportedVolumePath(string volumePath, out bool isEncrypted, Session session)
        {
            if (String.IsNullOrEmpty(volumePath))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_VOLUME_EXPORT_PATH, "volumePath");
            if (session == null)
                throw new ArgumentNullException("session");

            try
            {
                HttpUrl uri = new HttpUrl("/+LF/volxmlquery");
                using (HttpRequest request = session.CreateRequest(uri))
                {
                    request.ContentType = "application/xml; charset=\"utf-8\"";
                    XmlWriter xw = XmlWriter.Create(request.GetRequestStream());
                    xw.WriteStartElement("LF", "volume", "http://obnevio.com/namespaces/cr/");
                    xw.WriteElementString("attachpath", "http://obnevio.com/namespaces/cr/", volumePath);
                    // The path check always sends an empty password. The error codes handled below
                    // are then read as a sign of encryption.
                    xw.WriteElementString("passwd", "http://obnevio.com/namespaces/cr/", "");
                    xw.WriteEndElement();
                    xw.Close();

                    using (HttpResponse response = session.SendRequest(request))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(response);

                        // We don't have to parse response body.
                        isEncrypted = false;
                        // A plain OK for an empty password means the volume is attachable and not
                        // encrypted. The response body is never read.
                        return true;
                    }
                }
            }
            catch (ObnevioRepositoryException ex)
            {
                // Either of these two server codes means the path was accepted as a volume but
                // could not be opened with an empty password. It is reported as attachable and
                // encrypted, not as a failure.
                if (ex.ErrorCode == ObnevioResource.LFCR_E_VOLUME_ENCRYPTED || ex.ErrorCode == ObnevioResource.LFCR_E_FILE_ENCRYPTED)
                {
                    // isEncrypted is an out parameter, so every return path assigns it before
                    // leaving, including the catch branches.
                    isEncrypted = true;
                    return true;
                }
                else if (ex.ErrorCode == ErrorCodes.VolumeNotFound)
                {   // The volume is not a valid volume.
                    isEncrypted = false;
                    return false;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Indexes the specified volume.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="indexOpt">The index option.</param>
        /// <param name="session">The session context.</param>
        public static void Index(int volumeId, IndexOption indexOpt, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");
            // None is rejected because the request can only say "index all" or not. Any other
            // non-None value than IndexAll sends indexall=0.
            if (indexOpt == IndexOption.None)
                throw new ArgumentException("indexOpt");

            // Indexing uses its own endpoint with the id as a query, not the volume URL built by
            // GetUri.
            HttpUrl uriPath = new HttpUrl("/+LF/index");
            uriPath.AddPathComponent("vol");
            uriPath.InsertQuery("id", volumeId);
            // Only IndexAll sends 1. Reindex and any other value send 0.
            uriPath.InsertQuery("indexall", indexOpt == IndexOption.IndexAll ? "1" : "0");

            SendIndexRequest(uriPath, session);
        }

        /// <summary>
        /// Relocks the volume of the specified volume ID.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="session">The session context.</param>
        public static void Relock(int volumeId, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            if (session == null)
                throw new ArgumentNullException("session");

            RelockVolume(GetUri(volumeId), session);
        }

        /// <summary>
        /// Unlocks the volume of the specified volume ID using the given password.
        /// </summary>
        /// <param name="volumeId">The volume ID.</param>
        /// <param name="password">The admin password.</param>
        /// <param name="session">The session context.</param>
        public static void Unlock(int volumeId, string password, Session session)
        {
            if (volumeId < 1)
                throw new ArgumentOutOfRangeException("volumeId");
            // Null is rejected, but an empty password is allowed and sent as an empty attribute.
            if (password == null)
                throw new ArgumentNullException("password");
            if (session == null)
                throw new ArgumentNullException("session");

            UnlockVolume(GetUri(volumeId), password, session);
        }
        
        #region Class Name Common Code
        internal static void GetFromServer(VolumeInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            using (HttpResponse response = session.SendRequest(request))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw ProtocolUtil.DecodeError(response);
                }

                XmlReader xr = XmlUtil.GetStdReader(response.GetResponseStream());
                // Parsing skips ahead to the first volume element in the repository namespace. A
                // response without one is treated as malformed rather than yielding an empty
                // object.
                if (!xr.ReadToFollowing("volume", "http://obnevio.com/namespaces/cr/"))
                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                info.FromXml(xr);
                // The reader is closed only on success. If FromXml throws, disposal of the
                // response is left to the using block.
                xr.Close();
            }
        }

        internal static void GetFromServer(VolumeStatistics stats, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            using (HttpResponse response = session.SendRequest(request))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw ProtocolUtil.DecodeError(response);
                }

                // Unlike the VolumeInfo overload, no element is located first; FromXml receives
                // the reader at the start of the document.
                XmlReader xr = XmlUtil.GetStdReader(response.GetResponseStream());
                stats.FromXml(xr);
                xr.Close();
            }
        }

        internal static LongOperation SaveToServer(VolumeInfo info, HttpUrl uri, bool create, bool asyn, Session session)
        {
            // Validation runs before any request is created, so an invalid VolumeInfo never
            // reaches the server.
            if (!info.IsValid(create))
                throw new ConstraintViolationException();

            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = WebRequestMethods.Http.Put;
                request.ContentType = "application/xml; charset=\"utf-8\"";

                // Overwrite F asks the server to refuse an existing volume on create. Overwrite T
                // allows the update to replace it.
                request.Headers.Add("Overwrite", create ? "F" : "T");
                if (asyn)
                    request.Headers.Add("X-LF-LongOperation", "T");

                XmlWriter xw = XmlWriter.Create(request.GetRequestStream());
                info.ToXml(xw, create);
                xw.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    // On create, 201 is the success code and the new id is taken from the X-LF-ID
                    // header. If the header is absent, info.Id stays unchanged without any error.
                    if (create && response.StatusCode == HttpStatusCode.Created)
                    {
                        string idStr = response.GetResponseHeader("X-LF-ID");
                        if (idStr != null)
                        {
                            // The id is parsed with the invariant culture so that the client's
                            // locale cannot change how the header digits are read. A non-numeric
                            // header throws FormatException here.
                            info.Id = int.Parse(idStr, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    else if (response.StatusCode != HttpStatusCode.NoContent &&
                             response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    // An operation object is returned only when async was requested and the server
                    // supplied an operation id. Every other path returns null, and callers such as
                    // Update ignore the result.
                    if (asyn)
                    {
                        string operationIdStr = response.GetResponseHeader("X-LF-OperationID");
                        if (operationIdStr != null)
                        {
                            return new LongOperation(new Guid(operationIdStr), session);
                        }
                    }
                }
            }
            // Reached on every synchronous save and on async saves whose response lacked an
            // operation id.
            return null;
        }

        internal static void DeleteFromServer(HttpUrl uri, VolumeDeleteOptions options, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "DELETE";
                // The header is always sent, as T or F, so the server never has to assume a
                // default for file deletion. Only the DeleteFiles bit of the options is examined.
                request.Headers.Add("X-LF-DeleteFiles", (options & VolumeDeleteOptions.DeleteFiles) != 0 ? "T" : "F");

                using (HttpResponse response = session.SendRequest(request))
                {
                    // Both 200 and 204 count as a successful delete. Any other status is decoded
                    // into an exception.
                    if (response.StatusCode != HttpStatusCode.OK &&
                             response.StatusCode != HttpStatusCode.NoContent)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }
        }

        internal static Guid SendExportRequest(VolumeExportSettings settings, HttpUrl uri, Session session)
        {
            // Only null is rejected here. An empty export path is passed on to the server.
            if (settings.Path == null)
                throw new ArgumentException(Properties.Resources.EIC_INVALID_VOLUME_EXPORT_PATH, "settings");

            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "XVOLEXPORT";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xw = XmlWriter.Create(request.GetRequestStream());
                xw.WriteStartElement("LF", "exportvol", "http://obnevio.com/namespaces/cr/");
                // Declares the DAV: namespace under prefix D on the root element. No element
                // written here uses it.
                xw.WriteAttributeString("xmlns", "D", null, "DAV:");
                xw.WriteElementString("exportpath", "http://obnevio.com/namespaces/cr/", settings.Path);
                xw.WriteElementString("copyfiles", "http://obnevio.com/namespaces/cr/", settings.CopyFiles ? "T" : "F");
                xw.WriteElementString("includelinks", "http://obnevio.com/namespaces/cr/", settings.IncludeShortcuts ? "T" : "F");
                xw.WriteElementString("compressfiles", "http://obnevio.com/namespaces/cr/", settings.CompressFiles ? "T" : "F");
                xw.WriteElementString("encryptfiles", "http://obnevio.com/namespaces/cr/", settings.EncryptFiles ? "T" : "F");
                // The password element is written only when encryption is on and a password is
                // set. A password given without EncryptFiles is never sent.
                if (settings.EncryptFiles && settings.Password != null)
                {
                    xw.WriteElementString("passwd", "http://obnevio.com/namespaces/cr/", settings.Password);
                }

                xw.WriteElementString("exportversion", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString((int)settings.VolumeFormatVersion));
                xw.WriteEndElement();
                xw.Close();
                using (HttpResponse response = session.SendRequest(request))
                {
                    // Export is asynchronous, so only 202 Accepted is success. Even 200 is treated
                    // as an error.
                    if (response.StatusCode != HttpStatusCode.Accepted)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    // An accepted response with an empty body carries no operation id and is
                    // rejected. A missing length (-1) still goes on to parsing.
                    if (response.ContentLength == 0)
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    XmlReader xr = XmlUtil.GetStdReader(response.GetResponseStream());
                    LongOperationInfo opInfo = new LongOperationInfo(xr);
                    // CheckStatus runs before the id is returned, so a long operation that the
                    // server already marked as failed surfaces here rather than later.
                    opInfo.CheckStatus();
                    return opInfo.Id;
                }
            }
        }

        internal static Guid SendAttachRequest(VolumeAttachSettings settings, HttpUrl uri, Session session)
        {
            // Only null is rejected. An empty ExternalPath is sent as it is.
            if (settings.ExternalPath == null)
                throw new ArgumentException(Properties.Resources.EIC_INVALID_VOLUME_EXPORT_PATH, "settings");

            // A fixed path is required as soon as any one of image, text or e-document content is
            // marked fixed.
            if (settings.IsImageFixed || settings.IsTextFixed || settings.IsEDocFixed)
            {
                if (String.IsNullOrEmpty(settings.FixedPath))
                    throw new ArgumentException(Properties.Resources.EIC_VOLUME_NO_PATH, "settings");
            }

            // Removable storage is required unless all three content kinds are fixed, so both
            // paths may be required at once. For example, fixed images with removable text needs
            // both FixedPath and RemovablePath.
            if (!settings.IsImageFixed || !settings.IsTextFixed || !settings.IsEDocFixed)
            {
                if (String.IsNullOrEmpty(settings.RemovablePath))
                    throw new ArgumentException(Properties.Resources.EIC_VOLUME_NO_PATH, "settings");
            }

            // Unknown conflict strategies fall back to S, the same code as Skip.
            string duas;
            switch (settings.OnDocumentConflict)
            {
                case DocumentConflictStrategy.Fail:
                    duas = "F";
                    break;
                case DocumentConflictStrategy.Overwrite:
                    duas = "O";
                    break;
                case DocumentConflictStrategy.MakeUnique:
                    duas = "U";
                    break;
                case DocumentConflictStrategy.Skip:
                    duas = "S";
                    break;
                default:
                    duas = "S";
                    break;
            }


            // Unknown folder strategies fall back to U, the same code as MakeUnique.
            string fuas;
            switch (settings.OnFolderConflict)
            {
                case FolderConflictStrategy.Merge:
                    fuas = "M";
                    break;
                case FolderConflictStrategy.MakeUnique:
                    fuas = "U";
                    break;
                default:
                    fuas = "U";
                    break;
            }

            // Unknown index options fall back to 0, the same code as None. Note that Reindex and
            // IndexAll map to 1 and 2 here, while Index sends a separate 0/1 flag.
            string ios;
            switch (settings.IndexOption)
            {
                case IndexOption.None:
                    ios = "0";
                    break;
                case IndexOption.Reindex:
                    ios = "1";
                    break;
                case IndexOption.IndexAll:
                    ios = "2";
                    break;
                default:
                    ios = "0";
                    break;
            }

            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "XVOLATTACH";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xw = XmlWriter.Create(request.GetRequestStream());
                xw.WriteStartElement("LF", "volume", "http://obnevio.com/namespaces/cr/");
                xw.WriteElementString("attachpath", "http://obnevio.com/namespaces/cr/", settings.ExternalPath);

                // ImportPath is converted to protocol form. The other paths are written raw.
                if (settings.ImportPath != null)
                    xw.WriteElementString("importpath", "http://obnevio.com/namespaces/cr/", ProtocolUtil.ToProtocolPath(settings.ImportPath));
                // Fixed and removable paths are omitted when empty, so the server sees only the
                // paths that were supplied.
                if (!String.IsNullOrEmpty(settings.FixedPath))
                    xw.WriteElementString("fpath", "http://obnevio.com/namespaces/cr/", settings.FixedPath);
                if (!String.IsNullOrEmpty(settings.RemovablePath))
                    xw.WriteElementString("rpath", "http://obnevio.com/namespaces/cr/", settings.RemovablePath);
                xw.WriteElementString("matchpsetname", "http://obnevio.com/namespaces/cr/", settings.TemplateNamesMustMatch ? "T" : "F");
                xw.WriteElementString("includeallmetadata", "http://obnevio.com/namespaces/cr/", settings.IncludeAllMetaData ? "T" : "F");
                // Flags are built from the individual settings, starting from None, so any flag
                // not set below is sent as cleared.
                VolumeFlags volFlags = VolumeFlags.None;
                if (settings.IsImageFixed) volFlags |= VolumeFlags.ImageFixed;
                if (settings.IsTextFixed) volFlags |= VolumeFlags.TextFixed;
                if (settings.IsEDocFixed) volFlags |= VolumeFlags.EDocFixed;
                if (settings.IsReadOnly) volFlags |= VolumeFlags.ReadOnly;
                if (settings.IsWriteOnce) volFlags |= VolumeFlags.WriteOnce;

                xw.WriteElementString("volflags", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString((int)volFlags));
                // XmlConvert writes the number in invariant form, independent of the client
                // culture.
                xw.WriteElementString("maxsize", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(settings.MaximumSize));
                // A null password is sent as an empty element, so passwd is always present.
                xw.WriteElementString("passwd", "http://obnevio.com/namespaces/cr/", settings.Password == null ? "" : settings.Password);
                xw.WriteElementString("ondocconflict", "http://obnevio.com/namespaces/cr/", duas);
                xw.WriteElementString("onfoldconflict", "http://obnevio.com/namespaces/cr/", fuas);

                xw.WriteElementString("indexoptions", "http://obnevio.com/namespaces/cr/", ios);

                // A collection with no entries omits its map element entirely rather than sending
                // it empty. TemplateMappings and FieldMappings are dereferenced without a null
                // check.
                TemplateMappingCollection tmappings = settings.TemplateMappings;
                if (tmappings.Count > 0)
                {
                    xw.WriteStartElement("propsetmap", "http://obnevio.com/namespaces/cr/");
                    foreach (TemplateMapping tmapping in tmappings)
                    {
                        xw.WriteStartElement("mapping", "http://obnevio.com/namespaces/cr/");
                        xw.WriteAttributeString("xmlname", "http://obnevio.com/namespaces/cr/", tmapping.ExternalName);
                        xw.WriteAttributeString("realname", "http://obnevio.com/namespaces/cr/", tmapping.NewName);
                        xw.WriteEndElement();
                    }
                    xw.WriteEndElement();
                }

                // Each field mapping carries its template name too, so fields with the same name
                // in different templates can map separately.
                FieldMappingCollection fmappings = settings.FieldMappings;
                if (fmappings.Count > 0)
                {
                    xw.WriteStartElement("propmap", "http://obnevio.com/namespaces/cr/");
                    foreach (FieldMapping fmapping in fmappings)
                    {
                        xw.WriteStartElement("mapping", "http://obnevio.com/namespaces/cr/");
                        xw.WriteAttributeString("xmlpset", "http://obnevio.com/namespaces/cr/", fmapping.ExternalTemplateName);
                        xw.WriteAttributeString("xmlname", "http://obnevio.com/namespaces/cr/", fmapping.ExternalFieldName);
                        xw.WriteAttributeString("realname", "http://obnevio.com/namespaces/cr/", fmapping.NewFieldName);
                        xw.WriteEndElement();
                    }
                    xw.WriteEndElement();
                }

                xw.WriteEndElement();
                xw.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    // Attach, like export, succeeds only with 202 Accepted and must return an
                    // operation id.
                    if (response.StatusCode != HttpStatusCode.Accepted)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    // An empty accepted body is rejected because no operation id could be read
                    // from it.
                    if (response.ContentLength == 0)
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    XmlReader xr = XmlUtil.GetStdReader(response.GetResponseStream());
                    LongOperationInfo opInfo = new LongOperationInfo(xr);
                    opInfo.CheckStatus();
                    return opInfo.Id;
                }
            }
        }

        internal static void SendRolloverRequest(HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "XVOLROLLOVER";

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }
        }

        internal static void SendIndexRequest(HttpUrl uriPath, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uriPath))
            {
                // The index request is a POST with no body; all parameters travel in the query
                // string.
                request.Method = WebRequestMethods.Http.Post;
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static void RelockVolume(HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = WebRequestMethods.Http.Post;
                request.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xw = XmlWriter.Create(request.GetRequestStream());
                xw.WriteStartElement("LF", "volume", "http://obnevio.com/namespaces/cr/");
                // Relock and Unlock share one endpoint and are told apart only by the action
                // attribute.
                xw.WriteAttributeString("action", "Relock");
                xw.WriteEndElement();
                xw.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static void UnlockVolume(HttpUrl uri, string password, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = WebRequestMethods.Http.Post;
                request.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xw = XmlWriter.Create(request.GetRequestStream());
                xw.WriteStartElement("LF", "volume", "http://obnevio.com/namespaces/cr/");
                xw.WriteAttributeString("action", "Unlock");
                // The password goes in an attribute of the body, not in a header or the URL.
                // Unlock rejects null before this, because writing a null attribute value would
                // produce an empty attribute.
                xw.WriteAttributeString("passwd", password);
                xw.WriteEndElement();
                xw.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/vol");
        }

        internal static HttpUrl GetUri(int volumeId)
        {
            HttpUrl uriPath = GetUri();

            // Id 0 maps to the literal "default" rather than a number. The public id-based methods
            // reject anything below 1, so only the default-ACL methods reach this branch by
            // passing 0 directly.
            if (volumeId == 0)
            {
                uriPath.InsertQuery("id", "default");
            }
            else
            {
                uriPath.InsertQuery("id", volumeId);
            }
            return uriPath;
        }

        internal static HttpUrl GetUri(string volumeName)
        {
            HttpUrl uriPath = GetUri();
            // The name is added as a path component, which leaves any escaping to HttpUrl.
            uriPath.AddPathComponent(volumeName);

            return uriPath;
        }

        internal static HttpUrl GetUriSourceId(int logicalVolId)
        {
            HttpUrl uriPath = GetUri();
            // sourceid filters the listing to children of the logical volume rather than
            // addressing one volume.
            uriPath.InsertQuery("sourceid", logicalVolId);

            return uriPath;
        }
        #endregion
    }
}
