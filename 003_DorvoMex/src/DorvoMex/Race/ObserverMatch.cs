/*
 * Declares empty Start and Update hooks, so the component adds no behaviour.
 */
using UnityEngine;

namespace DorvoMex.Race
{
	public class ObserverMatch : MonoBehaviour {

		void Start () {
	
		}
	
		void Update () {
	
		}
	}
}
