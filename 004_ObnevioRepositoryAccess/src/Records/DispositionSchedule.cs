using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>
    /// Statically provides methods to access or manipulate the available disposition schedules in the repository.
    /// </summary>
    public static class DispositionSchedule
    {
        /// <summary>
        /// Create a new disposition schedule on the server given the connection settings of a session.
        /// </summary>
        /// <param name="info">Disposition schedule information.</param>
        /// <param name="autoRename">Indicate whether the disposition schedule should be renamed if a duplicate exists.</param>
        /// <param name="session">The connection settings to access the server.</param>
        /// <returns>Created disposition schedule object.</returns>
        public static DispositionScheduleInfo Create(DispositionScheduleInfo info, bool autoRename, Session session)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The caller's object is copied so a failed save or a rename never changes the info
            // that was passed in.
            DispositionScheduleInfo dispSchedInfo = new DispositionScheduleInfo(info);
            dispSchedInfo.Session = session;

            if (autoRename)
            {
                bool renamed = true;
                int trial = 0;
                // The loop ends only on a successful save or on any error other than 9207, so a
                // server that keeps reporting the duplicate makes this retry without limit.
                while (renamed)
                {
                    try
                    {
                        dispSchedInfo.Save();
                        renamed = false;
                    }
                    catch (ObnevioRepositoryException ex)
                    {
                        // WebDAV did not allow duplicate dispsched; rename and re-try.
                        if (ex.ErrorCode == ObnevioResource.LFCR_E_DISPSCHED_DUP)
                        {
                            // Candidates are always built from the caller's original name, not the
                            // last tried name, so each trial replaces the suffix rather than
                            // stacking it; the name is limited to 255 characters.
                            dispSchedInfo.Name = LFUtil.GetCandidateName(info.Name, ++trial, 255);
                        }
                        else
                        {
                            // Any other server error is rethrown unchanged, leaving the copy
                            // unsaved.
                            throw;
                        }
                    }
                }
            }
            else
            {
                dispSchedInfo.Save();
            }

            return dispSchedInfo;
        }

        /// <summary>
        /// Update an existing disposition schedule on the server with given information.
        /// </summary>
        /// <param name="dispSchedId">ID of the disposition schedule whose configurations to replace.</param>
        /// <param name="info">Disposition schedule information.</param>
        /// <param name="session">The connection settings to access the server.</param>
        public static void Update(int dispSchedId, DispositionScheduleInfo info, Session session)
        {
            // IDs below 1 are rejected before any request is made.
            if (dispSchedId < 1)
            {
                throw new ArgumentOutOfRangeException("dispSchedId");
            }
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // Passing false sends a PUT, which replaces the existing schedule at that address.
            SaveToServer(info, GetUri(dispSchedId), false, session);
        }


        /// <summary>
        /// Update an existing disposition schedule on the server with given information.
        /// </summary>
        /// <param name="name">Name of the disposition schedule whose configurations to replace.</param>
        /// <param name="info">Disposition schedule information.</param>
        /// <param name="session">The connection settings to access the server</param>
        public static void Update(string name, DispositionScheduleInfo info, Session session)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "name");
            }
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            SaveToServer(info, GetUri(name), false, session);
        }

        /// <summary>
        /// Delete a disposition schedule on the server given its ID.
        /// </summary>
        /// <param name="dispSchedId">The ID of the disposition schedule to delete.</param>
        /// <param name="session">The connection settings to access the server.</param>
        public static void Delete(int dispSchedId, Session session)
        {
            if (dispSchedId < 1)
            {
                throw new ArgumentOutOfRangeException("dispSchedId");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            DeleteFromServer(GetUri(dispSchedId), session);
        }

        /// <summary>
        /// Delete a disposition schedule on the server given its name.
        /// </summary>
        /// <param name="name">The name of the disposition schedule to delete.</param>
        /// <param name="session">The connection settings to access the server.</param>
        public static void Delete(string name, Session session)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "name");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            DeleteFromServer(GetUri(name), session);
        }

        /// <summary>
        /// Gets a disposition schedule on the server given its ID.
        /// </summary>
        /// <param name="dispSchedId">The ID of the disposition schedule to get information for.</param>
        /// <param name="session">The connection settings to access the server.</param>
        /// <returns>Retrieves information of the existing disposition schedule provided its ID.</returns>
        public static DispositionScheduleInfo GetInfo(int dispSchedId, Session session)
        {
            if (dispSchedId < 1)
            {
                throw new ArgumentOutOfRangeException("dispSchedId");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            DispositionScheduleInfo info = new DispositionScheduleInfo(dispSchedId, session);
            // Passing false discards any local changes so the returned object matches the server
            // exactly.
            info.Refresh(false);
            return info;
        }

        /// <summary>
        /// Gets the disposition schedule information given its name.
        /// </summary>
        /// <param name="name">Name of the disposition schedule whose information to retrieve.</param>
        /// <param name="session">The connection settings to access the server.</param>
        /// <returns>Retrieves information of the existing disposition schedule provided its name.</returns>
        public static DispositionScheduleInfo GetInfo(string name, Session session)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "name");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            DispositionScheduleInfo info = new DispositionScheduleInfo(name, session);
            info.Refresh(false);
            return info;
        }

        /// <summary>
        /// Gets a <see cref="DispositionScheduleInfoReader"/> object of all disposition schedules in the repository.
        /// </summary>
        /// <param name="session">The connection settings to access the server.</param>
        /// <returns>Retrieves an enumeration of all <see cref="DispositionScheduleInfo"/>.</returns>
        public static DispositionScheduleInfoReader EnumAll(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The reader is given the collection address with no ID or name, so it covers every
            // schedule.
            return new DispositionScheduleInfoReader(GetUri(), session);
        }

        /// <summary>
        /// Invoke the DELETE command sent to the specified URI.
        /// </summary>
        /// <param name="uri">The URI where the DELETE command should be sent to.</param>
        /// <param name="session">The connection settings to access the server.</param>
        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = HttpVerb.DELETE;
                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    // Only 200 counts as success; any other status, including other 2xx codes, is
                    // turned into an exception from the response body.
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the disposition schedule information to the server.
        /// </summary>
        /// <param name="info">Disposition schedule information.</param>
        /// <param name="uri">The URI to where the PUT command should be sent to.</param>
        /// <param name="isNew">Indicates whether the disposition schedule object is new.</param>
        /// <param name="session">The connection settings to access the server.</param>
        internal static void SaveToServer(DispositionScheduleInfo info, HttpUrl uri, bool isNew, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                if (isNew)
                {
                    req.Method = HttpVerb.POST;
                }
                else
                {
                    req.Method = HttpVerb.PUT;
                }
                // The body is always UTF-8 XML, which the server expects for every save.
                req.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter xmlwr = XmlWriter.Create(req.GetRequestStream());
                info.ToXml(xmlwr);
                // The writer must be closed before sending so its buffered XML reaches the request
                // stream.
                xmlwr.Close();

                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    // An empty body is accepted and leaves the info as it was; only a non-empty
                    // body must contain a dispsched element.
                    if (resp.ContentLength > 0)
                    {
                        using (XmlReader xmlrd = XmlUtil.GetStdReader(resp.GetResponseStream()))
                        {
                            if (!xmlrd.ReadToFollowing("dispsched", XmlUtil.LfNamespace))
                            {
                                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                            }
                            // Passing true here, unlike GetFromServer, marks this as a reply to a
                            // save.
                            info.FromXml(xmlrd, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get disposition schedule information from the server given the URI.
        /// </summary>
        /// <param name="info">Disposition schedule information to retrieve from the server.</param>
        /// <param name="uri">The URI to where the GET command should be sent to.</param>
        /// <param name="session">The connection settings to access the server.</param>
        internal static void GetFromServer(DispositionScheduleInfo info, HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    else
                    {
                        // Unlike SaveToServer, a GET reply must always hold a dispsched element,
                        // even when empty.
                        using (XmlReader xmlrd = XmlUtil.GetStdReader(resp.GetResponseStream()))
                        {
                            if (!xmlrd.ReadToFollowing("dispsched", XmlUtil.LfNamespace))
                            {
                                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                            }
                            info.FromXml(xmlrd, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets an URI identifying a specific disposition schedule given the ID of the disposition schedule.
        /// </summary>
        /// <param name="dispSchedId">ID of the disposition schedule.</param>
        /// <returns>URI of the specified disposition schedule.</returns>
        internal static HttpUrl GetUri(int dispSchedId)
        {
            HttpUrl uri = new HttpUrl("/+LF/dispsched");
            // A lookup by ID goes in the query string, while a lookup by name is added as a path
            // component.
            uri.InsertQuery("id", dispSchedId);
            return uri;
        }

        /// <summary>
        /// Gets an URI identifying a specific disposition schedule given the name of the disposition schedule.
        /// </summary>
        /// <param name="name">Name of the disposition schedule.</param>
        /// <returns>URI of the specified disposition schedule.</returns>
        internal static HttpUrl GetUri(string name)
        {
            HttpUrl uri = new HttpUrl("/+LF/dispsched");
            uri.AddPathComponent(name);
            return uri;
        }

        /// <summary>
        /// Gets an URI containing query for all existing disposition schedules.
        /// </summary>
        /// <returns>URI of all disposition schedules.</returns>
        internal static HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/dispsched");
        }

        /// <summary>
        /// Given the specified value in <see cref="RetentionInstructions"/>, gets the XML value used in server communications.
        /// </summary>
        /// <param name="action">The action to get server value for.</param>
        /// <returns>The LF XML for the specified action.</returns>
        internal static string ToString(RetentionInstructions action)
        {
            // Each enum value maps to a single-letter code; note Delete uses "D", the same letter
            // as DispositionType.Destroy.
            string xmlval = null;
            switch (action)
            {
                case RetentionInstructions.RetainAll:
                    xmlval = "P";
                    break;
                case RetentionInstructions.Delete:
                    xmlval = "D";
                    break;
                case RetentionInstructions.RetainMetadataOnly:
                    xmlval = "K";
                    break;
                // Values with no server code, such as NotConfigured, cannot be sent and throw
                // instead.
                default:
                    throw new NotSupportedException();

            }
            return xmlval;
        }

        /// <summary>
        /// Given the specified value in <see cref="DispositionType"/>, gets the XML value used in server communications.
        /// </summary>
        /// <param name="type">The type to get server value for.</param>
        /// <returns>The LF XML for the specified type.</returns>
        internal static string ToString(DispositionType type)
        {
            string xmlval = null;
            switch (type)
            {
                case DispositionType.None:
                    xmlval = "N";
                    break;
                case DispositionType.Accession:
                    xmlval = "A";
                    break;
                case DispositionType.Destroy:
                    xmlval = "D";
                    break;
                default:
                    throw new NotSupportedException();
            }
            return xmlval;
        }

        /// <summary>
        /// Converts the XML value to the corresponding <see cref="RetentionInstructions"/>.
        /// </summary>
        /// <param name="action">The server value.</param>
        /// <returns>The RetentionInstructions if a matching instruction is found. Otherwise, <see cref="RetentionInstructions.NotConfigured"/>.</returns>
        internal static RetentionInstructions ToRetentionInstructions(string action)
        {
            if (action == "P")
            {
                return RetentionInstructions.RetainAll;
            }
            else if (action == "D")
            {
                return RetentionInstructions.Delete;
            }
            else if (action == "K")
            {
                return RetentionInstructions.RetainMetadataOnly;
            }
            // Any unknown, null or empty code reads as NotConfigured, so parsing never throws.
            return RetentionInstructions.NotConfigured;
        }

        /// <summary>
        /// Converts the XML value to the corresponding <see cref="DispositionType"/>.
        /// </summary>
        /// <param name="type">The server value.</param>
        /// <returns>The DispositionType if a matching type is found. Otherwise, <see cref="DispositionType.None"/>.</returns>
        internal static DispositionType ToDispositionType(string type)
        {
            if (type == "A")
            {
                return DispositionType.Accession;
            }
            else if (type == "D")
            {
                return DispositionType.Destroy;
            }
            // "N", unknown, null and empty codes all read as None.
            return DispositionType.None;
        }
    }
}
