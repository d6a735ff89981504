/*
 * Holds the child Transforms of one leaderboard row and, on Awake, caches their Text and Image
 * components for the controller to write to.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopRankItem2 : MonoBehaviour {

	public Transform rankIcon;
	public Transform rankText;
	public Transform nameObject;
	public Transform raceTimeText;

	public Transform bgObject;

	[SerializeField]
	private Transform deviceTransform;

	[HideInInspector]
	public Text nameText;
	[HideInInspector]
	public Text raceTimeTextCmp;
	[HideInInspector]
	public Image rankIconCmp;
	[HideInInspector]
	public Text rankTextCmp;

	[HideInInspector]
	public Image backgroundImage;

	[HideInInspector]
	public Text deviceText;

    private void Awake()
    {
		popComps();
    }

	/// <summary>
	/// Each referenced child must carry the requested component, and the hidden fields stay null
	/// until this runs.
	/// </summary>
	public void popComps() {
		nameText = nameObject.GetComponent<Text>();
		raceTimeTextCmp = raceTimeText.GetComponent<Text>();
		rankIconCmp = rankIcon.GetComponent<Image>();
		rankTextCmp = rankText.GetComponent<Text>();

		backgroundImage = bgObject.GetComponent<Image>();

		deviceText = deviceTransform.GetComponent<Text>();
	}
}
