using System;
using System.Xml;
using System.Globalization;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>
    /// Provides access to Cutoff Criterions.
    /// </summary>
    public static class CutoffCriterion
    {
        #region public methods

        /// <summary>
        /// Creates a cutoff criterion.
        /// </summary>
        /// <param name="info">
        /// An object describing the object to be created.
        /// </param>
        /// <param name="autoRename">Whether to automatically rename.</param>
        /// <param name="session">
        /// Session to use.
        /// </param>
        /// <returns>A <see cref="CutoffCriterionInfo"/> object describing the new object.</returns>
        /// <exception cref="ArgumentNullException">An argument is <b>null</b>.</exception>
        public static CutoffCriterionInfo Create(CutoffCriterionInfo info,
            bool autoRename,
            Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            if (session == null)
                throw new ArgumentNullException("session");

            // Works on a copy bound to the given session. Unlike Tag.Create, an info that already
            // has a session is not rejected.
            CutoffCriterionInfo savedObject = new CutoffCriterionInfo(info);
            savedObject.mySession = session;

            if (autoRename)
            {
                bool retry = true;
                int tryCount = 0;
                // The loop has no upper bound. It only continues for the duplicate-object error
                // code.
                while (retry)
                {
                    try
                    {
                        // Save is called on the object, not SaveToServer directly, so the HTTP
                        // method chosen depends on Save.
                        savedObject.Save();
                        retry = false;
                    }                    
                    catch (ObnevioRepositoryException e)
                    {
                        // Only the duplicate error leads to a rename. Every other repository error
                        // is rethrown with its original stack trace.
                        if (e.ErrorCode == ErrorCodes.AlreadyExists)
                            savedObject.Name = LFUtil.GetCandidateName(
                                info.Name, ++tryCount, 255);
                        else
                            throw;
                    }
                }
            }
            else
                savedObject.Save();

            return savedObject;
        }

        /// <summary>
        /// Updates the settings of the cutoff criterion object.
        /// </summary>
        /// <param name="cutoffId">ID of the criterion to modify.</param>
        /// <param name="info">
        /// An <see cref="CutoffCriterionInfo"/> object describing the new attributes of the criterion. 
        /// </param>
        /// <param name="session">Your session object.</param>
        public static void Update(int cutoffId, CutoffCriterionInfo info, Session session)
        {
            if (cutoffId < 1)
                throw new ArgumentOutOfRangeException("cutoffId");

            if (info == null)
                throw new ArgumentNullException("info");

            if (session == null)
                throw new ArgumentNullException("session");

            // false selects PUT, which updates the existing criterion.
            SaveToServer(info, GetUri(cutoffId), false, session);
        }

        /// <summary>
        /// Updates the settings of the cutoff criterion object.
        /// </summary>
        /// <param name="cutoffName">Name of the criterion to modify.</param>
        /// <param name="info">
        /// An <see cref="CutoffCriterionInfo"/> object describing the new attributes of the criterion. 
        /// </param>
        /// <param name="session">Your session object.</param>
        public static void Update(string cutoffName, CutoffCriterionInfo info, Session session)
        {
            if (String.IsNullOrEmpty(cutoffName))
                throw new ArgumentException(Obnevio.RepositoryAccess.Properties.Resources.EIC_INVALID_NAME, "cutoffName");

            if (info == null)
                throw new ArgumentNullException("info");

            if (session == null)
                throw new ArgumentNullException("session");

            SaveToServer(info, GetUri(cutoffName), false, session);
        }

        /// <summary>
        /// Deletes a cutoff criterion.
        /// </summary> 
        /// <param name="cutoffId">
        /// ID of cutoff criterion to delete.
        /// </param>
        /// <param name="session">
        /// Session to use.
        /// </param>
        public static void Delete(int cutoffId, Session session)
        {
            if (cutoffId < 1)
                throw new ArgumentOutOfRangeException("cutoffId");

            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(cutoffId), session);
        }


        /// <summary>
        /// Deletes a cutoff criterion.
        /// </summary>
        /// <param name="cutoffName">
        /// Name of cutoff criterion to delete.
        /// </param>
        /// <param name="session">Session to use.</param>
        public static void Delete(string cutoffName, Session session)
        {
            if (String.IsNullOrEmpty(cutoffName))
                throw new ArgumentException(Obnevio.RepositoryAccess.Properties.Resources.EIC_INVALID_NAME, "cutoffName");

            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(cutoffName), session);
        }


        /// <summary>
        /// Gets the information related to the specified cutoff criterion.
        /// </summary>
        /// <param name="cutoffId">
        /// The ID of cutoff criterion whose information is desired.
        /// </param>
        /// <param name="session">
        /// Session to use.
        /// </param>
        /// <returns>
        /// A <see cref="CutoffCriterionInfo"/> describing the cutoff criterion with the given ID.
        /// </returns>
        public static CutoffCriterionInfo GetInfo(int cutoffId, Session session)
        {
            if (cutoffId < 1)
                throw new ArgumentOutOfRangeException("cutoffId");

            if (session == null)
                throw new ArgumentNullException("session");

            CutoffCriterionInfo info = new CutoffCriterionInfo(cutoffId, session);
            info.Refresh(false);

            return info;
        }


        /// <summary>
        /// Gets the information related to the cutoff criterion with the specified name.
        /// </summary>
        /// <param name="cutoffName">
        /// Name of cutoff criterion whose information is desired.
        /// </param>
        /// <param name="session">
        /// Session to use.
        /// </param>
        /// <returns>
        /// A <see cref="CutoffCriterionInfo"/> describing the cutoff criterion with the given name.
        /// </returns>
        public static CutoffCriterionInfo GetInfo(string cutoffName, Session session)
        {
            if (String.IsNullOrEmpty(cutoffName))
                throw new ArgumentException(Obnevio.RepositoryAccess.Properties.Resources.EIC_INVALID_NAME, "cutoffName");

            if (session == null)
                throw new ArgumentNullException("session");

            CutoffCriterionInfo info = new CutoffCriterionInfo(cutoffName, session);
            info.Refresh(false);
            return info;
        }


        /// <summary>
        /// Enumerates all the cutoff criteria defined in the repository.
        /// </summary>
        /// <param name="session">
        /// Session to use.
        /// </param>
        /// <returns>
        /// A <see cref="CutoffCriterionInfoReader"/> that is used to enumerate through each cutoff criterion.
        /// </returns>
        public static CutoffCriterionInfoReader EnumAll(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            return new CutoffCriterionInfoReader(GetUri(), session);
        }

        #endregion public methods

        #region internal methods

        internal static void GetFromServer(CutoffCriterionInfo info, HttpUrl uri, Session session)
        {            
            using (HttpRequest req = session.CreateRequest(uri))
            {
                using (HttpResponse resp = session.SendRequest(req))
                {
                    if ((int)resp.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(resp);

                    XmlReader rdr = XmlUtil.GetStdReader(resp.GetResponseStream());

                    // If the response has no coffcrit element, info is left unchanged and no error
                    // is raised.
                    if (rdr.ReadToFollowing("coffcrit", XmlUtil.LfNamespace))
                        info.FromXml(rdr);
                    rdr.Close();
                }
            }
        }

        internal static void SaveToServer(CutoffCriterionInfo info, HttpUrl uri,
            bool isCreate, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                // Creation uses POST and update uses PUT. No Overwrite header is sent, unlike with
                // tags.
                req.Method = isCreate ? "POST" : "PUT";
                req.ContentType = "application/xml; charset=\"utf-8\"";

                // The body must be written and closed before the request is sent.
                XmlWriter wrt = XmlWriter.Create(req.GetRequestStream());
                info.ToXml(wrt);
                wrt.Close();

                using (HttpResponse resp = session.SendRequest(req))
                {
                    // Either 200 or 201 is accepted, whichever operation was performed.
                    if ((int)resp.StatusCode != 201 && (int)resp.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(resp);

                    // Create returns the created term in the response.
                    if (isCreate)
                    {
                        // The server's copy is loaded back into info, so fields assigned by the
                        // server, such as the ID, become visible to the caller.
                        XmlReader rdr = XmlUtil.GetStdReader(resp.GetResponseStream());
                        if (rdr.ReadToFollowing("coffcrit", XmlUtil.LfNamespace))
                            info.FromXml(rdr);
                    }
                }
            }
        }

        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "DELETE";

                using (HttpResponse resp = session.SendRequest(req))
                {
                    // Only 200 counts as success here. Unlike tag deletion, 204 is treated as an
                    // error.
                    if ((int)resp.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(resp);
                }
            }
        }

        internal static HttpUrl GetUri()
        {
            return new HttpUrl(ProtocolUtil.PathLfPrefix + ProtocolUtil.CutoffCriterionStem);
        }

        internal static HttpUrl GetUri(int cutoffId)
        {
            HttpUrl uri = new HttpUrl(ProtocolUtil.PathLfPrefix + ProtocolUtil.CutoffCriterionStem);
            // The ID goes in the query string and is formatted with the invariant culture.
            uri.InsertQuery(ProtocolUtil.IdQueryKey, cutoffId.ToString(CultureInfo.InvariantCulture));
            return uri;
        }


        internal static HttpUrl GetUri(string cutoffName)
        {
            HttpUrl uri = new HttpUrl(ProtocolUtil.PathLfPrefix + ProtocolUtil.CutoffCriterionStem);
            // The name is added as a path segment after the cutoff-criterion stem.
            uri.AddPathComponent(cutoffName);
            return uri;
        }

        internal static string RetentionTypeToString(RetentionType type)
        {
            // One-letter wire codes. Each must stay in step with StringToRetentionType, and
            // TimeAndEvent and IntervalAndEvent use "N" and "R", which do not follow their
            // initials.
            switch (type)
            {
                case RetentionType.Time:
                    return "T";

                case RetentionType.Event:
                    return "E";

                case RetentionType.TimeAndEvent:
                    return "N";

                case RetentionType.Superseded:
                    return "S";

                case RetentionType.LinkedDisposition:
                    return "L";

                case RetentionType.Interval:
                    return "I";

                case RetentionType.IntervalAndEvent:
                    return "R";

                default:
                    // Unknown, or any value without a code, cannot be sent and throws.
                    throw new InvalidOperationException();
            }
        }

        internal static RetentionType StringToRetentionType(string str)
        {
            // Matching is exact and case-sensitive. null or an unrecognised code maps to Unknown
            // instead of throwing.
            switch (str)
            {
                case "T":
                    return RetentionType.Time;

                case "E":
                    return RetentionType.Event;

                case "N":
                    return RetentionType.TimeAndEvent;

                case "S":
                    return RetentionType.Superseded;

                case "L":
                    return RetentionType.LinkedDisposition;

                case "I":
                    return RetentionType.Interval;

                case "R":
                    return RetentionType.IntervalAndEvent;

                default:
                    return RetentionType.Unknown;
            }
        }

        #endregion internal methods

    }
}
