/*
 * Reads XISF files by checking an 8-byte signature, reading a length-prefixed XML header, and
 * taking the first Image element's geometry, sample format, attachment location, optional
 * compression and FITSKeyword attributes. ReadThumbnail turns the pixel block into a subsampled
 * float image by picking every step-th sample, seeking row by row when the data is uncompressed.
 * ReadRawBytes returns the bytes of the first channel plane instead. Compressed blocks pass
 * through DecompressData, which detects sub-block framing, decodes with LZ4 or zlib in
 * DecompressRaw and then reverses byte shuffling. Both public methods return null when a header
 * check fails.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using K4os.Compression.LZ4;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Minimal XISF 1.0 reader that extracts pixel data and FITS keywords.
/// Reads only what's needed for Peek — header XML, embedded images, metadata.
/// </summary>
public static class XisfReader
{
    /// <summary>
    /// Compared byte by byte against the first 8 bytes of the file; any mismatch makes both public
    /// readers return null.
    /// </summary>
    private static readonly byte[] Signature = "XISF0100"u8.ToArray();

    /// <summary>
    /// Read a subsampled thumbnail from an XISF file. Seeks directly to sampled pixels
    /// without loading the full image — fast even for RAW-adjacent 64MB+ files.
    /// </summary>
    public static ImageData? ReadThumbnail(string filePath, int maxDimension = 250)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        using var reader = new BinaryReader(fs);

        var sig = reader.ReadBytes(8);
        if (sig.Length < 8) return null;
        for (int i = 0; i < 8; i++)
            if (sig[i] != Signature[i]) return null;

        // The header is a 32-bit unsigned byte count of XML, then 4 reserved bytes; the check
        // below rejects a length that runs past the end of the file before anything is allocated
        // for it.
        uint headerLen = reader.ReadUInt32();
        reader.ReadUInt32(); // reserved
        if (headerLen > fs.Length - fs.Position) return null;
        byte[] headerBytes = reader.ReadBytes((int)headerLen);
        // Trailing NUL padding is stripped so that XDocument.Parse does not fail on it.
        string xml = Encoding.UTF8.GetString(headerBytes).TrimEnd('\0');

        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch { return null; }

        XNamespace ns = "http://www.pixinsight.com/xisf";
        // The namespaced Image element is tried first, then an unqualified one, so headers written
        // without the default namespace still parse; only the first Image is used.
        var image = doc.Root?.Element(ns + "Image") ?? doc.Root?.Element("Image");
        if (image == null) return null;

        string? geometry = image.Attribute("geometry")?.Value;
        if (geometry == null) return null;

        // Geometry is "width:height[:channels]", e.g. "4144:2822:3" gives width 4144, height 2822
        // and 3 channels; with only two parts, channels defaults to 1.
        var parts = geometry.Split(':');
        if (parts.Length < 2) return null;

        int width = int.Parse(parts[0]);
        int height = int.Parse(parts[1]);
        int channels = parts.Length >= 3 ? int.Parse(parts[2]) : 1;
        if (width <= 0 || height <= 0 || channels <= 0) return null;

        // Extract FITS keywords
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keywords are gathered from both namespaced and unqualified elements; a later keyword
        // whose name matches case-insensitively overwrites an earlier one.
        foreach (var fits in image.Elements(ns + "FITSKeyword"))
        {
            var name = fits.Attribute("name")?.Value;
            // Whitespace, then single quotes, then whitespace again are trimmed, so a value of "'
            // LIGHT '" is stored as "LIGHT".
            var val = fits.Attribute("value")?.Value?.Trim().Trim('\'').Trim();
            if (name != null && val != null) headers[name] = val;
        }
        foreach (var fits in image.Elements("FITSKeyword"))
        {
            var name = fits.Attribute("name")?.Value;
            var val = fits.Attribute("value")?.Value?.Trim().Trim('\'').Trim();
            if (name != null && val != null) headers[name] = val;
        }

        string sampleFormat = image.Attribute("sampleFormat")?.Value ?? "UInt16";
        string? location = image.Attribute("location")?.Value;

        if (location == null || !location.StartsWith("attachment:")) return null;

        // The location has the form "attachment:offset:size", where offset is an absolute byte
        // position in the file and size is the stored (possibly compressed) byte count.
        var locParts = location.Split(':');
        if (locParts.Length < 3) return null;

        long dataOffset = long.Parse(locParts[1]);
        long dataSize = long.Parse(locParts[2]);

        string? compression = image.Attribute("compression")?.Value;

        // An unrecognised sample format maps to 0 bytes per sample and the file is rejected.
        int bytesPerSample = GetBytesPerSample(sampleFormat);
        if (bytesPerSample == 0) return null;

        if (dataOffset < 0 || dataSize < 0) return null;
        // This is the full uncompressed size over all channels and must fit in one array; e.g.
        // 6000×4000×3 UInt16 samples is 144,000,000 bytes.
        long totalBytes = (long)width * height * channels * bytesPerSample;
        if (totalBytes > Array.MaxLength) return null;

        // Compute subsample step — scale down to maxDimension
        int step = Math.Max(1, Math.Max(width, height) / maxDimension);
        // Ceiling division keeps the last partial step: width 6000 and height 4000 with
        // maxDimension 250 give step 24, so the thumbnail is 250×167, and the last sampled column
        // is 249×24 = 5976. Images no larger than maxDimension get step 1 and keep full size.
        int thumbWidth = (int)(((long)width + step - 1) / step);
        int thumbHeight = (int)(((long)height + step - 1) / step);

        // The offsets used below only reach the first width×height samples, so for multi-channel
        // images only the first plane is sampled.
        var pixels = new float[thumbWidth * thumbHeight];

        if (compression != null)
        {
            // Compressed data — must decompress entire block, then subsample
            fs.Seek(dataOffset, SeekOrigin.Begin);
            // At most dataSize bytes are read, capped to what remains in the file after
            // dataOffset.
            var compressedData = reader.ReadBytes((int)Math.Min(dataSize, Math.Max(0, fs.Length - dataOffset)));
            int expectedSize = (int)totalBytes;
            byte[]? rawData = DecompressData(compressedData, compression, expectedSize);
            if (rawData == null) return null;

            SubsamplePixels(rawData, pixels, width, height, thumbWidth, thumbHeight,
                step, sampleFormat, bytesPerSample);
        }
        else
        {
            // Uncompressed — seek directly to sampled rows and columns
            long rowBytes = (long)width * bytesPerSample;
            // Only the source rows that are needed are read, one row per thumbnail row; if a row
            // comes back short because the file ends, the loop stops and the remaining pixels stay
            // 0.
            for (int ty = 0; ty < thumbHeight; ty++)
            {
                int srcRow = ty * step;
                long seekPos = dataOffset + srcRow * rowBytes;
                fs.Seek(seekPos, SeekOrigin.Begin);
                var rowData = reader.ReadBytes((int)Math.Min(rowBytes, Math.Max(0, fs.Length - seekPos)));
                if (rowData.Length < rowBytes) break;

                for (int tx = 0; tx < thumbWidth; tx++)
                {
                    int srcCol = tx * step;
                    int offset = srcCol * bytesPerSample;
                    pixels[ty * thumbWidth + tx] = ReadSample(rowData, offset, sampleFormat);
                }
            }
        }

        // Width and Height describe the thumbnail, while OriginalWidth and OriginalHeight keep the
        // source geometry.
        return new ImageData
        {
            Pixels = pixels,
            Width = thumbWidth,
            Height = thumbHeight,
            OriginalWidth = width,
            OriginalHeight = height,
            Channels = channels,
            Headers = headers,
        };
    }

    /// <summary>
    /// Read the raw sample bytes of the first image plane, with its width, height,
    /// sample format and FITS keywords.
    /// </summary>
    public static (byte[], int, int, string, Dictionary<string, string>)? ReadRawBytes(string filePath)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        using var reader = new BinaryReader(fs);

        var sig = reader.ReadBytes(8);
        if (sig.Length < 8) return null;
        for (int i = 0; i < 8; i++)
            if (sig[i] != Signature[i]) return null;

        uint headerLen = reader.ReadUInt32();
        reader.ReadUInt32(); // reserved
        if (headerLen > fs.Length - fs.Position) return null;
        byte[] headerBytes = reader.ReadBytes((int)headerLen);
        string xml = Encoding.UTF8.GetString(headerBytes).TrimEnd('\0');

        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch { return null; }

        XNamespace ns = "http://www.pixinsight.com/xisf";
        var image = doc.Root?.Element(ns + "Image") ?? doc.Root?.Element("Image");
        if (image == null) return null;

        string? geometry = image.Attribute("geometry")?.Value;
        if (geometry == null) return null;

        var parts = geometry.Split(':');
        if (parts.Length < 2) return null;

        int width = int.Parse(parts[0]);
        int height = int.Parse(parts[1]);
        int channels = parts.Length >= 3 ? int.Parse(parts[2]) : 1;
        if (width <= 0 || height <= 0 || channels <= 0) return null;

        // Extract FITS keywords
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Namespaced keywords come first, then unqualified ones, so an unqualified duplicate wins,
        // matching ReadThumbnail.
        foreach (var fits in image.Elements(ns + "FITSKeyword").Concat(image.Elements("FITSKeyword")))
        {
            var name = fits.Attribute("name")?.Value;
            var val = fits.Attribute("value")?.Value?.Trim().Trim('\'').Trim();
            if (name != null && val != null) headers[name] = val;
        }

        string sampleFormat = image.Attribute("sampleFormat")?.Value ?? "UInt16";
        string? location = image.Attribute("location")?.Value;

        if (location == null || !location.StartsWith("attachment:")) return null;

        var locParts = location.Split(':');
        if (locParts.Length < 3) return null;

        long dataOffset = long.Parse(locParts[1]);
        long dataSize = long.Parse(locParts[2]);

        int bytesPerSample = GetBytesPerSample(sampleFormat);
        if (bytesPerSample == 0) return null;

        if (dataOffset < 0 || dataSize < 0) return null;
        long totalBytes = (long)width * height * channels * bytesPerSample;
        if (totalBytes > Array.MaxLength) return null;

        string? compression = image.Attribute("compression")?.Value;

        // Only the first plane is returned
        long planeBytes = (long)width * height * bytesPerSample;
        byte[] rawData;

        if (compression != null)
        {
            fs.Seek(dataOffset, SeekOrigin.Begin);
            var compressedData = reader.ReadBytes((int)Math.Min(dataSize, Math.Max(0, fs.Length - dataOffset)));
            byte[]? decompressed = DecompressData(compressedData, compression, (int)totalBytes);
            // The whole block is decompressed because the data must be decoded from its start;
            // only the first plane is then copied out.
            if (decompressed == null || decompressed.Length < planeBytes) return null;

            rawData = new byte[planeBytes];
            Buffer.BlockCopy(decompressed, 0, rawData, 0, (int)planeBytes);
        }
        else
        {
            fs.Seek(dataOffset, SeekOrigin.Begin);
            // If the file ends before a full plane, the returned array is shorter than planeBytes.
            rawData = reader.ReadBytes((int)Math.Min(planeBytes, Math.Max(0, fs.Length - dataOffset)));
        }

        // The tuple holds the plane bytes, width, height, sample format string and the keyword
        // dictionary, in that order.
        return (rawData, width, height, sampleFormat, headers);
    }

    private static void SubsamplePixels(byte[] rawData, float[] pixels, int width, int height,
        int thumbWidth, int thumbHeight, int step, string sampleFormat, int bytesPerSample)
    {
        long rowBytes = (long)width * bytesPerSample;
        for (int ty = 0; ty < thumbHeight; ty++)
        {
            int srcRow = ty * step;
            for (int tx = 0; tx < thumbWidth; tx++)
            {
                int srcCol = tx * step;
                long offset = srcRow * rowBytes + (long)srcCol * bytesPerSample;
                // Samples that would fall outside a decompressed buffer shorter than expected are
                // skipped and left at 0.
                if (offset + bytesPerSample <= rawData.Length)
                    pixels[ty * thumbWidth + tx] = ReadSample(rawData, (int)offset, sampleFormat);
            }
        }
    }

    private static float ReadSample(byte[] data, int offset, string sampleFormat)
    {
        // Samples are little-endian. Integer formats are scaled toward [0,1]: UInt8 by 255, UInt16
        // by 65535, UInt32 by 2^32, so its maximum lands just under 1. Float formats are returned
        // as stored, and unknown formats give 0.
        return sampleFormat switch
        {
            "UInt8" => data[offset] / 255f,
            "UInt16" => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset)) / 65535f,
            "UInt32" => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)) / 4294967296f,
            "Float32" => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset))),
            "Float64" => (float)BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(offset))),
            _ => 0f,
        };
    }

    private static int GetBytesPerSample(string sampleFormat) => sampleFormat switch
    {
        "UInt8" => 1, "UInt16" => 2, "UInt32" => 4, "Float32" => 4, "Float64" => 8, _ => 0
    };

    /// <summary>
    /// Decompress a block per XISF spec:
    /// "Algorithm:UncompressedByteSize[:ShuffleItemSize]"
    /// When compressedSize != uncompressedSize, data contains sub-blocks.
    /// </summary>
    private static byte[]? DecompressData(byte[] compressedData, string compression, int expectedSize)
    {
        // The compression string is "algo[+sh]:size[:itemSize]", lowercased; e.g.
        // "lz4+sh:48000000:2" gives algorithm lz4, shuffled, 48,000,000 bytes, item size 2.
        var parts = compression.Split(':');
        string baseAlgo = parts[0].ToLowerInvariant();
        bool shuffled = baseAlgo.EndsWith("+sh");
        string algo = shuffled ? baseAlgo.Replace("+sh", "") : baseAlgo;

        // Parse uncompressed size from spec (may differ from expectedSize)
        long uncompressedSize = expectedSize;
        // If the size field is missing or unparsable, the caller's expected size is used instead.
        if (parts.Length >= 2 && long.TryParse(parts[1], out long parsed))
            uncompressedSize = parsed;
        // The range check allows the later casts of uncompressedSize to int.
        if (uncompressedSize < 0 || uncompressedSize > Array.MaxLength)
            return null;

        // Parse shuffle item size from spec
        int shuffleItemSize = 1;
        // An item size of 1, the default, means unshuffling would leave the bytes as they are, so
        // it is skipped.
        if (shuffled && parts.Length >= 3 && int.TryParse(parts[2], out int parsedShuffle))
            shuffleItemSize = parsedShuffle;

        try
        {
            byte[] result;

            bool hasSubBlocks = false;
            // The first 16 bytes are read as two little-endian 64-bit lengths; the data counts as
            // sub-block framed only if the compressed length fits in the remaining bytes and the
            // uncompressed length fits in the total. Otherwise the whole buffer is decoded as one
            // stream.
            if (compressedData.Length >= 16)
            {
                ulong cs = BinaryPrimitives.ReadUInt64LittleEndian(compressedData.AsSpan(0));
                ulong us = BinaryPrimitives.ReadUInt64LittleEndian(compressedData.AsSpan(8));
                hasSubBlocks = cs > 0 && cs <= (ulong)(compressedData.Length - 16) && us > 0 && us <= (ulong)uncompressedSize;
            }

            if (hasSubBlocks)
            {
                result = DecompressSubBlocks(compressedData, algo, (int)uncompressedSize);
            }
            else
            {
                result = DecompressRaw(compressedData, 0, compressedData.Length, algo, (int)uncompressedSize);
            }

            // Un-shuffle
            if (shuffled && shuffleItemSize > 1)
                ByteUnshuffle(result, shuffleItemSize);

            return result;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] DecompressSubBlocks(byte[] compressedData, string baseAlgo, int uncompressedSize)
    {
        // Sub-block headers are little-endian
        var result = new byte[uncompressedSize];
        int resultPos = 0;
        int srcPos = 0;

        // Each sub-block is an 8-byte compressed size, an 8-byte uncompressed size and then the
        // payload. A zero size or a payload running past the input ends the loop, leaving any
        // unfilled tail of the result as zeros.
        while (srcPos + 16 <= compressedData.Length && resultPos < uncompressedSize)
        {
            ulong subCompSize = BinaryPrimitives.ReadUInt64LittleEndian(compressedData.AsSpan(srcPos));
            srcPos += 8;
            ulong subUnSize = BinaryPrimitives.ReadUInt64LittleEndian(compressedData.AsSpan(srcPos));
            srcPos += 8;

            if (subCompSize == 0 || subUnSize == 0 || subCompSize > (ulong)(compressedData.Length - srcPos))
                break;

            // An oversized sub-block throws instead of truncating; DecompressData turns this into
            // null.
            if (subUnSize > (ulong)(uncompressedSize - resultPos))
                throw new InvalidDataException("Sub-block exceeds uncompressed size");

            // Equal sizes mean the sub-block is stored uncompressed, so it is copied directly.
            if (subCompSize == subUnSize)
            {
                Buffer.BlockCopy(compressedData, srcPos, result, resultPos, (int)subUnSize);
            }
            else
            {
                var subResult = DecompressRaw(compressedData, srcPos, (int)subCompSize, baseAlgo, (int)subUnSize);
                Buffer.BlockCopy(subResult, 0, result, resultPos, (int)subUnSize);
            }

            srcPos += (int)subCompSize;
            resultPos += (int)subUnSize;
        }

        return result;
    }

    private static byte[] DecompressRaw(byte[] data, int offset, int length, string baseAlgo, int uncompressedSize)
    {
        switch (baseAlgo)
        {
            // lz4 and lz4hc share one block decoder; a negative return from LZ4Codec.Decode
            // signals corrupt input and is turned into an exception.
            case "lz4":
            case "lz4hc":
            {
                var result = new byte[uncompressedSize];
                int decoded = LZ4Codec.Decode(data, offset, length, result, 0, uncompressedSize);
                if (decoded < 0) throw new InvalidDataException($"LZ4 decode failed (returned {decoded})");
                return result;
            }
            case "zlib":
            {
                // Raw .NET DeflateStream can't handle zlib headers — strip the 2-byte
                // zlib header (0x78 xx) before decompressing as raw deflate
                using var ms = new MemoryStream(data, offset, length);
                ms.ReadByte(); // skip CMF
                ms.ReadByte(); // skip FLG
                using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
                var result = new byte[uncompressedSize];
                int totalRead = 0;
                // DeflateStream may return fewer bytes per call, so reads repeat until the buffer
                // is full or the stream ends; if the stream ends early, the rest of the result
                // stays zero. Trailing checksum bytes are never read.
                while (totalRead < uncompressedSize)
                {
                    int read = deflate.Read(result, totalRead, uncompressedSize - totalRead);
                    if (read == 0) break;
                    totalRead += read;
                }
                return result;
            }
            default:
                throw new NotSupportedException($"Unsupported compression: {baseAlgo}");
        }
    }

    /// <summary>
    /// Reverse XISF byte shuffling.
    /// Bytes are stored by level: level 0 across all items, then level 1, etc.
    /// </summary>
    private static void ByteUnshuffle(byte[] data, int itemSize)
    {
        int dataLen = data.Length;
        int items = dataLen / itemSize;
        var temp = new byte[dataLen];
        Buffer.BlockCopy(data, 0, temp, 0, dataLen);

        // Byte j of item i is stored at j×items+i; e.g. itemSize 2 and 3 items stored as [a0 b0 c0
        // a1 b1 c1] become [a0 a1 b0 b1 c0 c1]. Any trailing bytes beyond items×itemSize are left
        // untouched.
        for (int i = 0; i < items; i++)
            for (int j = 0; j < itemSize; j++)
                data[i * itemSize + j] = temp[j * items + i];
    }
}
