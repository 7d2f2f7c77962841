/*
 * Message box with up to three buttons, reached through the static Instance set in Awake. Start
 * looks up the text and the ButtonA, ButtonB and CancelBtn children under Bottom, then closes the
 * window at once, so ShowMsg must not be called before Start has run. Each ShowMsg overload opens
 * the window, sets the text, shows only the buttons it uses and rebinds their onClick handlers.
 */
using GeneralBehaviour;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MsgWinManager : TFStaticWindow
{
    public static MsgWinManager Instance;
    Text tipsText;
    Button btn1;
    Button btn2;
    Button cancelBtn;
    protected override void Awake()
    {

        Instance = this;
        base.Awake();
    }

    void Start()
    {
        tipsText = transform.Find("Text").GetComponent<Text>();
        btn1 = transform.Find("Bottom/ButtonA").GetComponent<Button>();
        btn2 = transform.Find("Bottom/ButtonB").GetComponent<Button>();
        cancelBtn = transform.Find("Bottom/CancelBtn").GetComponent<Button>();

        CloseWindow(true);
    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Single-button message in which btn1 only closes the window. Its label is not set here, so it
    /// keeps whatever text an earlier overload gave it.
    /// </summary>
    public void ShowMsg(string _msgString)
    {
        OpenWindow();
        tipsText.text = _msgString;

        btn1.gameObject.SetActive(true);
        btn2.gameObject.SetActive(false);
        cancelBtn.gameObject.SetActive(false);

        // Clearing the listeners first stops handlers from earlier calls piling up on the shared
        // buttons.
        btn1.onClick.RemoveAllListeners();
        btn1.onClick.AddListener(delegate ()
        {
            CloseWindow();
        });
    }
    public void ShowMsg(string _msgString, string _btn1Str, System.Action action1)
    {
        OpenWindow();
        tipsText.text = _msgString;


        btn1.gameObject.SetActive(true);
        btn2.gameObject.SetActive(false);
        cancelBtn.gameObject.SetActive(true);

        btn1.GetComponentInChildren<Text>().text = _btn1Str;

        btn1.onClick.RemoveAllListeners();
        btn1.onClick.AddListener(delegate ()
        {
            // action1 is invoked directly, so it must not be null, and the window closes only
            // after it returns.
            action1();
            CloseWindow();
        });

        cancelBtn.onClick.RemoveAllListeners();
        cancelBtn.onClick.AddListener(delegate ()
        {
            CloseWindow();
        });

    }
    public void ShowMsg(string _msgString, string _btn1Str, string _btn2Str, System.Action action1, System.Action action2)
    {
        OpenWindow();
        tipsText.text = _msgString;



        btn1.gameObject.SetActive(true);
        btn2.gameObject.SetActive(true);
        cancelBtn.gameObject.SetActive(true);

        btn1.GetComponentInChildren<Text>().text = _btn1Str;
        btn2.GetComponentInChildren<Text>().text = _btn2Str;

        btn1.onClick.RemoveAllListeners();
        btn1.onClick.AddListener(delegate ()
        {
            action1();

            CloseWindow();
        });

        btn2.onClick.RemoveAllListeners();
        btn2.onClick.AddListener(delegate ()
        {
            action2();

            CloseWindow();
        });

        cancelBtn.onClick.RemoveAllListeners();
        cancelBtn.onClick.AddListener(delegate ()
        {
            CloseWindow();
        });

    }
}
