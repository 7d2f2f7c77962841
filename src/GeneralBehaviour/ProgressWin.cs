/*
 * Progress bar window reached through the static Instance. Awake finds the tips text, percentage
 * text and ProgressSlider children, and Start closes the window at once.
 */
using GeneralBehaviour;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProgressWin : TFStaticWindow
{
    public static ProgressWin Instance;
    public TMP_Text progressValueText;
    public Text tipsText;
    Slider slider;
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
            tipsText = transform.Find("TipsText").GetComponent<Text>();
        }
        if (progressValueText == null)
        {
            progressValueText = transform.Find("ProgressValueText").GetComponent<TMP_Text>();
        }
        slider = transform.Find("ProgressSlider").GetComponent<Slider>();
    }

    void Start()
    {
        CloseWindow(true);
    }


    public void SetTips(string tipsStr)
    {
        tipsText.text = tipsStr;
    }

    public void ShowProgress(float _progress)
    {
        if (isOpen == false)
        {
            OpenWindow(true);
        }

        // Updates the slider without firing its onValueChanged listeners.
        slider.SetValueWithoutNotify(_progress);
        // Rounds to a whole percent, so 0.427 shows "43%". Once less than 0.1 remains, as at 0.95,
        // the window closes immediately.
        progressValueText.text = Mathf.RoundToInt(_progress * 100).ToString() + "%";
        if (1 - _progress < 0.1f)
        {
            CloseWindow(true);
        }
    }
}
