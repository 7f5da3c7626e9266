/*
 * Each frame, fits the camera to the screen's aspect ratio against a target ratio. Without boxing,
 * it widens the vertical field of view on narrower screens. With boxing on, it keeps the default
 * field of view and shrinks the viewport to a centered letterbox or pillarbox. It also runs in
 * edit mode.
 */
using UnityEngine;

[RequireComponent(typeof(Camera)), ExecuteInEditMode()]
public class CameraOrganizer : MonoBehaviour
{
    [SerializeField]
    private float defaultHorizontalFoV = 91.5f;
    [SerializeField]
    private float defaultVerticalFoV = 60f;
    [SerializeField]
    public Vector2 targetAspect = new Vector2(16, 9);

    [SerializeField]
    private bool useBoxing;

    [SerializeField]
    private Camera cam;

    private void Update()
    {
        int width = Screen.width;
        int height = Screen.height;
        float screenRatio = (float)width / height;
        float targetRatio = targetAspect.x / targetAspect.y;

        if (useBoxing)
        {
            UpdateUsingBoxing(screenRatio, targetRatio);
        }
        else
        {
            UpdateUsingFieldOfView(screenRatio, targetRatio);
        }
    }

    private void UpdateUsingFieldOfView(float screenRatio, float targetRatio)
    {
        cam.rect = new Rect(0f, 0f, 1f, 1f);
        // At the target ratio or wider, the vertical angle stays fixed; narrower screens keep the
        // horizontal angle instead. The two defaults agree at 16:9. For 4:3, tan(45.75°)≈1.0265
        // times 3/4 gives 0.770, so the vertical field becomes 2·atan(0.770)≈75.2°.
        if (screenRatio >= targetRatio)
        {
            cam.fieldOfView = defaultVerticalFoV;
        }
        else
        {
            float width = Screen.width;
            float height = Screen.height;
            float halfAngleRadians = defaultHorizontalFoV * 0.5f * Mathf.Deg2Rad;
            float halfAngleTangent = Mathf.Tan(halfAngleRadians);
            float verticalHalfAngleTangent = halfAngleTangent * height / width;
            float verticalHalfAngleRadians = Mathf.Atan(verticalHalfAngleTangent);
            float verticalFoVAngle = 2.0f * verticalHalfAngleRadians * Mathf.Rad2Deg;
            cam.fieldOfView = verticalFoVAngle;
        }
    }

    private void UpdateUsingBoxing(float screenRatio, float targetRatio)
    {
        cam.fieldOfView = defaultVerticalFoV;
        // For 21:9 against 16:9, widthScale is 1.778/2.333≈0.762, leaving 0.119 empty on each
        // side. A 4:3 screen gets heightScale 0.75, with bars of 0.125 top and bottom.
        if (Mathf.Approximately(screenRatio, targetRatio))
        {
            cam.rect = new Rect(0f, 0f, 1f, 1f);
        }
        else if (screenRatio > targetRatio)
        {
            float widthScale = targetRatio / screenRatio;
            float unusedWidth = (1 - widthScale) / 2;
            cam.rect = new Rect(unusedWidth, 0f, widthScale, 1f);
        }
        else
        {
            float heightScale = screenRatio / targetRatio;
            float unusedHeight = (1 - heightScale) / 2;
            cam.rect = new Rect(0f, unusedHeight, 1f, heightScale);
        }
    }
}
