using System.Collections;
using System.Net.Sockets;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Minimal IRC client for Twitch chat over plain TCP on port 6667. Incoming lines are polled from
/// Update.
/// </summary>
public class TwitchChat : MonoBehaviour
{
    public delegate void OnChatConnectedDelegate();
    public delegate void OnMessageReceivedDelegate(string viewerName, string message);

    [SerializeField]
    private string channelName;
    [SerializeField]
    private string chatHost = "irc.chat.twitch.tv";

    private string chatUsername = "StreamOverlayCompanion";

    private string password = "oauth:YOUR_OAUTH_TOKEN";

    private float reconnectTime = 1;

    private TcpClient twitchTcpClient;
    private StreamReader reader;
    private StreamWriter writer;
    private Task<string> nextLine;
    private Coroutine connectCoroutine;

    private OnChatConnectedDelegate onChatConnected;
    private OnMessageReceivedDelegate onMessageReceivedDelegate;
    private string code;

    void Start()
    {
        
    }

    void Update()
    {
        if (twitchTcpClient != null && twitchTcpClient.Connected)
        {
            ReadChat();
        }
    }

    /// <summary>
    /// Starts the chat.
    /// </summary>
    /// <param name="channelName">Channel name.</param>
    /// <param name="code">Code used for our own emoticon system.</param>
    /// <param name="onChatConnected">On chat connected delegate.</param>
    /// <param name="onMessageReceivedDelegate">On message received delegate.</param>
    public void StartChat(string channelName, string code, OnChatConnectedDelegate onChatConnected, OnMessageReceivedDelegate onMessageReceivedDelegate)
    {
        this.channelName = channelName;
        this.code = code;
        this.onChatConnected = onChatConnected;
        this.onMessageReceivedDelegate = onMessageReceivedDelegate;

        // The connection runs as a coroutine so retries can wait without blocking the frame. An
        // earlier one still retrying is stopped, so only this one connects.
        if (connectCoroutine != null)
        {
            StopCoroutine(connectCoroutine);
        }
        connectCoroutine = StartCoroutine(ConnectCoroutine());
    }

    /// <summary>
    /// Stops the chat.
    /// </summary>
    public void StopChat()
    {
        if (connectCoroutine != null)
        {
            StopCoroutine(connectCoroutine);
        }
        Disconnect();

        onChatConnected = null;
        onMessageReceivedDelegate = null;
    }

    /// <summary>
    /// Connect is a Coroutine just to make sure we connect despite any Internet lag or congestion.
    /// </summary>
    /// <returns>The coroutine.</returns>
    private IEnumerator ConnectCoroutine()
    {
        // Any earlier connection is closed first so a repeated StartChat does not leave an old
        // socket open.
        Disconnect();
        int attempt = 0;
        while (true)
        {
            Debug.Log("TwitchChat Connect: Try to connect to " + chatHost + " 6667 (attempt " + (++attempt) + ")");
            try
            {
                twitchTcpClient = new TcpClient(chatHost, 6667);
                reader = new StreamReader(twitchTcpClient.GetStream());
                writer = new StreamWriter(twitchTcpClient.GetStream());

                // PASS has to come before NICK and USER in IRC registration, and JOIN only after
                // them. Flush sends all four together.
                writer.WriteLine("PASS " + password);
                writer.WriteLine("NICK " + chatUsername);
                writer.WriteLine("USER " + chatUsername + " 8 * :" + chatUsername);
                writer.WriteLine("JOIN #" + channelName);
                writer.Flush();
                // Leaves the loop once the handshake is written. Being connected is signalled
                // later, when ReadChat sees the JOIN echo.
                break;
            }
            catch (SocketException e)
            {
                string message = "Socket exception: " + e;
                Debug.Log(message);
                Toaster.Toast(message);
            }
            catch (System.Exception e)
            {
                string message = "Unknown exception: " + e;
                Debug.Log(message);
                Toaster.Toast(message);
            }
            // C# does not allow yield return inside a try with a catch, so the wait sits here.
            // Retries run every reconnectTime seconds with no limit, and each failure also shows a
            // toast.
            yield return new WaitForSeconds(reconnectTime);
        }
    }

    /// <summary>
    /// Disconnect from IRC server.
    /// </summary>
    private void Disconnect()
    {
        if (twitchTcpClient != null)
        {
            // Nulling the client stops Update from reading until a new connection exists.
            twitchTcpClient.Close();
            twitchTcpClient = null;
        }

        if (reader != null)
        {
            reader.Close();
            reader = null;
            nextLine = null;
        }

        if (writer != null)
        {
            writer.Close();
            writer = null;
        }
    }

    /// <summary>
    /// Send IRC message.
    /// </summary>
    /// <param name="message">Message.</param>
    private void SendIrcMessage(string message)
    {
        // Requires a completed connect, since writer is null otherwise.
        writer.WriteLine(message);
        writer.Flush();
    }

    /// <summary>
    /// Send pong back to IRC server
    /// </summary>
    private void SendPong()
    {
        // Answers the server keep-alive so the connection is not dropped.
        SendIrcMessage("PONG :tmi.twitch.tv");
    }

    public void SendChatMessage(string message)
    {
        SendIrcMessage(":" + chatUsername + "!" + chatUsername + "@" + chatUsername + ".tmi.twitch.tv PRIVMSG #" + channelName + " :" + message);
    }

    /// <summary>
    /// This is where we check for any messages sent by the server 
    /// </summary>
    private void ReadChat()
    {
        // The line is read in the background, so the main thread never waits, and lines the reader
        // has already buffered are taken without new data on the socket. Only one line is handled
        // per frame, so a burst is drained over several frames.
        if (nextLine == null)
        {
            nextLine = reader.ReadLineAsync();
        }
        if (nextLine.IsCompleted && nextLine.Result != null)
        {
            string message = nextLine.Result;
            nextLine = null;
            Debug.Log(message);
            // Lines are matched as plain text.
            if (message.Equals("PING :tmi.twitch.tv"))
            {
                SendPong();
            }
            else if (message.Contains("PRIVMSG"))
            {
                //Get the username
                int endIndex = message.IndexOf("!", 1);
                string viewerName = message.Substring(0, endIndex).Substring(1);
                //Get the actual message the user sent
                message = message.Substring(message.IndexOf(":", 1) + 1);
                if (onMessageReceivedDelegate != null)
                {
                    onMessageReceivedDelegate(viewerName, message);
                }
            }
            else if(message.Contains("JOIN"))
            {
                // The server echoes our JOIN, and that echo is taken as the sign that chat is
                // connected.
                if(onChatConnected != null)
                {
                    onChatConnected();
                }
            }
        }
    }
}
