/*
 * Converts little-endian 16-bit mono from 16 kHz to 24 kHz by linear interpolation. It keeps the
 * fractional source position and the previous block's last sample, so consecutive blocks join
 * without gaps.
 */
using System;
using System.Collections.Generic;

namespace basictranscription_csharp
{
    /// <summary>16 kHz → 24 kHz linear resampling, continuous across calls.</summary>
    internal sealed class Resampler16To24
    {
        private const double Step = 16000.0 / 24000.0;  // 0.667 source samples per output sample
        /// <summary>
        /// Relative to the current block's first sample; it falls into [-1, 0) after each block,
        /// meaning between _prev and that first sample.
        /// </summary>
        private double _pos;                            // next output's source position
        private short _prev;
        private bool _hasPrev;

        public byte[] Process(byte[] pcm16)
        {
            int srcSamples = pcm16.Length / 2;
            if (srcSamples == 0) return Array.Empty<byte>();
            if (!_hasPrev)
            {
                _prev = (short)(pcm16[0] | (pcm16[1] << 8));
                _hasPrev = true;
            }
            var outBytes = new List<byte>(srcSamples * 3);
            while (true)
            {
                int i = (int)Math.Floor(_pos);
                if (i + 1 >= srcSamples) break;         // the rest waits for the next block
                double frac = _pos - i;
                int a = i < 0 ? _prev : (short)(pcm16[i * 2] | (pcm16[i * 2 + 1] << 8));
                int b = (short)(pcm16[(i + 1) * 2] | (pcm16[(i + 1) * 2 + 1] << 8));
                short s = (short)Math.Round(a + (b - a) * frac);
                outBytes.Add((byte)s);
                outBytes.Add((byte)(s >> 8));
                _pos += Step;
            }
            // Example: a first 160-sample block gives 239 outputs and leaves _pos at 159.33, which
            // becomes -0.67 for the next block.
            _pos -= srcSamples;
            _prev = (short)(pcm16[(srcSamples - 1) * 2] | (pcm16[(srcSamples - 1) * 2 + 1] << 8));
            return outBytes.ToArray();
        }
    }
}
