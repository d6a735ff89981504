// Stand-in for the Progress Bar asset's radial bar (namespace ProgressBar): holds a value from 0
// to 100.
using UnityEngine;

namespace ProgressBar
{
    public class ProgressRadialBehaviour : MonoBehaviour
    {
        private float m_Value;

        /// <summary>Kept within 0..100.</summary>
        public float Value
        {
            get { return m_Value; }
            set { m_Value = Mathf.Clamp(value, 0f, 100f); }
        }

        public void IncrementValue(float inc)
        {
            Value += inc;
        }
    }
}
