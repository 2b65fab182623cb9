using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Rooted by a Vine Blight, Owlbear or Mimic hit: movement speed × RootSpeedFactor. Separate
    /// from the spells' SE_TW_Restrained.
    /// </summary>
    public sealed class SE_TW_Rooted : TWTimedStatus
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= Cfg.RootSpeedFactor.Value;
        }
    }
}
