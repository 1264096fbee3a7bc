namespace Obnevio.RepositoryAccess.Discussions
{
    public partial class CommentTemplateInfo
    {
        /// <summary>
        /// The comment template is modified if any of its properties was set.
        /// </summary>
        public override bool IsModified
        {
            get { return setProps != 0; }
        }

        /// <summary>
        /// Zero marks a template not yet created on the server; GetUri then addresses the
        /// collection.
        /// </summary>
        public override bool IsNew
        {
            get { return Id == 0; }
        }
    }
}
