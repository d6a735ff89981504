using UnityEngine;

public class ItemBase : MonoBehaviour
{
    /// <summary>
    /// The sphere cast detects colliders up to 3 units from the ray line.
    /// </summary>
    private float ColliRadius = 3f;

    /// <summary>
    /// Align to terrain or ground surface
    /// </summary>
	public void AlignToTerrain()
	{
        // The origin is raised 2 units, so an item slightly sunk into the ground still finds the
        // surface. The ray is limited to 100 units.
        var ray = new Ray(this.transform.position + new Vector3(0, 2f, 0), -Vector3.up);
		RaycastHit hitInfo;
        if (Physics.Raycast(ray, out hitInfo, 100))
		{
            this.transform.position = hitInfo.point;
        }

        // This runs after the 3D cast. If both hit, the 2D result wins and z is kept.
        var hit = Physics2D.Raycast(ray.origin, -Vector2.up, 100);
	    if (hit)
	    {
            this.transform.position = new Vector3(hit.point.x, hit.point.y, transform.position.z);
	    }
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
            // Because this uses >= 0, a zero minDistance on a miss still moves the item to fromPos
            // plus 0.5 up.
            if (minDistance >= 0.0f)
            {
                this.transform.position = fromPos + forward.normalized*minDistance;
                //Also move a little off ground
                this.transform.position += Vector3.up.normalized*0.5f;
            }
        }
    }
}
