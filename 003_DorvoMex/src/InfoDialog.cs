/*
 * A modal message box with a title, a body and a close button. The button runs any callback
 * supplied by ShowDialog, then hides the dialog. Hiding raises InfoDialogClickEvent with null args
 * and clears the callback, so each callback fires at most once.
 */
using UnityEngine;
using UnityEngine.UI;

public class InfoDialog : MonoBehaviour {
    public class InfoDialogEventArgs : System.EventArgs { }

    public delegate void ClosedActionCallback();

    public event System.EventHandler<InfoDialogEventArgs> InfoDialogClickEvent;

    [SerializeField]
    private Transform title;

    [SerializeField]
    private Transform content;

    [SerializeField]
    private Transform btn;

    private Text titleText;

    private Text contentText;

    private Button closeBtn;

    private ClosedActionCallback callback;

    void Awake() {
        titleText = title.GetComponent<Text>();
        contentText = content.GetComponent<Text>();
        closeBtn = btn.GetComponent<Button>();
        // Runs the callback before hideDialog, because hideDialog sets callback to null.
        closeBtn.onClick.AddListener( () => {
            if (callback != null) {
                callback();
            }
            hideDialog();
        });
    }

    // Use this for initialization
    void Start() {

    }

    public void showDialog(string title1, string content1) {
        title.GetComponent<Text>().text = title1;
        content.GetComponent<Text>().text = content1;
        gameObject.SetActive(true);
    }

    public void ShowDialog(string title1, string content1, ClosedActionCallback callback) {
        title.GetComponent<Text>().text = title1;
        content.GetComponent<Text>().text = content1;
        gameObject.SetActive(true);

        this.callback = callback;
    }

    public void hideDialog() {
        gameObject.SetActive(false);
        if (InfoDialogClickEvent != null) {
            InfoDialogClickEvent(this, null);
        }
        callback = null;
    }


}
