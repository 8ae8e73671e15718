/*
 * Reads the pixel size of a PNG, JPEG or TIFF reference image from its header alone and builds a
 * quad scaled at a fixed pixel density. The quad has two faces that share positions but have
 * opposite normals, so it shows from both sides. Read hands TIFF files to TiffReferenceImage. For
 * other files it checks for the PNG signature or the JPEG start marker and walks JPEG segments
 * through ReadJpegSize. ValidateEncodedImage applies the same header parsing to in-memory bytes,
 * and both paths enforce the same dimension limits. All multi-byte integers are read big-endian
 * through ReadInt16 and ReadInt32.
 */
using System;
using System.IO;

namespace Stencil
{
    /// <summary>Creates a single double-sided quad for an explicitly selected image reference.</summary>
    public static class ImageReferenceImporter
    {
        /// <summary>
        /// Image pixels per metre of quad: a 540 by 270 pixel image becomes a quad 2 m wide and 1 m
        /// tall.
        /// </summary>
        public const float PixelsPerMetre = 270f;

        /// <summary>
        /// Decides by extension only; Read checks the contents and throws if they are neither PNG
        /// nor JPEG.
        /// </summary>
        public static bool Supports(string path)
        {
            string ext = Path.GetExtension(path);
            return string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
                TiffReferenceImage.Supports(path);
        }

        public static ReferenceMeshData Read(string path)
        {
            int width, height;
            if (TiffReferenceImage.Supports(path)) TiffReferenceImage.Size(path, out width, out height);
            else using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                byte[] header = reader.ReadBytes(8);
                // After the eight-byte PNG signature, the first chunk must be IHDR, and its first
                // two fields are width and height.
                if (header.Length == 8 && header[0] == 137 && header[1] == 80 && header[2] == 78 && header[3] == 71 && header[4] == 13 && header[5] == 10 && header[6] == 26 && header[7] == 10)
                {
                    // IHDR data is always 13 bytes, so any other chunk length means the file is
                    // rejected.
                    if (ReadInt32(reader) != 13 || reader.ReadByte() != 'I' || reader.ReadByte() != 'H' || reader.ReadByte() != 'D' || reader.ReadByte() != 'R')
                        throw new InvalidDataException("Invalid PNG header.");
                    width = ReadInt32(reader);
                    height = ReadInt32(reader);
                }
                else if (header.Length >= 2 && header[0] == 0xff && header[1] == 0xd8)
                {
                    // ReadBytes(8) consumed past the two-byte start marker, so rewind to just
                    // after it before scanning segments.
                    stream.Position = 2;
                    ReadJpegSize(reader, out width, out height);
                }
                else throw new InvalidDataException("Reference images must be PNG or JPEG.");
            }
            CheckSize(width, height);
            // Half extents centre the quad on the origin: 540 px / (270 * 2) gives 1, so x runs
            // from -1 to 1.
            float half_width = width / (PixelsPerMetre * 2f), half_height = height / (PixelsPerMetre * 2f);
            // Vertices 0-3 are the back face and 4-7 the front face; positions are duplicated so
            // each face can carry its own normal.
            var vertices = new[]
            {
                new Float3(-half_width, -half_height, 0), new Float3(half_width, -half_height, 0), new Float3(half_width, half_height, 0), new Float3(-half_width, half_height, 0),
                new Float3(-half_width, -half_height, 0), new Float3(half_width, -half_height, 0), new Float3(half_width, half_height, 0), new Float3(-half_width, half_height, 0)
            };
            var uvs = new[] { new Float2(0,0), new Float2(1,0), new Float2(1,1), new Float2(0,1), new Float2(0,0), new Float2(1,0), new Float2(1,1), new Float2(0,1) };
            var normals = new[] { new Float3(0,0,-1), new Float3(0,0,-1), new Float3(0,0,-1), new Float3(0,0,-1), new Float3(0,0,1), new Float3(0,0,1), new Float3(0,0,1), new Float3(0,0,1) };
            // The first two triangles are wound opposite to the last two, so each face's winding
            // agrees with its own normal.
            var indices = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 };
            // One submesh reuses the whole index array, covering both faces.
            return new ReferenceMeshData(vertices, indices, uvs, normals, new[] { new ReferenceSubmeshData("Image", indices) });
        }

        /// <summary>
        /// Scans for 0xFF marker prefixes, skipping fill bytes, stuffed zeros, SOI, TEM and RST
        /// markers, which carry no length. The scan stops at EOI or SOS. The first start-of-frame
        /// segment found supplies the size.
        /// </summary>
        private static void ReadJpegSize(BinaryReader reader, out int width, out int height)
        {
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                if (reader.ReadByte() != 0xff) continue;
                int marker;
                do { marker = reader.ReadByte(); } while (marker == 0xff);
                if (marker == 0 || marker == 0xd8) continue;
                if (marker == 1 || (marker >= 0xd0 && marker <= 0xd7)) continue;
                if (marker == 0xd9 || marker == 0xda) break;
                int length = ReadInt16(reader);
                // The length counts its own two bytes, so a value below 2, or a segment running
                // past the end, stops the scan and ends in the exception below.
                if (length < 2 || reader.BaseStream.Position + length - 2 > reader.BaseStream.Length) break;
                // Start-of-frame markers C0-CF except C4, C8 and CC, which share that range but
                // are not frames.
                if (marker >= 0xc0 && marker <= 0xcf && marker != 0xc4 && marker != 0xc8 && marker != 0xcc)
                {
                    // A frame segment needs at least its precision byte, then height and width, in
                    // that order.
                    if (length < 8) break;
                    reader.ReadByte();
                    height = ReadInt16(reader);
                    width = ReadInt16(reader);
                    return;
                }
                // Skip the remaining payload of a non-frame segment.
                reader.BaseStream.Seek(length - 2, SeekOrigin.Current);
            }
            throw new InvalidDataException("JPEG dimensions could not be read.");
        }

        /// <summary>
        /// Same header parsing as Read, but on a byte array and without TIFF; it only throws and
        /// returns nothing.
        /// </summary>
        internal static void ValidateEncodedImage(byte[] bytes)
        {
            int width, height;
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream))
            {
                byte[] header = reader.ReadBytes(8);
                if (header.Length == 8 && header[0] == 137 && header[1] == 80 && header[2] == 78 && header[3] == 71 && header[4] == 13 && header[5] == 10 && header[6] == 26 && header[7] == 10)
                {
                    // Reads the chunk length and chunk type as two 32-bit big-endian integers.
                    if (ReadInt32(reader) != 13 || ReadInt32(reader) != 0x49484452) throw new InvalidDataException("Invalid embedded PNG header.");
                    width = ReadInt32(reader);
                    height = ReadInt32(reader);
                }
                else if (header.Length >= 2 && header[0] == 0xff && header[1] == 0xd8)
                {
                    stream.Position = 2;
                    ReadJpegSize(reader, out width, out height);
                }
                else throw new InvalidDataException("GLB textures must be PNG or JPEG.");
            }
            // Each side must be 1 to 32768 and the pixel count at most 134217728: 16384 by 8192
            // passes exactly, 16384 by 8193 fails.
            if (width < 1 || height < 1 || width > 32768 || height > 32768 || (long)width * height > 134217728L)
                throw new InvalidDataException("Embedded image dimensions exceed the limit.");
        }

        /// <summary>
        /// Same bounds as ValidateEncodedImage, applied to sizes Read obtained from a file.
        /// </summary>
        internal static void CheckSize(int width, int height)
        {
            if (width < 1 || height < 1 || width > 32768 || height > 32768 || (long)width * height > 134217728L)
                throw new InvalidDataException("Reference image dimensions are invalid or too large.");
        }

        /// <summary>
        /// High byte first; C# evaluates operands left to right, and ReadByte throws
        /// EndOfStreamException on truncated data.
        /// </summary>
        private static int ReadInt16(BinaryReader reader) { return reader.ReadByte() << 8 | reader.ReadByte(); }
        private static int ReadInt32(BinaryReader reader) { return ReadInt16(reader) << 16 | ReadInt16(reader); }
    }
}
