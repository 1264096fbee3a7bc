using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.HttpClient;
using System.Xml;
using Obnevio.RepositoryAccess.Data;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Represents a collection of methods used to manage and work with form logic rules.
  /// </summary>
  /// <seealso cref="FormLogicRuleInfo"/>
  public static class FormLogicRule
  {
    /// <summary>
    /// Creates a form logic rule.
    /// </summary>
    /// <param name="info">A <see cref="FormLogicRuleInfo"/> object that represents the rule settings.
    /// </param>
    /// <param name="session">A <see cref="Session"/> object that represents the connection to the Obnevio Repository.
    /// <para>This session is only used to create a <see cref="FormLogicRuleInfo"/> object.</para></param>
    /// <returns>Returns a <see cref="FormLogicRuleInfo"/> object containing the information of the newly created rule.</returns>
    /// <exception cref="System.ArgumentNullException">The <paramref name="info"/> parameter is <see langword="null"/>.</exception>
    /// <exception cref="System.ArgumentNullException">The <paramref name="session"/> parameter is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Thrown if either the field or the template is not found.</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown if user has insufficient privilege for the operation.</exception>
    public static FormLogicRuleInfo Create(FormLogicRuleInfo info, Session session)
    {
      if (info == null)
        throw new ArgumentNullException("info");
      if (session == null)
        throw new ArgumentNullException("session");

      // The rule is copied, so the caller's info object is never bound to the session or changed
      // by Save.
      FormLogicRuleInfo rule = new FormLogicRuleInfo(info);
      rule.mySession = session;
      rule.Save();
      return rule;
    }

    /// <summary>
    /// Deletes form logic rule(s).
    /// </summary>
    /// <param name="templateId">Identifies the template.</param>
    /// <param name="fieldId">Identifies the field.</param>
    /// <param name="session">A <see cref="Session"/> object that represents the connection to the repository.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if either <paramref name="templateId"/> 
    /// is not previously assigned, or if the <paramref name="fieldId"/> does not exist
    /// in the specified <paramref name="templateId"/>.</exception>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="session"/> is null.</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown if user has insufficient privilege for the operation.</exception>
    public static void Delete(int templateId, int fieldId, Session session)
    {
      if (templateId < 1)
        throw new ArgumentOutOfRangeException("templateId");
      if (fieldId < 1)
        throw new ArgumentOutOfRangeException("fieldId");
      if (session == null)
        throw new ArgumentNullException("session");

      DeleteFromServer(GetUri(templateId, fieldId), session);
    }

    /// <summary>
    /// Deletes all form logic rule(s) assigned to the specified template.
    /// </summary>
    /// <param name="templateId">Identifies the template.</param>
    /// <param name="session">A <see cref="Session"/> object that represents the connection to the repository.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="templateId"/> is less than 1.</exception>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="session"/> is null.</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown if user has insufficient privilege for the operation.</exception>
    public static void Delete(int templateId, Session session)
    {
      if (templateId < 1)
        throw new ArgumentOutOfRangeException("templateId");
      if (session == null)
        throw new ArgumentNullException("session");

      // Field id 0 is sent as propid=0, which addresses every rule of the template rather than one
      // field.
      DeleteFromServer(GetUri(templateId, 0), session);
    }

    /// <summary>
    /// Returns a collection of <see cref="FormLogicRuleInfo"/> objects that represents all
    /// form logic rules, defined for the template.
    /// </summary>
    /// <param name="templateId">Identifies the template.</param>
    /// <param name="session">A <see cref="Session"/> object that represents the connection to the repository.</param>
    /// <returns>A <see cref="FormLogicRuleInfoReader"/> object that represents a collection of form logic info objects
    /// for the specified template.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="templateId"/> is less than 1.</exception>
    public static FormLogicRuleInfoReader GetAll(int templateId, Session session)
    {
      if (templateId < 1)
        throw new ArgumentOutOfRangeException("templateId");

      // Session is not checked for null here, unlike the other methods.
      return new FormLogicRuleInfoReader(GetRuleCollectionUri(templateId), session);
    }

    /// <summary>
    /// Returns a <see cref="FormLogicRuleInfo"/> object containing a form logic rule.
    /// </summary>
    /// <param name="templateId">Identifies the template.</param>
    /// <param name="fieldId">Identifies the field.</param>
    /// <param name="session">A <see cref="Session"/> object that represents the connection to the repository.</param>
    /// <returns>A <see cref="FormLogicRuleInfo"/> object matching the specified criteria.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if either <paramref name="templateId"/> 
    /// is not previously assigned, or if the field with the specified <paramref name="fieldId"/> does not exist
    /// in the specified <paramref name="templateId"/>.</exception>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="session"/> is null.</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown if user has insufficient privilege for the operation.</exception>
    public static FormLogicRuleInfo GetInfo(int templateId, int fieldId, Session session)
    {
      if (templateId < 1)
        throw new ArgumentOutOfRangeException("templateId");
      if (fieldId < 1)
        throw new ArgumentOutOfRangeException("fieldId");
      if (session == null)
        throw new ArgumentNullException("session");

      FormLogicRuleInfo rule = new FormLogicRuleInfo(templateId, fieldId, session);
      rule.Refresh(false); // load from server
      return rule;
    }

    /// <summary>
    /// Retrieves the Ids of the rules that interract with the specified rule.
    /// </summary>
    /// <param name="templateId">Identifies the template.</param>
    /// <param name="fieldId">Identifies the field in the specified templated.</param>
    /// <param name="relationship">Determines whether the rule queries for rules the specified rule depends upon, or 
    /// rules that depend on the specified rule.</param>
    /// <param name="session">A <see cref="Session"/> object that represents the connection to the repository.</param>
    /// <returns>A collection of Ids for either rules that the specified rule depends, or
    /// rules that depend upon the the specified rule.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if either <paramref name="templateId"/> 
    /// is not previously assigned, or if the field with the specified <paramref name="fieldId"/> does not exist
    /// in the specified <paramref name="templateId"/>.</exception>
    public static int[] GetRelatedFields(int templateId, int fieldId, 
      FormLogicRuleRelationship relationship, Session session)
    {
      if (templateId < 1)
        throw new ArgumentOutOfRangeException("templateId");
      if (fieldId < 1)
        throw new ArgumentOutOfRangeException("fieldId");

      HttpUrl uri = GetRelatedPropsUri(templateId, fieldId);
      using (HttpRequest req = session.CreateRequest(uri))
      {
        req.Method = "GET";
        // The relationship enum is sent as its number in invariant culture. An example is 1 for
        // "1", with no locale digits or separators.
        req.Headers.Add("X-LF-Relationship", 
          ((int)relationship).ToString(System.Globalization.CultureInfo.InvariantCulture));
        
        using (HttpResponse resp = session.SendRequest(req))
        {
          // 201 is accepted as success as well as 200, the same as in GetFromServer and
          // SaveToServer.
          if ((int)resp.StatusCode != 200 && (int)resp.StatusCode != 201)
            throw ProtocolUtil.DecodeError(resp);

          using (XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
          { 
            List<int> ret = new List<int>();
            // The namespace is written out in full here, where the other methods use
            // XmlUtil.LfNamespace.
            const string QNAME = "related_prop_id", QNS = "http://obnevio.com/namespaces/cr/";

            // Every related_prop_id element anywhere in the response is collected in document
            // order. No match gives an empty array.
            while (reader.ReadToFollowing(QNAME, QNS))
              ret.Add(XmlConvert.ToInt32(reader.ReadString()));

            return ret.ToArray();
          }
        }
      }
    }

    /// <summary>
    /// Returns a <see cref="LfDataReader"/> object providing access to all queries assigned to
    /// the specified form logic rule.
    /// </summary>
    /// <param name="templateId">Identifies the template.</param>
    /// <param name="fieldId">Identifies the field.</param>
    /// <param name="fieldVals">A <see cref="FieldValueCollection"/> object that represents the
    /// Ids and corresponding values of criteria fields.  This collection can contain values of fields
    /// that does not affect the queries, in which case those values will be ignored.</param>
    /// <param name="session">A <see cref="Session"/> object that represents the connection to the repository.</param>
    /// <returns>A <see cref="LfDataReader"/> object for accessing the result set.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if either <paramref name="templateId"/> 
    /// is not previously assigned, or if the field with the specified <paramref name="fieldId"/> does not exist
    /// in the specified <paramref name="templateId"/>.</exception>
    /// <exception cref="ArgumentNullException">Thrown if either <paramref name="fieldVals"/> or
    /// <paramref name="session"/> is null.</exception>
    public static LfDataReader GetDataReader(int templateId, int fieldId, FieldValueCollection fieldVals, Session session)
    {
      // An index of -1 lets the server pick the first query whose criteria fields all have values.
      // The chosen index is discarded here.
      int index = -1;
      return GetDataReader(templateId, fieldId, fieldVals, ref index, session);
    }
    
    /// <summary>
    /// Returns a <see cref="LfDataReader"/> object providing access just one of the queries assigned to
    /// the specified form logic rule.
    /// </summary>
    /// <param name="templateId">Identifies the template.</param>
    /// <param name="fieldId">Identifies the field.</param>
    /// <param name="fieldVals">A <see cref="FieldValueCollection"/> object that represents the
    /// Ids and corresponding values of criteria fields.  This collection can contain values of fields
    /// that does not affect the queries, in which case those values will be ignored.</param>
    /// <param name="index">Identifies a specific query to use.  This parameter can be assigned -1
    /// to specify the use of the first query for which all of the criteria field values is specified.</param>
    /// <param name="session">A <see cref="Session"/> object that represents the connection to the repository.</param>
    /// <returns>A <see cref="LfDataReader"/> object for accessing the result set.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if either <paramref name="templateId"/> 
    /// is not previously assigned, or if the field with the specified <paramref name="fieldId"/> does not exist
    /// in the specified <paramref name="templateId"/>.</exception>
    /// <exception cref="ArgumentNullException">Thrown if either <paramref name="fieldVals"/> or
    /// <paramref name="session"/> is null.</exception>
    public static LfDataReader GetDataReader(int templateId, int fieldId, 
      FieldValueCollection fieldVals, ref int index, Session session)
    {
      if (templateId < 1)
        throw new ArgumentOutOfRangeException("templateId");
      if (fieldId < 1)
        throw new ArgumentOutOfRangeException("fieldId");
      if (fieldVals == null)
        throw new ArgumentNullException("fieldVals");
      if (session == null)
        throw new ArgumentNullException("session");

      // create operation
      HttpUrl uri = GetQueryUri(templateId, fieldId, index);
      // The server's chosen query index is written back into index. With -1 passed in, the caller
      // learns which query was used.
      Guid opid = GetQueryOperation(uri, session, fieldVals, ref index);

      // create reader
      return new LfDataReader(session, opid, TableType.BuiltIn, System.Data.CommandBehavior.Default);
    }
    #region Private methods

    /// <summary>
    /// DELETE counts 200 and 204 as success. Any other status is turned into an exception by
    /// ProtocolUtil.DecodeError.
    /// </summary>
    internal static void DeleteFromServer(HttpUrl uri, Session session)
    {
      using (HttpRequest req = session.CreateRequest(uri))
      {
        req.Method = "DELETE";

        using (HttpResponse resp = session.SendRequest(req))
        {
          if ((int)resp.StatusCode != 200 && (int)resp.StatusCode != 204)
            throw ProtocolUtil.DecodeError(resp);
        }
      }
    }

    /// <summary>
    /// Fills info in place from the first formlogicrule element in the response. If no such element
    /// exists, info is left unchanged and no error is raised.
    /// </summary>
    internal static void GetFromServer(FormLogicRuleInfo info, HttpUrl uri, Session session)
    {
      using (HttpRequest req = session.CreateRequest(uri))
      {
        req.Method = "GET";

        using (HttpResponse resp = session.SendRequest(req))
        {
          if ((int)resp.StatusCode != 200 && (int)resp.StatusCode != 201)
            throw ProtocolUtil.DecodeError(resp);

          using (XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
          {
            if (reader.ReadToFollowing("formlogicrule", XmlUtil.LfNamespace))
              info.FromXml(reader);
          }
        }
      }
    }

    /// <summary>
    /// Sends the rule with PUT. The Overwrite header is F when creating, so an existing rule is not
    /// replaced, and T when updating.
    /// </summary>
    internal static void SaveToServer(FormLogicRuleInfo info, HttpUrl uri, bool create, Session session)
    {
      using (HttpRequest req = session.CreateRequest(uri))
      {
        req.Method = "PUT";
        req.Headers.Add("Overwrite", create ? "F" : "T");
        req.ContentType = "application/xml; charset=\"utf-8\"";
        
        // write out rule
        XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
        info.ToXml(writer);
        writer.Close();

        // send request
        using (HttpResponse resp = session.SendRequest(req))
        {
          if ((int)resp.StatusCode != 200 && (int)resp.StatusCode != 201)
            throw ProtocolUtil.DecodeError(resp);
        }
      }
    }

    /// <summary>
    /// Starts a server-side query and returns its operation id. The response may set index to the
    /// query the server actually used.
    /// </summary>
    internal static Guid GetQueryOperation(HttpUrl uri, Session session, 
      FieldValueCollection fieldVals, ref int index)
    {
      using (HttpRequest req = session.CreateRequest(uri))
      {
        // The method is GET, but the field values still travel in an XML request body.
        req.Method = "GET";
        req.ContentType = "application/xml; charset=\"utf-8\"";

        // create body
        XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
        // The F prefix is bound to the fields namespace on the root element, so the values written
        // by fieldVals can use it.
        writer.WriteStartElement("LF", "propvals", XmlUtil.LfNamespace);
        writer.WriteAttributeString("xmlns", "F", null, "http://obnevio.com/namespaces/cr/fields/"); // fields
        writer.WriteAttributeString("xmlns", "D", null, "DAV:"); // DAV
        fieldVals.ToXml(writer);
        writer.WriteEndElement();
        writer.Close();

        // send request
        using (HttpResponse resp = session.SendRequest(req))
        {
          // Only 200 counts as success here, unlike the other calls, which also accept 201.
          if ((int)resp.StatusCode != 200)
            throw ProtocolUtil.DecodeError(resp);

          Guid ret = Guid.Empty;
          string opid;
          if (resp.Headers.TryGetValue("X-LF-OperationID", out opid))
            ret = new Guid(opid);

          using (XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
          {
            // If no query_index element is present, index keeps the value the caller passed in.
            if (reader.ReadToFollowing("query_index", XmlUtil.LfNamespace))
              index = XmlConvert.ToInt32(reader.ReadString());
          }

          return ret;
        }
      }
    }

    /// <summary>
    /// The template id goes in the psetid parameter and the field id in propid.
    /// </summary>
    internal static HttpUrl GetUri(int templateId, int fieldId)
    {
      HttpUrl uri = new HttpUrl("/+LF/formlogicrule");
      uri.InsertQuery("psetid", templateId);
      uri.InsertQuery("propid", fieldId);
      return uri;
    }

    internal static HttpUrl GetRelatedPropsUri(int templateId, int fieldId)
    {
      HttpUrl uri = GetUri(templateId, fieldId);
      uri.InsertQuery("op", "relatedprops");
      return uri;
    }

    internal static HttpUrl GetRuleCollectionUri(int templateId)
    {
      HttpUrl uri = new HttpUrl("/+LF/formlogicrule");
      uri.InsertQuery("psetid", templateId);
      uri.InsertQuery("op", "rulecollection");
      return uri;
    }

    internal static HttpUrl GetQueryUri(int templateId, int fieldId, int index)
    {
      HttpUrl uri = GetUri(templateId, fieldId);
      uri.InsertQuery("op", "query");
      // Sent as given, including -1, which asks the server to choose the query.
      uri.InsertQuery("index", index);
      return uri;
    }

    #endregion
  }
}
