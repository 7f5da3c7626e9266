/*
 * Controls one toast element: an Image on child 0 and a Text on the first child of child 1. Awake
 * records the image's preferred height as a target and shrinks both elements to 10. Update then
 * grows them by ANIMATION_SPEED per second until they reach that target. After LIFE_TIME seconds,
 * or on a pointer press, the toast asks Toaster to remove it; Toaster then shrinks and destroys
 * it. The Set methods choose a sprite (passed in, or loaded from Resources by path) and text, and
 * use fields filled in Awake. On destroy, only a sprite loaded from Resources is unloaded.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Encapsulates one Toast message. It first grows and eventually fades out after a few seconds.
/// </summary>
public class Toast : MonoBehaviour, IPointerDownHandler
{
    /// <summary>
    /// Height change in units per second, shared with Toaster's shrink animation. For example,
    /// growing from 10 to a 96 target takes about 0.9 seconds.
    /// </summary>
    public static byte ANIMATION_SPEED = 96;
    /// <summary>
    /// Seconds before a toast asks to be removed; copied into lifeTime in Awake.
    /// </summary>
    private static byte LIFE_TIME = 15;

    private UnityEngine.UI.Image image;
    private UnityEngine.UI.Text text;
    private string textKey;
    private string textKeySecondary;
    private string freeText;
    private Sprite sprite;
    private string spritePath;

    private float preferredHeightTarget;

    /// <summary>
    /// Set when growth finishes and also by Toaster.RemoveToast, so a toast being removed stops
    /// growing and doesn't undo the shrink.
    /// </summary>
    public bool grown = false;

    /// <summary>
    /// Counts down only while positive. Removal is requested on the frame it reaches zero or below,
    /// which happens once.
    /// </summary>
    private float lifeTime;

    void Awake()
    {
        // Grow and Toaster look up the same child indices, so the prefab's hierarchy must keep
        // this layout.
        image = transform.GetChild(0).gameObject.GetComponent<Image>();
        text = transform.GetChild(1).GetChild(0).gameObject.GetComponent<Text>();
        // The prefab's sprite is kept in the field but spritePath stays null, so UnloadSprite
        // clears it without unloading it.
        sprite = image.sprite;

        LayoutElement layoutImage = image.GetComponent<LayoutElement>();
        // The prefab's height becomes the grow target, and both elements start at 10, the same
        // height below which Toaster destroys a shrinking toast.
        preferredHeightTarget = layoutImage.preferredHeight;
        layoutImage.preferredHeight = 10;
        text.GetComponent<LayoutElement>().preferredHeight = 10;

        lifeTime = LIFE_TIME;
    }
    private void Update()
    {
        if(!grown)
        {
            Grow();
        }
        if(lifeTime > 0)
        {
            lifeTime -= Time.deltaTime;
            if(lifeTime <= 0)
            {
                Toaster.RemoveToast(this);
            }
        }
    }
    /// <summary>
    /// spritePath is not set here, so a sprite passed in by the caller is never unloaded by this
    /// toast.
    /// </summary>
    public void SetToast(Sprite sprite, string textKey)
    {
        if (sprite != null)
        {
            this.sprite = sprite;
        }
        image.sprite = sprite;
        SetToast(textKey);
    }
    /// <summary>
    /// The path is remembered, so OnDestroy unloads the sprite loaded from it.
    /// </summary>
    public void SetToast(string spritePath, string textKey)
    {
        this.spritePath = spritePath;
        LoadSprite();
        SetToast(textKey);
    }
    public void SetToastWithSecondaryKey(string spritePath, string textKey, string textKeySecondary)
    {
        this.spritePath = spritePath;
        LoadSprite();
        SetToastWithSecondaryKey(textKey, textKeySecondary);
    }
    public void SetToastWithFreeText(string spritePath, string textKey, string freeText)
    {
        this.spritePath = spritePath;
        LoadSprite();
        SetToastWithFreeText(textKey, freeText);
    }
    public void SetToast(string textKey)
    {
        this.textKey = textKey;
        Localize();
    }
    public void SetToastWithSecondaryKey(string textKey, string textKeySecondary)
    {
        this.textKey = textKey;
        this.textKeySecondary = textKeySecondary;
        Localize();
    }
    public void SetToastWithFreeText(string textKey, string freeText)
    {
        this.textKey = textKey;
        this.freeText = freeText;
        Localize();
    }
    /// <summary>
    /// With a null path the sprite is left unchanged. Otherwise Resources.Load's result replaces
    /// the image's sprite, and that result is null if no sprite exists at the path.
    /// </summary>
    public void LoadSprite()
    {
        if(spritePath == null)
        {
            Debug.Log("Toast loadSprite: Sprite path is null!");
            return;
        }
        else
        {
            Debug.Log("Toast load Sprite: " + spritePath);
        }
        sprite = Resources.Load<Sprite>(spritePath);
        image.sprite = sprite;
    }
    public void UnloadSprite()
    {
        image.sprite = null;
        if(sprite != null)
        {
            // Only a sprite loaded from Resources is unloaded; the prefab's or a caller's stays.
            if(spritePath != null)
            {
                Debug.Log("Toast unloadSprite: " + spritePath);
                Resources.UnloadAsset(sprite);
            }
            sprite = null;
        }
    }
    /// <summary>
    /// For example, at 60 fps each frame adds 1.6. The height is clamped at the target, which also
    /// sets grown, and the text height follows the image.
    /// </summary>
    private void Grow()
    {
        LayoutElement layoutImage = transform.GetChild(0).GetComponent<LayoutElement>();
        LayoutElement layoutText = transform.GetChild(1).GetChild(0).GetComponent<LayoutElement>();

        layoutImage.preferredHeight += ANIMATION_SPEED * Time.deltaTime;
        if(layoutImage.preferredHeight > preferredHeightTarget)
        {
            layoutImage.preferredHeight = preferredHeightTarget;
            grown = true;
        }
        layoutText.preferredHeight = layoutImage.preferredHeight;
    }
    /// <summary>
    /// Shows textKey as given, then appends on a new line the secondary key if set, or else the
    /// free text. Toaster.Localize calls this on every toast.
    /// </summary>
    public void Localize()
    {
        if (textKey != null)
        {
            text.text = textKey;
            if (text.text == "")
            {
                text.text = textKey;
            }
        }
        if (textKeySecondary != null)
        {
            string textSecondary = textKeySecondary;
            if (textSecondary == "")
            {
                textSecondary = textKeySecondary;
            }
            text.text = text.text + "\n" + textSecondary;
        }
        else if(freeText != null)
        {
            text.text = text.text + "\n" + freeText;
        }
        Debug.Log("Toast: " + text.text);
    }

    /// <summary>
    /// Zeroing lifeTime keeps Update from requesting removal again, and RemoveToast ignores a toast
    /// already queued.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        lifeTime = 0;
        Toaster.RemoveToast(this);
    }

    /// <summary>
    /// Runs when Toaster destroys the object, releasing a sprite loaded from Resources.
    /// </summary>
    private void OnDestroy()
    {
        UnloadSprite();
    }
}
