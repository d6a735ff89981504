/*
 * Finds the row's rank icon, rank number, name, race time and avatar components once in Awake, so
 * callers can set them directly.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the result dialog's ranking: like TopRankItem2, with the rider's avatar.
/// </summary>
public class TopRankItem : MonoBehaviour {

	public Transform rankIcon;
	public Transform rankText;
	public Transform nameObject;
	public Transform raceTimeText;
	public Transform avatar;

	[HideInInspector]
	public Text nameText;
	[HideInInspector]
	public Text raceTimeTextCmp;
	[HideInInspector]
	public Image rankIconCmp;
	[HideInInspector]
	public Text rankTextCmp;
	[HideInInspector]
	public Image avatarImage;

	private void Awake()
	{
		popComps();
	}

	/// <summary>
	/// Public, so a caller can fill the fields before Awake has run, for instance on a row that is
	/// still inactive.
	/// </summary>
	public void popComps() {
		nameText = nameObject.GetComponent<Text>();
		raceTimeTextCmp = raceTimeText.GetComponent<Text>();
		rankIconCmp = rankIcon.GetComponent<Image>();
		rankTextCmp = rankText.GetComponent<Text>();
		avatarImage = avatar.GetComponent<Image>();
	}
}
