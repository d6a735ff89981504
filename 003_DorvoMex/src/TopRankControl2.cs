/*
 * Fills a vertical leaderboard with rows cloned from rankItemPrefab. Each row shows a name, a time
 * or a distance chosen by showType, a medal sprite for the first three places or a "No.n" label
 * after that, and a striped background. Rows are either created per call (addItems, addItem) or
 * pooled once by PrepareRankItems and then refilled by UpdateRank or UpdateParkWeekRank. The
 * pooled methods read the shared objs list by index, so PrepareRankItems must run first with
 * enough rows. After a full pass, addItems, UpdateRank and UpdateParkWeekRank set this object's
 * height from cellHeight, which Awake derives from the GridLayoutGroup.
 */
using UnityEngine.UI;
using EvdeDor.Entites;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class TopRankControl2 : MonoBehaviour {

	public Transform rankItemPrefab;

	private GridLayoutGroup grid;
	/// <summary>
	/// Rows created so far, as RectTransforms in display order. The pooled update methods cast
	/// entries back and read them by index, so entry i is the row for place i+1.
	/// </summary>
	private System.Collections.ArrayList objs = new System.Collections.ArrayList();
	private RectTransform rectTransform;
	private float cellHeight = 84;

	[HideInInspector]
	public float totalMiles;

	[HideInInspector]
	public int showType = 1; // 1:时间 2:距离
		

	public void Awake () {
		grid = this.gameObject.GetComponent <GridLayoutGroup>();
		rectTransform = this.gameObject.GetComponent<RectTransform>();
		// Row pitch is the grid cell height plus a 5-unit gap. For example, a 60-unit cell gives
		// 65, so five rows span 325.
		cellHeight = grid.cellSize.y + 5;
	}


	/** 添加
	 * */
	public void addItems(List<FinalRankUser> userList) {
		int i = 0;
		string deviceText = string.Empty;
		int h = 0, m = 0, s = 0;
		for (i = 0; i < userList.Count; i++) {
			FinalRankUser user = userList[i];
			// The cast needs the prefab root to carry a RectTransform. A null user still gets an
			// empty row, which is added to objs and counted in the height.
			RectTransform r = (RectTransform)Instantiate(rankItemPrefab, this.transform);
			r.transform.localPosition = Vector3.zero; //position切换到了本地positon
			r.transform.localScale = Vector3.one;
			r.anchoredPosition = Vector2.zero;
			if (user != null) {

				TopRankItem2 tri = r.GetComponent<TopRankItem2>();
				// If the row's Text references are not set up, the row is dropped and the whole
				// method stops, so earlier rows stay and the height below is never updated.
				if (tri.nameText == null) {
					Destroy(r.gameObject);
					return;
				}

				// deviceZq codes 1 to 3 map to fixed labels, and any other value shows an empty
				// label.
				if (user.deviceZq == 1) {
					deviceText = "X3";
				} else if (user.deviceZq == 2) {
					deviceText = "X5";
				} else if (user.deviceZq == 3) {
					deviceText = "X7";
				} else {
					deviceText = string.Empty;
				}

				tri.nameText.text = string.Format("{0} ", user.nickname);
				tri.deviceText.text = string.Format("<color=#0000ff><size=25>{0}</size></color>", deviceText);
				tri.rankText.gameObject.SetActive(false);
				tri.rankIcon.gameObject.SetActive(false);
				// A non-positive raceTime is shown as zero time or zero distance. With showType 2,
				// distance and totalMiles are divided by 1000, so 2500 and 10000 print as "2.50 /
				// 10.00km".
				if (user.raceTime > 0) {

					// Any showType other than 1 takes the distance branch.
					if (showType == 1) {
						Utils.CalculateTime(user.raceTime, out h, out m, out s);
						tri.raceTimeTextCmp.text = string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
					} else {
						tri.raceTimeTextCmp.text = string.Format("{0:0.00} / {1:0.00}km", user.distance / 1000f, totalMiles / 1000f);
					}


				} else {
					if (showType == 1) {
						tri.raceTimeTextCmp.text = "00:00:00";
					} else {
						tri.raceTimeTextCmp.text = string.Format("0.00 / {0:0.00}km", totalMiles / 1000f);
					}
				}
				// Medals follow list position, not user.rank, so userList must already be sorted
				// best first.
				if (i == 0) {
					tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_jinpai");
					tri.rankIcon.gameObject.SetActive(true);
				} else if (i == 1) {
					tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_yinpai");
					tri.rankIcon.gameObject.SetActive(true);
				} else if (i == 2) {
					tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_tongpai");
					tri.rankIcon.gameObject.SetActive(true);
				} else {
					tri.rankTextCmp.text = "No." + (i + 1);
					tri.rankText.gameObject.SetActive(true);
				}

				//odd
				if (i % 2 == 0) {
					// Even indices (first, third, ...) get one background and odd indices the
					// other, giving striped rows.
					tri.backgroundImage.sprite = Resources.Load<Sprite>("image_left3");
				} else {
					tri.backgroundImage.sprite = Resources.Load<Sprite>("image_left4");
				}
			}
			objs.Add(r);
		}



		// 记得设置长度
		float height = (float)userList.Count * this.cellHeight;
		// Height is row count times pitch with no extra margin, unlike the +84 used by the pooled
		// methods.
		rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
	}

	/// <summary>
	/// Appends one row and uses the user's own rank field for the medal or "No.n" label. It sets no
	/// device label or background and leaves the container height unchanged.
	/// </summary>
	public void addItem(FinalRankUser user) {
		RectTransform r = (RectTransform)Instantiate(rankItemPrefab, this.transform);
		r.transform.localPosition = Vector3.zero; //position切换到了本地positon
		r.transform.localScale = Vector3.one;
		r.anchoredPosition = Vector2.zero;
		if (user != null) {
			TopRankItem2 tri = r.GetComponent<TopRankItem2>();
			tri.nameText.text = user.nickname;
			tri.rankText.gameObject.SetActive(false);
			tri.rankIcon.gameObject.SetActive(false);

			int h = 0, m = 0, s = 0;
			Utils.CalculateTime(user.raceTime, out h, out m, out s);
			tri.raceTimeTextCmp.text = string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
			if (user.rank == 1) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_jinpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else if (user.rank == 2) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_yinpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else if (user.rank == 3) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_tongpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else {
				tri.rankTextCmp.text = "No." + user.rank;
				tri.rankText.gameObject.SetActive(true);
			}
		}
		objs.Add(r);
	}

	public void removeAllObj() {
		objs.Clear();
		int childCount = this.transform.childCount;
		// Unity's Destroy takes effect at the end of the frame, so childCount and GetChild(i) stay
		// valid while this loop runs.
		for (int i = 0; i < childCount; i++) {
			Transform child = this.transform.GetChild(i);
			Destroy(child.gameObject);
		}
	}

	/// <summary>
	/// Builds a pool of count rows, stacked downward one pitch apart and starting one row below the
	/// top. For example, with pitch 65 the rows sit at y = -65, -130, and so on.
	/// </summary>
	public void PrepareRankItems(int count) {
		//先把所有的obj先删除
		removeAllObj();
		objs.Clear();
		for (int i = 0; i < count; i++) {
			RectTransform r = (RectTransform)Instantiate(rankItemPrefab, this.transform);
			r.transform.localPosition = Vector3.zero; //position切换到了本地positon
			r.transform.localScale = Vector3.one;
			r.anchoredPosition = new Vector2(0, -(i + 1) * this.cellHeight);
			objs.Add(r);
		}
	}

	/// <summary>
	/// Refills the pooled rows in list order and tweens each with DOTween over 0.25 s to y =
	/// -i*pitch - 40. For example, index 2 with pitch 65 moves to -170.
	/// </summary>
	public void UpdateRank(List<GamePlayer> userList) {
		int i = 0;
		string deviceText = string.Empty;
		int h = 0, m = 0, s = 0;
		for (i = 0; i < userList.Count; i++) {
			// With more users than pooled rows, the method returns here and skips both the resize
			// and the hiding of spare rows below.
			if (i >= objs.Count) {
				return;
			}
			RectTransform r = (RectTransform)objs[i];
			r.gameObject.SetActive(true);

			TopRankItem2 tri = r.GetComponent<TopRankItem2>();
			RankUser user = userList[i].user;

			tri.nameText.text = string.Format("{0} ", user.nickname);
			// deviceText is never assigned in this method, so the device label is always emptied.
			tri.deviceText.text = string.Format("<color=#0000ff><size=25>{0}</size></color>", deviceText);
			tri.rankText.gameObject.SetActive(false);
			tri.rankIcon.gameObject.SetActive(false);

			if (showType == 1) {
				Utils.CalculateTime(user.raceTime, out h, out m, out s);
				tri.raceTimeTextCmp.text = string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
			} else {
				tri.raceTimeTextCmp.text = string.Format("{0:0.00} / {1:0.00}km", user.distance / 1000f, totalMiles / 1000f);
			}


			if (i == 0) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_jinpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else if (i == 1) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_yinpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else if (i == 2) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_tongpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else {
				tri.rankTextCmp.text = "No." + (i + 1);
				tri.rankText.gameObject.SetActive(true);
			}

			// background changes odd
			if (i % 2 == 0) {
				tri.backgroundImage.sprite = Resources.Load<Sprite>("image_left3");
			} else {
				tri.backgroundImage.sprite = Resources.Load<Sprite>("image_left4");
			}

			((RectTransform)tri.transform).DOAnchorPos(new Vector2(0, -i * this.cellHeight - 40), 0.25f);
		}

		// 记得设置长度
		float height = (float)userList.Count * this.cellHeight;
		// Height adds 84 to count times pitch. For example, 5 rows at pitch 65 give 409.
		rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height + 84);

		// 记得隐藏掉没有用的那些
		for (i = userList.Count; i < objs.Count; i++) {
			// Spare pooled rows are deactivated rather than destroyed, so a later call with more
			// users can reuse them.
			RectTransform r = (RectTransform)objs[i];
			r.gameObject.SetActive(false);
		}

	}


	/// <summary>
	/// Does the same refill as UpdateRank but reads FinalRankUser entries and snaps rows, without
	/// animation, to the same slots PrepareRankItems used.
	/// </summary>
	public void UpdateParkWeekRank(List<FinalRankUser> userList) {
		int i = 0;
		string deviceText = string.Empty;
		int h = 0, m = 0, s = 0;
		for (i = 0; i < userList.Count; i++) {
			if (i >= objs.Count) {
				return;
			}
			RectTransform r = (RectTransform)objs[i];

			TopRankItem2 tri = r.GetComponent<TopRankItem2>();
			FinalRankUser user = userList[i];
			// A null entry leaves its row untouched, keeping its old content and active state. Its
			// index still counts for the medals, stripes and height.
			if (user == null) {
				continue;
			}

			r.gameObject.SetActive(true);

			tri.nameText.text = string.Format("{0} ", user.nickname);
			tri.deviceText.text = string.Format("<color=#0000ff><size=25>{0}</size></color>", deviceText);
			tri.rankText.gameObject.SetActive(false);
			tri.rankIcon.gameObject.SetActive(false);

			if (showType == 1) {
				Utils.CalculateTime(user.raceTime, out h, out m, out s);
				tri.raceTimeTextCmp.text = string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
			} else {
				tri.raceTimeTextCmp.text = string.Format("{0:0.00} / {1:0.00}km", user.distance / 1000f, totalMiles / 1000f);
			}


			if (i == 0) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_jinpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else if (i == 1) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_yinpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else if (i == 2) {
				tri.rankIconCmp.sprite = Resources.Load<Sprite>("image_tongpai");
				tri.rankIcon.gameObject.SetActive(true);
			} else {
				tri.rankTextCmp.text = "No." + (i + 1);
				tri.rankText.gameObject.SetActive(true);
			}

			//background 背景图片切换
			if (i % 2 == 0) {
				tri.backgroundImage.sprite = Resources.Load<Sprite>("image_left3");
			} else {
				tri.backgroundImage.sprite = Resources.Load<Sprite>("image_left4");
			}


			r.anchoredPosition = new Vector2(0, -(i + 1) * this.cellHeight);
		}

		// 记得设置长度
		float height = (float)userList.Count * this.cellHeight;
		rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height + 84);

		// 记得隐藏掉没有用的那些
		for (i = userList.Count; i < objs.Count; i++) {
			RectTransform r = (RectTransform)objs[i];
			r.gameObject.SetActive(false);
		}
	}

}
