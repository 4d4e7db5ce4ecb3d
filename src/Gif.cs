/*
 * Holds one read's result: the output size, the source screen size and picture count, and one
 * pixel chain and one delay for each kept frame.
 */
using System.Collections.Generic;

namespace FlagStudio
{
    internal sealed class Gif
    {
        public int width;
        public int height;
        public int fromWidth;
        public int fromHeight;
        public int fromFrames;

        public bool cut;   // the rest was missing or wrong: the pictures before
                           // it are there; with none at all, the read is thrown away

        public long Bytes
        {
            // Every chain has the same length, so the first chain's length times the count gives
            // the total.
            get { return frames.Count == 0 ? 0 : (long)frames.Count * frames[0].Length; }
        }

        // One chain to a picture, and one delay in milliseconds to each, in the
        // same order.
        public readonly List<byte[]> frames = new List<byte[]>();
        public readonly List<int> delays = new List<int>();
    }
}
