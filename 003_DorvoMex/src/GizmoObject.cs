/*
 * Draws editor gizmos in GColor: a half-unit ray along the object's forward axis, then a cube of
 * side GSize placed and rotated like the object.
 */
using UnityEngine;


public class GizmoObject : MonoBehaviour {
    public Color GColor = Color.white;
    public float GSize = 1.0f;

	void OnDrawGizmos () {
        Gizmos.color = GColor;
        Vector3 forward = transform.TransformDirection (Vector3.forward) / 2;
        Gizmos.DrawRay (transform.position, forward);
        Gizmos.matrix =Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one * GSize);
        Gizmos.DrawCube(Vector3.zero, Vector3.one);
	
	}
	

}
