/*
 * In flight scenes, attaches StencilEditorAddon to this GameObject and then removes this
 * component.
 */
using UnityEngine;

namespace Stencil
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class StencilFlightAddon : MonoBehaviour
    {
        void Awake()
        {
            gameObject.AddComponent<StencilEditorAddon>();
            Destroy(this);
        }
    }
}
