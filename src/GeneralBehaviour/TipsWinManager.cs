/*
 * Toast-style tip window with a static Instance, and Update does nothing while isOpen is false. In
 * timed mode, Update counts showTime down and closes the window at zero. In the dot-animation mode
 * started by ShowDyEllipsisTipsNeedCancel, it keeps appending dots until CancelDyEllipsisTips is
 * called. The Show and Add methods set the text, mark the window open and then open it.
 */
using GeneralBehaviour;
using UnityEngine;
using UnityEngine.UI;


public class TipsWinManager : TFStaticWindow
{
    public static TipsWinManager Instance;

    public Text tipsText;
    public Button enterBtn;

    string tipsString = "";
   


    float preTime;
    float intervalTime;
    float interval = 1;

    float showTime = 2;
    bool dyEllipsis;
    protected override void Awake()
    {
        if (Instance != null)
        {
            Instance = null;
        }
        Instance = this;
        base.Awake();
        if (tipsText == null)
        {
            tipsText = transform.Find("Content/Text").GetComponent<Text>();
        }
    }
    void Start()
    {
        if (!isOpen) CloseWindow(true); // 唤醒阶段已显示的提示（如许可证提示）不关闭
    }

    private void Update()
    {
        if (isOpen == false)
        {
            return;
        }
        if (dyEllipsis)
        {
            // With interval 1, a "·" is added about once a second, and after six seconds the dots
            // are trimmed and the cycle restarts. Trim strips "·" from both ends, so dots at the
            // start of the message are removed too.
            if (Time.time - preTime > 6 * interval)
            {
                tipsString = tipsString.Trim('·');
                tipsText.text = tipsString;
                preTime = Time.time;
                intervalTime = Time.time;
            }
            else
            {
                if (Time.time - intervalTime > interval)
                {
                    tipsString += "·";
                    tipsText.text = tipsString;
                    intervalTime = Time.time;
                }
            }

        }
        else
        {
            if (showTime <= 0)
            {
                CloseWindow();
            }
            else
            {
                showTime -= Time.deltaTime;
            }
        }
    }

    public void ShowTips(string str, float duarationTime = 0.0f)
    {
        dyEllipsis = false;
        tipsString = str;
        // A duration under 0.01 selects the default of 2 seconds plus 0.1 s per character, so 25
        // characters give 4.5 s.
        if (duarationTime < 0.01f)
        {
            showTime = 2 + str.Length / 10f;
        }
        else
        {
            showTime = duarationTime;
        }

        tipsText.text = tipsString;

        isOpen = true;
        OpenWindow();
    }
    public void AddTips(string str)
    {
        tipsString += "\n" + str;

        // The timer restarts from the length of the added line alone, not the whole accumulated
        // text.
        showTime = 2 + str.Length / 10f;

        tipsText.text = tipsString;

        isOpen = true;
        OpenWindow();
    }

    public void ShowTips(string str, Vector3 pos)
    {
        tipsString = str;

        showTime = 2 + str.Length / 10f;

        tipsText.text = tipsString;

        isOpen = true;
        OpenWindow();
        GetComponent<RectTransform>().anchoredPosition3D = pos;
    }

    public void ShowDyEllipsisTipsNeedCancel(string str)
    {
        tipsString = str;

        tipsText.text = tipsString;

        isOpen = true;
        OpenWindow();

        dyEllipsis = true;

        preTime = Time.time;
        intervalTime = Time.time;


    }
    public void CancelDyEllipsisTips()
    {
        dyEllipsis = false;
        isOpen = false;
        tipsString = "";
        CloseWindow();
    }
}
