using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// Fits a staff model copy to its parent (the item's attach, or the drop's stand-in for it): the model's
    /// long axis onto the clone base staff's, its centre onto that staff's centre, sized in metres whatever the
    /// parent's scale, then the tier's FitRotation (attach axes), FitScale and FitOffset (metres). Refits when
    /// StaffVisuals.FitVersion changes.
    /// </summary>
    internal sealed class StaffModelFit : MonoBehaviour
    {
        [SerializeField] private string _item;
        [SerializeField] private bool _hasReference;
        [SerializeField] private Vector3 _referenceCenter;
        [SerializeField] private Vector3 _referenceAxis = Vector3.up;
        private int _version = -1;

        internal void Setup(string itemPrefab, bool hasReference, Vector3 referenceCenter, Vector3 referenceAxis)
        {
            _item = itemPrefab;
            _hasReference = hasReference;
            _referenceCenter = referenceCenter;
            _referenceAxis = referenceAxis;
        }

        private void Start() { ApplyNow(); }

        private void LateUpdate()
        {
            if (_version != StaffVisuals.FitVersion) ApplyNow();
        }

        internal void ApplyNow()
        {
            _version = StaffVisuals.FitVersion;
            Transform parent = transform.parent;
            if (parent == null) return;
            // The native bounds, in the model's own space, so they do not depend on an earlier fit.
            if (!StaffVisuals.BoundsIn(transform, transform, out Bounds native)) return;

            SpellFocus.TierConfig tier = StaffVisuals.Tier(_item);
            Vector3 offset = tier != null ? tier.FitOffset.Value : Vector3.zero;
            Vector3 rotation = tier != null ? tier.FitRotation.Value : Vector3.zero;
            float scale = tier != null ? tier.FitScale.Value : 1f;
            // A broken fit in the config falls back to the automatic one alone.
            if (!StaffModelRules.ValidFit(offset, rotation, scale)) { offset = Vector3.zero; rotation = Vector3.zero; scale = 1f; }

            Vector3 axis = StaffModelRules.LongAxis(native.min, native.max, parent.lossyScale);
            Quaternion rot = Quaternion.Euler(rotation) * Quaternion.FromToRotation(axis, _hasReference ? _referenceAxis : Vector3.up);
            Vector3 size = StaffModelRules.Compensation(parent.TransformVector(rot * Vector3.right),
                parent.TransformVector(rot * Vector3.up), parent.TransformVector(rot * Vector3.forward), scale);
            // The offset is in metres along the attach axes.
            Vector3 metres = parent.InverseTransformVector(parent.TransformDirection(offset));

            transform.localRotation = rot;
            transform.localScale = size;
            transform.localPosition = (_hasReference ? _referenceCenter : Vector3.zero)
                - rot * Vector3.Scale(size, native.center) + metres;
        }
    }
}
