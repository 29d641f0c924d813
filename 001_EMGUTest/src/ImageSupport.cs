/*
 * Converts between Kinect depth frames, WPF BitmapSource and Emgu CV Image. HandAnalyzer colors
 * each depth frame with GenerateColorBytes and wraps the bytes in a Bgr32 BitmapSource. It then
 * turns that into an Emgu image with GetImage for filtering, and turns the processed image back
 * with ToBitmapSource for display.
 */
using System;
using System.Windows.Media.Imaging;
using Emgu.CV;
using System.Windows;
using System.Windows.Interop;
using Emgu.CV.Structure;
using System.Runtime.InteropServices;
using System.Windows.Media;
using Microsoft.Kinect;

namespace EMGUTest
{
    public static class ImageSupport
    {
        [DllImport("gdi32")]
        //in this way we release the unmanaged GDI objects
        //we allocate in the heap, and we handle it manually.
        private static extern int DeleteObject(IntPtr o);

        /// <summary>
        /// Copies the WPF pixels into a 32-bit GDI bitmap, whose byte order of blue, green, red and
        /// unused matches Bgr32, then builds the Emgu image from that bitmap.
        /// </summary>
        public static Image<Bgr, byte> GetImage(BitmapSource source)
        {
            System.Drawing.Bitmap btm = new System.Drawing.Bitmap(source.PixelWidth, source.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            var data = btm.LockBits(
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, btm.Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            // Int32Rect.Empty copies the whole source into the locked buffer, whose size is the
            // row count times the bitmap's stride.
            source.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
            btm.UnlockBits(data);
            Image<Bgr, Byte> theImage = new Image<Bgr, byte>(btm);
            btm.Dispose();  //the pixels are copied, so the GDI bitmap is released
            return theImage;
        }

    public static BitmapSource ToBitmapSource(IImage image)
    {
        using (System.Drawing.Bitmap source = image.Bitmap)
        {
            // Each GetHbitmap call allocates a new GDI object, so the DeleteObject below must run
            // on every conversion or GDI handles accumulate.
            IntPtr ptr = source.GetHbitmap(); //obtain the Hbitmap

            BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                ptr,
                IntPtr.Zero,
                Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

            DeleteObject(ptr); //release the HBitmap

            return bs;
        }
    }
        public static byte[] GenerateColorBytes(DepthImageFrame dephtFrame)
        {
            short[] rawDepthData = new short[dephtFrame.PixelDataLength];
            dephtFrame.CopyPixelDataTo(rawDepthData);

            // Four bytes per pixel for Bgr32; the fourth byte is never written, so it stays zero.
            Byte[] pixels = new byte[dephtFrame.Width * dephtFrame.Height * 4];

            const int BlueIndex = 0;
            const int GreenIndex = 1;
            const int RedIndex = 2;

            // Turn the depth into a color image, marking in green the pixels in the hand's depth range
            for (int depthIndex = 0, colorIndex = 0;
                depthIndex < rawDepthData.Length && colorIndex < pixels.Length;
                depthIndex++, colorIndex += 4)
            {
                int player = rawDepthData[depthIndex] & DepthImageFrame.PlayerIndexBitmask;
                // Shifting off the player-index bits leaves only the depth value.
                int depth = rawDepthData[depthIndex] >> DepthImageFrame.PlayerIndexBitmaskWidth;

                // Only depths above 800 and up to 1200 turn green; nearer pixels, farther pixels
                // and zero readings stay black, so later steps see the hand as the nonzero region.
                // For example, a depth of 1000 gives green and 1300 gives black.
                if (depth <= 800)
                {
                    pixels[colorIndex + BlueIndex] = 0;
                    pixels[colorIndex + GreenIndex] = 0;
                    pixels[colorIndex + RedIndex] = 0;
                }
                else if (depth > 800 && depth <= 1200)
                {
                    pixels[colorIndex + BlueIndex] = 0;
                    pixels[colorIndex + GreenIndex] = 0xFF;
                    pixels[colorIndex + RedIndex] = 0;
                }
                else
                {
                    pixels[colorIndex + BlueIndex] = 0;
                    pixels[colorIndex + GreenIndex] = 0;
                    pixels[colorIndex + RedIndex] = 0;
                }
            }
            return pixels;
        }

            }

        }
