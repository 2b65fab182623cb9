/*
 * Data holder for an owner, a death time, a consumed flag, an int-keyed map of lost values and a
 * stone ZDOID.
 */
using System.Collections.Generic;

namespace FennoTia
{
    internal sealed class RevivifyRecord
    {
        public long Owner;
        public long StoneUser;
        public uint StoneId;
        public long DeathTicks;
        public bool Consumed;
        public Dictionary<int, float> Lost = new Dictionary<int, float>();
        internal ZDOID Stone { get { return new ZDOID(StoneUser, StoneId); } }
    }
}
