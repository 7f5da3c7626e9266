/*
 * Binds a NetworkPlayer's name, avatar and color callbacks to this component, and sends received
 * velocity and animation straight on to the NetworkPlayerInput. Awake creates a name label on a
 * shared canvas, Update keeps it over the avatar after each move, and OnDestroy removes it.
 * SetAvatar picks a prefab from the companion controller's maps, falling back to the dummy type.
 * It then places the prefab under this object, wrapping a bare model in a holder that gets a
 * generated avatar component. A coroutine later moves the avatar's box collider onto a reused
 * holder collider and refreshes the networked data.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class NetworkPlayerController : MonoBehaviour
{
    /// <summary>
    /// White counts as "no custom color": SetAvatar skips applying it to a new avatar, so a white
    /// color set on purpose is never pushed to a fresh avatar.
    /// </summary>
    private Color color = Color.white;

    private NetworkPlayer networkPlayer;
    
    private StreamOverlayCompanionController companionController;

    private AvatarInterface avatar;
    private RectTransform nameContainer;

    private BoxCollider customBoxCollider;

    [SerializeField]
    private Animator animator;
    [SerializeField]
    private RuntimeAnimatorController runtimeVrmAnimator;

    [SerializeField]
    private NetworkPlayerInput networkPlayerInput;

    public NetworkPlayerCanvas canvas;

    private void Awake()
    {
        // Relies on a scene object with exactly this name that carries the companion controller.
        companionController = GameObject.Find("StreamOverlayCompanionController").GetComponent<StreamOverlayCompanionController>();
        networkPlayer = GetComponent<NetworkPlayer>();
        networkPlayer.setNameDelegate = SetName;
        networkPlayer.setAvatarDelegate = SetAvatar;
        networkPlayer.setColorDelegate = SetColor;

        // Received velocity and animation bypass this controller and go directly to the input
        // component.
        networkPlayer.onVelocityReceivedDelegate = networkPlayerInput.SetVelocity;
        networkPlayer.onAnimationReceivedDelegate = networkPlayerInput.SetAnimation;

        // The label is parented under the companion's name canvas, not under this player, so
        // OnDestroy must remove it by hand.
        nameContainer = GameObject.Instantiate(companionController.GetNameContainerPrefab(), companionController.GetNameCanvas()).GetComponent<RectTransform>();
    }

    private void Start()
    {
        companionController.RegisterPlayer(networkPlayer);
    }

    public void Update(){
        // Unity sets hasChanged on any transform change; clearing it here means the label is only
        // moved on frames after a move.
        if(transform.hasChanged){
            UpdateNamePosition();
            transform.hasChanged = false;
        }
    }

    private void SetNameContainerText(string name){
        nameContainer.GetComponentInChildren<Text>().text = name;
        StartCoroutine(SetNameContainerTextCoroutine());
    }

    /// <summary>
    /// Waits two frames so UI layout has recomputed the label's rect for the new text before the
    /// collider is sized from it.
    /// </summary>
    private IEnumerator SetNameContainerTextCoroutine(){
        yield return 0;
        yield return 0;
        Rect containerSize = nameContainer.GetComponent<RectTransform>().rect;
        nameContainer.GetComponent<NameContainer>().SetColliderSize(containerSize);
    }

    public void SetName(string displayName){
        Debug.Log("NetworkPlayerController: SetName: " + displayName + " for " + name);
        // Renames the GameObject itself, so later log lines show the display name.
        name = displayName;
        nameContainer.GetComponent<NameContainer>().SetName(displayName);
        SetNameContainerText(displayName);
    }

    public string GetAvatarType(){
        return avatar.avatarType;
    }

    /// <summary>
    /// Resolution order is "_DUMMY", then a case-insensitive match on model names, then an exact
    /// key in avatarPrefabMap, then a request plus a dummy fallback. For example, "Robot" with a
    /// model key "robot" becomes "robot" from here on.
    /// </summary>
    public void SetAvatar(string avatarType)
    {
        GameObject avatarPrefab = null;

        if("_DUMMY".Equals(avatarType))
        {
            avatarPrefab = companionController.GetAvatarDummyPrefab();
        } else {
            // The loop keeps going after a match, so when keys differ only by case, the last match
            // wins. A null model for a matched key returns at once and leaves the current avatar
            // in place.
            foreach(string key in companionController.avatarModelNamePathMap.Keys){
                if(avatarType.Equals(key, StringComparison.CurrentCultureIgnoreCase)){
                    avatarType = key;
                    avatarPrefab = companionController.GetModelForAvatar(key, this);
                    if(avatarPrefab == null){
                        return;
                    }
                }
            }
            
            if(avatarPrefab == null && companionController.avatarPrefabMap.ContainsKey(avatarType)){
                avatarPrefab = companionController.avatarPrefabMap[avatarType];
            }

            if(avatarPrefab == null)
            {
                companionController.RequestAvatar(avatarType, this);
            }
        }

        if(avatarPrefab == null)
        {
            Debug.Log("No avatar prefab found for type '" + avatarType + "' for " + name + ". Set it to to _DUMMY.");
            SetAvatar("_DUMMY");
            return;
        }

        // Detaches the old Animator from input before the old avatar is destroyed; the new one is
        // attached in WaitForAvatarCoroutine.
        SetAnimator(null);
        networkPlayer.SetActualAvatar(avatarType);

        Debug.Log("NetworkPlayerController: SetAvatar: " + avatarType + " for " + name);
        if (avatar != null)
        {
            Destroy(avatar.gameObject);
        }

        GameObject avatarObj = Instantiate(avatarPrefab, transform);
        // Strips Unity's clone suffix so that the holder created below can reuse the prefab's
        // name.
        avatarObj.name = avatarObj.name.Replace("(Clone)", "");
        avatar = avatarObj.GetComponent<AvatarInterface>();
        networkPlayerInput.SetAvatar(avatar);

        // A prefab with no AvatarInterface is a bare model. A new holder named after it takes its
        // place in the hierarchy, and the model is renamed with a "Model" suffix and reset to unit
        // scale.
        if (avatar == null)
        {
            GameObject scalingHolder = new GameObject(avatarObj.name);
            avatarObj.name += "Model";

            scalingHolder.transform.position = avatarObj.transform.position;
            scalingHolder.transform.SetParent(avatarObj.transform.parent);
            avatarObj.transform.SetParent(scalingHolder.transform);
            avatarObj.transform.localScale = Vector3.one;
            avatarObj.SetActive(true);

            // Every bare model needs an entry here; the dictionary indexer throws for a missing
            // key.
            string avatarModelType = companionController.avatarModelNameTypeMap[avatarType];
            if ("obj".Equals(avatarModelType))
            {
                // "obj" models get a convex MeshCollider on the holder, built from the first child
                // MeshFilter. An exception from setting convex is only logged.
                MeshCollider meshCol = scalingHolder.AddComponent(typeof(MeshCollider)) as MeshCollider;
                try{
                    meshCol.convex = true;
                }catch(Exception e){
                    Debug.LogError(e.Message);
                }
                MeshFilter meshFilter = avatarObj.GetComponentInChildren<MeshFilter>();
                meshCol.sharedMesh = meshFilter.mesh;
            }

            // "VRM" gets AvatarVRMController; any other model type gets AvatarCustomController.
            avatar = scalingHolder.AddComponent("VRM".Equals(avatarModelType) ? typeof(AvatarVRMController) : typeof(AvatarCustomController)) as AvatarInterface;
            networkPlayerInput.SetAvatar(avatar);
            avatar.avatarType = avatarType;

            if (companionController.avatarModelNameDataMap.ContainsKey(avatarType)){
                StreamOverlayAvatarModelData avatarModelData = companionController.avatarModelNameDataMap[avatarType];
                StreamOverlayAvatarOrganizer.SetAvatarModelData(avatar, avatarModelData, avatarModelType);
                if ("VRM".Equals(avatarModelType))
                {
                    (avatar as AvatarVRMController).SetAnimatorController(runtimeVrmAnimator);
                    if(scalingHolder.GetComponent<BoxCollider>() == null)
                    {
                        // Fallback collider for VRM holders that lack one, with fixed dimensions
                        // in the holder's local space.
                        BoxCollider col = scalingHolder.AddComponent(typeof(BoxCollider)) as BoxCollider;
                        col.center = new Vector3(0, -0.88f, 0);
                        col.size = new Vector3(0.27f, 1.3635f, 0.22f);
                    }
                }
            }
        } else {
            // Prefabs that already carry an AvatarInterface are snapped to the player's origin.
            avatar.transform.localPosition = Vector3.zero;
        }

        avatar.transform.SetSiblingIndex(0);
        if(!Color.white.Equals(color)){
            avatar.SetColor(color);
        }
        // Collider, animator and network hookup finish in a coroutine, a frame later.
        StartCoroutine(WaitForAvatarCoroutine());
    }

    private void SetAnimator(Animator animator){
        this.animator = animator;
        networkPlayerInput.SetAnimator(animator);
    }

    /// <summary>
    /// First tries a BoxCollider on the avatar root, then on its children. Its center and size are
    /// copied onto one ColliderHolder child, created once and reused across avatar switches. The
    /// avatar's own collider is then disabled so that only the holder collides.
    /// </summary>
    private IEnumerator WaitForAvatarCoroutine(){
        yield return 0;
        while(avatar == null){
            yield return 0;
        }
        networkPlayer.avatar = avatar.transform;
        SetAnimator(avatar.GetComponentInChildren<Animator>());
        networkPlayer.boxCollider = avatar.GetComponent<BoxCollider>();
        if(networkPlayer.boxCollider == null){
            networkPlayer.boxCollider = avatar.GetComponentInChildren<BoxCollider>();
        }
        if(networkPlayer.boxCollider == null){
            Debug.Log("NetworkPlayerController SetAvatar: Couldn't find BoxCollider for " + name);
        }else{
            if(customBoxCollider == null)
            {
                GameObject colliderHolder = new GameObject("ColliderHolder");
                colliderHolder.transform.SetParent(networkPlayer.transform);
                colliderHolder.transform.localPosition = Vector3.zero;
                colliderHolder.transform.localEulerAngles = Vector3.zero;
                customBoxCollider = colliderHolder.AddComponent(typeof(BoxCollider)) as BoxCollider;
            }
            customBoxCollider.center = networkPlayer.boxCollider.center;
            customBoxCollider.size = networkPlayer.boxCollider.size;
            networkPlayer.boxCollider.enabled = false;
            networkPlayer.boxCollider = customBoxCollider;
        }
        // Waits one more frame before pushing the network variables and placing the label.
        yield return 0;
        networkPlayer.TransformNetworkVariablesToData();
        UpdateNamePosition();
    }

    public void SetColor(Color color){
        Debug.Log("NetworkPlayerController: SetColor: " + color + " for " + name);
        // Stored so that SetAvatar can apply it to avatars created later.
        this.color = color;
        if(avatar != null){
            avatar.SetColor(color);
        }else{
            Debug.Log("NetworkPlayerController: SetColor: There is no avatar to set the color");
        }
    }

    void UpdateNamePosition(){
        if(nameContainer != null && avatar != null){
            // The label is placed relative to the screen center. Integer division applies here, so
            // a 1920x1080 screen gives (960,540), and a point at the screen center maps to (0,0).
            Vector3 screenOffset = new Vector3(Screen.width / 2, Screen.height / 2, 0);
            Vector3 worldPosition = avatar.GetMenuPosition();
            nameContainer.GetComponent<NameContainer>().SetPosition(Camera.main.WorldToScreenPoint(worldPosition) - screenOffset);
            // The world-space canvas sits 0.3 units above the avatar's menu position.
            canvas.transform.position = worldPosition + Vector3.up * 0.3f;
        }
    }

    public void SetNameContainerEnabled(bool enabled)
    {
        if(nameContainer == null){
            return;
        }
        nameContainer.gameObject.SetActive(enabled);
    }

    /// <summary>
    /// Needed because the label lives under a different canvas and would outlive this player.
    /// </summary>
    public void OnDestroy()
    {
        if(nameContainer != null){
            Destroy(nameContainer.gameObject);
        }
    }
}
