using FennoTia.Core;

namespace FennoTia.Spells
{
    /// <summary>
    /// One cast's state, from the moment it is paid for until its last effect lands. A class, not
    /// a struct: projectile callbacks, zones, concentration and the Hunter's Mark runtime all hold
    /// the same object, so a nonce rebound or a landed hit is seen by every holder.
    /// </summary>
    public class CastCtx
    {
        /// <summary>The caster.</summary>
        public Player P;
        /// <summary>The caster's record.</summary>
        public CharacterRecord R;
        /// <summary>The spell.</summary>
        public SpellDef S;
        /// <summary>A free recast of a concentration spell that is still held.</summary>
        public bool Free;
        public int MagMod;
        public int ConMod;
        /// <summary>Proficiency bonus at the caster's level.</summary>
        public int Prof;
        /// <summary>The power tier: the level tier relative to the spell's home level, capped and
        /// scaled by the focus held.</summary>
        public float FocusScale;
        /// <summary>The caster's skill in the spell's column, 0..100.</summary>
        public float Skill;
        public int Dc;
        /// <summary>Key of everything this cast leaves behind (statuses, zones, summons, visuals);
        /// 0 means none.</summary>
        public int Nonce;
        /// <summary>The spell level that was paid for.</summary>
        public int Slot;
        /// <summary>Training state: the cast has run, a hit has landed, the skill was trained.</summary>
        public bool Finished, Landed, Trained;

        public float Tier => FocusScale;

        public Skills.SkillType SkillType => SpellEngine.SkillTypeOf(S);

        /// <summary>Range resolved for the caster: the unlocks that change it included.</summary>
        public float Range => SpellGeometry.Range(S, R);

        /// <summary>Radius resolved for the caster: the unlocks that change it included.</summary>
        public float Radius => SpellGeometry.Radius(S, R);

        /// <summary>The spell's duration at the caster's skill.</summary>
        public float Duration => Dur(S != null ? S.Duration : 0f);

        /// <summary>Any base seconds scaled as the spell's own duration is: from the duration
        /// factor at skill 0 to the full time at skill 100.</summary>
        public float Dur(float baseSeconds) => baseSeconds * SpellPower.DurationFactor(Skill);
    }
}
