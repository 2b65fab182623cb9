using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Engulfed by a Gelatinous Cube: cannot move and takes CubeEngulfDamagePerSecond acid each
    /// second, until the time runs out, the cube dies or it has lost CubeEngulfBreakFraction of its
    /// max HP since it engulfed.
    /// </summary>
    public sealed class SE_TW_Engulfed : TWDamageOverTime
    {
        protected override float PerSecond => SwampCfg.EngulfDamagePerSecond.Value;

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed = 0f;
        }

        public override void UpdateStatusEffect(float dt)
        {
            if (!TWCubeMarker.Holds(m_character)) { _dead = true; return; }
            base.UpdateStatusEffect(dt);
        }
    }
}
