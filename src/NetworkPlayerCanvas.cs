/*
 * Shows a player's waiting spinner and a download Image whose fillAmount tracks progress. Each
 * state can also be triggered from the Inspector context menu.
 */
using UnityEngine;
using UnityEngine.UI;

public class NetworkPlayerCanvas : MonoBehaviour
{
    [SerializeField]
    private Transform spinner;
    [SerializeField]
    private Image downloadAnimation;

    [ContextMenu("Hide")]
    public void Hide()
    {
        // Hiding does not reset fillAmount; SetDownloading() does that when downloading starts
        // again.
        spinner.gameObject.SetActive(false);
        downloadAnimation.gameObject.SetActive(false);
    }

    [ContextMenu("Set Waiting")]
    public void SetWaiting()
    {
        spinner.gameObject.SetActive(true);
    }

    [ContextMenu("Set Downloading")]
    public void SetDownloading()
    {
        //Show
        downloadAnimation.transform.localRotation = spinner.localRotation;
        // The fill image copies the spinner's current local rotation and restarts from empty.
        downloadAnimation.fillAmount = 0;
        downloadAnimation.gameObject.SetActive(true);
    }

    public void SetDownloading(float progress)
    {
        // Only updates the fill and does not show the image, so SetDownloading() must come first.
        // Unity clamps fillAmount to the 0–1 range.
        downloadAnimation.fillAmount = progress;
    }
}
