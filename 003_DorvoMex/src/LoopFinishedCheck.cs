using UnityEngine;

public class LoopFinishedCheck : MonoBehaviour {

    private MatchScene gameManager;

    // Use this for initialization
    void Start() {
        // Throws at startup unless an object named "GameManager" with a MatchScene is in the
        // scene.
        gameManager = GameObject.Find("GameManager").GetComponent<MatchScene>();
    }

    // Update is called once per frame
    void Update() {

    }

}
