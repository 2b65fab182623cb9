using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>Grappled by a Shambling Mound: movement speed × RootSpeedFactor.</summary>
    public sealed class SE_TW_Grappled : TWTimedStatus
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= Cfg.RootSpeedFactor.Value;
        }
    }
}
