// RIFF/WAVE decoding for the bundled sounds: PCM 8/16/24/32-bit and IEEE float to interleaved samples in -1..1.
// Pure bytes in, floats out; the Unity layer makes the clip.
using System;

namespace PortalGun.Core;

public sealed class WavData
{
    // FrameCount: samples per channel. Samples: interleaved, FrameCount · Channels long.
    public int FrameCount, Channels, SampleRate;
    public float[] Samples;
}

public static class WavReader
{
    const int Pcm = 1, Float = 3, Extensible = 0xFFFE;

    public static bool TryParse(byte[] bytes, out WavData wav, out string why)
    {
        wav = null;
        why = null;
        if (bytes == null || bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE")
        {
            why = "not a RIFF/WAVE file";
            return false;
        }
        int format = 0, channels = 0, rate = 0, bits = 0, dataAt = -1, dataLen = 0;
        // Chunks follow the 12-byte header, each padded to an even length; unknown ones are skipped.
        for (int at = 12; at + 8 <= bytes.Length;)
        {
            string id = Tag(bytes, at);
            int len = BitConverter.ToInt32(bytes, at + 4);
            int body = at + 8;
            if (len < 0 || len > bytes.Length - body) len = bytes.Length - body;  // a truncated last chunk
            if (id == "fmt " && len >= 16)
            {
                format = BitConverter.ToUInt16(bytes, body);
                channels = BitConverter.ToUInt16(bytes, body + 2);
                rate = BitConverter.ToInt32(bytes, body + 4);
                bits = BitConverter.ToUInt16(bytes, body + 14);
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its sub-format GUID.
                if (format == Extensible && len >= 26) format = BitConverter.ToUInt16(bytes, body + 24);
            }
            else if (id == "data")
            {
                dataAt = body;
                dataLen = len;
            }
            at = body + len + (len & 1);
        }
        if (channels <= 0 || rate <= 0) { why = "no usable fmt chunk"; return false; }
        if (dataAt < 0) { why = "no data chunk"; return false; }
        if (!(format == Pcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) && !(format == Float && bits == 32))
        {
            why = $"unsupported format {format} at {bits} bits";
            return false;
        }
        int size = bits / 8;
        int frames = dataLen / (size * channels);
        var samples = new float[frames * channels];
        for (int i = 0; i < samples.Length; i++)
        {
            int o = dataAt + i * size;
            samples[i] = format == Float ? BitConverter.ToSingle(bytes, o)
                : bits == 8 ? (bytes[o] - 128) / 128f                                   // 8-bit is unsigned
                : bits == 16 ? BitConverter.ToInt16(bytes, o) / 32768f
                : bits == 24 ? ((bytes[o] | bytes[o + 1] << 8 | (sbyte)bytes[o + 2] << 16)) / 8388608f
                : BitConverter.ToInt32(bytes, o) / 2147483648f;
        }
        wav = new WavData { FrameCount = frames, Channels = channels, SampleRate = rate, Samples = samples };
        return true;
    }

    static string Tag(byte[] b, int at) =>
        at + 4 <= b.Length ? new string(new[] { (char)b[at], (char)b[at + 1], (char)b[at + 2], (char)b[at + 3] }) : "";
}
