using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Paralysed by a Ghoul: cannot move. Elves and half-elves are immune, and so is anyone who
    /// was paralysed in the last GhoulParalyzeImmunitySeconds.
    /// </summary>
    public sealed class SE_TW_Paralyzed : TWTimedStatus
    {
        public override bool CanAdd(Character character)
        {
            if (character == null || character.GetSEMan().HaveStatusEffect(SwampStatus.ParalyzeImmuneHash)) return false;
            // Effects are added on the character's owner, so a player here is the local one and its
            // record is the local record.
            if (character.IsPlayer() && character == Player.m_localPlayer && CharacterApi.Local != null &&
                (CharacterApi.Local.Race == RaceId.Elf || CharacterApi.Local.Race == RaceId.HalfElf)) return false;
            return true;
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed = 0f;
        }

        public override void Stop()
        {
            base.Stop();
            if (m_character != null && !m_character.IsDead())
                m_character.GetSEMan().AddStatusEffect(SwampStatus.ParalyzeImmuneHash, true, 0, SwampCfg.ParalyzeImmunitySeconds.Value);
        }
    }
}
