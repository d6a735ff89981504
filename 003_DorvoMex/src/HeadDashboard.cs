/*
 * Fills a riding heads-up display with power, heart rate, cadence, speed, altitude, slope, elapsed
 * time and distance. Awake and Start both resolve the Text and Button components from the
 * serialized GameObjects. RefreshData reads live sensor values from the GameDataManager singleton,
 * while the Update overload reads the same values from a given player's user data and also sets
 * distance. RefreshDistance updates distance alone, and CleanData zeroes every field.
 */
using EvdeDor.Entites;
using UnityEngine;
using UnityEngine.UI;

public class HeadDashboard : MonoBehaviour {
    [SerializeField]
    private GameObject powerGO;

    [SerializeField]
    private GameObject heartRateGO;

    [SerializeField]
    private GameObject cadGO;

    [SerializeField]
    private GameObject speedGO;

    [SerializeField]
    private GameObject altitudeGO;

    [SerializeField]
    private GameObject slopeGO;

    [SerializeField]
    private GameObject distanceGO;

    [SerializeField]
    private GameObject timerGO;

    [SerializeField]
    private GameObject exitBtnGO;

    private Text power;

    private Text heartRate;

    private Text cad;

    private Text speed;

    private Text altitude;

    private Text slope;

    private Text distance;

    private Text timer;

    [HideInInspector]
    public Button exitBtn;

    /// <summary>
    /// Scratch outputs for Utils.CalculateTime, reused by both refresh methods before the timer is
    /// formatted.
    /// </summary>
    private int hours;

    private int mins;

    private int seconds;

    void Awake() {
        power = powerGO.GetComponent<Text>();
        heartRate = heartRateGO.GetComponent<Text>();
        cad = cadGO.GetComponent<Text>();
        speed = speedGO.GetComponent<Text>();
        altitude = altitudeGO.GetComponent<Text>();
        slope = slopeGO.GetComponent<Text>();
        timer = timerGO.GetComponent<Text>();
        distance = distanceGO.GetComponent<Text>();
        exitBtn = exitBtnGO.GetComponent<Button>();
    }

    // Use this for initialization
    void Start() {
        // Repeats Awake's lookups, so the references are resolved again after any change made
        // between Awake and Start.
        power = powerGO.GetComponent<Text>();
        heartRate = heartRateGO.GetComponent<Text>();
        cad = cadGO.GetComponent<Text>();
        speed = speedGO.GetComponent<Text>();
        altitude = altitudeGO.GetComponent<Text>();
        slope = slopeGO.GetComponent<Text>();
        timer = timerGO.GetComponent<Text>();
        distance = distanceGO.GetComponent<Text>();
        exitBtn = exitBtnGO.GetComponent<Button>();
    }

    // Update is called once per frame
    void Update() {

    }

    /// <summary>
    /// Slope is rounded to an int with a percent sign, so 3.6 shows "4%". Mathf.Round returns a
    /// float, which "{0}" prints without decimals, so 12.4 shows "12".
    /// </summary>
    public void RefreshData(float slopeVal, float timeVal, float altitudeVal) {
        heartRate.text = string.Empty + GameDataManager.getInstance().Heart;
        slope.text = string.Format("{0:0}%", Mathf.RoundToInt(slopeVal));
        power.text = string.Format("{0}", Mathf.Round(GameDataManager.getInstance().Power));
        speed.text = string.Format("{0}", Mathf.Round(GameDataManager.getInstance().Speed));
        cad.text = string.Format("{0}", Mathf.Round(GameDataManager.getInstance().Cadence));
        Utils.CalculateTime(timeVal, out hours, out mins, out seconds);
        timer.text = string.Format("{0:00}:{1:00}:{2:00}", hours, mins, seconds);
        altitude.text = string.Format("{0}", Mathf.Round(altitudeVal));
    }

    /// <summary>
    /// This overload takes parameters, so Unity does not call it as the per-frame Update message;
    /// callers must invoke it directly.
    /// </summary>
    public void Update(GamePlayer player, float slopeVal, float timeVal, float altitudeVal) {
        heartRate.text = string.Empty + player.user.heart;
        slope.text = string.Format("{0:0}%", Mathf.RoundToInt(slopeVal));
        power.text = string.Format("{0}", Mathf.Round(player.user.power));
        speed.text = string.Format("{0}", Mathf.Round(player.user.speed));
        cad.text = string.Format("{0}", Mathf.Round(player.user.cadence));
        Utils.CalculateTime(timeVal, out hours, out mins, out seconds);
        timer.text = string.Format("{0:00}:{1:00}:{2:00}", hours, mins, seconds);
        altitude.text = string.Format("{0}", Mathf.Round(altitudeVal));
        // Distance in metres is shown in km with two decimals. For example 1500 shows as "1.50km".
        distance.text = string.Format("{0:0.00}km", player.user.distance / 1000.0f);
    }

    //更新距离
    public void RefreshDistance(float distanceVal) {
        distance.text = string.Format("{0:0.00}km", distanceVal / 1000.0f);
    }

    /// <summary>
    /// Resets all labels to zero values in the same formats the refresh methods use.
    /// </summary>
    public void CleanData() {
        heartRate.text = "0";
        slope.text = string.Format("{0:0}%", 0);
        power.text = string.Format("{0}", 0);
        speed.text = string.Format("{0}", 0);
        cad.text = string.Format("{0}", 0);
        timer.text = string.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
        altitude.text = string.Format("{0}", 0);
        distance.text = string.Format("{0:0.00}km", 0);
    }
}
