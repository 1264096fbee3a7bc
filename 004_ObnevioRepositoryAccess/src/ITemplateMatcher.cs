/*
 * Internal contract with a single parameterless MatchTemplates method that returns nothing.
 */
namespace Obnevio.RepositoryAccess
{
    interface ITemplateMatcher
    {
        void MatchTemplates();
    }
}
