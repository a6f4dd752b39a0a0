/*
 * Declares an empty component with no fields or behaviour.
 */
using UnityEngine;

namespace Evleren.Core.Objects
{
    public class MarkerVisibility : MonoBehaviour
    {
    }
}
