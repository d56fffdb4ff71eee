/*
 * Parses a WAV file held in memory into a mono float signal. It checks the RIFF/WAVE header and
 * walks the chunks from byte 12 to find the first fmt chunk and the first data chunk. It then
 * validates the channel count, sample rate, format tag and bit depth. Each frame becomes one
 * float, the average of its channels, and the result also records the source rate, channel count,
 * bit depth and the largest absolute sample.
 */
using System;

namespace TrollReplacer
{
    /// WAV-Decoder aus einem Byte-Array:
    /// RIFF-Chunks durchsuchen, fmt auslesen - unterstuetzt 8/16/24/32-Bit-PCM und 32/64-Bit IEEE-Float.
    internal static class WavLoader
    {
        /// <summary>Ergebnis der WAV-Analyse.</summary>
        internal sealed class WavData
        {
            public float[] Samples;
            public int SampleRate;
            public int SourceChannels;
            public int SourceBits;
            public float Peak;
        }

        /// <summary>
        /// Turns the four bytes at pos into a chunk ID; the caller must make sure pos+3 is inside
        /// the array, which the chunk loop guarantees through its pos+8 bound.
        /// </summary>
        private static string Tag(byte[] b, int pos)
        {
            return new string(new char[] { (char)b[pos], (char)b[pos + 1], (char)b[pos + 2], (char)b[pos + 3] });
        }

        public static WavData Parse(byte[] b)
        {
            if (b == null || b.Length < 44)
                throw new Exception("Datei ist zu klein, um eine WAV zu sein.");
            if (Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE")
                throw new Exception("Kein gueltiges RIFF/WAVE-Format (ist es evtl. eine umbenannte MP3/OGG?).");

            int fmt = 0, ch = 0, rate = 0, bits = 0;
            bool haveFmt = false;
            int dataPos = -1;
            long dataSize = 0;

            long pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Tag(b, (int)pos);
                // The size is an unsigned 32-bit field, kept in a long so that sizes above
                // int.MaxValue do not become negative.
                long size = BitConverter.ToUInt32(b, (int)pos + 4);
                long body = pos + 8;
                if (id == "fmt " && !haveFmt)
                {
                    if (size < 16 || body + 16 > b.Length) throw new Exception("fmt-Chunk ist beschaedigt.");
                    fmt = BitConverter.ToUInt16(b, (int)body);
                    ch = BitConverter.ToUInt16(b, (int)body + 2);
                    rate = BitConverter.ToInt32(b, (int)body + 4);
                    bits = BitConverter.ToUInt16(b, (int)body + 14);
                    // For WAVE_FORMAT_EXTENSIBLE, the real format code is the first two bytes of
                    // the subformat GUID at body offset 24, so an extensible float file ends up
                    // with tag 3.
                    if (fmt == 0xFFFE && size >= 26 && body + 26 <= b.Length)
                        fmt = BitConverter.ToUInt16(b, (int)body + 24); // Untertyp bei WAVE_FORMAT_EXTENSIBLE
                    haveFmt = true;
                }
                else if (id == "data" && dataPos < 0)
                {
                    dataPos = (int)body;
                    // Clamps the size to the bytes actually present, so a truncated file still
                    // decodes the frames it contains.
                    dataSize = Math.Min(size, b.Length - body);
                }
                // Chunks are padded to an even length: a 17-byte chunk at pos 12 gives next = 20 +
                // 17 + 1 = 38.
                long next = body + size + (size & 1);
                // A data chunk whose declared size runs past the end stops the walk here, but its
                // position has already been recorded.
                if (next <= pos || next > b.Length) break; // Sicherung gegen Endlosschleife
                pos = next;
            }

            if (!haveFmt) throw new Exception("Kein fmt-Chunk gefunden.");
            if (dataPos < 0 || dataSize <= 0) throw new Exception("Kein Audio-Datenblock (data-Chunk) gefunden.");
            if (ch < 1 || ch > 32) throw new Exception("Ungueltige Kanalzahl: " + ch);
            if (rate < 1000 || rate > 384000) throw new Exception("Ungueltige Samplerate: " + rate);

            bool isFloat = fmt == 3;
            if (!(fmt == 1 || isFloat))
                throw new Exception("Nicht unterstuetztes WAV-Format (Tag " + fmt + "). Bitte als PCM speichern.");
            if (fmt == 1 && bits != 8 && bits != 16 && bits != 24 && bits != 32)
                throw new Exception("Nicht unterstuetzte Bittiefe: " + bits);
            if (isFloat && bits != 32 && bits != 64)
                throw new Exception("Nicht unterstuetzte Float-Bittiefe: " + bits);

            // For 24-bit stereo, frameSize is 6, so 1000 data bytes give 166 frames and the last 4
            // bytes are ignored.
            int bytesPerSample = bits / 8;
            int frameSize = bytesPerSample * ch;
            long frames = dataSize / frameSize;
            if (frames < 1) throw new Exception("Audio enthaelt keine Samples.");
            if (frames > 50000000L) throw new Exception("Audio ist unrealistisch lang.");

            float[] mono = new float[frames]; // Mono-Mix: Mittelwert aller Kanaele, auf -1..1 begrenzt
            float peak = 0f;
            long p = dataPos;
            for (long i = 0; i < frames; i++)
            {
                double sum = 0;
                for (int c = 0; c < ch; c++)
                {
                    int at = (int)p;
                    float s;
                    // Integers are scaled by 2^(bits-1), so 16-bit -32768 becomes -1. 8-bit data
                    // is unsigned with 128 as zero, so 0 becomes -1 and 255 becomes about 0.992.
                    if (isFloat)
                    {
                        s = bits == 32 ? BitConverter.ToSingle(b, at) : (float)BitConverter.ToDouble(b, at);
                        // This keeps a single bad float from poisoning the sum and the peak.
                        if (float.IsNaN(s) || float.IsInfinity(s)) s = 0f;
                    }
                    else if (bits == 8)
                        s = (b[at] - 128) / 128f;
                    else if (bits == 16)
                        s = BitConverter.ToInt16(b, at) / 32768f;
                    else if (bits == 24)
                    {
                        int v = b[at] | (b[at + 1] << 8) | (b[at + 2] << 16);
                        // Sign-extends the little-endian 24-bit value: bytes 00 00 80 give
                        // 0x800000, which becomes -8388608 and then -1.0.
                        if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000); // Vorzeichen
                        s = v / 8388608f;
                    }
                    else
                        s = BitConverter.ToInt32(b, at) / 2147483648f;
                    sum += s;
                    // p runs continuously through the interleaved samples and is never reset per
                    // frame.
                    p += bytesPerSample;
                }
                float avg = (float)(sum / ch);
                // Averaged integer input already stays inside -1..1, but float input such as 1.5
                // does not.
                if (avg > 1f) avg = 1f; else if (avg < -1f) avg = -1f;
                mono[i] = avg;
                float a = avg < 0 ? -avg : avg;
                // The peak is taken after clamping, so it never exceeds 1.
                if (a > peak) peak = a;
            }

            return new WavData { Samples = mono, SampleRate = rate, SourceChannels = ch, SourceBits = bits, Peak = peak };
        }
    }
}
