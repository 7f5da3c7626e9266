/*
 * Measures frames per second in a coroutine started in Start, over repeating intervals of
 * frequency seconds, stores the result and pushes it to the registered listeners.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FPSController : MonoBehaviour
{
    [SerializeField]
    private float frequency = 0.5f;
    private int fps = 0;

    public List<OnFpsUpdatedDelegate> onFpsUpdatedDelegates = new List<OnFpsUpdatedDelegate>();
    public delegate void OnFpsUpdatedDelegate(int fps);

    public int GetFPS()
    {
        return fps;
    }

    void Start()
    {
        StartCoroutine(FPS());
    }

    IEnumerator FPS()
    {
        while (true)
        {
            int lastFrameCount = Time.frameCount;
            float lastTime = Time.realtimeSinceStartup;
            yield return new WaitForSeconds(frequency);
            float timeSpan = Time.realtimeSinceStartup - lastTime;
            int frameCount = Time.frameCount - lastFrameCount;
            // Frames are divided by real elapsed time, so 30 frames in 0.5 s gives 60. Listeners
            // run in registration order, and a delegate registered twice runs twice.
            fps = Mathf.RoundToInt(frameCount / timeSpan);
            foreach (OnFpsUpdatedDelegate onFpsUpdatedDelegate in onFpsUpdatedDelegates)
            {
                onFpsUpdatedDelegate.Invoke(fps);
            }
        }
    }

    public void Register(OnFpsUpdatedDelegate onFpsUpdatedDelegate)
    {
        onFpsUpdatedDelegates.Add(onFpsUpdatedDelegate);
    }

    public void Unregister(OnFpsUpdatedDelegate onFpsUpdatedDelegate)
    {
        // Removes one matching registration.
        onFpsUpdatedDelegates.Remove(onFpsUpdatedDelegate);
    }
}
