/*
 * Collects the child AltitudePoint components, ordered by their numeric object names, and builds a
 * table that pairs each point's distance along the path with its height; in the editor it also
 * draws a Hermite spline through the child transforms. Awake runs GetWaypoints once, which fills
 * m_WPItems, distances and distancesAndAltitudes. TotalMiles, TotalMiles2 and Slope read that
 * stored state, so they reflect the children as they were when Awake ran. OnDrawGizmos uses
 * GetTransforms instead, loads those positions into the required SplineInterpolator over a fixed
 * Duration, and samples it into line segments.
 */
using System;
using System.Collections.Generic;
using RacingGameKit;
using RacingGameKit.Helpers;
using RacingGameKit.Track;
using UnityEngine;
using Object = UnityEngine.Object;

[AddComponentMenu("Racing Game Kit/AltitudePoint/AltitudePoint Manager")]
[RequireComponent(typeof (SplineInterpolator))]
[ExecuteInEditMode]
public class AltitudePointManager : MonoBehaviour
{
    [HideInInspector] public bool CloseSpline = false;
    [HideInInspector] public bool ShowHelperIcons = true;
    [HideInInspector] public bool ShowHelperSpline = true;
    [HideInInspector] public Color HelperSplineColor = Color.red;
    /// <summary>
    /// Holds the sorted AltitudePoint transforms that GetWaypoints fills; Slope indexes into this
    /// list.
    /// </summary>
    [HideInInspector] public List<Transform> m_WPItems;

    private int numPoints;
    /// <summary>
    /// Sets how many line segments the gizmo spline is drawn with; GetTransforms overwrites it with
    /// three per child transform, so 4 children give 12 segments.
    /// </summary>
    private int SplineSoftnessFactor = 10;
    private Vector3[] points;
    private float Duration = 10.0f;
	
	[HideInInspector]
	public List<Vector2> distancesAndAltitudes = new List<Vector2>();
	/// <summary>
	/// Has one more entry than there are points: the last entry adds the closing segment back to
	/// the first point.
	/// </summary>
	private float[] distances;
	
    void Awake()
    {
        GetWaypoints();
    }
	
	//------------------------------------------------------
    public List<AltitudePoint> GetAltitudePoints()
    {
        var items = new List<Component>(gameObject.GetComponentsInChildren(typeof (AltitudePoint)));
        var altitudePoints = new List<AltitudePoint>();
		
        foreach (Component item in items)
        {
            altitudePoints.Add((AltitudePoint) item);
        }
		
        altitudePoints.Sort( delegate(AltitudePoint a, AltitudePoint b)
                               {
                                    // The names are compared as integers, so "10" sorts after "9".
                                    // Every AltitudePoint name must parse as an integer, or
                                    // Convert.ToInt32 throws a FormatException.
                                    return System.Convert.ToInt32(a.transform.name).CompareTo(System.Convert.ToInt32(b.transform.name));
                               });
        return altitudePoints;
    }
	
	//------------------------------------------------------
    public Transform[] GetTransforms()
    {
        var items = new List<Component>(gameObject.GetComponentsInChildren(typeof (Transform)));
        var transforms = new List<Transform>();
		
        foreach (Component item in items)
        {
            transforms.Add((Transform) item);
        }
		
        // GetComponentsInChildren includes the manager's own transform, so it is removed here and
        // only child points are sorted and drawn.
        transforms.Remove(gameObject.transform);
        transforms.Sort( delegate(Transform a, Transform b)
                               {
                                    return System.Convert.ToInt32(a.name).CompareTo(System.Convert.ToInt32(b.name));
                               });						   
        SplineSoftnessFactor = transforms.Count*3;
        return transforms.ToArray();
    }

	//------------------------------------------------------
    void OnDrawGizmos()
    {
        if (this.ShowHelperSpline == true)
        {
            var trans = this.GetTransforms();

            if (trans.Length < 2)
            {
                return;
            }

            if (this.SplineSoftnessFactor < trans.Length)
            {
                this.SplineSoftnessFactor = trans.Length;
            }
            // Extra code added to Draw the spline path
            SplineInterpolator interp = this.GetComponent<SplineInterpolator>();
            this.SetupSplineInterpolator(interp, trans);
            interp.StartInterpolation(null, false, eWrapMode.ONCE);

            // The line starts at the first point, and each step samples t = i * Duration / factor.
            // With a factor of 12 and a Duration of 10, t advances by about 0.83 until it reaches
            // 10.
            Vector3 oldPos = trans[0].position;

            // Draw Lines between the points
            for (int i = 1; i <= this.SplineSoftnessFactor; i++)
            {
                float t = i * this.Duration / this.SplineSoftnessFactor;
                Vector3 newPos = interp.GetHermiteAtTime(t);

                Gizmos.color = Color.blue;
                Gizmos.DrawLine(oldPos, newPos);
                oldPos = newPos;
            }
        }
	}
	
	//------------------------------------------------------
    public void ShowHideChildIcons(bool ShowIcons)
    {
        var trans = this.GetTransforms();
        foreach (Transform t in trans)
        {
            AltitudePoint wp = t.GetComponent<AltitudePoint>();
            if (wp != null)
            {
                wp.ShowIconGizmo = ShowIcons;
            }
        }
    }

	//------------------------------------------------------
    public void ShowHideChildLines(bool ShowLines)
    {
        var trans = this.GetTransforms();
        foreach (Transform t in trans)
        {
            AltitudePoint wp = t.GetComponent<AltitudePoint>();
            if (wp != null)
            {
                wp.ShowLines = ShowLines;
            }
        }
    }

    void FixedUpdate()
    {
        // Pins the manager object to the world origin on every physics step.
        this.transform.position = Vector3.zero;
    }
	
	//------------------------------------------------------
    void SetupSplineInterpolator(SplineInterpolator interp, Transform[] trans)
    {
        interp.Reset();

        // With 4 open points, step is 10/3, so the keys fall at 0, 3.33, 6.67 and 10. With 4
        // closed points, step is 2.5, so the keys fall at 0 to 7.5, and the loop ends with i equal
        // to 4, which puts the closing key at 10.
        float step = this.CloseSpline ? Duration / trans.Length : Duration / (trans.Length - 1);
        int i = 0;
        for (; i < trans.Length; i++)
        {
            interp.AddPoint(trans[i].position, trans[i].rotation, step*i, new Vector2(0f, 1f));
        }

        if (this.CloseSpline == true)
        {
            interp.SetAutoCloseMode(step*i);
        }
    }
	
	//------------------------------------------------------
    void GetWaypoints()
    {
        m_WPItems = new List<Transform>();
        var wayPointsArray = this.GetAltitudePoints();
        foreach (AltitudePoint obj in wayPointsArray)
        {
            m_WPItems.Add(obj.transform);
        }

        // Cumulative distance at each point, then the closing segment back to the first point last.
        int n = m_WPItems.Count;
        distances = new float[n + 1];
        distancesAndAltitudes.Clear();
        for (int i = 0; i < n; i++)
        {
            // For points at (0,0,0), (3,4,0) and (3,4,10), distances become 0, 5 and 15, and the
            // altitude pairs are (0,0), (5,4) and (15,4).
            if (i > 0) distances[i] = distances[i - 1] + Vector3.Distance(m_WPItems[i - 1].position, m_WPItems[i].position);
            distancesAndAltitudes.Add(new Vector2(distances[i], m_WPItems[i].position.y));
        }
        // The closing segment adds about 11.18 in that example, giving 26.18. With no points, the
        // array holds a single 0.
        if (n > 0) distances[n] = distances[n - 1] + Vector3.Distance(m_WPItems[n - 1].position, m_WPItems[0].position);
    }
	
	//------------------------------------------------------
	public float TotalMiles()
	{
		// Returns the full loop length including the closing segment, and it needs Awake to have
		// filled distances.
		return distances[distances.Length - 1];
	}	
	
	//------------------------------------------------------
	public float TotalMiles2()
	{
		// Returns the length up to the last point without the closing segment, and it needs at
		// least one point.
		return distances[distances.Length - 2];
	}

	//------------------------------------------------------
	public float Slope(int index)
	{
		// Wraps the index, so an index equal to the point count returns the first point's slope.
		index %= m_WPItems.Count;
		return m_WPItems[index].GetComponent<AltitudePoint>().Slope;
	}	
}
