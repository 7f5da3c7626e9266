/*
 * Instantiates one environment prefab at a time under a holder. The children of its first child
 * become detail objects that SetDetailLevel turns on and off, and tagged descendants below them
 * are collected for wind. Update sways those tagged transforms around their local Z axis, starting
 * from the angles they had when collected.
 */
using System.Collections.Generic;
using UnityEngine;

public class EnvironmentOrganizer : MonoBehaviour
{
    [SerializeField]
    private Transform environmentHolder;
    [SerializeField]
    private List<GameObject> environmentPrefabs = new List<GameObject>();
    [SerializeField]
    private List<GameObject> details = new List<GameObject>();

    [SerializeField]
    private List<Transform> windEffected;
    private List<Vector3> windStartAngle = new List<Vector3>();
    [SerializeField]
    private float windSpeed = 0.05f;
    [SerializeField]
    private float windStrength = 10;
    private float windCounter = 0;


    private byte environmentIndex = 0;
    GameObject environment;

    public void Awake()
    {
        SetEnvironment();
    }

    void Update()
    {
        if (windEffected.Count > 0)
        {
            windCounter += Time.deltaTime * windSpeed;

            // The offset is sin(...) degrees, so the sway is ±1° around the start angle, and
            // windStrength changes speed, not amplitude. With the defaults, one cycle lasts
            // 2π/(0.05·10)≈12.6 seconds.
            Vector3 distribution = Vector3.forward * Mathf.Sin(windCounter * windStrength);

            int i = 0;
            foreach (Transform wind in windEffected)
            {
                wind.localEulerAngles = windStartAngle[i++] + distribution;
            }
        }
    }

    public void SetEnvironment(byte newEnvironmentIndex)
    {
        // Out-of-range indices and the current index are ignored, so passing the same index does
        // not rebuild the environment.
        if (newEnvironmentIndex >= environmentPrefabs.Count || environmentIndex == newEnvironmentIndex)
        {
            return;
        }

        environmentIndex = newEnvironmentIndex;
        SetEnvironment();
    }

    private void SetEnvironment()
    {
        if (environment != null)
        {
            Destroy(environment);
            environment = null;
        }
        GameObject prefab = environmentPrefabs[environmentIndex];

        environment = Instantiate(
            prefab,
            environmentHolder
        );

        // The lists are rebuilt in step, since Update pairs windStartAngle[i] with
        // windEffected[i]. Detail objects themselves are not tag-checked, only their descendants.
        details.Clear();
        windEffected.Clear();
        windStartAngle.Clear();
        foreach (Transform detail in environment.transform.GetChild(0))
        {
            details.Add(detail.gameObject);

            foreach (Transform node in detail)
            {
                CheckForWindEffected(node);
            }
        }
    }

    private void CheckForWindEffected(Transform node)
    {
        if (node.gameObject.CompareTag("WindEffected"))
        {
            windEffected.Add(node);
            windStartAngle.Add(node.localEulerAngles);
        }

        foreach (Transform child in node)
        {
            CheckForWindEffected(child);
        }
    }

    public void SetDetailLevel(byte level)
    {
        // Detail 0 is never touched. Level 0 hides details 1–10, and level 3 shows 1–3 and hides
        // 4–10. Expects at least eleven details.
        for(byte i = 1; i <= 10; i++)
        {
            details[i].SetActive(i <= level);
        }
    }
}
