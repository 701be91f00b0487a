using UnityEngine;

namespace LoreAccurateDemigods
{
    // Takes over the animator's root motion and discards it, so the animation
    // never moves the object it plays on.
    internal class RootMotionSink : MonoBehaviour
    {
        /// <summary>
        /// An empty OnAnimatorMove is enough: its presence hands the root motion here, where it is
        /// dropped.
        /// </summary>
        private void OnAnimatorMove()
        {
        }
    }
}
