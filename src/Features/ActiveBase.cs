using System.Linq;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// A feature tile: a class feature or race trait the player uses with a key (FeatureKey). The
    /// HUD shows its name, its uses text and whether it is on; the features runner calls
    /// TryActivate when its key is pressed and shows the refusal it gives.
    /// </summary>
    internal abstract class ActiveBase
    {
        /// <summary>Short lock after a use, so one key press cannot trigger a tile twice.</summary>
        protected const float RepeatLock = 0.35f;

        private float _readyAt;

        /// <summary>The feature id (ClassData / RaceData) this tile belongs to.</summary>
        public abstract string Id { get; }

        public abstract FeatureKey Key { get; }

        /// <summary>Items or effects whose icon stands for the tile, the first found wins.</summary>
        protected abstract string[] IconNames { get; }

        /// <summary>The icon of the first of IconNames that has one; null when none has.</summary>
        public Sprite Icon => IconNames.Select(SpellBridge.IconByName).FirstOrDefault(s => s != null);

        /// <summary>The uses text: uses left, points, beast HP ...</summary>
        protected abstract string ComputeUses();

        public string UsesText => ComputeUses() ?? "";

        public virtual string Name
        {
            get
            {
                FeatureInfo info = FeatureRegistry.Describe(Id);
                return info != null ? info.Name : Id;
            }
        }

        /// <summary>Toggled on (a rage, an aura, a mode).</summary>
        public virtual bool IsOn => false;

        /// <summary>Uses the feature. False with the reason in <paramref name="fail"/>; an empty
        /// reason refuses silently.</summary>
        public abstract bool TryActivate(Player p, out string fail);

        /// <summary>The checks every tile makes first: a created character, able to act, and not
        /// within the tile's cooldown.</summary>
        protected bool Begin(Player p, out string fail)
        {
            fail = null;
            if (p == null || FeatureState.R == null) { fail = "Create your character first."; return false; }
            if (p.IsDead() || Downed.IsDowned(p)) { fail = "You cannot do that now."; return false; }
            if (p.IsTeleporting()) { fail = ""; return false; }
            if (Time.time < _readyAt)
            {
                float left = _readyAt - Time.time;
                fail = left > RepeatLock ? Name + " is ready in " + Mathf.CeilToInt(left) + " s." : "";
                return false;
            }
            return true;
        }

        /// <summary>The tile cannot be used again for <paramref name="seconds"/>.</summary>
        protected void Cool(float seconds)
        {
            _readyAt = Time.time + seconds;
        }

        /// <summary>"left/max" uses of a feature with <paramref name="maxUses"/> per rest.</summary>
        protected string Frac(string featureId, int maxUses) =>
            CharacterApi.FeatureUsesLeft(featureId, maxUses) + "/" + maxUses;
    }
}
