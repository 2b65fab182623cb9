// Stand-in for UnityEngine's Behaviour: a component that can be enabled and disabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                OnEnabledChanged();
            }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject != null && !_destroyed && _gameObject.activeInHierarchy;

        internal virtual void OnEnabledChanged()
        {
        }
    }
}
