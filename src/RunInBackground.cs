/*
 * Creates and starts a WindowReSizeMessageListenner in Awake and calls its OnDisable when this
 * component is disabled; Start applies isRunInBackground to Application.runInBackground and keeps
 * the object across scene loads.
 */
using UnityEngine;

public class RunInBackground : MonoBehaviour
{

    public WindowReSizeMessageListenner reSizeMessageListenner;

    public bool isRunInBackground = true;

    void Awake()
    {
        reSizeMessageListenner = new WindowReSizeMessageListenner();
        reSizeMessageListenner.StartListen();
    }

    void OnDisable()
    {
        if (reSizeMessageListenner != null)
        {
            reSizeMessageListenner.OnDisable();
        }
    }

    // Use this for initialization
    void Start ()
    {
        Application.runInBackground = isRunInBackground;
        DontDestroyOnLoad(this.gameObject);
    }
	
	// Update is called once per frame
	void Update ()
    {
	
	}

}
