using System.Collections.Generic;
using EvdeDor.Entites;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The lobby's list of waiting riders: one row of itemPrefab per rider, cellHeight apart, showing
/// the nickname in the row's Text.
/// </summary>
public class PlayerListController : MonoBehaviour {

	public Transform itemPrefab;
	public float cellHeight = 60;

	public void removeAllObj() {
		int childCount = transform.childCount;
		for (int i = 0; i < childCount; i++) {
			Destroy(transform.GetChild(i).gameObject);
		}
	}

	public void addItems(List<RankUser> users) {
		for (int i = 0; i < users.Count; i++) {
			Transform row = Instantiate(itemPrefab, transform);
			row.localScale = Vector3.one;
			RectTransform r = row as RectTransform;
			if (r != null) {
				r.anchoredPosition = new Vector2(0, -i * cellHeight);
			}
			row.GetComponentInChildren<Text>().text = users[i].nickname;
		}
	}
}
