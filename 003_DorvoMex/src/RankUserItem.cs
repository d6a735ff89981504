using DorvoMex.Race;
using EvdeDor.Entites;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the nearby riders list. A click on the row makes its rider the followed one, which
/// turns MatchJudge's auto-follow off.
/// </summary>
public class RankUserItem : MonoBehaviour {

	public Transform nameObject;
	public Transform kmObject;
	public Transform bgObject;

	[HideInInspector]
	public Text nameText;
	[HideInInspector]
	public Text kmText;
	[HideInInspector]
	public Image backgroundImage;

	[HideInInspector]
	public RankUser user;
	public GamePlayer Player { get; set; }

	private void Awake()
	{
		popComps();
		Button button = GetComponent<Button>();
		if (button != null) {
			button.onClick.AddListener(() => {
				if (Player != null) {
					MatchJudge.Instance.ChangeMainPlayerCamera(Player, true);
				}
			});
		}
	}

	public void popComps() {
		nameText = nameObject.GetComponent<Text>();
		kmText = kmObject.GetComponent<Text>();
		backgroundImage = bgObject.GetComponent<Image>();
	}
}
