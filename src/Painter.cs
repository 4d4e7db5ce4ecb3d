/*
 * Holds glyph stencil sheets whose coverage and distance field are each built once, on first use,
 * under a lock on the sheet, and a flag's raw pixel grid.
 */
using System;
using Keystone;
using UnityEngine;

namespace FlagStudio
{
    /// <summary>
    /// The glyph stencils of the overlays put on a flag: their coverage and its distance
    /// field, each filled on first use.
    /// </summary>
    internal sealed class Glyphs
    {
        public int w, h;
        float[] cover;
        float[] distances;
        /// <summary>The height of a capital letter.</summary>
        public float tall;
        /// <summary>Fills the glyph coverage when it is first needed.</summary>
        internal Func<float[]> fill;

        /// <summary>The sheet's coverage, filled on first use.</summary>
        public float[] Cover
        {
            // Locking the sheet means coverage is filled only once across threads; dropping fill
            // afterwards releases whatever it captured.
            get { lock (this) { if (cover == null) { cover = fill(); fill = null; } return cover; } }
        }

        /// <summary>The distance from the inked area, in pixels, filled on first use.</summary>
        public float[] Field
        {
            // Built from Cover, so reading Field first fills the coverage too.
            get { lock (this) { if (distances == null) distances = Painter.Distances(Cover, w, h); return distances; } }
        }
    }

    /// <summary>
    /// A flag's pixels.
    /// </summary>
    internal sealed class Picture
    {
        public int w, h;
        public Color32[] px;
    }

}
