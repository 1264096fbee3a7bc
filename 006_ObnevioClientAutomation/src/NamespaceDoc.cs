/*
 * Declares an empty internal class with no members in this namespace.
 */
namespace Obnevio.ClientAutomation
{
    internal class NamespaceDoc
    {
    }
}
