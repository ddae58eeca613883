using UnityEngine;
using UnityEngine.Events;

namespace Riptide.Demos.Steam.PlayerHosted
{
    // Ensure there is a collider + trigger
    [RequireComponent(typeof(Collider))]
    public class SpawnedInteractable : MonoBehaviour
    {
        

        // Optional: hook up simple responses without extra scripts
        public UnityEvent<Collider> OnEntered;
        public UnityEvent<Collider> OnExited;

        void Reset()
        {
            // Reset runs only in the editor when added or reset, so this sets the default without
            // forcing it later.
            GetComponent<Collider>().isTrigger = true;
        }

        void OnTriggerEnter(Collider other)
        {
            OnEntered?.Invoke(other);
        }

        void OnTriggerExit(Collider other)
        {
            OnExited?.Invoke(other);
        }
    }
}
