/*
 * Reflection helpers that find the element type of a sequence type by locating the IEnumerable<T>
 * it implements, and that reduce Nullable<T> to T.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// Helpers for reflecting over sequence and nullable types.
    /// </summary>
    internal static class TypeSystem
    {
        public static Type GetElementType(Type seqType)
        {
            Type ienum = FindIEnumerable(seqType);
            // When no IEnumerable<T> is found the type is its own element type: int gives int,
            // while List<string> gives string.
            if (ienum == null) return seqType;
            return ienum.GetGenericArguments()[0];
        }

        public static Type GetSequenceType(Type elementType)
        {
            return typeof(IEnumerable<>).MakeGenericType(elementType);
        }

        private static Type FindIEnumerable(Type seqType)
        {
            // Strings are skipped so that a string counts as a single value, not a sequence of
            // char.
            if (seqType == null || seqType == typeof(string))
                return null;
            if (seqType.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            // Each type argument is tried as T; Dictionary<K,V> fails both because it implements
            // IEnumerable<KeyValuePair<K,V>>, which the interface search below finds.
            if (seqType.IsGenericType)
            {
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                    {
                        return ienum;
                    }
                }
            }
            // Interfaces are searched recursively, then base classes other than object; the first
            // match wins.
            Type[] ifaces = seqType.GetInterfaces();
            if (ifaces != null && ifaces.Length > 0)
            {
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null) return ienum;
                }
            }
            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }
            return null;
        }

        public static Boolean IsNullableType(Type type)
        {
            return (type != null) && type.IsGenericType &&
              (type.GetGenericTypeDefinition() == typeof(Nullable<>));
        }

        public static Type GetNonNullableType(Type type)
        {
            // int? gives int; other types come back unchanged.
            return IsNullableType(type) ? type.GetGenericArguments()[0] : type;
        }
    }
}
