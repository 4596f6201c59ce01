using UnityEngine;

namespace PriviTix.Ultron
{
    /// <summary>
    /// Marks an Ultron collider so a weapon hit can be attributed to the body it struck.
    /// </summary>
    internal sealed class UltronPartTag : MonoBehaviour
    {
        /// <summary>
        /// The body that a hit on this collider is credited to.
        /// </summary>
        internal UltronBody Body;
    }
}
