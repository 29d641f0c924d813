// This project's replacement for Emgu CV 2.x: Capture reads the first video stream of an AVI file
// whose frames are uncompressed 24- or 32-bit DIBs or MJPG (each frame a JPEG).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class Capture : IDisposable
    {
        private readonly BinaryReader _reader;
        // Offset and size in the file of each frame of the video stream, in order.
        private readonly List<long[]> _frames = new List<long[]>();
        private int _next, _streams, _videoStream = -1, _width, _height, _bitCount, _compression;
        private double _fps;

        public Capture(string fileName)
        {
            _reader = new BinaryReader(File.OpenRead(fileName));
            ReadChunks(_reader.BaseStream.Length);
        }

        // Walks the RIFF chunks up to end, going into RIFF and LIST chunks.
        private void ReadChunks(long end)
        {
            Stream file = _reader.BaseStream;
            while (file.Position + 8 <= end)
            {
                string id = Encoding.ASCII.GetString(_reader.ReadBytes(4));
                long size = _reader.ReadUInt32(), start = file.Position;
                if (id == "RIFF" || id == "LIST")
                {
                    _reader.ReadBytes(4);
                    ReadChunks(start + size);
                }
                else if (id == "strh")
                {
                    _streams++;
                    if (_videoStream < 0 && Encoding.ASCII.GetString(_reader.ReadBytes(4)) == "vids")
                    {
                        _videoStream = _streams - 1;
                        file.Position = start + 20;
                        uint scale = _reader.ReadUInt32(), rate = _reader.ReadUInt32();
                        _fps = (double)rate / scale;
                    }
                }
                else if (id == "strf" && _videoStream == _streams - 1 && _width == 0)
                {
                    _reader.ReadUInt32();
                    _width = _reader.ReadInt32();
                    _height = _reader.ReadInt32();
                    _reader.ReadUInt16();
                    _bitCount = _reader.ReadUInt16();
                    _compression = _reader.ReadInt32();
                }
                else if (size > 0 && id.StartsWith(_videoStream.ToString("D2")) && (id.EndsWith("db") || id.EndsWith("dc")))
                    _frames.Add(new[] { start, size });
                file.Position = start + size + (size & 1);
            }
        }

        /// <summary>The next frame, or null after the last.</summary>
        public Image<Bgr, byte> QueryFrame()
        {
            if (_next >= _frames.Count)
                return null;
            _reader.BaseStream.Position = _frames[_next][0];
            byte[] data = _reader.ReadBytes((int)_frames[_next++][1]);
            if (_compression != 0)
                using (var bitmap = new Bitmap(new MemoryStream(data)))
                    return new Image<Bgr, byte>(bitmap);

            // A DIB's rows are padded to 4 bytes and stored bottom-up when the height is positive.
            int height = Math.Abs(_height), bytes = _bitCount / 8, stride = (_width * _bitCount + 31) / 32 * 4;
            var image = new Image<Bgr, byte>(new Size(_width, height));
            for (int y = 0; y < height; y++)
                for (int x = 0; x < _width; x++)
                    for (int c = 0; c < 3; c++)
                        image.Data[y, x, c] = data[(_height > 0 ? height - 1 - y : y) * stride + x * bytes + c];
            return image;
        }

        public double GetCaptureProperty(CAP_PROP property)
        {
            return property == CAP_PROP.CV_CAP_PROP_FPS ? _fps : 0;
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
