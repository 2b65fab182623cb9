using System.Collections.Generic;

namespace FennoTia.Spells
{
    /// <summary>Ray of Frost's freeze count on one creature: the times of its recent hits.</summary>
    internal sealed class FrostSequence
    {
        private readonly List<float> _hits = new List<float>();

        /// <summary>
        /// Records a hit at <paramref name="now"/>. Hits older than <paramref name="window"/>
        /// seconds are forgotten. True once <paramref name="requiredHits"/> hits fall inside the
        /// window; the count then starts again, so the next freeze needs as many new hits.
        /// </summary>
        public bool Hit(float now, int requiredHits, float window)
        {
            _hits.RemoveAll(t => now - t > window);
            _hits.Add(now);
            if (_hits.Count < requiredHits) return false;
            _hits.Clear();
            return true;
        }
    }
}
