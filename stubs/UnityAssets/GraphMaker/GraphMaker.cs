// Stand-in for the Graph Maker asset (WMG_Axis_Graph, WMG_Series, WMG_List): a graph holds its
// series, and a series holds its point values and one point object per value.
using System.Collections.Generic;
using UnityEngine;

public class WMG_List<T>
{
    private readonly List<T> list = new List<T>();

    public int Count { get { return list.Count; } }

    public T this[int index] { get { return list[index]; } }

    public void SetList(IEnumerable<T> values)
    {
        list.Clear();
        list.AddRange(values);
    }

}

public class WMG_Series : MonoBehaviour
{
    public enum areaShadingTypes { None }

    public bool hidePoints;
    public Color lineColor = Color.white;
    public areaShadingTypes areaShadingType;
    public Color areaShadingColor;
    public WMG_List<Vector2> pointValues = new WMG_List<Vector2>();

    private readonly List<GameObject> points = new List<GameObject>();

    /// <summary>One child object per point value, placed at (x, y) in the series' space.</summary>
    public List<GameObject> getPoints()
    {
        while (points.Count > pointValues.Count)
        {
            Destroy(points[points.Count - 1]);
            points.RemoveAt(points.Count - 1);
        }
        while (points.Count < pointValues.Count)
        {
            GameObject point = new GameObject("Point" + points.Count);
            point.transform.SetParent(transform, false);
            points.Add(point);
        }
        for (int i = 0; i < points.Count; i++)
        {
            points[i].transform.localPosition = new Vector3(pointValues[i].x, pointValues[i].y, 0f);
        }
        return points;
    }
}

public class WMG_Axis_Graph : MonoBehaviour
{
    public List<WMG_Series> lineSeries = new List<WMG_Series>();

    public WMG_Series addSeries()
    {
        GameObject series = new GameObject("Series" + lineSeries.Count);
        series.transform.SetParent(transform, false);
        WMG_Series s = series.AddComponent<WMG_Series>();
        lineSeries.Add(s);
        return s;
    }

    /// <summary>Removes the last series; nothing happens when there is none.</summary>
    public void deleteSeries()
    {
        if (lineSeries.Count == 0)
            return;
        WMG_Series s = lineSeries[lineSeries.Count - 1];
        lineSeries.RemoveAt(lineSeries.Count - 1);
        Destroy(s.gameObject);
    }
}
