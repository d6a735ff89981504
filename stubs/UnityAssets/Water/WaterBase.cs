// Stand-in for Unity Standard Assets' WaterBase (UnityStandardAssets.Water): the water object's
// shared material, set in the inspector, which the water scripts write into.
using UnityEngine;

namespace UnityStandardAssets.Water
{
    public class WaterBase : MonoBehaviour
    {
        public Material sharedMaterial;
    }
}
