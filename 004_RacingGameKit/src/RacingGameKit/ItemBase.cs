using RacingGameKit;
using RacingGameKit.Track;
using UnityEngine;

namespace RacingGameKit
{
    /// <summary>
    /// An empty menu path keeps this base class out of the Add Component menu.
    /// </summary>
    [AddComponentMenu("")]
    public class ItemBase : MonoBehaviour
    {
        private float ColliRadius = 0.2f;

        /// <summary>
        /// Align to terrain or ground surface
        /// </summary>
        public void AlignToTerrain()
        {
            Vector3 forward = new Vector3(0f, -1.0f, 0f);
            // A zero maxDistance means the cast is unlimited. A zero minDistance means nothing
            // moves when no ground is found.
            this.CastToCollider(this.transform.position, forward, 0f, 0f);
            Debug.Log("AlignToTerrain");
        }

        /// <summary>
        /// Cast to any close collider ahead
        /// </summary>
        /// <param name="fromPos"></param>
        /// <param name="forward"></param>
        /// <param name="minDistance"></param>
        /// <param name="maxDistance"></param>
        public void CastToCollider(Vector3 fromPos, Vector3 forward, float minDistance, float maxDistance)
        {
            RaycastHit raycastHit;
            Ray ray = new Ray(fromPos, forward);
            bool bhit = false;

            if (maxDistance > 0.0f)
            {
                // The sphere hits colliders within 0.2 units of the ray, so thin gaps between
                // colliders are not missed.
                bhit = Physics.SphereCast(ray, ColliRadius, out raycastHit, maxDistance);
            }
            else
            {
                bhit = Physics.SphereCast(ray, ColliRadius, out raycastHit);
            }

            if (bhit == true)
            {
                this.transform.position = raycastHit.point;
                //Also move a little off ground
                this.transform.position += Vector3.up.normalized*0.5f;
            }
            else
            {
                // On a miss, the item is placed minDistance along the cast direction, but only
                // when minDistance is positive.
                if (minDistance > 0.0f)
                {
                    this.transform.position = fromPos + forward.normalized*minDistance;
                    //Also move a little off ground
                    this.transform.position += Vector3.up.normalized*0.5f;
                }
            }
        }
    }
}
