using UnityEngine;

namespace MivaRo.ScoutUtilityBelt.Items
{
    /// <summary>
    /// Shows one tool's visual on the belt: a copy of the tool's visual prefab at the attachment
    /// point. The copy is only for show, so its colliders are off.
    /// </summary>
    public abstract class BeltVisualController : MonoBehaviour
    {
        private Transform visual;

        /// <summary>
        /// Returns false, and shows nothing, when the prefab or the attachment point is missing. A
        /// repeat call replaces the copy, so exactly one stands.
        /// </summary>
        public bool Initialize(Transform visualPrefab, Transform attachmentPoint)
        {
            if (visualPrefab == null || attachmentPoint == null) return false;

            RemoveVisual();

            visual = Instantiate(visualPrefab, attachmentPoint);
            visual.localPosition = Vector3.zero;
            visual.localRotation = Quaternion.identity;

            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }

            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            Plugin.Log.LogInfo("[ScoutUtilityBelt] Belt visual shown: " + visual.name);

            return true;
        }

        public void RemoveVisual()
        {
            if (visual != null)
            {
                Destroy(visual.gameObject);
            }

            visual = null;
        }
    }
}
