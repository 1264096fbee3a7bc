using System.Collections.Generic;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Specification of watermark.
    /// </summary>
    public struct WatermarkSpecification
    {
        private string text;
        private string headerText;
        private string footerText;
        private int span;
        private int angle;
        private int headerScale;
        private int footerScale;
        private WatermarkPosition position;

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>The text.</value>
        public string Text
        {
            get { return this.text; }
            set 
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }
                this.text = value; 
            }
        }

        /// <summary>
        /// Gets or sets the header text. Can be empty. Can not be null.
        /// </summary>
        /// <value>The header text.</value>
        public string HeaderText
        {
            get { return this.headerText; }
            set 
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }
                this.headerText = value; 
            }
        }

        /// <summary>
        /// Gets or sets the footer text. Can be empty. Can not be null.
        /// </summary>
        /// <value>The footer text.</value>
        public string FooterText
        {
            get { return this.footerText; }
            set 
            {
                if (value == null)
                {
                    throw new System.ArgumentNullException("value");
                }
                this.footerText = value; 
            }
        }

        /// <summary>
        /// Gets or sets the size, default will be 100.
        /// </summary>
        /// <value>The size.</value>
        public int Span
        {
            get { return this.span; }
            set { this.span = value; }
        }

        /// <summary>
        /// Gets or sets the rotation angle, default will be 0.
        /// </summary>
        /// <value>The angle.</value>
        public int Angle
        {
            get { return this.angle; }
            set { this.angle = value; }
        }

        /// <summary>
        /// Gets or sets the position of the watermark relative to the pages.
        /// </summary>
        /// <value>The position.</value>
        public WatermarkPosition Position
        {
            get { return this.position; }
            set { this.position = value; }
        }

        /// <summary>
        /// Gets or sets the point size for watermarked header, default to 100.
        /// </summary>
        /// <value>The size of the header scale.</value>
        public int HeaderScale
        {
            get { return this.headerScale; }
            set { this.headerScale = value; }
        }

        /// <summary>
        /// Gets or sets the point size for watermarked footer, default to 100.
        /// </summary>
        /// <value>The size of the footer scale.</value>
        public int FooterScale
        {
            get { return this.footerScale; }
            set { this.footerScale = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WatermarkSpecification"/> struct.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="span">The size.</param>
        /// <param name="angle">The angle.</param>
        /// <param name="pos">The position.</param>
        /// <param name="headerText">The header text.</param>
        /// <param name="headerScale">The header scale.</param>
        /// <param name="footerText">The footer text.</param>
        /// <param name="footerScale">The footer scale.</param>
        public WatermarkSpecification(
            string text, 
            int span, 
            int angle, 
            WatermarkPosition pos,
            string headerText, 
            int headerScale, 
            string footerText, 
            int footerScale)
        {
            if (text == null)
            {
                throw new System.ArgumentNullException("text");
            }
   
            if (headerText == null)
            {
                throw new System.ArgumentNullException("headerText");
            }
            
            if (footerText == null)
            {
                throw new System.ArgumentNullException("footerText");
            }

            this.text = text;
            this.span = span;
            this.angle = angle;
            this.position = pos;

            this.headerText = headerText;
            this.headerScale = headerScale;
            this.footerText = footerText;
            this.footerScale = footerScale;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WatermarkSpecification"/> struct.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="span">The size.</param>
        /// <param name="angle">The angle.</param>
        /// <param name="pos">The position.</param>
        public WatermarkSpecification(string text, int span, int angle, WatermarkPosition pos)
            : this(text, span, angle, pos, "", 100, "", 100)
        {
        }

        /// <summary>
        /// Builds the WM specification list.
        /// </summary>
        /// <param name="groupWM">The group WM text.</param>
        /// <param name="tagWMs">The tag WMs texts.</param>
        /// <param name="session">The session. Can be null if groupWM is null or empty.</param>
        /// <returns>A list of watermark specifications</returns>
        public static IList<WatermarkSpecification> BuildWMSpecificationList(string groupWM, IEnumerable<TagWatermark> tagWMs, Session session)
        {
            List<WatermarkSpecification> ret = new List<WatermarkSpecification>();
            // A null or empty group text adds no entry, and in that case the session is not
            // needed.
            if (!string.IsNullOrEmpty(groupWM))
            {
                if (session == null)
                {
                    throw new System.ArgumentNullException("session");
                }

                RepositoryOptions ropts = Repository.GetOptions(session);
                // Repository options take precedence; the hard-coded defaults of 0 degrees, size
                // 100 and centered are used only when no options are returned.
                if (ropts != null)
                {
                    ret.Add(new WatermarkSpecification
                    {
                        Text = groupWM,
                        Angle = ropts.WatermarkRotationAngle,
                        FooterScale = ropts.WatermarkFooterPointSize,
                        FooterText = ropts.WatermarkFooter ?? "",
                        HeaderScale = ropts.WatermarkHeaderPointSize,
                        HeaderText = ropts.WatermarkHeader ?? "",
                        Position = ropts.WatermarkPosition,
                        Span = ropts.WatermarkPointSize
                    });
                }
                else
                {
                    ret.Add(new WatermarkSpecification
                    {
                        Text = groupWM,
                        Angle = 0,
                        FooterScale = 100,
                        FooterText = "",
                        HeaderScale = 100,
                        HeaderText = "",
                        Position = WatermarkPosition.DeadCenter,
                        Span = 100
                    });
                }
            }

            // Tag watermarks follow the group watermark in the list; null tags and tags with empty
            // text are skipped.
            if (tagWMs != null)
            {
                foreach (TagWatermark tagWM in tagWMs)
                {
                    if (tagWM != null && !string.IsNullOrEmpty(tagWM.WatermarkText))
                    {
                        ret.Add(new WatermarkSpecification(
                               tagWM.WatermarkText,
                               tagWM.WatermarkTextSize,
                               tagWM.WatermarkRotation,
                               tagWM.WatermarkPosition));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds the WM specification list.
        /// </summary>
        /// <param name="groupWM">The group WM text.</param>
        /// <param name="session">The session.</param>
        /// <returns>A list of watermark specifications</returns>
        public static IList<WatermarkSpecification> BuildWMSpecificationList(string groupWM, Session session)
        {
            return BuildWMSpecificationList(groupWM, new TagWatermark[0], session);
        }

        /// <summary>
        /// Builds the WM specification list.
        /// </summary>
        /// <param name="tagWMs">The tag WMs.</param>
        /// <returns>A list of watermark specifications</returns>
        public static IList<WatermarkSpecification> BuildWMSpecificationList(IEnumerable<TagWatermark> tagWMs)
        {
            // The empty group text skips the branch that needs a session, so null is accepted
            // here.
            return BuildWMSpecificationList("", tagWMs, null);
        }
    }
}
