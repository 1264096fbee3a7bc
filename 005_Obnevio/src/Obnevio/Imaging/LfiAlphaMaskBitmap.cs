/*
 * A bitmap-source subclass that can only be made by derived types; its Freezable factory keeps
 * clones of this type.
 */
using System.Windows;

namespace Obnevio.Imaging
{
    #region LfiAlphaMask Class

    public class LfiAlphaMaskBitmap : LfiBitmapSource
    {

        protected LfiAlphaMaskBitmap() { }

        protected override Freezable CreateInstanceCore()
        {
            return new LfiAlphaMaskBitmap();
        }

    } // LfiAlphaMaskBitmap

    #endregion
}
