/*
 * Relationship kinds for a form logic rule: Ancestors (the zero default) or Children.
 */
namespace Obnevio.RepositoryAccess
{
    public enum FormLogicRuleRelationship
    {
        Ancestors = 0,
        Children = 1,
    }
}
