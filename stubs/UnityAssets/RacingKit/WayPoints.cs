// Stand-in for the racing kit's waypoint and spawn point managers (namespace RacingGameKit): each
// manager's route is its children named by number, in the order of those numbers.
using System.Collections.Generic;
using UnityEngine;

namespace RacingGameKit
{
    public class WayPointManager : MonoBehaviour
    {
        /// <summary>The waypoints in route order; children without a number name are left out.</summary>
        public List<Transform> GetWaypoints()
        {
            return NumberedChildren.Of(transform);
        }

        /// <summary>Length of one lap of a closed route: back from the last waypoint to the first.</summary>
        public float TotalMiles()
        {
            List<Transform> wp = GetWaypoints();
            float length = TotalMiles2();
            if (wp.Count > 1)
                length += Vector3.Distance(wp[wp.Count - 1].position, wp[0].position);
            return length;
        }

        /// <summary>Length of the open route, from the first waypoint to the last.</summary>
        public float TotalMiles2()
        {
            List<Transform> wp = GetWaypoints();
            float length = 0f;
            for (int i = 1; i < wp.Count; i++)
                length += Vector3.Distance(wp[i - 1].position, wp[i].position);
            return length;
        }
    }

    public class SpawnPointManager : MonoBehaviour
    {
        /// <summary>The numbered children's spawn points, in number order.</summary>
        public List<SpawnPointItem> GetWaypointItems()
        {
            List<SpawnPointItem> items = new List<SpawnPointItem>();
            foreach (Transform t in NumberedChildren.Of(transform))
            {
                SpawnPointItem item = t.GetComponent<SpawnPointItem>();
                if (item != null)
                    items.Add(item);
            }
            return items;
        }
    }

    /// <summary>A start point; its transform gives the position and the facing.</summary>
    public class SpawnPointItem : MonoBehaviour
    {
    }

    internal static class NumberedChildren
    {
        public static List<Transform> Of(Transform parent)
        {
            List<KeyValuePair<int, Transform>> found = new List<KeyValuePair<int, Transform>>();
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                int number;
                if (int.TryParse(child.name, out number))
                    found.Add(new KeyValuePair<int, Transform>(number, child));
            }
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            return found.ConvertAll(p => p.Value);
        }
    }
}
