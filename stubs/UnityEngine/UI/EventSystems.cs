// Stand-in for UnityEngine.EventSystems: the base of the UI components. No input is polled: the host clicks a button
// by invoking its onClick.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
