using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// A race's skin colours: a short list of stops, and for a discrete palette one name per stop.
    /// RaceSkin reads colours and names from it.
    /// </summary>
    internal sealed class SkinPalette
    {
        public Color[] Stops;
        public string[] Names;

        /// <summary>A palette with names is discrete: it steps from stop to stop.</summary>
        public bool Discrete => Names != null && Names.Length > 0;
    }
}
