/*
 * Runs the client scene against a test server by sending server commands, scripting UI input with
 * Run, polling with Until, and checking the client and server logs. The helpers write avatar
 * packages into Host.DataRoot: an OBJ zip with a JSON layout, or a VRM zip holding a GLB built
 * with SharpGLTF, whose paths are then passed to the server's model command. Each test first
 * connects through ConnectDirect or the channel-code flow, because the viewer, model and set
 * commands only reach the scene once a client is connected. Assertions look up spawned players and
 * their avatars by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using MLAPI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ModelRoot = SharpGLTF.Schema2.ModelRoot;
using Node = SharpGLTF.Schema2.Node;
using Scene = SharpGLTF.Schema2.Scene;

public class PlayerTests : SceneFixture
{
    /// <summary>
    /// One object named Body with a single triangular face; the download test later expects a Body
    /// child with a MeshFilter under the loaded model.
    /// </summary>
    const string Triangle = "o Body\nv 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n";

    /// <summary>
    /// Connects by typing the address and the server's GamePort, then fails the test if Until never
    /// sees the client connected.
    /// </summary>
    void ConnectDirect()
    {
        StartServer();
        Run("click DirectButton", "type ChannelIpInput 127.0.0.1:" + Server.GamePort, "click ConnectButton");
        Assert.True(Until(() => NetworkManager.Singleton.IsConnectedClient));
    }

    /// <summary>
    /// Returns null while the player object is missing, so Until conditions can call it before the
    /// viewer has spawned.
    /// </summary>
    static Transform Avatar(string viewer)
    {
        GameObject player = Find(viewer);
        return player == null ? null : player.GetComponent<NetworkPlayer>().avatar;
    }

    static string AvatarName(string viewer)
    {
        Transform avatar = Avatar(viewer);
        return avatar == null ? null : avatar.name;
    }

    /// <summary>
    /// Each entry's bytes are written into a new archive, which the using block closes before the
    /// path is returned so the file is complete. Dots in the name become "dot", so ".." is stored
    /// as dotdot.zip while the entry names inside keep the raw name.
    /// </summary>
    static string Zip(string name, params (string Entry, byte[] Data)[] files)
    {
        Directory.CreateDirectory(Host.DataRoot);
        string path = Path.Combine(Host.DataRoot, name.Replace(".", "dot") + ".zip");
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach ((string entry, byte[] data) in files)
            {
                using (Stream stream = zip.CreateEntry(entry).Open())
                {
                    stream.Write(data);
                }
            }
        }
        return path;
    }

    /// <summary>
    /// Pairs the triangle OBJ (name.obj) with the layout serialised by JsonUtility (name.json).
    /// </summary>
    static string ObjZip(string name, StreamOverlayAvatarModelData data)
    {
        return Zip(name, (name + ".obj", Encoding.ASCII.GetBytes(Triangle)), (name + ".json", Encoding.UTF8.GetBytes(JsonUtility.ToJson(data))));
    }

    /// <summary>
    /// A box collider of unit size, centred half a unit up.
    /// </summary>
    static StreamOverlayAvatarModelData BoxLayout()
    {
        return new StreamOverlayAvatarModelData { useBoxCol = true, boxColPos = new Vector3(0, 0.5f, 0), boxColSize = Vector3.one };
    }

    /// <summary>A VRM zip holding a GLB with one node per segment of the given paths.</summary>
    static string VrmZip(string name, params string[] paths)
    {
        ModelRoot model = ModelRoot.CreateModel();
        Scene scene = model.UseScene("Scene");
        Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        foreach (string path in paths)
        {
            Node parent = null;
            // The key builds up the path so far, so shared prefixes reuse one node. For example,
            // "A/B/C" and "A/B/D" give keys "/A", "/A/B", "/A/B/C" and "/A/B/D", which is one
            // chain that branches under B.
            string key = "";
            foreach (string part in path.Split('/'))
            {
                key += "/" + part;
                if (!nodes.TryGetValue(key, out Node node))
                {
                    node = nodes[key] = parent == null ? scene.CreateNode(part) : parent.CreateNode(part);
                }
                parent = node;
            }
        }
        // The GLB is saved to disk first and its bytes are then read back as the name.vrm entry.
        string glb = Path.Combine(Host.DataRoot, name + ".glb");
        Directory.CreateDirectory(Host.DataRoot);
        model.SaveGLB(glb);
        return Zip(name, (name + ".vrm", File.ReadAllBytes(glb)));
    }

    [Fact]
    public void SpawnedViewersShowNameTagTintedNativeAvatarOrDummySizedByNetworkVariables()
    {
        ConnectDirect();
        Server.Execute("viewer alice BOX #ff0000");
        Server.Execute("viewer bob STRANGE");
        Assert.True(Until(() => Avatar("alice") != null && Avatar("bob") != null));
        Transform alice = Find("alice").transform;
        Assert.Equal(alice.Find("BoxAvatar"), Avatar("alice"));
        Assert.Contains(Find("NameCanvas").GetComponentsInChildren<Text>(), text => text.text == "alice");
        // Polls because the colour arrives through a network variable after the avatar exists.
        Assert.True(Until(() => Avatar("alice").GetComponent<MeshRenderer>().material.color == Color.red));
        Assert.Equal("DummyAvatar", AvatarName("bob"));

        // Scale resizes both the avatar and its ColliderHolder, while colliderSize resizes the
        // avatar and the BoxCollider's size.
        Server.Execute("set alice scale 2");
        Server.Execute("set bob colliderSize 2,3,2");
        Assert.True(Until(() => Avatar("alice").localScale == Vector3.one * 2 && Avatar("bob").localScale == new Vector3(2, 3, 2)));
        Assert.Equal(Vector3.one * 2, alice.Find("ColliderHolder").localScale);
        Assert.Equal(new Vector3(2, 3, 2), Find("bob").transform.Find("ColliderHolder").GetComponent<BoxCollider>().size);
    }

    [Fact]
    public void UnknownAvatarsAreDownloadedUnzippedAndLoadedWithTheirLayout()
    {
        ConnectDirect();
        StreamOverlayAvatarModelData layout = BoxLayout();
        layout.followerBadgePos = new Vector3(0.1f, 0.2f, 0);
        layout.isSwinging = true;
        layout.swingData = new StreamOverlayAvatarModelData.AvatarTranslationData(10, 0, 1, 0);
        layout.isFloating = true;
        layout.floatData = new StreamOverlayAvatarModelData.AvatarTranslationData(0, 0.1f, 0, 1);
        layout.namePos = new Vector3(0, 2.5f, 0);
        // Registers CAT on the server with the local zip path; carol's spawn then has to download,
        // unzip and load it.
        Server.Execute("model CAT obj " + ObjZip("CAT", layout));
        string spine = "Armature/Hips/lower_spine/upper_spine/";
        // The three paths share the spine chain, which branches at upper_spine into two breast
        // bones and Neck/Head.
        Server.Execute("model ROBO VRM " + VrmZip("ROBO", spine + "BreastUpper2_R", spine + "BreastUpper2_L", spine + "Neck/Head"));
        Server.Execute("viewer carol CAT");
        Server.Execute("viewer rob ROBO");
        Assert.True(Until(() => Find("carol") != null));
        Transform canvas = Find("carol").GetComponent<NetworkPlayerController>().canvas.transform;
        GameObject spinner = canvas.Find("Spinner").gameObject;
        Image ring = canvas.Find("DownloadAnimation").GetComponent<Image>();
        // The spinner and the fill ring must both show during the download; after loading both are
        // hidden and the ring is full.
        Assert.True(Until(() => spinner.activeSelf));
        Assert.True(Until(() => ring.gameObject.activeSelf));
        Assert.True(Until(() => AvatarName("carol") == "CAT" && AvatarName("rob") == "ROBO"));
        Assert.False(spinner.activeSelf || ring.gameObject.activeSelf);
        Assert.Equal(1, ring.fillAmount);
        // The archive is extracted under persistentDataPath/avatar-models/obj/CAT and the zip is
        // removed afterwards.
        string folder = Path.Combine(Application.persistentDataPath, "avatar-models", "obj", "CAT");
        Assert.True(File.Exists(Path.Combine(folder, "CAT.obj")));
        Assert.False(File.Exists(Path.Combine(folder, "CAT.zip")));

        AvatarInterface cat = Avatar("carol").GetComponent<AvatarCustomController>();
        Transform model = cat.transform.Find("CATModel");
        Assert.NotNull(model.Find("Body").GetComponent<MeshFilter>());
        // The follower badge holder sits under the loaded model at the layout's followerBadgePos.
        Assert.Equal(model, cat.GetFollowerBadgeHolder().parent);
        Assert.Equal(layout.followerBadgePos, cat.GetFollowerBadgeHolder().localPosition);
        // isSwinging adds AvatarTail and isFloating adds AvatarFloat to the model.
        Assert.NotNull(model.GetComponent<AvatarTail>());
        Assert.NotNull(model.GetComponent<AvatarFloat>());
        // The resting player's name tag moves to the new avatar's name holder.
        Run("wait 0.1");
        // Reads the private nameContainer and compares its local y with the screen height of the
        // avatar's menu position, allowing for the constant offset, to one decimal place.
        RectTransform tag = Field<RectTransform>(Find("carol").GetComponent<NetworkPlayerController>(), "nameContainer");
        Assert.Equal(Camera.main.WorldToScreenPoint(cat.GetMenuPosition()).y - 540, tag.localPosition.y, 1);

        AvatarInterface robo = Avatar("rob").GetComponent<AvatarVRMController>();
        // Bones named BreastUpper2_R and BreastUpper2_L get the follower and subscriber holders;
        // the follower holder also has a fixed local offset.
        Assert.Equal("BreastUpper2_R", robo.GetFollowerBadgeHolder().parent.name);
        Assert.Equal(new Vector3(-0.012f, 0.053f, -0.03f), robo.GetFollowerBadgeHolder().localPosition);
        Assert.Equal("BreastUpper2_L", robo.GetSubscriberBadgeHolder().parent.name);
        // A HeadHolder carrying AvatarNeck is inserted under the Neck bone.
        Assert.NotNull(robo.transform.Find("ROBOModel/" + spine + "Neck/HeadHolder").GetComponent<AvatarNeck>());
        Assert.Equal("VrmAnimator", robo.GetComponentInChildren<Animator>().runtimeAnimatorController.name);
    }

    [Fact]
    public void RemoteVelocityIsHandledOnceAndHangTogglesTheAnimator()
    {
        ConnectDirect();
        // Adds an Animator to the BOX prefab before spawning, so that dave's avatar has one to
        // carry the hanging flag.
        Controller.avatarPrefabMap["BOX"].AddComponent<Animator>();
        Server.Execute("viewer dave BOX");
        Assert.True(Until(() => Avatar("dave") != null));
        Rigidbody body = Find("dave").GetComponent<Rigidbody>();
        Animator animator = Avatar("dave").GetComponent<Animator>();
        // Grounded remote players are kinematic, so the velocity stays as received once dave has landed.
        Run("wait 1");
        Server.Execute("set dave velocity 1,2,0");
        Server.Execute("set dave animationClip 2");
        // animationClip 2 sets hanging, and clip 0 clears it again further down.
        Assert.True(Until(() => body.velocity == new Vector3(1, 2, 0) && animator.GetBool("hanging")));
        Run("wait 0.5");
        // After a further wait the log must show exactly one SetVelocity, which shows that the
        // received velocity was applied once rather than on every update.
        Assert.Single(Regex.Matches(Log.ToString(), "NetworkPlayerInput: SetVelocity"));
        Server.Execute("set dave animationClip 0");
        Assert.True(Until(() => !animator.GetBool("hanging")));
    }

    [Fact]
    public void LocalPlayerMovesTurnsAndJumpsByKeysAndSwipesAndReportsToTheServer()
    {
        StartServer();
        // Entering a channel instead of an address opens the code panel. The server chat line
        // carrying the code closes it, and the address command then completes the connection.
        Run("type ChannelIpInput chan", "click ConnectButton");
        Assert.True(Until(() => Find("CodePanel") != null));
        string code = Field<string>(Controller, "code");
        Server.Execute("say erin " + code);
        Assert.True(Until(() => Find("CodePanel") == null));
        Server.Execute("address " + code);
        Assert.True(Until(() => NetworkManager.Singleton.IsConnectedClient));
        Server.Execute("viewer erin BOX");
        Assert.True(Until(() => Avatar("erin") != null));
        Run("wait 0.5");
        Transform erin = Find("erin").transform;

        // Holding RightArrow moves erin along +x and turns the yaw into 300 to 359 degrees; the
        // server must log the velocity update.
        Run("key RightArrow 0.3");
        Assert.True(erin.position.x > 0.1f);
        Assert.InRange(erin.localEulerAngles.y, 300, 359);
        Assert.True(Until(() => ServerLog.Has("game: client 1 updates erin velocity = ")));
        Run("wait 1");
        float x = erin.position.x;
        // A leftward swipe turns erin to between 1 and 50 degrees and moves erin back below the
        // recorded x.
        Run("swipe -100 0");
        Assert.InRange(erin.localEulerAngles.y, 1, 50);
        Assert.True(Until(() => erin.position.x < x - 0.01f, 1));
        // Space makes erin jump above 0.5 and reports animationClip 1 to the server.
        Run("wait 1", "key Space");
        Assert.True(Until(() => erin.position.y > 0.5f, 1));
        Assert.True(Until(() => ServerLog.Has("updates erin animationClip = 1")));
    }

    [Fact]
    public void ItemLabelsShowTheNameAndBitsTheAmount()
    {
        ConnectDirect();
        Server.Execute("item apple");
        Server.Execute("bit frank 100");
        // A bit label shows the sender and the amount on two lines, while an item label shows only
        // the item name.
        Assert.True(Until(() => Find("Bit(Clone)") != null && Find("Bit(Clone)").GetComponentInChildren<Text>().text == "frank\n100"));
        Assert.Equal("apple", Find("Item(Clone)").GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void AvatarTypeResolvesDummyThenModelMapIgnoringCaseThenPrefabThenRequest()
    {
        ConnectDirect();
        // _DUMMY always maps to the dummy avatar, and BOX maps to the built-in prefab until a
        // model with that name is registered.
        Server.Execute("viewer dora _DUMMY");
        Server.Execute("viewer pat BOX");
        Assert.True(Until(() => Avatar("dora") != null && Avatar("pat") != null));
        Assert.Equal("DummyAvatar", AvatarName("dora"));
        Assert.Equal("BoxAvatar", AvatarName("pat"));
        Server.Execute("model box obj " + ObjZip("box", BoxLayout()));
        Server.Execute("viewer mia box");
        Assert.True(Until(() => AvatarName("mia") == "box"));
        // Once the lowercase box model is known, BOX resolves to it and not to the prefab, so only
        // the single request for 'box' is ever sent.
        Server.Execute("viewer max BOX");
        Assert.True(Until(() => Avatar("max") != null));
        Assert.Equal("box", AvatarName("max"));
        Assert.Single(Regex.Matches(ServerLog.ToString(), "sends requestAvatar"));
        Assert.True(ServerLog.Has("sends requestAvatar 'box'"));
    }

    [Fact]
    public void DownloadBranchesKeepTheDummyAndToastBadNamesAndRequestErrors()
    {
        ConnectDirect();
        // The zip exists as dotdot.zip, so the failure comes from the folder name and not from a
        // missing file. GONE points at a file that was never written.
        Server.Execute("model .. obj " + ObjZip("..", BoxLayout()));
        Server.Execute("model GONE obj " + Path.Combine(Host.DataRoot, "missing.zip"));
        Server.Execute("viewer ann NOPE");
        Server.Execute("viewer ben ..");
        Server.Execute("viewer cid GONE");
        // Each failure has its own message: an invalid folder name, a failed model request, and a
        // type with no URL on the server.
        Assert.True(Until(() => Log.Has("Toast: FetchAvatar: avatar name is not a valid folder name: ..")
            && Log.Has("Toast: FetchAvatar: model request error")
            && Log.Has("Server has no URL for avatarType 'NOPE'")));
        Run("wait 0.5");
        // After every failure the viewers keep the dummy avatar and ann's spinner is hidden.
        Assert.False(Find("ann").transform.Find("PlayerCanvas/Spinner").gameObject.activeSelf);
        Assert.Equal("DummyAvatar", AvatarName("ann"));
        Assert.Equal("DummyAvatar", AvatarName("ben"));
        Assert.Equal("DummyAvatar", AvatarName("cid"));
        // A failed download leaves no waiting list behind, so the next viewer asks again.
        Server.Execute("viewer dan GONE");
        Assert.True(Until(() => Regex.Matches(ServerLog.ToString(), "sends requestAvatar 'GONE'").Count == 2));
        // A failed save must not be handled as a saved model (it re-requested while iterating the waiting viewers).
        Assert.False(Log.Has("Exception"));
    }

    [Fact]
    public void VrmWithTheChestEntryRigAndNoLayoutGetsBadgeHoldersAndNeck()
    {
        ConnectDirect();
        // This rig has a Chest bone and no breast bones, and the zip carries no JSON layout.
        Server.Execute("model BOT VRM " + VrmZip("BOT", "Armature/Hips/Spine/Chest/Neck/Head"));
        Server.Execute("viewer bea BOT");
        Assert.True(Until(() => AvatarName("bea") == "BOT"));
        AvatarInterface bot = Avatar("bea").GetComponent<AvatarVRMController>();
        // Every badge type falls back to the Chest bone as its holder's parent.
        foreach (StreamOverlayBadgeType type in new[] { StreamOverlayBadgeType.FOLLOW, StreamOverlayBadgeType.SUBSCRIBER, StreamOverlayBadgeType.BITS })
        {
            Assert.Equal("Chest", bot.GetBadgeHolder(type).parent.name);
        }
        Assert.NotNull(bot.transform.Find("BOTModel/Armature/Hips/Spine/Chest/Neck/HeadHolder").GetComponent<AvatarNeck>());
    }
}
