/*
 * Builds the parts of one access rule from WebDAV-style ACE XML: the caller positions an XmlReader
 * on each child element of an ACE and calls FromXml once per element, and each call reads that
 * element through its end tag. The principal, grant or deny rights, ace-flags and inherited source
 * are kept as separate fields and properties. Account and Rights are then read to assemble the
 * rule, and throw MalformedDataException if their element never appeared. Matching is on the
 * literal prefixes "D" and "LF", not on namespace URIs.
 */
using System;
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;

namespace Obnevio.RepositoryAccess
{
    using FeatureRightsInteger = Int32;

    // This is a child of an ACE

    internal class CommonAccessRuleBuilder
    {
        /// <summary>
        /// Set only when a D:principal element is parsed; until then Account throws.
        /// </summary>
        private Principal pricipal;
        /// <summary>
        /// Replaced by each D:grant or D:deny element, so if both appear the later one wins for
        /// both Rights and AccessType.
        /// </summary>
        private AccessRightCollection accessrights;

        /// <summary>
        /// Builds a fresh AccountReference from the principal's current state on every read.
        /// </summary>
        public AccountReference Account
        {
            get
            {
                if (pricipal == null)
                {
                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                }
                return pricipal.Account;
            }
        }
        public AccessControlType AccessType { get; set; }
        public InheritanceFlags InheritanceFlags { get; set; }
        public PropagationFlags PropagationFlags { get; set; }
        public Boolean IsInherited { get; set; }
        public String InheritedFrom { get; set; }
        public String[] Rights
        {
            get
            {
                if (accessrights == null)
                {
                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                }
                return accessrights.Rights;
            }
        }

        public CommonAccessRuleBuilder(XmlReader reader)
        {
        }

        /// <summary>
        /// Handles only the element the reader is on; other node types and unknown element names
        /// are ignored. Each branch loops until its own end tag, so the reader is left on that end
        /// tag and the caller's next Read moves past the element.
        /// </summary>
        public virtual void FromXml(XmlReader reader, Session session)
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.Name == "D:principal")
                {
                    // The constructor reads attributes and returns the reader to the element,
                    // which is what makes the IsEmptyElement check below valid.
                    pricipal = new Principal(reader, session);
                    if (!reader.IsEmptyElement)
                    {
                        while ((reader.Read()) && !(reader.NodeType == XmlNodeType.EndElement && reader.Name == "D:principal"))
                        {
                            // Every node inside the principal is passed on; Principal.FromXml acts
                            // only on D:href elements.
                            pricipal.FromXml(reader, session);
                        }
                    }
                }
                else if (reader.Name == "D:grant" || reader.Name == "D:deny")
                {
                    String accessType = reader.Name;
                    accessrights = new AccessRightCollection(reader);
                    // The element name alone decides the type: D:deny gives Deny, and D:grant
                    // gives Allow.
                    AccessType = (accessType == "D:deny") ? AccessControlType.Deny : AccessControlType.Allow;
                    if (!reader.IsEmptyElement)
                    {
                        // The loop stops at the end tag with the same qualified name, for example
                        // "D:grant", and passes each node to AccessRightCollection.FromXml, which
                        // acts only on D:privilege elements.
                        while ((reader.Read()) && !(reader.NodeType == XmlNodeType.EndElement && reader.Name == accessType))
                        {
                            accessrights.FromXml(reader);
                        }
                    }
                }
                else if (reader.Name == "LF:ace-flags")
                {
                    // Default is no inheritance
                    if (!reader.IsEmptyElement)
                    {
                        while ((reader.Read()) && !(reader.NodeType == XmlNodeType.EndElement && reader.Name == "LF:ace-flags"))
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Flags are OR'ed in, so children accumulate: container-inherit
                                // plus object-inherit gives ContainerInherit | ObjectInherit.
                                // Unknown flag elements are skipped, and an empty ace-flags leaves
                                // both flag sets unchanged.
                                switch (reader.Name)
                                {
                                    case "LF:container-inherit":
                                        InheritanceFlags |= InheritanceFlags.ContainerInherit;
                                        break;
                                    case "LF:object-inherit":
                                        InheritanceFlags |= InheritanceFlags.ObjectInherit;
                                        break;
                                    case "LF:inherit-only":
                                        PropagationFlags |= PropagationFlags.InheritOnly;
                                        break;
                                    case "LF:no-propagate-inherit":
                                        PropagationFlags |= PropagationFlags.NoPropagateInherit;
                                        break;
                                }
                            }
                        }
                    }
                }
                else if (reader.Name == "D:inherited")
                {
                    if (!reader.IsEmptyElement)
                    {
                        while ((reader.Read()) && !(reader.NodeType == XmlNodeType.EndElement && reader.Name == "D:inherited"))
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "D:href")
                            {
                                // IsInherited is only ever set to true here; with several D:href
                                // children, InheritedFrom keeps the last destination.
                                IsInherited = true;
                                LfHReference href = new LfHReference(reader, session);
                                InheritedFrom = href.Destination;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects a trustee's identity from the principal's attributes first and then from any
        /// D:href children, which may override the type, SID or names.
        /// </summary>
        private class Principal
        {
            public AccountReference Account
            {
                get
                {
                    return new AccountReference(sid, acctName, friendlyname, isUser, trusteeType);
                }
            }

            SecurityIdentifier sid;
            String acctName= "";
            String friendlyname ="";
            /// <summary>
            /// Until attributes or an href say otherwise, the principal is a user of type
            /// ObnevioUser.
            /// </summary>
            Boolean isUser = true;
            TrusteeType trusteeType = TrusteeType.ObnevioUser;

            /// <summary>
            /// Attributes are read before any href, so the isuser value is known when an LfAccount
            /// href later picks between user and group.
            /// </summary>
            public Principal(XmlReader reader, Session session)
            {
                if (reader.MoveToFirstAttribute())
                {
                    do
                    {
                        if (reader.LocalName == "distinguishedname")
                        {
                            acctName = reader.Value;
                        }
                        else if (reader.LocalName == "isuser")
                        {
                            // Only the exact value "1" means a user; any other value, such as "0"
                            // or "true", makes isUser false.
                            isUser = (reader.Value == "1");
                        }
                        else if (reader.LocalName == "sid")
                        {
                            // A SID given as an attribute can be overwritten by a later Sid-type
                            // href.
                            sid = new SecurityIdentifier(reader.Value);
                        }
                    } while (reader.MoveToNextAttribute());
                }
                // Move back to the element so that callers won't miss the following elements
                reader.MoveToElement();
            }

            public void FromXml(XmlReader reader, Session session)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Prefix == "D" && reader.LocalName == "href")
                {
                    LfHReference href = new LfHReference(reader, session);
                    // Hrefs of any other reference type leave the principal unchanged.
                    if (href.Type == ReferenceType.Sid)
                    {
                        // Windows User
                        trusteeType = TrusteeType.WindowsAccount;
                        sid = new SecurityIdentifier(href.Destination);
                    }
                    else if (href.Type == ReferenceType.LdapAccount)
                    {
                        trusteeType = TrusteeType.LdapAccount;
                        // An LDAP account keeps its destination in friendlyname, not acctName.
                        friendlyname = href.Destination;
                    }
                    else if (href.Type == ReferenceType.LfAccount)
                    {
                        // Obnevio user account
                        trusteeType = (isUser) ? TrusteeType.ObnevioUser : TrusteeType.ObnevioGroup;
                        acctName = href.Destination;
                    }
                }
            }
        }
    }
}
