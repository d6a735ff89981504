using UnityEngine;

/// <summary>
/// The manager sets these flags on every child point, and each flag switches its own gizmo
/// independently.
/// </summary>
public class AltitudePoint : ItemBase
{
	public float Slope;
	
    [HideInInspector]
    public bool ShowIconGizmo = true;
    public bool ShowLines = true;
	
    void OnDrawGizmos()
    {
        Gizmos.color = Color.blue;
        if (this.ShowIconGizmo == true)
        {
            // Draws an icon at the position of the Waypoint in the Editor
            Gizmos.DrawIcon(this.transform.position, "rgk_gizmo_waypoint_n.png");
        }

        if (this.ShowLines == true)
        {
            Gizmos.DrawSphere(this.transform.position, 0.25f);
        }
	}
	
}
