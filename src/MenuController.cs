/*
 * Handles the menu, settings and info panel buttons and passes the actions to the companion
 * controller. OnFpsChanged is registered with controller.FpsController when the settings panel
 * opens. It is unregistered when settings closes, when info opens, or when the menu closes.
 * Opening settings hides info, opening info hides settings, and closing the menu hides both. The
 * clear-cache button stays disabled for 30 seconds after each click, and the sandbox button text
 * turns green while sandbox mode is on.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class MenuController : MonoBehaviour
{
    private const string discordURL = "https://discord.gg/example";

    [SerializeField]
    private StreamOverlayCompanionController controller;
    [SerializeField]
    private GameObject menuPanel;

    // MenuPanel
    [SerializeField]
    private Button clearAvatarCacheButton;
    [SerializeField]
    private Button disconnectButton;
    [SerializeField]
    private Button settingsButton;
    [SerializeField]
    private Button sandboxButton;
    [SerializeField]
    private Text sandboxButtonText;

    // SettingsPanel
    [SerializeField]
    private GameObject settingsPanel;
    [SerializeField]
    private Slider detailSlider;
    [SerializeField]
    private Transform fpsHolder;

    // Info panel
    [SerializeField]
    private GameObject infoPanel;
    [SerializeField]
    private Transform versionHolder;

    /// <summary>
    /// Tint for the sandbox button text while the controller reports sandbox mode enabled.
    /// </summary>
    private Color32 sandboxEnabledColor = new Color32(12, 250, 0, 255);


    // Start is called before the first frame update
    public void Start()
    {
        // Written once at start, so the info panel already shows the version when it is first
        // opened.
        SetText(versionHolder, "Version: " + Application.version);
    }

    public void ShowDisconnectButton(bool show)
    {
        disconnectButton.gameObject.SetActive(show);
    }

    public void ShowSandboxButton(bool show)
    {
        sandboxButton.gameObject.SetActive(show);
        // Showing the button resets its text to white, which drops any earlier green state. Hiding
        // it leaves the color untouched.
        if (!show) return;
        sandboxButtonText.color = Color.white;
    }

    // Menu Panel Listeners ///////////////////////////////////////////////////////////////////////

    public void OnMenuClicked()
    {
        // Closing the menu also closes both sub-panels and unregisters the FPS callback, so no
        // hidden text keeps being updated.
        menuPanel.SetActive(!menuPanel.activeSelf);
        if (!menuPanel.activeSelf)
        {
            settingsPanel.SetActive(false);
            controller.FpsController.Unregister(OnFpsChanged);
            infoPanel.SetActive(false);
        }
    }

    public void OnClearAvatarCacheClicked()
    {
        // The button is disabled before clearing and re-enabled by the coroutine 30 seconds later,
        // so repeated clicks can't start another clear meanwhile.
        clearAvatarCacheButton.interactable = false;
        controller.ClearAvatarCache();
        StartCoroutine(EnableButtonDelayed(clearAvatarCacheButton, 30));
    }

    public void OnDisconnectClicked()
    {
        controller.DisconnectFromNetworkServer();
        // Stays hidden after disconnecting until ShowDisconnectButton(true) is called.
        disconnectButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Settings panel.
    /// </summary>
    public void OnSettingsClicked()
    {
        settingsPanel.SetActive(!settingsPanel.activeSelf);
        // The FPS callback is registered only while the settings panel is visible, which is the
        // only time its text can be seen.
        if (settingsPanel.activeSelf)
        {
            controller.FpsController.Register(OnFpsChanged);
            infoPanel.SetActive(false);
        }
        else
        {
            controller.FpsController.Unregister(OnFpsChanged);
        }
    }

    public void OnFpsChanged(int fps)
    {
        // Receives values from FpsController while registered and writes, e.g., "60 FPS" into
        // every Text under fpsHolder.
        SetText(fpsHolder, fps + " FPS");
    }

    public void OnSandboxClicked()
    {
        // SwitchSandboxMode toggles the mode. Its return value is used as the new enabled state to
        // choose the text color.
        bool isSandboxEnabled = controller.SwitchSandboxMode();
        sandboxButtonText.color = isSandboxEnabled ? (Color)sandboxEnabledColor : Color.white;
    }

    public void OnResetClicked()
    {
        controller.Reset();
    }

    /// <summary>
    /// Info panel.
    /// </summary>
    public void OnInfoClicked()
    {
        // Opening info closes settings and stops FPS updates. Closing info changes nothing else.
        infoPanel.SetActive(!infoPanel.activeSelf);
        if (infoPanel.activeSelf)
        {
            settingsPanel.SetActive(false);
            controller.FpsController.Unregister(OnFpsChanged);
        }
    }

    /// <summary>
    /// Just in case, let's take some space to advertise our Discord server.
    /// </summary>
    public void OnDiscordClicked()
    {
        Application.OpenURL(discordURL);
    }

    /// <summary>
    /// Enables the button after seconds delay the code is executed afterwards.
    /// </summary>
    /// <param name="button">Button.</param>
    /// <param name="delay">Delay in seconds.</param>
    private IEnumerator EnableButtonDelayed(Button button, float delay)
    {
        // WaitForSeconds uses scaled time, so a lower Time.timeScale stretches the delay.
        yield return new WaitForSeconds(delay);
        button.interactable = true;
    }

    /// <summary>
    /// Detail level changed.
    /// </summary>
    public void OnDetailLevelChanged()
    {
        // The slider value is cast to byte, which drops the fraction, so 2.7 becomes detail level
        // 2.
        controller.EnvironmentOrganizer.SetDetailLevel((byte)detailSlider.value);
    }

    private void SetText(Transform textHolder, string textStr)
    {
        // Every Text under the holder gets the same string, also while its panel is hidden.
        foreach (Text textUI in textHolder.GetComponentsInChildren<Text>(true))
        {
            textUI.text = textStr;
        }
    }
}
