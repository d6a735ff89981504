/*
 * Builds and refreshes a ranking list of rows instantiated from rankItemPrefab under this
 * transform. addItem creates one row per call. PrepareRankItems pre-creates a pool that UpdateRank
 * fills in order, hiding surplus rows and resizing the panel to 58 units per player. With showType
 * 1, rows show distance in km and gold, silver or bronze icons for the first three; otherwise they
 * show elapsed time from Utils.CalculateTime. Rows alternate light grey and white.
 */
using EvdeDor.Entites;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TopRankControl : MonoBehaviour
{
    public Transform rankItemPrefab;

    /// <summary>
    /// Rows in creation order; UpdateRank fills them by position and hides the rest.
    /// </summary>
    private List<Transform> objs = new List<Transform>();

    /// <summary>
    /// 1 shows distance and rank markers; any other value shows elapsed time and no marker.
    /// </summary>
    public int showType = 1;//排行方式

    // Update is called once per frame
    void Update()
    {

    }

    private void OnDestroy()
    {
        removeAllObj();
        rankItemPrefab = null;
        objs = null;
    }

    /// <summary>
    /// The index picks the rank marker and the row stripe; a null user still adds a blank,
    /// uncoloured row.
    /// </summary>
    public void addItem(RankUser user, int index)
    {
        Transform obj = UnityEngine.Object.Instantiate(rankItemPrefab);
        obj.transform.localPosition = Vector3.zero;
        obj.transform.localScale = Vector3.one;

        // With worldPositionStays false, the zero position and unit scale set above stay as local
        // values under this parent.
        obj.SetParent(transform, false);

        objs.Add(obj);

        if (user != null)
        {
            TopRankItem item = obj.GetComponent<TopRankItem>();

            item.popComps();

            item.nameText.text = user.nickname;
            item.rankText.gameObject.SetActive(false);
            item.rankIcon.gameObject.SetActive(false);

            if(user.raceTime > 0)
            {
                if (showType == 1)
                {
                    // Distance is divided by 1000 and shown with two decimals, so 2500 shows as
                    // "2.50km".
                    item.raceTimeTextCmp.text = string.Format("{0:0.00}km", user.distance / 1000f);
                }
                else
                {
                    int hour, minute, second;
                    Utils.CalculateTime(user.raceTime, out hour, out minute, out second);

                    item.raceTimeTextCmp.text = string.Format("用时：{0:00}:{1:00}:{2:00}", hour, minute, second);
                }
            }
            else
            {
                // A raceTime of 0 or less shows zero elapsed time in either mode.
                item.raceTimeTextCmp.text = "用时：00:00:00";
            }

           

            if (showType == 1)
            {
                // Indexes 0, 1 and 2 get gold, silver and bronze icons; index 3 shows "No.4".
                if (index == 0)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_gold");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else if (index == 1)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_silver");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else if (index == 2)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_bronze");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else
                {                
                    item.rankTextCmp.text = "No." + (index + 1);
                    item.rankText.gameObject.SetActive(true);
                }
            }

            if (index % 2 == 0)
            {
                Image image = obj.GetComponent<Image>();

                // 0xF3 / 255 is about 0.95, a light grey for even rows; odd rows are white.
                image.color = new Color(0xF3 / 255.0f, 0xF3 / 255.0f, 0xF3 / 255.0f);
            }
            else
            {
                Image image = obj.GetComponent<Image>();

                image.color = Color.white;
            }
        }
    }

    /// <summary>
    /// Downloads user.headimg and, if a texture arrives, shows it in the row's avatar image.
    /// </summary>
    IEnumerator loadImage(TopRankItem item, FinalRankUser user)
    {
        WWW www = new WWW(user.headimg);
        yield return www;

        if (www.isDone && www.texture != null)
        {
            Sprite sprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0.5f, 0.5f));
            item.avatarImage.sprite = sprite;
            

        }
    }

    /// <summary>
    /// Destroys every child, not only the rows in objs. Destroy is deferred to the end of the
    /// frame, so childCount and the indexes stay valid inside the loop.
    /// </summary>
    public void removeAllObj()
    {
        objs.Clear();

        int count = transform.childCount;
        for( int idx = 0; idx < count; idx ++)
        {
            Transform obj = transform.GetChild(idx);
            Object.Destroy(obj.gameObject);
        }
    }

    /// <summary>
    /// Adds count rows to the existing pool but sizes the panel for count rows only, at 58 units
    /// each, so 10 gives 580.
    /// </summary>
    public void PrepareRankItems(int count)
    {
        for(int idx =0; idx < count; idx ++)
        {
            Transform obj = UnityEngine.Object.Instantiate(rankItemPrefab, transform);
            obj.transform.localPosition = Vector3.zero;
            obj.transform.localScale = Vector3.one;

            objs.Add(obj);
        }

        float height = count * 58;

        RectTransform rankRect = GetComponent<RectTransform>();
        rankRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    /// <summary>
    /// If there are more players than pooled rows, it returns at the first missing row, which skips
    /// the hiding of extra rows and the resize below.
    /// </summary>
    public void UpdateRank(List<GamePlayer> players)
    {
        for(int idx = 0; idx < players.Count; idx ++)
        {
            if (idx >= objs.Count)
            {
                return;
            }

            // Rows must be RectTransforms; the cast throws otherwise.
            RectTransform obj = (RectTransform)objs[idx];
            obj.gameObject.SetActive(true);

            RankUser user = players[idx].user;

            TopRankItem item = obj.GetComponent<TopRankItem>();

            item.popComps();

            item.nameText.text = user.nickname;
            item.rankText.gameObject.SetActive(false);
            item.rankIcon.gameObject.SetActive(false);

            if (user.raceTime > 0)
            {
                if(showType == 1)
                {
                    item.raceTimeTextCmp.text = string.Format("{0:0.00}km", user.distance / 1000f);
                }
                else
                {
                    int hour, minute, second;
                    Utils.CalculateTime(user.raceTime, out hour, out minute, out second);

                    item.raceTimeTextCmp.text = string.Format("用时：{0:00}:{1:00}:{2:00}", hour, minute, second);
                }
            }
            else
            {
                item.raceTimeTextCmp.text = "用时：00:00:00";
            }
            
            if (showType == 1)
            {
                if (idx == 0)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_gold");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else if (idx == 1)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_silver");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else if (idx == 2)
                {
                    item.rankIconCmp.sprite = Resources.Load<Sprite>("gameover/icon_bronze");
                    item.rankIcon.gameObject.SetActive(true);
                }
                else
                {
                    item.rankTextCmp.text = "No." + (idx + 1);
                    item.rankText.gameObject.SetActive(true);
                }
            }

            if (idx % 2 == 0)
            {
                Image image = obj.GetComponent<Image>();

                image.color = new Color(0xF3 / 255.0f, 0xF3 / 255.0f, 0xF3 / 255.0f);
            }
            else
            {
                Image image = obj.GetComponent<Image>();

                image.color = Color.white;
            }
        }

        // Rows past the player count are hidden, not destroyed, so a later, longer list reuses
        // them through SetActive(true).
        for (int idx = players.Count; idx < objs.Count; idx ++)
        {
            objs[idx].gameObject.SetActive(false);
        }

        // Height follows the player count, not the pool size: 3 players give 174.
        float height = players.Count * 58;

        RectTransform rankRect = GetComponent<RectTransform>();
        rankRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }
}
