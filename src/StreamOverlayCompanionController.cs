/*
 * Runs the client side of a stream overlay: it signs a viewer in through a channel's chat,
 * connects to the overlay server, and supplies avatar models to player objects. Chat sign-in goes
 * from ConnectToChatOrDirect through ConnectChatCoroutine and OnChatConnected to
 * OnMessageReceived, which checks the posted code and then either receives an encrypted server
 * address or falls back to the relay after a timeout. Either path ends in ConnectToNetworkServer.
 * Avatars come from three sources: native prefabs, model folders found on disk at start, and zips
 * the server points to, downloaded by FetchAvatar. The waiting-viewer dictionaries link each
 * request to its later callback, and each callback clears its entry when it is done. Update bends
 * the shield meshes around the local player while one is registered.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Globalization;
using System.Text;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Linq;
using MLAPI;
using MLAPI.Serialization;
using DUCK.Crypto;
using MLAPI.Serialization.Pooled;
using MLAPI.Messaging;
using MLAPI.Transports;
using MLAPI.Transports.UNET;

public class StreamOverlayCompanionController : MonoBehaviour
{
    /// <summary>
    /// Divides the player-to-shield horizontal distance in Update, so a smaller value makes the
    /// shields dissolve sooner as the player moves away.
    /// </summary>
    [SerializeField]
    float shieldReactDistance = 0.75f;

    /// <summary>
    /// Upper-cased prefab names with "Avatar" removed, filled in Start; ClearAvatarCache uses it to
    /// spare these types.
    /// </summary>
    List<string> nativeAvatarTypes = new List<string>();
    public Dictionary<string, GameObject> avatarPrefabMap = new Dictionary<string, GameObject>();

    /// <summary>
    /// Every selectable avatar name, both prefabs and model folders; EnableSandboxMode picks its
    /// random test avatar from this list.
    /// </summary>
    List<string> allAvatarTypes = new List<string>();
    public Dictionary<string, string> avatarModelNamePathMap = new Dictionary<string, string>();
    public Dictionary<string, string> avatarModelNameTypeMap = new Dictionary<string, string>();
    /// <summary>
    /// Viewers waiting for a local model to finish loading, keyed by model name and emptied by
    /// OnObjLoadedDelegate.
    /// </summary>
    public Dictionary<string, List<NetworkPlayerController>> avatarModelNamesViewersWaitingFor = new Dictionary<string, List<NetworkPlayerController>>();
    public Dictionary<string, StreamOverlayAvatarModelData> avatarModelNameDataMap = new Dictionary<string, StreamOverlayAvatarModelData>();

    /// <summary>
    /// Viewers waiting for the server to supply an avatar type. The first request for a type
    /// creates the entry, and FetchAvatar, OnAvatarResponse or OnNewAvatarModelSaved removes it.
    /// </summary>
    public Dictionary<string, List<NetworkPlayerController>> avatarTypesViewersWaitingFor = new Dictionary<string, List<NetworkPlayerController>>();
    /// <summary>
    /// Avatar types whose download is running, so a second response for the same type does not
    /// start a second FetchAvatar.
    /// </summary>
    List<string> avatarFetchings = new List<string>();

    [SerializeField]
    TwitchChat chat;
    [SerializeField]
    Transform nameCanvas;
    [SerializeField]
    GameObject nameContainerPrefab;

    [SerializeField]
    MenuController menuController;

    [SerializeField]
    ObjOrganizer objOrganizer;

    [SerializeField]
    VRMOrganizer vrmOrganizer;

    [SerializeField]
    EnvironmentOrganizer environmentOrganizer;

    public EnvironmentOrganizer EnvironmentOrganizer
    {
        get
        {
            return environmentOrganizer;
        }
    }

    [SerializeField]
    FPSController fpsController;

    public FPSController FpsController
    {
        get
        {
            return fpsController;
        }
    }

    [SerializeField]
    GameObject loginPanel;

    [SerializeField]
    Button twitchChatButton;

    [SerializeField]
    Button directButton;

    bool isInputChannel = true;

    [SerializeField]
    Text channelIpLabel;
    [SerializeField]
    Text channelIpPlaceholder;
    [SerializeField]
    InputField channelIpInput;
    [SerializeField]
    Button connectButton;

    [SerializeField]
    GameObject codePanel;

    [SerializeField]
    Text codeText;
    [SerializeField]
    Text codeTextShadow;
    [SerializeField]
    Text codeTimer;

    [SerializeField]
    GameObject avatarDummyPrefab;

    [SerializeField]
    List<GameObject> avatarPrefabs;

    /// <summary>
    /// GenerateCode draws codeLength letters from these 26, giving 26^5 = 11,881,376 possible
    /// codes. codeTime is the number of seconds the viewer has to post the code.
    /// </summary>
    static string codeChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    static int codeLength = 5;
    static int codeTime = 20;

    string code;
    Coroutine codeTimerCoroutine;
    Coroutine connectChatCoroutine;
    Coroutine waitForServerIPOrUseRelayCoroutine;
    /// <summary>
    /// Seconds OnMessageReceived waits after the code is verified for an encrypted address before
    /// WaitForServerIPOrUseRelayCoroutine switches to the relay.
    /// </summary>
    float waitForServerIPTime = 10.0f;

    /// <summary>
    /// ConnectChatCoroutine calls StartChat again every chatReconnectTime seconds, up to
    /// chatReconnectMaxAttempts times, unless OnChatConnected stops it.
    /// </summary>
    float chatReconnectTime = 3.0f;
    float chatReconnectMaxAttempts = 3.0f;

    bool sandboxEnabled;

    [SerializeField]
    NetworkPlayer testPlayer;

    /// <summary>
    /// Player that drives the shields in Update. RegisterPlayer sets it for the network local
    /// player, EnableSandboxMode sets it to the test player, and disabling sandbox clears it.
    /// </summary>
    NetworkPlayer localPlayer;

    /// <summary>
    /// Chat name that posted the matching code. It is sent in the connection data and is required
    /// before '&amp;' address messages are accepted.
    /// </summary>
    string ownViewerName = "";

    [SerializeField]
    List<MeshRenderer> shieldRenderers;

    string logPath;

    /// <summary>
    /// Prefab "AvatarFox" becomes type "FOX". Dictionary.Add throws if two prefabs reduce to the
    /// same name.
    /// </summary>
    public void Start()
    {
        foreach (GameObject avatarPrefab in avatarPrefabs)
        {
            string prefabName = avatarPrefab.name.Replace("Avatar", "").ToUpper();
            nativeAvatarTypes.Add(prefabName);
            allAvatarTypes.Add(prefabName);
            avatarPrefabMap.Add(prefabName, avatarPrefab);
        }

        // Joins AppData, "..", "LocalLow", company and product names, and "Player.log" into one
        // path.
        logPath = UtilString.CombinePaths(new string[] { Environment.GetEnvironmentVariable("AppData"), "..", "LocalLow", Application.companyName, Application.productName, "Player.log" });

        // These callbacks are subscribed before any client starts, so the first connect or
        // disconnect is already reported.
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;

        string avatarModelBasePath = StreamOverlayDataOrganizer.GetAvatarModelBasePath();
        // Both organizers scan the same base folder and report through OnAvatarModelNamesLoaded,
        // each with its own model type.
        objOrganizer.CheckForAvatarModels(avatarModelBasePath, OnAvatarModelNamesLoaded);
        vrmOrganizer.CheckForAvatarModels(avatarModelBasePath, OnAvatarModelNamesLoaded);

        // Gives each shield its own material instance, so the per-renderer values set in Update
        // stay separate.
        foreach (MeshRenderer shieldRenderer in shieldRenderers)
        {
            shieldRenderer.material = new Material(shieldRenderer.material);
        }
    }

    void Update()
    {
        // Runs only when a local player with a box collider exists and its transform has changed.
        if (localPlayer != null && localPlayer.transform.hasChanged && localPlayer.boxCollider != null)
        {
            foreach (Renderer shieldRenderer in shieldRenderers)
            {
                // Only the distance is divided by shieldReactDistance; the collider half-width is
                // subtracted afterwards. Example: player x=2, shield x=0.5, collider width 1 gives
                // 1.5/0.75 - 0.5 = 1.5, so _Dissolve is 1.5 and _Alpha is max(0.8-1.5, 0.45) =
                // 0.45.
                float dissolveValue = Mathf.Abs(localPlayer.transform.position.x - shieldRenderer.transform.position.x) / shieldReactDistance - ((localPlayer.boxCollider.transform.localScale.x * localPlayer.boxCollider.size.x) / 2);
                shieldRenderer.material.SetFloat("_Dissolve", Mathf.Max(dissolveValue, 0.35f));
                shieldRenderer.material.SetFloat("_Alpha", Mathf.Max(0.8f - dissolveValue, 0.45f));

                // Centres the shield vertically on the player's collider and pins z at 0, keeping
                // the shield's own x.
                shieldRenderer.transform.position = new Vector3(shieldRenderer.transform.position.x, localPlayer.transform.position.y + localPlayer.boxCollider.center.y * localPlayer.boxCollider.transform.localScale.y, 0);
                // Shield height is twice the collider's world height, taken from player scale
                // times collider size times collider scale; z gets the same value.
                float yScale = localPlayer.transform.localScale.y * localPlayer.boxCollider.size.y * localPlayer.boxCollider.transform.localScale.y * 2;
                shieldRenderer.transform.localScale = new Vector3(shieldRenderer.transform.localScale.x, yScale, yScale);

                // The shader offsets are the shield's y position in units of its own height, so
                // texture and noise move along with the shield.
                Vector4 offset = new Vector4(0, shieldRenderer.transform.position.y / shieldRenderer.transform.localScale.y, 0, 0);
                shieldRenderer.material.SetVector("_Offset", offset);
                shieldRenderer.material.SetVector("_NoiseOffset", offset);
            }
        }
    }

    StreamOverlayDataOrganizer dataOrganizer;
    /// <summary>
    /// Created lazily on first use; only CheckForAvatarModelDataCoroutine reads it.
    /// </summary>
    StreamOverlayDataOrganizer DataOrganizer
    {
        get
        {
            if (dataOrganizer == null)
            {
                dataOrganizer = new StreamOverlayDataOrganizer();
            }
            return dataOrganizer;
        }
    }

    /// <summary>
    /// Takes the last path segment as the model name, so "…/models/Robo" registers as "Robo". A
    /// name already present in either map makes Dictionary.Add throw.
    /// </summary>
    public void OnAvatarModelNamesLoaded(List<string> avatarModelPaths, string modelType)
    {
        foreach (string avatarModelPath in avatarModelPaths)
        {
            string avatarModelName = avatarModelPath.Substring(avatarModelPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            allAvatarTypes.Add(avatarModelName);
            avatarModelNamePathMap.Add(avatarModelName, avatarModelPath);
            avatarModelNameTypeMap.Add(avatarModelName, modelType);
        }
    }

    /// <summary>
    /// The viewer is queued before GetModel is called, so a load callback that fires before
    /// GetModel returns still finds its waiting list. The model name must already be in
    /// avatarModelNameTypeMap, or the indexer throws.
    /// </summary>
    public GameObject GetModelForAvatar(string avatarModelName, NetworkPlayerController viewer)
    {
        List<NetworkPlayerController> viewers;
        if (avatarModelNamesViewersWaitingFor.ContainsKey(avatarModelName))
        {
            viewers = avatarModelNamesViewersWaitingFor[avatarModelName];
        }
        else
        {
            viewers = new List<NetworkPlayerController>();
            avatarModelNamesViewersWaitingFor.Add(avatarModelName, viewers);
        }
        if (!viewers.Contains(viewer))
        {
            viewers.Add(viewer);
        }

        string modelType = avatarModelNameTypeMap[avatarModelName];

        // StartCoroutine runs this coroutine up to its first yield right away, so the model data
        // entry exists before the model is requested.
        StartCoroutine(CheckForAvatarModelDataCoroutine(avatarModelName, modelType));

        if ("VRM".Equals(modelType))
        {
            return vrmOrganizer.GetModel(avatarModelNamePathMap[avatarModelName], OnObjLoadedDelegate);
        }
        else
        {
            return objOrganizer.GetModel(avatarModelNamePathMap[avatarModelName], OnObjLoadedDelegate);
        }
    }

    IEnumerator CheckForAvatarModelDataCoroutine(string avatarModelName, string modelType)
    {
        // Loads per-model data once and caches it. If nothing is stored, an empty
        // StreamOverlayAvatarModelData is cached so later calls skip the load.
        if (!avatarModelNameDataMap.ContainsKey(avatarModelName))
        {
            StreamOverlayAvatarModelData data = DataOrganizer.LoadAvatarModelData(avatarModelName, modelType);
            if (data == null)
            {
                data = new StreamOverlayAvatarModelData();
            }
            avatarModelNameDataMap[avatarModelName] = data;
        }
        yield return -1;
    }

    /// <summary>
    /// Called by the organizers when a model finishes loading. It derives the name the same way
    /// OnAvatarModelNamesLoaded does, so the key matches. Every queued viewer gets the avatar, then
    /// the entry is dropped so the next GetModelForAvatar starts a fresh list.
    /// </summary>
    public void OnObjLoadedDelegate(string objPath, GameObject model)
    {
        string avatarModelName = objPath.Substring(objPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
        List<NetworkPlayerController> viewers = avatarModelNamesViewersWaitingFor[avatarModelName];
        foreach (NetworkPlayerController viewer in viewers)
        {
            viewer.SetAvatar(avatarModelName);
        }
        viewers.Clear();
        avatarModelNamesViewersWaitingFor.Remove(avatarModelName);
    }

    /// <summary>
    /// The two tab handlers switch the meaning of channelIpInput; isInputChannel decides which path
    /// ConnectToChatOrDirect takes.
    /// </summary>
    public void OnClickTwitchChatTab()
    {
        directButton.GetComponent<Image>().color = Color.gray;
        twitchChatButton.GetComponent<Image>().color = Color.white;
        channelIpLabel.text = "Channel";
        channelIpPlaceholder.text = "Enter Channel Name";
        isInputChannel = true;
    }

    public void OnClickDirectTab()
    {
        twitchChatButton.GetComponent<Image>().color = Color.gray;
        directButton.GetComponent<Image>().color = Color.white;
        channelIpLabel.text = "IP:Port";
        channelIpPlaceholder.text = "203.0.113.27:7777";
        isInputChannel = false;
    }

    /// <summary>
    /// In chat mode the code is generated before the chat coroutine starts, because StartChat
    /// receives it. The connect and sandbox buttons stay disabled until the chat connects or every
    /// attempt has been used.
    /// </summary>
    public void ConnectToChatOrDirect()
    {
        if (isInputChannel)
        {
            connectButton.interactable = false;
            menuController.ShowSandboxButton(false);
            GenerateCode();
            connectChatCoroutine = StartCoroutine(ConnectChatCoroutine());
        }
        else
        {
            ConnectToNetworkServer(channelIpInput.text);
        }
    }

    /// <summary>
    /// Stops the retry loop, leaves sandbox mode, shows the code and starts the countdown.
    /// ownViewerName is cleared so address messages are ignored until a viewer posts this code.
    /// </summary>
    public void OnChatConnected()
    {
        Debug.Log("OnChatConnected");
        Toaster.Toast("Successfully connected to Twitch chat of " + channelIpInput.text);
        if (connectChatCoroutine != null)
        {
            StopCoroutine(connectChatCoroutine);
            connectChatCoroutine = null;
            connectButton.interactable = true;
        }
        EnableSandboxMode(false);
        loginPanel.SetActive(false);
        codePanel.SetActive(true);
        codeText.text = code;
        codeTextShadow.text = code;
        ownViewerName = "";
        codeTimerCoroutine = StartCoroutine(CodeTimerCoroutine());
    }

    IEnumerator ConnectChatCoroutine()
    {
        int attempt = 0;
        // The attempt counter is a pre-increment, so the toasts read 1/3, 2/3 and 3/3. After the
        // last wait the buttons are restored, unless OnChatConnected has already stopped this
        // coroutine.
        while (attempt < chatReconnectMaxAttempts)
        {
            Toaster.Toast("Trying to connect to Twitch chat of " + channelIpInput.text + " (attempt " + (++attempt) + "/" + (int)chatReconnectMaxAttempts + ")");
            chat.StartChat(channelIpInput.text, code, OnChatConnected, OnMessageReceived);
            yield return new WaitForSeconds(chatReconnectTime);
        }
        connectButton.interactable = true;
        menuController.ShowSandboxButton(true);
    }

    /// <summary>
    /// Counts down from codeTime by frame time, updating the label each frame. OnTimerRanOut runs
    /// once the value reaches zero or below, unless OnMessageReceived or CancelCodeVerification
    /// stops the coroutine first.
    /// </summary>
    IEnumerator CodeTimerCoroutine()
    {
        float time = codeTime;
        SetTimer(time);
        while (time > 0)
        {
            yield return 0;
            time -= Time.deltaTime;
            SetTimer(time);
        }
        OnTimerRanOut();
    }

    /// <summary>
    /// Stops the chat and returns to the login panel; both the timeout and a manual cancel end
    /// here.
    /// </summary>
    void OnTimerRanOut()
    {
        chat.StopChat();
        loginPanel.SetActive(true);
        menuController.ShowSandboxButton(true);
        codePanel.SetActive(false);
    }

    public void CancelCodeVerification()
    {
        if (codeTimerCoroutine != null)
        {
            StopCoroutine(codeTimerCoroutine);
            codeTimerCoroutine = null;
        }
        OnTimerRanOut();
    }

    public void OnClickCopyCode()
    {
        // Copies the code to the system clipboard through a temporary TextEditor.
        TextEditor editor = new TextEditor();
        editor.text = code;
        editor.OnFocus();
        editor.Copy();
        Toaster.Toast("Copied Code\n" + code);
    }

    /// <summary>
    /// Example with codeTime 20: the red threshold is 10. At time 5 the colour is halfway from red
    /// to black, and the font size is 33 + (1 - 5/20) * 12 = 42. The label shows the time rounded
    /// up.
    /// </summary>
    void SetTimer(float time)
    {
        int red = codeTime / 2;
        if (time >= red)
        {
            codeTimer.color = Color.black;
        }
        else
        {
            codeTimer.color = Color.Lerp(Color.red, Color.black, time / red);
        }
        codeTimer.fontSize = (int)(33 + (1 - time / codeTime) * 12);
        codeTimer.text = "" + Mathf.Ceil(time);
    }

    public void OnMessageReceived(string viewerName, string message)
    {
        // A chat line equal to the code verifies the sender, whose chat name becomes the name used
        // to connect. The countdown stops, and the relay fallback timer restarts from zero.
        if (code.Equals(message))
        {
            Debug.Log("OnCodeVerified for " + viewerName);
            codePanel.SetActive(false);
            chat.SendChatMessage(viewerName + " successfully connected via Stream Overlay Companion.");
            ownViewerName = viewerName;
            if (codeTimerCoroutine != null)
            {
                StopCoroutine(codeTimerCoroutine);
                codeTimerCoroutine = null;
            }

            Toaster.Toast("Successfully verified code. You will try to connect as " + ownViewerName + ".");
            if (waitForServerIPOrUseRelayCoroutine != null)
            {
                StopCoroutine(waitForServerIPOrUseRelayCoroutine);
            }
            waitForServerIPOrUseRelayCoroutine = StartCoroutine(WaitForServerIPOrUseRelayCoroutine());
        }
        else if (message.Length > 1 && '&'.Equals(message[0]) && !"".Equals(ownViewerName))
        {
            Toaster.Toast("Received connection data for Stream Overlay server.");
            message = message.Substring(1);
            Debug.Log(message);
            // The search starts at index 1, and split points just past the space, so the tag keeps
            // its trailing space. "ab cd" gives tag "ab " and payload "cd". With no space, split
            // is 0 and the message is ignored.
            int split = message.IndexOf(" ", 1) + 1;
            if (split < 1)
            {
                return;
            }
            string tag = message.Substring(0, split);
            Debug.Log(tag);
            string address = message.Substring(split);
            Debug.Log(address);
            string ipAndPort;
            try
            {
                ipAndPort = SimpleAESEncryption.Decrypt(tag, address, code);
            }
            catch (FormatException e)
            {
                Debug.Log("Decrypt: " + e);
                return;
            }
            Debug.Log("!!! " + ownViewerName + " !!! " + ipAndPort);
            // The fallback timer is stopped before connecting, so the relay path does not also
            // start after the direct connect.
            if (waitForServerIPOrUseRelayCoroutine != null)
            {
                StopCoroutine(waitForServerIPOrUseRelayCoroutine);
                waitForServerIPOrUseRelayCoroutine = null;
            }
            ConnectToNetworkServer(ipAndPort);
        }
    }

    /// <summary>
    /// If no address arrives within waitForServerIPTime seconds, connects through the relay.
    /// Passing null selects that branch in ConnectToNetworkServer.
    /// </summary>
    IEnumerator WaitForServerIPOrUseRelayCoroutine()
    {
        yield return new WaitForSeconds(waitForServerIPTime);
        waitForServerIPOrUseRelayCoroutine = null;
        ConnectToNetworkServer(null);
    }

    /// <summary>
    /// A null argument selects the relay. Otherwise the text is split at the last ':', so
    /// "host:7777" gives address "host" and port 7777. Input with no colon or a port that does not
    /// parse returns before any client starts.
    /// </summary>
    void ConnectToNetworkServer(string ipAndPort)
    {
        if (ipAndPort == null)
        {
            Toaster.Toast("Starting connection to Stream Overlay server over relay.");
            RelayTransport.Enabled = true;
        }
        else
        {
            UNetTransport transport = NetworkManager.Singleton.GetComponent<UNetTransport>();
            int split = ipAndPort.LastIndexOf(':');
            if (split < 0) return;
            transport.ConnectAddress = ipAndPort.Substring(0, split);
            try
            {
                transport.ConnectPort = Int32.Parse(ipAndPort.Substring(split + 1));
            }
            catch (Exception e)
            {
                Debug.Log("Parse Port: " + e);
                return;
            }
            Debug.Log("!!! " + transport.ConnectAddress + " !!! " + transport.ConnectPort);
            Toaster.Toast("Starting direct connection to Stream Overlay server.");
            RelayTransport.Enabled = false;
        }

        // The server receives "<platform>,<viewer name>" as ASCII connection data.
        NetworkManager.Singleton.NetworkConfig.ConnectionData = System.Text.Encoding.ASCII.GetBytes(Application.platform.ToString() + "," + ownViewerName);
        try
        {
            NetworkManager.Singleton.StartClient();
            // Unsubscribing first keeps repeated connects from adding the handler more than once.
            CustomMessagingManager.OnUnnamedMessage -= OnUnnamedMessage;
            CustomMessagingManager.OnUnnamedMessage += OnUnnamedMessage;
            CustomMessagingManager.RegisterNamedMessageHandler("avatarResponse", OnAvatarResponse);
            menuController.ShowDisconnectButton(true);
        }
        catch (Exception e)
        {
            Debug.Log("StartClient: " + e);
            return;
        }
        // Only relay connections send the join-room message, using the channel name as the room.
        if (ipAndPort == null)
        {
            StartCoroutine(JoinRoomCoroutine(channelIpInput.text));
        }
    }

    public void DisconnectFromNetworkServer()
    {
        NetworkManager.Singleton.StopClient();
        loginPanel.SetActive(true);
        menuController.ShowSandboxButton(true);
    }

    /// <summary>
    /// Ignores non-local players, so only the own player drives the shields.
    /// </summary>
    public void RegisterPlayer(NetworkPlayer player)
    {
        if (player.IsLocalPlayer)
        {
            localPlayer = player;
        }
    }

    public Transform GetNameCanvas()
    {
        return nameCanvas;
    }

    public GameObject GetNameContainerPrefab()
    {
        return nameContainerPrefab;
    }

    public GameObject GetAvatarDummyPrefab()
    {
        return avatarDummyPrefab;
    }

    string GenerateCode()
    {
        code = "";
        for (int i = 0; i < codeLength; i++)
        {
            int chosen = UnityEngine.Random.Range(0, codeChars.Length);
            code += codeChars[chosen];
        }
        Debug.Log(code);
        return code;
    }

    /// <summary>
    /// Reads one string from the payload and only logs it.
    /// </summary>
    private void OnUnnamedMessage(UInt64 senderClientId, Stream stream)
    {
        Debug.Log("OnUnnamedMessage");
        Debug.Log("" + NetworkReaderPool.GetReader(stream).ReadString());
    }

    /// <summary>
    /// Only the first request for a type sends "requestAvatar" to the server and marks that viewer
    /// as waiting. Later requests join the same list object, which FetchAvatar also holds, so they
    /// receive the download progress too.
    /// </summary>
    public void RequestAvatar(string avatarType, NetworkPlayerController viewer)
    {
        List<NetworkPlayerController> viewers;
        if (avatarTypesViewersWaitingFor.ContainsKey(avatarType))
        {
            viewers = avatarTypesViewersWaitingFor[avatarType];
            viewers.Add(viewer);
        }
        else
        {
            viewers = new List<NetworkPlayerController>
            {
                viewer
            };
            avatarTypesViewersWaitingFor[avatarType] = viewers;
            SendNamedMessage("requestAvatar", NetworkManager.Singleton.ServerClientId, avatarType);
            viewer.canvas.SetWaiting();
        }
    }

    /// <summary>
    /// Reads a byte array and decodes it as ASCII, the inverse of SendNamedMessage's encoding.
    /// </summary>
    string GetStringFromStream(Stream stream)
    {
        PooledNetworkReader reader = NetworkReaderPool.GetReader(stream);
        string message = Encoding.ASCII.GetString(reader.ReadByteArray());
        return message;
    }
    
    /// <summary>
    /// Expects "type?modelType?url", for example "FOX?VRM?&lt;url&gt;". An empty URL hides the
    /// waiting viewers and drops the entry, so the next request asks the server again. A message
    /// without two '?' separators makes Substring throw.
    /// </summary>
    void OnAvatarResponse(UInt64 senderClientId, Stream stream)
    {
        string message = GetStringFromStream(stream);
        int split = message.IndexOf("?");
        string avatarType = message.Substring(0, split);
        string modelResponse = message.Substring(split + 1);
        split = modelResponse.IndexOf("?");
        string modelType = modelResponse.Substring(0, split);
        string avatarURL = modelResponse.Substring(split + 1);
        if ("".Equals(avatarURL))
        {
            Debug.Log("OnAvatarResponse: Server has no URL for avatarType '" + avatarType + "'");
            if (avatarTypesViewersWaitingFor.ContainsKey(avatarType))
            {
                foreach (NetworkPlayerController viewer in avatarTypesViewersWaitingFor[avatarType])
                {
                    viewer.canvas.Hide();
                }
                avatarTypesViewersWaitingFor.Remove(avatarType);
            }
        }
        else
        {
            Debug.Log("OnAvatarResponse: avatarType = " + avatarType + ", modelType = " + modelType + ", URL = " + avatarURL);
            StartCoroutine(FetchAvatar(avatarURL, avatarType, modelType));
        }
    }

    /// <summary>
    /// The message travels as an ASCII byte array on the internal channel, the format
    /// GetStringFromStream reads.
    /// </summary>
    public void SendNamedMessage(string name, UInt64 clientID, string message)
    {
        Debug.Log("SendNamedMessage " + name + " to " + clientID + ": " + message);
        NetworkBuffer stream = new NetworkBuffer();
        new NetworkWriter(stream).WriteByteArray(Encoding.ASCII.GetBytes(message));
        CustomMessagingManager.SendNamedMessage(name, clientID, stream, NetworkChannel.Internal);
    }

    /// <summary>
    /// Returns at once if the same type is already downloading. The viewer list taken here is the
    /// same instance RequestAvatar appends to.
    /// </summary>
    IEnumerator FetchAvatar(string zipURL, string avatarType, string modelType)
    {
        if (avatarFetchings.Contains(avatarType))
        {
            yield break;
        }
        avatarFetchings.Add(avatarType);
        List<NetworkPlayerController> viewers = null;
        if (avatarTypesViewersWaitingFor.ContainsKey(avatarType))
        {
            viewers = avatarTypesViewersWaitingFor[avatarType];
            foreach (NetworkPlayerController viewer in viewers)
            {
                viewer.canvas.SetDownloading();
            }
        }
        Debug.Log("FetchAvatar: -> zipURL = " + zipURL);
        UnityWebRequest www = new UnityWebRequest(zipURL);
        www.downloadHandler = new DownloadHandlerBuffer();
        bool saved = false;
        www.SendWebRequest();
        // Polls every 0.1 s, pushing the download progress to each viewer, until the request
        // leaves the InProgress state.
        while (true)
        {
            if (viewers != null)
            {
                foreach (NetworkPlayerController viewer in viewers)
                {
                    viewer.canvas.SetDownloading(www.downloadProgress);
                }
            }
            if (www.result != UnityWebRequest.Result.InProgress)
            {
                break;
            }
            yield return new WaitForSeconds(0.1f);
        }
        if (www.result == UnityWebRequest.Result.Success)
        {
            string basePath = StreamOverlayDataOrganizer.GetAvatarModelBasePath();
            string savePath = null;
            // The type becomes a folder name under the base path, so it is checked before saving.
            // The model type is compared without regard to case.
            if (!IsPlainFolderName(avatarType))
            {
                Toaster.Toast("FetchAvatar: avatar name is not a valid folder name: " + avatarType);
            }
            else if ("obj".Equals(modelType, StringComparison.InvariantCultureIgnoreCase))
            {
                savePath = objOrganizer.SaveModelFromZip(basePath, avatarType, www.downloadHandler.data);
            }
            else if ("VRM".Equals(modelType, StringComparison.InvariantCultureIgnoreCase))
            {
                savePath = vrmOrganizer.SaveModelFromZip(basePath, avatarType, www.downloadHandler.data);
            }
            else
            {
                Toaster.Toast("FetchAvatar: modelType as file format unknown: " + modelType);
            }
            // A non-null save path is recorded in the path and type maps, which makes the type
            // loadable through GetModelForAvatar.
            if (savePath != null)
            {
                saved = true;
                avatarModelNamePathMap.Add(avatarType, savePath);
                avatarModelNameTypeMap.Add(avatarType, modelType);
            }
        }
        else if (www.result != UnityWebRequest.Result.Success)
        {
            Toaster.Toast("FetchAvatar: model request error:\n" + www.error);
        }

        // Viewers' progress displays are hidden whether the download succeeded or not.
        if (viewers != null)
        {
            foreach (NetworkPlayerController viewer in viewers)
            {
                viewer.canvas.Hide();
            }
        }
        if (saved)
        {
            OnNewAvatarModelSaved(avatarType);
        }
        else
        {
            // The next viewer with this type asks the server again.
            avatarTypesViewersWaitingFor.Remove(avatarType);
        }
        // Clearing the in-progress mark last lets a later response for this type start a new
        // download.
        avatarFetchings.Remove(avatarType);
    }

    /// <summary>
    /// Rejects empty names, any name containing a directory part ("a/b" gives GetFileName "b"), "."
    /// and "..", and any invalid file-name character.
    /// </summary>
    private static bool IsPlainFolderName(string name)
    {
        return !string.IsNullOrEmpty(name)
            && name == Path.GetFileName(name)
            && name != "." && name != ".."
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// Only viewers whose actual type is still "_DUMMY" or this type are switched; viewers that
    /// changed type meanwhile keep their avatar. The list is then cleared and removed.
    /// </summary>
    void OnNewAvatarModelSaved(string avatarType)
    {
        if (!avatarTypesViewersWaitingFor.ContainsKey(avatarType))
        {
            Debug.LogError("FetchAvatar: Seems like no viewer is waiting for this avatar: " + avatarType);
            return;
        }
        List<NetworkPlayerController> viewers = avatarTypesViewersWaitingFor[avatarType];
        foreach (NetworkPlayerController viewer in viewers)
        {
            string viewerAvatarType = viewer.GetComponent<NetworkPlayer>().GetActualAvatarType();
            if ("_DUMMY".Equals(viewerAvatarType) || avatarType.Equals(viewerAvatarType))
            {
                viewer.SetAvatar(avatarType);
            }
        }
        viewers.Clear();
        avatarTypesViewersWaitingFor.Remove(avatarType);
    }

    /// <summary>
    /// Waits three seconds after StartClient, then writes a 4-byte integer parsed from the hex
    /// constant and the room name with BinaryWriter's length prefix into a fixed 46-byte buffer. A
    /// name that does not fit makes the non-expandable MemoryStream throw. The first 37 bytes are
    /// sent whatever the name's length, and unused bytes stay zero.
    /// </summary>
    IEnumerator JoinRoomCoroutine(string roomNameToJoin)
    {
        yield return new WaitForSeconds(3.0f);
        UNetTransport transport = NetworkManager.Singleton.GetComponent<UNetTransport>();
        byte[] joinRoomMessage = new byte[46];
        using (var stream = new MemoryStream(joinRoomMessage))
        {
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(int.Parse("FF03FFFF", NumberStyles.HexNumber));
                writer.Write(roomNameToJoin);
            }
        }
        ArraySegment<byte> arraySegment = new ArraySegment<byte>(joinRoomMessage, 0, 37);
        transport.Send(NetworkManager.Singleton.LocalClientId, arraySegment, NetworkChannel.Internal);
    }

    private void OnClientConnected(ulong clientId)
    {
        Debug.Log("!!!!!!!!!!!!!!!!!!! OnClientConnected: clientId = " + clientId);
        Toaster.Toast("Successfully connected to Stream Overlay server with client id " + clientId);
    }

    /// <summary>
    /// Any disconnect returns to the login panel and shows the sandbox button again.
    /// </summary>
    private void OnClientDisconnected(ulong clientId)
    {
        Debug.Log("!!!!!!!!!!!!!!!!!!! OnClientDisconnected: " + clientId);
        Toaster.Toast("Disconnected from Stream Overlay server");
        loginPanel.SetActive(true);
        menuController.ShowSandboxButton(true);
    }

    /// <summary>
    /// Players on non-native avatars are moved to "_DUMMY" first, so none keeps showing a model
    /// while its folder is deleted. Names are collected in a separate list before removal, because
    /// the dictionary cannot change while it is being enumerated. Each player's previous type is
    /// then requested again.
    /// </summary>
    [ContextMenu("Clear Avatar Cache")]
    public void ClearAvatarCache()
    {
        NetworkPlayerController[] players = FindObjectsOfType(typeof(NetworkPlayerController)) as NetworkPlayerController[];
        Dictionary<NetworkPlayerController, string> previousAvatarMap = new Dictionary<NetworkPlayerController, string>();
        foreach (NetworkPlayerController player in players)
        {
            string avatarModelName = player.GetAvatarType();
            if (!nativeAvatarTypes.Contains(avatarModelName))
            {
                previousAvatarMap.Add(player, avatarModelName);
                player.SetAvatar("_DUMMY");
            }
        }
        List<string> avatarModelNames = new List<string>();
        foreach (string avatarModelName in avatarModelNamePathMap.Keys)
        {
            if (avatarModelNamePathMap.ContainsKey(avatarModelName) && !avatarModelNames.Contains(avatarModelName))
            {
                avatarModelNames.Add(avatarModelName);
                // Deletes the folder recursively, covering models found at start as well as
                // downloaded ones.
                Directory.Delete(avatarModelNamePathMap[avatarModelName], true);
            }
        }
        foreach (string avatarModelName in avatarModelNames)
        {
            avatarModelNamePathMap.Remove(avatarModelName);
            allAvatarTypes.Remove(avatarModelName);
            if (avatarPrefabMap.ContainsKey(avatarModelName))
            {
                avatarPrefabMap.Remove(avatarModelName);
            }
            if (avatarModelNameTypeMap.ContainsKey(avatarModelName))
            {
                avatarModelNameTypeMap.Remove(avatarModelName);
            }
            if (avatarModelNameDataMap.ContainsKey(avatarModelName))
            {
                avatarModelNameDataMap.Remove(avatarModelName);

            }
        }
        foreach (NetworkPlayerController player in previousAvatarMap.Keys)
        {
            player.SetAvatar(previousAvatarMap[player]);
        }
        Toaster.Toast("Avatar cache cleared!");
    }

    /// <summary>
    /// Turning sandbox off clears localPlayer, so Update stops moving the shields. Turning it on
    /// points localPlayer at the test player and picks a random entry of allAvatarTypes, which
    /// needs at least one entry; the upper bound of Random.Range is exclusive for integers.
    /// </summary>
    public void EnableSandboxMode(bool enable)
    {
        sandboxEnabled = enable;
        testPlayer.gameObject.SetActive(sandboxEnabled);
        loginPanel.SetActive(!sandboxEnabled);
        NetworkPlayerInput playerInput = testPlayer.GetComponent<NetworkPlayerInput>();
        playerInput.SetSandboxEnabled(sandboxEnabled);
        testPlayer.GetComponent<NetworkPlayerController>().SetNameContainerEnabled(sandboxEnabled);
        if (!enable)
        {
            localPlayer = null;
            playerInput.StopHandleAnimationsCoroutine();
            return;
        }
        localPlayer = testPlayer;
        string testAvatarModelName = allAvatarTypes[UnityEngine.Random.Range(0, allAvatarTypes.Count)];
        Toaster.Toast("Activated Sandbox Mode with random test player " + testAvatarModelName);
        testPlayer.setAvatarDelegate(testAvatarModelName);
        testPlayer.transform.position = Vector3.zero;
        playerInput.StartHandleAnimationsCoroutine();
    }

    [ContextMenu("Switch Sandbox Mode")]
    public bool SwitchSandboxMode()
    {
        EnableSandboxMode(!sandboxEnabled);
        return sandboxEnabled;
    }

    /// <summary>
    /// Reloads the active scene, which discards all runtime state held here. Unity also calls a
    /// MonoBehaviour method named Reset in the editor when the component is reset.
    /// </summary>
    [ContextMenu("Reset")]
    public void Reset()
    {
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    [ContextMenu("Test Toast")]
    public void TestToast()
    {
        Toaster.Toast("Testing the toaster!");
    }

    /// <summary>
    /// Writes screenshot.png to a relative path.
    /// </summary>
    [ContextMenu("Screenshot")]
    public void Screenshot()
    {
        ScreenCapture.CaptureScreenshot("screenshot.png");
    }
}
