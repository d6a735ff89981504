using UnityEngine;

public class LoopStartCheck : MonoBehaviour {

    // Use this for initialization
    void Start() {
    }

    // Update is called once per frame
    void Update() {

    }

    void OnTriggerEnter(Collider collider) {
        BikeControl controller = collider.gameObject.GetComponent<BikeControl>();
        // Only the locally controlled bike counts, not the other riders.
        if (controller != null && controller.activeControl) {

        }
    }

}
