using UnityEngine;

/// <summary>
/// Content of the nearby riders list; MatchJudge adds the rows and sets the height.
/// </summary>
public class RankUserControl : MonoBehaviour {

	/// <summary>
	/// Destroys every row. Destroy takes effect at the end of the frame, so childCount and
	/// GetChild stay stable while the loop runs.
	/// </summary>
	public void Clear() {
		int childCount = transform.childCount;
		for (int i = 0; i < childCount; i++) {
			Destroy(transform.GetChild(i).gameObject);
		}
	}
}
