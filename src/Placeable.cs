namespace Riptide.Demos.Steam.PlayerHosted
{
    using UnityEngine;

    // Put on placeable prefabs; server and client prefabs share the same collider and pivot.
    public class Placeable : MonoBehaviour
    {
        public BoxCollider boundsCollider;
        public Transform visualsRoot;

        /// <summary>The world box the bounds collider would fill with the prefab at this pose.</summary>
        public void GetOverlapBoxParams(Vector3 position, Quaternion rotation, out Vector3 centerWS, out Vector3 halfWS, out Quaternion worldRotation)
        {
            Vector3 scale = transform.lossyScale;
            centerWS = position + rotation * Vector3.Scale(boundsCollider.center, scale);
            halfWS = Vector3.Scale(boundsCollider.size * 0.5f, scale);
            worldRotation = rotation;
        }
    }
}
