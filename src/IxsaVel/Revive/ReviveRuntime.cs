using UnityEngine;

namespace IxsaVel.Revive
{
    /// <summary>
    /// Ticks the F-hold revive once per frame.
    /// </summary>
    public class ReviveRuntime : MonoBehaviour
    {
        private void Update()
        {
            ReviveManager.Tick(Time.deltaTime);
        }
    }
}
