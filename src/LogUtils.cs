/*
 * Forwards log messages to Unity's Debug: normal events and details to Log, errors to LogError.
 */
using UnityEngine;

public static class LogUtils
{
    public static void LogNormalEvent(string message)
    {
        Debug.Log(message);
    }

    public static void LogDetailInfo(string message)
    {
        Debug.Log(message);
    }

    public static void LogError(string message)
    {
        Debug.LogError(message);
    }
}
