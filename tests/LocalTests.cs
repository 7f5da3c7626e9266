/*
 * Covers the offline side of the companion: start-up scanning of cached models, the menu and login
 * UI, the sandbox player, toasts, environments, decorations, saved layouts, avatar colouring,
 * camera framing, string helpers, context-menu commands and zip unpacking. Most tests start from
 * the scene the fixture loads, drive it with Run commands (click, type, slide, key, wait, menu,
 * screen), read private state through Field and write it with SetField. Avatar builds a bare
 * avatar out of plain GameObjects, so colour and layout code can be checked without a downloaded
 * model. Files go under the model base path from StreamOverlayDataOrganizer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using MLAPI.NetworkVariable;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LocalTests : SceneFixture
{
    static string Models => StreamOverlayDataOrganizer.GetAvatarModelBasePath();

    /// <summary>
    /// Only non-public instance fields are looked up, so a public or misspelled name makes GetField
    /// return null, and SetValue then throws a NullReferenceException.
    /// </summary>
    static void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>
    /// Builds a root with AvatarCustomController and a number of children equal to parts, each
    /// holding a MeshRenderer with its own Standard material, so that per-material colour steps can
    /// be read back one by one.
    /// </summary>
    static AvatarInterface Avatar(int parts)
    {
        GameObject root = new GameObject("Avatar");
        for (int i = 0; i < parts; i++)
        {
            GameObject part = new GameObject("Part" + i);
            part.transform.SetParent(root.transform);
            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        }
        return root.AddComponent<AvatarCustomController>();
    }

    [Fact]
    public void StartUpListsCachedModelsAndClearingTheCacheDeletesThem()
    {
        // The folders are made before the scene loads so that start-up finds them. The folder name
        // becomes the model name, and its parent folder becomes the type.
        string obj = Directory.CreateDirectory(Path.Combine(Models, "obj", "Cat")).FullName;
        string vrm = Directory.CreateDirectory(Path.Combine(Models, "VRM", "Robo")).FullName;
        // Loading the scene creates a new controller, so Controller is looked up again.
        Host.LoadScene(SceneBuilder.SceneName);
        Controller = Find("StreamOverlayCompanionController").GetComponent<StreamOverlayCompanionController>();
        Run("wait 1");
        Assert.Equal(obj, Controller.avatarModelNamePathMap["Cat"]);
        Assert.Equal("obj", Controller.avatarModelNameTypeMap["Cat"]);
        Assert.Equal(vrm, Controller.avatarModelNamePathMap["Robo"]);
        Assert.Equal("VRM", Controller.avatarModelNameTypeMap["Robo"]);
        Assert.Equal("BoxAvatar", Controller.avatarPrefabMap["BOX"].name);
        Assert.Equal("Environment(Clone)", Find("EnvironmentHolder").transform.GetChild(0).name);
        Transform versionHolder = Field<Transform>(Controller.GetComponent<MenuController>(), "versionHolder");
        Assert.Equal("Version: 1.0.0", versionHolder.GetChild(0).GetComponent<Text>().text);
        Assert.Equal(60, Controller.FpsController.GetFPS());

        // Clearing deletes both folders, empties the path map and takes the names out of the
        // avatar type list.
        Run("click MenuButton", "click ClearAvatarCacheButton");
        Assert.False(Directory.Exists(obj) || Directory.Exists(vrm));
        Assert.Empty(Controller.avatarModelNamePathMap);
        Assert.Empty(Field<List<string>>(Controller, "allAvatarTypes").Intersect(new[] { "Cat", "Robo" }));
        Button clear = Find("ClearAvatarCacheButton").GetComponent<Button>();
        // The clear button stays disabled for 30 seconds: it is still off at 29.9 and on again by
        // 30.1.
        Run("wait 29.9");
        Assert.False(clear.interactable);
        Run("wait 0.2");
        Assert.True(clear.interactable);
    }

    [Fact]
    public void LoginTabsSwapColoursLabelAndPlaceholder()
    {
        Image twitch = Find("TwitchChatButton").GetComponent<Image>(), direct = Find("DirectButton").GetComponent<Image>();
        Text label = Find("ChannelIpLabel").GetComponent<Text>(), placeholder = Find("ChannelIpPlaceholder").GetComponent<Text>();
        Run("click DirectButton");
        // The selected tab turns white and the other grey, and the label and placeholder follow
        // the tab.
        Assert.Equal((Color.gray, Color.white, "IP:Port", "203.0.113.27:7777"), (twitch.color, direct.color, label.text, placeholder.text));
        Run("click TwitchChatButton");
        Assert.Equal((Color.white, Color.gray, "Channel", "Enter Channel Name"), (twitch.color, direct.color, label.text, placeholder.text));
    }

    [Fact]
    public void MenuPanelsFpsDetailDiscordAndReset()
    {
        // The list is held by reference, so the listener added when Settings opens and removed
        // when it closes are both seen through it.
        List<FPSController.OnFpsUpdatedDelegate> listeners = Controller.FpsController.onFpsUpdatedDelegates;
        Run("click MenuButton", "click SettingsButton", "slide DetailSlider 3", "wait 1");
        Assert.Equal("60 FPS", Find("FpsText").GetComponent<Text>().text);
        Assert.Single(listeners);
        Transform details = Find("EnvironmentHolder").transform.GetChild(0).GetChild(0);
        // With the detail slider at 3, the first four of the environment's eleven detail children
        // are active and the rest are hidden.
        Assert.Equal("11110000000", string.Concat(details.Cast<Transform>().Select(d => d.gameObject.activeSelf ? 1 : 0)));
        Run("click SettingsButton");
        Assert.Empty(listeners);
        // Opening Info closes Settings, and opening Settings again closes Info.
        Run("click SettingsButton", "click InfoButton", "click DiscordButton");
        Assert.Null(Find("SettingsPanel"));
        Assert.True(Log.Has("OpenURL: https://discord.gg/example"));
        Run("click SettingsButton");
        Assert.Null(Find("InfoPanel"));
        Run("click MenuButton");
        // The menu button closes the menu together with the panel open inside it.
        Assert.Null(Find("MenuPanel") ?? Find("SettingsPanel"));
        Run("click MenuButton", "click ResetButton");
        // Reset builds a new controller instance.
        Assert.NotSame(Controller, Find("StreamOverlayCompanionController").GetComponent<StreamOverlayCompanionController>());
    }

    [Fact]
    public void SandboxShowsTheTestPlayerMovedByKeysWhileShieldsDissolve()
    {
        Run("click MenuButton", "click SandboxButton", "wait 0.5");
        GameObject player = Find("TestPlayer");
        Text sandboxText = Find("SandboxButtonText").GetComponent<Text>();
        Assert.Equal("BOX", player.GetComponentInChildren<AvatarInterface>().avatarType);
        // With the sandbox on, its label is green; turning it off sets the label back to white.
        Assert.Equal(new Color32(12, 250, 0, 255), (Color32)sandboxText.color);
        Assert.Null(Find("LoginPanel"));
        Material shield = Find("ShieldRight").GetComponent<Renderer>().material;
        // Dissolve value while the player is still far from the shield, kept for the comparison
        // after the move.
        float far = shield.GetFloat("_Dissolve");
        // Sliding on after the key is let go, the player stops at the right shield's face.
        Run("key RightArrow 0.5", "wait 1");
        Assert.InRange(player.transform.position.x, 2.5f, 3.0001f);
        Assert.InRange(player.transform.position.y, -0.0001f, 0.0001f);
        // Getting close lowers the shield's dissolve by at least 1, but not below 0.35.
        Assert.InRange(shield.GetFloat("_Dissolve"), 0.35f, far - 1);
        Run("key Space", "wait 2");
        // Two seconds after Space, the player is at ground height again.
        Assert.InRange(player.transform.position.y, -0.0001f, 0.0001f);
        Run("click SandboxButton");
        Assert.Null(Find("TestPlayer"));
        Assert.Equal(Color.white, sandboxText.color);
        Assert.NotNull(Find("LoginPanel"));
    }

    [Fact]
    public void ToastsGrowLiveFifteenSecondsKeepAtMostSixAndGoOnClick()
    {
        Transform toaster = Find("Toaster").transform;
        Run("menu StreamOverlayCompanionController Test Toast", "wait 1");
        LayoutElement image = toaster.GetChild(0).GetChild(0).GetComponent<LayoutElement>();
        // The Test Toast command adds one toast, whose image starts at a preferred height of 58.
        Assert.Equal(58, image.preferredHeight);
        Run("wait 14.25");
        // At about 15.25 seconds the toast is shrinking, with a height between 11 and 57, and by
        // 15.75 seconds it is gone.
        Assert.InRange(image.preferredHeight, 11, 57);
        Run("wait 0.5");
        Assert.Equal(0, toaster.childCount);
        for (int i = 0; i < 7; i++)
        {
            Run("menu StreamOverlayCompanionController Test Toast");
        }
        Run("wait 1");
        // Seven toasts leave six, the most the toaster keeps.
        Assert.Equal(6, toaster.childCount);
        // Toasts are clicked by GameObject name, which holds their text, and a click removes the
        // toast.
        Run("click Toast (Testing the toaster!)", "wait 1");
        Assert.Equal(5, toaster.childCount);
    }

    [Fact]
    public void EnvironmentSwitchesOnlyToANewValidIndexAndWindSwaysItsNodes()
    {
        EnvironmentOrganizer organizer = Controller.EnvironmentOrganizer;
        Transform holder = Find("EnvironmentHolder").transform;
        GameObject first = holder.GetChild(0).gameObject;
        List<GameObject> prefabs = Field<List<GameObject>>(organizer, "environmentPrefabs");
        // Duplicating prefab 0 makes index 1 valid, while index 2 stays out of range.
        prefabs.Add(prefabs[0]);
        organizer.SetEnvironment(2);
        // Index 2 is out of range and index 0 is the current environment, so neither call replaces
        // the instance.
        organizer.SetEnvironment(0);
        Run("wait 0.1");
        Assert.Same(first, holder.GetChild(0).gameObject);
        organizer.SetEnvironment(1);
        Run("wait 1");
        // The old environment is destroyed, which UnityEngine.Object's bool conversion reports as
        // false.
        Assert.False(first);
        Assert.Equal(1, holder.childCount);
        // Wind tilts the grass node by a small angle about z, between 0.01 and 1 degree.
        Assert.InRange(holder.GetChild(0).Find("Details/Detail1/Grass").localEulerAngles.z, 0.01f, 1);
    }

    [Fact]
    public void DecorationsHoverBalanceDissolveAndFollow()
    {
        Transform holder = Find("BalancedHolder").transform;
        holder.position = new Vector3(1, 2, 3);
        holder.eulerAngles = new Vector3(0, 90, 0);
        Material parts = Find("DissolvePart").GetComponent<Renderer>().material;
        Material offset = Find("DissolveOffest").GetComponent<Renderer>().material;
        Run("wait 0.5");
        Assert.InRange(Find("HoverObject").transform.localPosition.y, 0.1f, 0.2f);
        Transform balancer = holder.GetChild(0);
        // The balancer sits at (1, 2.2, 2.5) in the world but keeps zero rotation, so it does not
        // take on the holder's 90-degree turn.
        Assert.True(balancer.position == new Vector3(1, 2.2f, 2.5f) && balancer.eulerAngles == Vector3.zero);
        Assert.InRange(parts.GetFloat("_Dissolve"), 0.2f, 0.3f);
        Assert.Equal(default(Vector4), offset.GetVector("_DissolveOffest"));
        Run("key I");
        Assert.InRange(offset.GetVector("_DissolveOffest").y, -0.3f, -0.2f);
        Assert.InRange(Find("Follow").transform.position.y, 0.45f, 0.5f);
    }

    [Fact]
    public void LayoutIsSavedAndLoadedAsJsonAndBytes()
    {
        StreamOverlayDataOrganizer organizer = new StreamOverlayDataOrganizer();
        StreamOverlayAvatarModelData data = new StreamOverlayAvatarModelData { scale = 0.6f, namePos = Vector3.up };
        data.nodes.Add(new StreamOverlayAvatarModelData.NodeData("Body", Vector3.one));
        organizer.SaveAvatarModelData("Cat", data, "obj");
        // Saving writes the ToJson text to Models/obj/Cat/Cat.json, and loading gives equal JSON
        // back.
        Assert.Equal(JsonUtility.ToJson(data), File.ReadAllText(Path.Combine(Models, "obj", "Cat", "Cat.json")));
        Assert.Equal(JsonUtility.ToJson(data), JsonUtility.ToJson(organizer.LoadAvatarModelData("Cat", "obj")));
        // The byte overload stores the JSON as it is given, which here sets only scale. A model
        // with no saved file loads as null.
        organizer.SaveAvatarModelData("Robo", Encoding.UTF8.GetBytes("{\"scale\":0.4}"), "VRM");
        Assert.Equal(0.4f, organizer.LoadAvatarModelData("Robo", "VRM").scale);
        Assert.Null(organizer.LoadAvatarModelData("Dog", "obj"));
    }

    [Fact]
    public void LayoutRoundTripKeepsScaleAndFillsUnsetVrmDefaults()
    {
        StreamOverlayAvatarModelData data = new StreamOverlayAvatarModelData
        {
            pos = new Vector3(0, 0.1f, 0), scale = 0.6f, namePos = Vector3.up, speachPos = Vector3.right, pooPos = Vector3.forward,
            followerBadgePos = Vector3.left, followerBadgeScale = 0.5f, useBoxCol = true, boxColPos = Vector3.up, boxColSize = Vector3.one,
            zipURL = "http://127.0.0.1/cat.zip", isFloating = true, floatData = new StreamOverlayAvatarModelData.AvatarTranslationData(0, 0.1f, 0, 1)
        };
        AvatarInterface avatar = Avatar(1);
        StreamOverlayAvatarOrganizer.SetAvatarModelData(avatar, data, "obj");
        // A stored scale of 0.6 gives a local scale of 0.75. GetAvatarModelData maps it back to
        // 0.6, so the whole JSON matches.
        Assert.Equal(0.75f, avatar.transform.localScale.x, 5);
        StreamOverlayAvatarModelData back = new StreamOverlayAvatarModelData();
        StreamOverlayAvatarOrganizer.GetAvatarModelData(avatar, back, "obj");
        Assert.Equal(JsonUtility.ToJson(data), JsonUtility.ToJson(back));

        avatar = Avatar(1);
        // For VRM, a fresh data object keeps scale 1 and places the model at (0, −1.566, 0.12),
        // turned 180 degrees, with a badge scale of 0.05.
        StreamOverlayAvatarOrganizer.SetAvatarModelData(avatar, new StreamOverlayAvatarModelData(), "VRM");
        Transform model = avatar.transform.GetChild(0);
        Assert.True(avatar.transform.localScale == Vector3.one);
        Assert.True(model.localPosition == new Vector3(0, -1.566f, 0.12f) && model.localEulerAngles == new Vector3(0, 180, 0));
        Assert.True(avatar.GetFollowerBadgeHolder().localScale == Vector3.one * 0.05f);
        avatar = Avatar(1);
        // With its values set, the data's position and badge scale are used instead.
        StreamOverlayAvatarOrganizer.SetAvatarModelData(avatar, data, "VRM");
        Assert.True(avatar.transform.GetChild(0).localPosition == data.pos);
        Assert.True(avatar.GetFollowerBadgeHolder().localScale == Vector3.one * 0.5f);
    }

    [Fact]
    public void SetColorStepsTheHuePerMaterialAndHoldersFallBackToTheAvatar()
    {
        AvatarInterface avatar = Avatar(4);
        // Sets the indices that get no hue shift, colours the avatar at hue 0.5, and returns each
        // renderer's hue to three decimals.
        float[] Hues(List<int> noShiftAfter)
        {
            SetField(avatar, "noColorShiftAfterMaterialIndex", noShiftAfter);
            avatar.SetColor(Color.HSVToRGB(0.5f, 1, 1));
            Run("wait 0.1");
            return avatar.GetComponentsInChildren<Renderer>().Select(r =>
            {
                Color.RGBToHSV(r.material.color, out float h, out float s, out float v);
                return (float)Math.Round(h, 3);
            }).ToArray();
        }
        // Each following material moves further round the hue circle: steps of 0.01, 0.02 and 0.03
        // give 0.5, 0.51, 0.53 and 0.56.
        Assert.Equal(new[] { 0.5f, 0.51f, 0.53f, 0.56f }, Hues(null));
        // Listing index 2 skips its 0.02 step, so that material keeps 0.51, and index 3 lands at
        // 0.51 + 0.03 = 0.54.
        Assert.Equal(new[] { 0.5f, 0.51f, 0.51f, 0.54f }, Hues(new List<int> { 2 }));
        Assert.True(avatar.isAvatarReady);

        Transform root = avatar.transform, holder = root.GetChild(0);
        root.position = new Vector3(1, 2, 3);
        holder.localPosition = Vector3.up;
        // Until the holders are set, the menu position, poo spawn and speech bubble all fall back
        // to the avatar root.
        Assert.True(avatar.GetMenuPosition() == root.position && avatar.GetPooSpawn() == root.position);
        Assert.Same(root, avatar.GetSpeachBubbleHolder());
        avatar.SetNameHolder(holder);
        avatar.SetSpeachBubbleHolder(holder);
        avatar.SetPooSpawnHolder(holder);
        Assert.True(avatar.GetMenuPosition() == holder.position && avatar.GetPooSpawn() == holder.position);
        Assert.Same(holder, avatar.GetSpeachBubbleHolder());
        // SetNearestPOI stores the position that GetNearestPOI then returns.
        avatar.SetNearestPOI(new Vector2(4, 5), Vector2.one, true);
        Assert.Equal(new Vector2(4, 5), avatar.GetNearestPOI());
    }

    [Fact]
    public void CameraKeepsFieldOfViewOrBoxesTheViewByAspect()
    {
        Camera cam = Find("Main Camera").GetComponent<Camera>();
        string Frame(string screen)
        {
            Run("screen " + screen, "wait 0.1");
            Rect r = cam.rect;
            return $"{cam.fieldOfView:F2} {r.x:F3} {r.y:F3} {r.width:F3} {r.height:F3}";
        }
        CameraOrganizer organizer = cam.GetComponent<CameraOrganizer>();
        // Portrait screens widen the vertical field of view so that the horizontal half-angle
        // stays at 45.75°. For example, tan 45.75° × 1920/1080 ≈ 1.82, which gives about 122.5°.
        double narrow = 2 * Math.Atan(Math.Tan(45.75 * Math.PI / 180) * 1920 / 1080) * 180 / Math.PI;
        Assert.Equal($"{narrow:F2} 0.000 0.000 1.000 1.000", Frame("1080 1920"));
        SetField(organizer, "useBoxing", true);
        // Boxing keeps 60 degrees and shows a 16:9 view: at 2560×1080 the view is 1920 pixels
        // wide, which is 0.75 of the width, centred at x 0.125; at 1440×1080 it is 810 pixels
        // high, which is 0.75 of the height at y 0.125.
        Assert.Equal("60.00 0.125 0.000 0.750 1.000", Frame("2560 1080"));
        Assert.Equal("60.00 0.000 0.000 1.000 1.000", Frame("1920 1080"));
        Assert.Equal("60.00 0.000 0.125 1.000 0.750", Frame("1440 1080"));
        SetField(organizer, "useBoxing", false);
        Assert.Equal($"{narrow:F2} 0.000 0.000 1.000 1.000", Frame("1080 1920"));
        // Without boxing, a wide screen keeps 60 degrees over the full screen.
        Assert.Equal("60.00 0.000 0.000 1.000 1.000", Frame("2560 1080"));
    }

    [Fact]
    public void UtilStringChopsUppersFirstAndCombinesPaths()
    {
        // Chop cuts the string into pieces of the given length, the last one shorter, and an empty
        // string gives no pieces. UpperFirst also lowers the rest, and CombinePaths keeps '..' as
        // Path.Combine does.
        Assert.Equal(new[] { "abcd", "efgh", "ij" }, UtilString.Chop("abcdefghij", 4));
        Assert.Empty(UtilString.Chop("", 4));
        Assert.Equal("Hello", UtilString.UpperFirst("hELLO"));
        Assert.Equal(Path.Combine("a", "..", "b"), UtilString.CombinePaths("a", "..", "b"));
    }

    [Fact]
    public void ContextMenuCommandsRunOnTheControllerAndTheTestPlayer()
    {
        Run("menu StreamOverlayCompanionController Switch Sandbox Mode", "wait 0.5");
        Transform player = Find("TestPlayer").transform;
        Transform canvas = player.Find("PlayerCanvas");
        Run("menu PlayerCanvas Set Waiting", "menu PlayerCanvas Set Downloading");
        // The waiting and downloading indicators can both show at once, and Hide turns both off.
        Assert.True(canvas.Find("Spinner").gameObject.activeSelf && canvas.Find("DownloadAnimation").gameObject.activeSelf);
        Run("menu PlayerCanvas Hide");
        Assert.False(canvas.Find("Spinner").gameObject.activeSelf || canvas.Find("DownloadAnimation").gameObject.activeSelf);
        Run("menu TestPlayer Jump", "wait 0.2");
        // The Jump command lifts the player to a height between 0.5 and 2 within 0.2 seconds.
        Assert.InRange(player.position.y, 0.5f, 2);
        Run("wait 1");
        NetworkPlayer networkPlayer = player.GetComponent<NetworkPlayer>();
        networkPlayer.avatar.localScale = Vector3.one * 2;
        // A local scale of 2 passes into the scale network variable and back out to the collider
        // holder.
        Run("menu TestPlayer Data To Transform Network Variables", "menu TestPlayer Transform Network Variables To Data");
        Assert.Equal(2, Field<NetworkVariable<float>>(networkPlayer, "scale").Value);
        Assert.True(player.Find("ColliderHolder").localScale == Vector3.one * 2);
        Run("menu StreamOverlayCompanionController Clear Avatar Cache", "menu StreamOverlayCompanionController Screenshot");
        Assert.True(Log.Has("Toast: Avatar cache cleared!"));
        // The Screenshot command writes screenshot.png under persistentDataPath.
        byte[] png = File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "screenshot.png"));
        Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
        Run("menu StreamOverlayCompanionController Reset");
        Assert.NotSame(Controller, Find("StreamOverlayCompanionController").GetComponent<StreamOverlayCompanionController>());
        // Reset also removes the sandbox player.
        Assert.Null(Find("TestPlayer"));
    }

    [Fact]
    public void ZipUnpacksNestedEntriesAndRefusesBrokenArchivesAndPathsOutsideTheModelFolder()
    {
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // The entries are a nested file, a top-level model file, and one whose path climbs out
            // of the target folder.
            foreach (string name in new[] { "parts/fur.txt", "cat.obj", "../evil.txt" })
            {
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                {
                    writer.Write("v 0 0 0");
                }
            }
        }
        ObjOrganizer obj = Controller.GetComponent<ObjOrganizer>();
        string path = obj.SaveModelFromZip(Models, "Cat", zip.ToArray());
        Assert.True(File.Exists(Path.Combine(path, "cat.obj")));
        Assert.True(File.Exists(Path.Combine(path, "parts", "fur.txt")));
        // Data that is not a valid archive gives null.
        Assert.Null(obj.SaveModelFromZip(Models, "Broken", Encoding.ASCII.GetBytes("PK not a zip")));
        // The ../evil.txt entry is not written outside the model's folder into Models/obj.
        Assert.False(File.Exists(Path.Combine(Models, "obj", "evil.txt")));
        // A model name that climbs out of the base folder is refused by both organizers, and no
        // folder is made for it.
        Assert.Null(obj.SaveModelFromZip(Models, "../x", zip.ToArray()));
        Assert.Null(Controller.GetComponent<VRMOrganizer>().SaveModelFromZip(Models, "../x", zip.ToArray()));
        Assert.False(Directory.Exists(Path.Combine(Models, "x")));
    }
}
