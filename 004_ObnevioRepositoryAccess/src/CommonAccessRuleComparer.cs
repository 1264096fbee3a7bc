/*
 * Wraps one access rule and compares it with others by principal, inheritance scope, inheritance
 * source, access type and rights mask, alone or combined. Each method checks only the fields it
 * names, so two rules can be "similar" while differing in mask or Allow/Deny.
 */
using System;
using System.Security.AccessControl;

namespace Obnevio.RepositoryAccess
{
    using FeatureRightsInteger = Int32;

    internal class CommonAccessRuleComparer
    {
        private CommonAccessRule r;
        public CommonAccessRuleComparer(CommonAccessRule rule)
        {
            r = rule;
        }

        public bool HasSamePrincipal(CommonAccessRule rule)
        {
            // Principals are matched by the string Value of their identity references.
            return r.IdentityReference.Value == rule.IdentityReference.Value;
        }

        public bool HasSameScope(CommonAccessRule rule)
        {
            return r.InheritanceFlags == rule.InheritanceFlags
                && r.PropagationFlags == rule.PropagationFlags;
        }

        public bool HasSamePrincipleAndScope(CommonAccessRule rule)
        {
            return HasSamePrincipal(rule) && HasSameScope(rule);
        }

        public bool IsSimilarRule(CommonAccessRule rule)
        {
            return HasSamePrincipal(rule) 
                && HasSameScope(rule)
                && IsSameInheritedFrom(rule);
        }

        public bool HasSameAccessControlType(CommonAccessRule rule)
        {
            return r.AccessControlType == rule.AccessControlType;
        }

        public bool IsSameInheritedFrom(CommonAccessRule rule)
        {
            return r.IsInherited == rule.IsInherited
                && r.Inherited == rule.Inherited;
        }

        public bool HasSamePrincipalAndMask(CommonAccessRule rule)
        {
            return HasSamePrincipal(rule)
                && r.RightsMask == rule.RightsMask;
        }

        public bool IsIncludeRule(CommonAccessRule rule)
        {
            // True when the rights in r are a subset of the other rule's: masks 0x3 and 0x7 give
            // 0x3 & 0x7 = 0x3, a match; masks 0x9 and 0x7 give 0x1, no match.
            return HasSamePrincipal(rule)
                && HasSameAccessControlType(rule) 
                && ((r.RightsMask & rule.RightsMask) == r.RightsMask);            
        }

        public bool IsIdentical(CommonAccessRule rule)
        {
            // Compares identity references directly rather than by Value, and ignores IsInherited
            // and the inherited source.
            return r.AccessControlType == rule.AccessControlType
                && r.RightsMask == rule.RightsMask
                && r.IdentityReference == rule.IdentityReference
                && r.InheritanceFlags == rule.InheritanceFlags
                && r.PropagationFlags == rule.PropagationFlags;
        }
    }
}
