/*
 * Defines an imaging exception based on COMException whose constructors all forward to the base
 * constructors, plus a small options struct for alpha blending. The protected constructor supports
 * serialization.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;

namespace Obnevio.Imaging
{
    [Serializable]
    public class ObnevioImagingException : System.Runtime.InteropServices.COMException 
    {
        protected ObnevioImagingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        /// <summary>
        /// errorCode becomes the exception's HResult through the COMException constructor.
        /// </summary>
        public ObnevioImagingException(string message, int errorCode) : base(message, errorCode) { }
        public ObnevioImagingException(string message, System.Exception innerException) : base(message, innerException) { }
        public ObnevioImagingException(string message) : base(message) { }
        public ObnevioImagingException() { }
    }

    /// <summary>
    /// As a struct, both flags default to false.
    /// </summary>
    public struct AlphaBlendOptions
    {
        public bool NegateMask { get; set; }
        public bool DisableDoubleRendering { get; set; }
    }
} // namespace Obnevio.Imaging
