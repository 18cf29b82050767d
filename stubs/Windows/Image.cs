// Stand-in for GDI+ images (System.Drawing.Image and ImageFormat), which throw off Windows. Compiled
// into the library only when the build is not on Windows. It reads PNG images only (their signature and
// IHDR size) and saves them as the same PNG; anything else is an ArgumentException, as GDI+ gives.
using System;
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace System.Drawing
{
    internal sealed class Image : IDisposable
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private readonly byte[] _png;

        private Image(byte[] png)
        {
            _png = png;
            Width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
            Height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        }

        internal int Width { get; }

        internal int Height { get; }

        internal static Image FromStream(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            var png = data.ToArray();
            if (png.Length < 24 || !png.Take(8).SequenceEqual(PngSignature) || !png.Skip(12).Take(4).SequenceEqual("IHDR"u8.ToArray()))
            {
                throw new ArgumentException("Parameter is not valid.");
            }

            return new Image(png);
        }

        internal void Save(Stream stream, ImageFormat format)
        {
            stream.Write(_png, 0, _png.Length);
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Drawing.Imaging
{
    internal sealed class ImageFormat
    {
        internal static ImageFormat Png { get; } = new ImageFormat();
    }
}
