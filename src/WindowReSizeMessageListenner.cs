using UnityEngine;

/// <summary>
/// Checks the window's size every half second and logs it when it has changed, until OnDisable.
/// </summary>
public class WindowReSizeMessageListenner
{
    private int width;
    private int height;
    private QSTimer checkTimer;

    public void StartListen()
    {
        width = Screen.width;
        height = Screen.height;
        checkTimer = QSTimer.RepeatExec(0.5f, CheckSize, -1);
    }

    public void OnDisable()
    {
        checkTimer.ToDelete();
    }

    private void CheckSize(QSTimer timer)
    {
        if (Screen.width != width || Screen.height != height)
        {
            width = Screen.width;
            height = Screen.height;
            LogUtils.LogNormalEvent(string.Format("window resized to {0}x{1}", width, height));
        }
    }
}
