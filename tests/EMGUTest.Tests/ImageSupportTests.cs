/*
 * Checks that converting a one-row depth frame to colour bytes paints only depths 801 to 1200 mm
 * green, whatever the player bits, and everything else black.
 */
using EMGUTest;
using Microsoft.Kinect;
using System.Linq;
using Xunit;

namespace EMGUTest.Tests
{
    public class ImageSupportTests
    {
        [Fact]
        public void DepthPreviewPaintsOnlyTheHandBandGreen()
        {
            // Raw values hold the depth in millimetres above the three player bits.
            short[] raw = { 800 << 3, 801 << 3, 1200 << 3 | 7, 1201 << 3, 800 << 3 | 7, 1201 << 3 | 7 };
            byte[] pixels = ImageSupport.GenerateColorBytes(new DepthImageFrame(raw.Length, 1, raw));

            byte[] black = { 0, 0, 0, 0 }, green = { 0, 255, 0, 0 };
            // Both 800 and 1201 stay black, with or without player bits 7, so the test pins both
            // band edges; each pixel is the four bytes starting at index i * 4.
            Assert.Equal(new[] { black, green, green, black, black, black },
                new[] { 0, 1, 2, 3, 4, 5 }.Select(i => pixels.Skip(i * 4).Take(4).ToArray()));
        }
    }
}
