// Stand-in for UnityEngine's LineRenderer and TrailRenderer: points, widths and colours are kept; bounds cover the
// points. Nothing is drawn.
using System;

namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        // Replaced, never changed in place.
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        /// <summary>
        /// This starts at 0 here, whereas a LineRenderer added in Unity starts with two positions,
        /// (0,0,0) and (0,0,1).
        /// </summary>
        public int positionCount
        {
            get { return _positions.Length; }
            set
            {
                Vector3[] next = new Vector3[Math.Max(0, value)];
                Array.Copy(_positions, next, Math.Min(_positions.Length, next.Length));
                _positions = next;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds");
            }
            Vector3[] next = (Vector3[])_positions.Clone();
            next[index] = position;
            _positions = next;
        }

        public Vector3 GetPosition(int index)
        {
            return _positions[index];
        }

        internal override Bounds WorldBounds()
        {
            if (_positions.Length == 0)
            {
                return base.WorldBounds();
            }
            Matrix4x4 m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            Vector3 min = m.MultiplyPoint3x4(_positions[0]);
            Vector3 max = min;
            foreach (Vector3 p in _positions)
            {
                Vector3 w = m.MultiplyPoint3x4(p);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
            float pad = Math.Max(startWidth, endWidth) * widthMultiplier * 0.5f;
            Vector3 padding = new Vector3(pad, pad, pad);
            min = min - padding;
            max = max + padding;
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public bool emitting = true;
    }
}
