/*
 * Part of the decoder that exposes its frames and container format, builds a writeable bitmap for
 * one frame from whichever input it holds, and maps numeric format codes onto LfiContainerFormat.
 * The stream, path and buffer fields are alternative inputs, and GetBitmap uses the first non-null
 * one in that order.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace Obnevio.Imaging
{
    #region LfiBitmapDecoder class

    public sealed partial class LfiBitmapDecoder
    {
        #region Public Members

        public ReadOnlyCollection<LfiBitmapFrame> Frames
        {
            get { return m_frames; }
        }

        public LfiContainerFormat ContainerFormat
        {
            get { return m_format; }
        }

        #endregion
        #region Internal Members

        /// <summary>
        /// A stream wins over a path, and a path wins over the buffer; when both are null, the
        /// buffer is passed on even if it is null too.
        /// </summary>
        internal LfiBitmapSource GetBitmap(int frameIndex)
        {
            if (m_stream != null)
                return new LfiWriteableBitmap(m_stream, frameIndex);

            if (m_path != null)
                return new LfiWriteableBitmap(new Uri(m_path), frameIndex);

            return new LfiWriteableBitmap(m_buffer, frameIndex);
        } // GetBitmap()

        #endregion


        /// <summary>
        /// Stores its result in m_format instead of returning it; for example, 20 gives Png, 13
        /// gives Tiff, and 2 or any unlisted code such as 99 gives Unknown.
        /// </summary>
        private void TranslateFormatCode(int lfwicCode)
        {
            switch (lfwicCode)
            {
                case 2:
                case 6:
                case 7:
                case 8:
                case 9:
                // Codes 2 and 6 through 9 fall into Unknown together with every code not listed.
                default:
                    m_format = LfiContainerFormat.Unknown;
                    return;
                case 1:
                    m_format = LfiContainerFormat.Bmp;
                    return;
                case 3:
                    m_format = LfiContainerFormat.Gif;
                    return;
                case 4:
                    m_format = LfiContainerFormat.Ico;
                    return;
                case 5:
                    m_format = LfiContainerFormat.Pcx;
                    return;
                case 31:
                    m_format = LfiContainerFormat.Jpx;
                    return;
                case 32:
                    m_format = LfiContainerFormat.JpegXR;
                    return;
                case 20:
                    m_format = LfiContainerFormat.Png;
                    return;
                case 30:
                    m_format = LfiContainerFormat.Jpeg;
                    return;
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                // Tiff covers the whole range 10 through 17 as well as 256 and 511.
                case 256:
                case 511:
                    m_format = LfiContainerFormat.Tiff;
                    return;
            }
        }  // TranslateCode

        #region Private Fields

        private Stream m_stream;
        private string m_path;
        private byte[] m_buffer;
        /// <summary>
        /// Read-only view handed out by Frames.
        /// </summary>
        private ReadOnlyCollection<LfiBitmapFrame> m_frames;
        private LfiContainerFormat m_format;

        #endregion
    }

    #endregion
}
