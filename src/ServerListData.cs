/*
 * Shows one found host in a list entry as its name, IP and player limit, and asks the player
 * network manager to join it when chosen. UpdateData needs Awake to have found the Text and
 * serverInfo to be set. JoinServer logs the name that UpdateData stored.
 */
using UnityEngine.UI;
using UnityEngine;
using Evleren.Core.Networking;
using System.Text;

public class ServerListData : MonoBehaviour
{
    public ServerInformation serverInfo;
    Text textComp;

    [HideInInspector]
    public int index;

    private string m_serverName;
    private string m_serverIP;

    void Awake()
    {
        textComp = GetComponentInChildren<Text>();
    }

    public void UpdateData()
    {
        StringBuilder serverNameBuilder = new StringBuilder();
        // Each character is appended once, so the result has the same characters as hostName.
        foreach (char c in serverInfo.hostName)
        {
            serverNameBuilder.Append(c, 1);
        }

        m_serverName = serverNameBuilder.ToString();

        StringBuilder serverIPBuilder = new StringBuilder();
        foreach (char c in serverInfo.hostIp)
        {
            serverIPBuilder.Append(c, 1);
        }

        m_serverIP = serverIPBuilder.ToString();

        // Produces three lines: host name, host IP, then "Max Players: " followed by the limit.
        textComp.text = m_serverName + '\n' + m_serverIP + '\n' + "Max Players: " + serverInfo.maxPlayers;
    }

    public void JoinServer()
    {
        PlayerNetworkManager.Instance.JoinHost(serverInfo);
        Debug.Log("Joining Server: " + m_serverName);
    }
}
