/*
 * Holds an image's height, width and position, plus XCoff and YCoff, as plain settable double
 * properties.
 */
namespace WatermarkDesktop.Models
{
    public class ImageInfo
    {
        public double Height { get; set; }
        public double Width { get; set; }
        public double XPos { get; set; }
        public double YPos { get; set; }
        public double XCoff { get; set; }
        public double YCoff { get; set; }
    }
}
