/*
 * A lockstep driver: Instance lazily finds the scene's LockstepManager. InitializeLockstep resets
 * both snap counters, marks the simulation started and schedules SendSnap every 0.1 s.
 */
using UnityEngine;

public class LockstepManager : MonoBehaviour {
	private bool simulationStarted = false;
	private uint simulationSnap    = 0;

	public uint commandSnap = 0;

	private static LockstepManager instance;

	public static LockstepManager Instance {
		get {
			// Unity's overloaded bool test also treats a destroyed instance as missing, which
			// triggers a fresh scene search.
			if (!instance)
				instance = GameObject.FindObjectOfType<LockstepManager> ();
			return instance;
		}
	}

	// Use this for initialization
	void Start () {

	}

	void InitializeLockstep() {
		simulationSnap = 0;
		commandSnap    = 0;
		simulationStarted = true;

		// Start repeated sending of action packets
		RepeatSend (true);
		OnSimulationStarted ();
	}

	protected virtual void Update() {
		if (!simulationStarted)
			return;
	}

	void ExecuteAction() {
	}

	protected void OnSimulationStarted() {
	}

	void SendSnap() {
	}

	void RepeatSend(bool start) {
		// Method names are resolved by string, so renaming SendSnap requires updating both calls.
		if (start)
			InvokeRepeating ("SendSnap", 0, 0.1f);
		else
			CancelInvoke ("SendSnap");
	}
}
