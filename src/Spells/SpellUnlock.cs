/*
 * Plain data record pairing a spell id and level with a key and text.
 */
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    public sealed class SpellUnlock
    {
        public string SpellId;
        public int AtSpellLevel;
        public string Key;
        public string Text;
    }
}
