// Stand-in for the OpenCV+Unity asset's additions to OpenCvSharp: `OpenCvSharp.Unity`'s texture conversion parameters and the
// `OpenCvSharp.Demo` namespace (only imported by the program). OpenCvSharp itself (Mat, MatType) is the real OpenCvSharp4 package.
namespace OpenCvSharp
{
    public static class Unity
    {
        /// <summary>How a texture is turned when it is converted to a Mat: mirrored and/or rotated by a multiple of 90 degrees.</summary>
        public class TextureConversionParams
        {
            public bool FlipHorizontally { get; set; }
            public int RotationAngle { get; set; }
        }
    }
}

namespace OpenCvSharp.Demo
{
    // Placeholder: the program only writes `using OpenCvSharp.Demo;`, and a namespace needs a type to exist.
    internal static class NamespacePlaceholder { }
}
