/*
 * Plain data holder pairing an external path with a target folder, with no behavior of its own.
 */
namespace Obnevio.DocumentServices
{
    internal class BriefcaseItem
    {
        public string ExternalPath;
        public string TargetFolder;
    }
}
