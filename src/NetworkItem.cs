/*
 * Client-side mirror of a networked overlay item. Changes to the synced name or extra data
 * re-initialize the attached text item, with the extra data parsed as the amount for a TwitchBit.
 */
using MLAPI;
using MLAPI.NetworkVariable;

public class NetworkItem : NetworkBehaviour
{
    private StreamOverlayDragableWithText item;

    private NetworkVariable<string> displayName = new NetworkVariable<string>("NoName");
    private NetworkVariable<string> additionalData = new NetworkVariable<string>("");

    public void Awake()
    {
        if (IsServer)
        {
            return;
        }

        displayName.OnValueChanged += NameChanged;
        additionalData.OnValueChanged += AdditionalDataChanged;

        item = GetComponent<StreamOverlayDragableWithText>();
    }

    private void NameChanged(string prevName, string newName)
    {
        if (prevName.Equals(newName))
        {
            return;
        }

        item.Init(
            newName,
            newName
        );
    }

    private void AdditionalDataChanged(string prevData, string newData)
    {
        if (prevData.Equals(newData))
        {
            return;
        }

        // Requires the component to be a TwitchBit and the data to be a whole number, and reuses
        // the current synced name.
        TwitchBit bit = (TwitchBit)item;

        bit.Init(
            displayName.Value,
            displayName.Value,
            int.Parse(newData)
        );
    }
}
