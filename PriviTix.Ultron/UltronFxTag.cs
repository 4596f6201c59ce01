// Marks our own FX so scenery checks skip it.
using UnityEngine;

namespace PriviTix.Ultron
{
    /// <summary>
    /// A collider with this tag on itself or any parent is never scenery.
    /// </summary>
    internal sealed class UltronFxTag : MonoBehaviour
    {
    }
}
