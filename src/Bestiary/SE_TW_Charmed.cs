using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>Charmed by a Dryad: movement speed × DryadCharmSlow.</summary>
    public sealed class SE_TW_Charmed : TWTimedStatus
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= Cfg.CharmSlow.Value;
        }
    }
}
