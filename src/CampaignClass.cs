/*
 * Holds a campaign's name, description, named sessions, stage transforms and creation time, and
 * converts all of them to and from a custom byte layout. Sessions are keyed by their sessionName,
 * so adding, finding, removing and overwriting all look sessions up by that name. ToByteArray
 * writes the fields in a fixed order, and InitilizeFromByteArray must read them back in that same
 * order. When the stored version is below certain thresholds, the reader skips the later sections.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Evleren.Core.Utils;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

[System.Serializable]
public class CampaignClass
{
    /// <summary>
    /// Private auto-properties that back the public CampaignName and CampaignDescription;
    /// ToByteArray calls ToCharArray on both, so they must be non-null when saving.
    /// </summary>
    private string m_campaignName { get; set; }
    private string m_campaignDescription { get; set; }

    [Tooltip("A list of all of the sessions in the current campaign")]
    private Dictionary<string, Session> m_sessionList;

    /// <summary>
    /// A ticks value where zero means unset; in that case ToByteArray writes the current time
    /// instead.
    /// </summary>
    public long timeCreated;
    public List<Session.StageTransform> stageTransforms = new List<Session.StageTransform>();

    public CampaignClass(string _campaignName, string _campaignDescription)
    {
        m_campaignName = _campaignName;
        m_campaignDescription = _campaignDescription;
        m_sessionList = new Dictionary<string, Session>();
    }

    public String CampaignName
    {
        get
        {
            return m_campaignName;
        }
        set
        {
            m_campaignName = value;
        }
    }

    public String CampaignDescription
    {
        get
        {
            return m_campaignDescription;
        }
        set
        {
            m_campaignDescription = value;
        }
    }
    /// <summary>
    /// Rejects a duplicate name by returning false and showing a dialog, instead of letting
    /// Dictionary.Add throw.
    /// </summary>
    public bool AddNewSession(Session _sessionToAdd)
    {
        if (!m_sessionList.ContainsKey(_sessionToAdd.sessionName))
        {
            m_sessionList.Add(_sessionToAdd.sessionName, _sessionToAdd);
            return true;
        }
        else
        {
            ErrorHandler.Instance.DisplayDialogueBox("Session Name", "There is already a session in this campaign with that name. Please name it something else", null);
            return false;
        } 
    }

    public void RemoveSession(Session _sessionToRemove)
    {
        if (m_sessionList.ContainsKey(_sessionToRemove.sessionName))
        {
            m_sessionList.Remove(_sessionToRemove.sessionName);
        } 
    }

    /// <summary>
    /// Looks up only by the given session's name and returns the stored instance, or null when no
    /// session has that name.
    /// </summary>
    public Session GetSession(Session _toFind)
    {
        Session session = null;
        m_sessionList.TryGetValue(_toFind.sessionName, out session);
        return session;
    }

    public Dictionary<string, Session> GetSessionList()
    {
        // Returns the live dictionary, so changes made by a caller affect this campaign directly.
        return m_sessionList;
    }
    
    /// <summary>
    /// Replaces only an existing entry with the same name; an unknown name is ignored rather than
    /// added.
    /// </summary>
    public void OverwriteSessionData(Session _session)
    {
        Session existing = null;
        if (m_sessionList.TryGetValue(_session.sessionName, out existing))
        {
            m_sessionList[_session.sessionName] = _session;
        }
    }

    public byte[] ToByteArray()
    {
        // The BinaryFormatter output is not returned; its length only sizes the scratch buffer
        // below.
        Stream stream = new MemoryStream();
        IFormatter formatter = new BinaryFormatter();
        formatter.Serialize(stream, this);

        // The buffer is three times the serialized length to give the manual layout room; only the
        // bytes actually used are copied out at the end.
        byte[] allData = new byte[stream.Length * 3];
        ByteWrap byteWrapper = new ByteWrap(allData);

        // The write order must match InitilizeFromByteArray: version, name, description, session
        // count and sessions, transform count and transforms, then creation ticks.
        byteWrapper.SetSInt(CampaignManager.saveVersionDate);

        byteWrapper.SetCharArray(CampaignName.ToCharArray());
        byteWrapper.SetCharArray(CampaignDescription.ToCharArray());
        byteWrapper.SetSInt(GetSessionList().Count);

        foreach (KeyValuePair<string, Session> entry in m_sessionList)
        {
            byteWrapper.JoinByteArray(m_sessionList[entry.Key].ToByteArray());
        }

        byteWrapper.SetSInt(stageTransforms.Count);
        for (int i = 0; i < stageTransforms.Count; i++)
        {
            byteWrapper.JoinByteArray(stageTransforms[i].ToByteArray());
        }

        //version 20190119
        byteWrapper.SetSLong(timeCreated != 0 ? timeCreated : DateTime.Now.Ticks);


        // CurrentIndex is the number of bytes written, so 180 bytes written into a 900-byte buffer
        // yields a 180-byte result.
        byte[] exactSized = new byte[byteWrapper.CurrentIndex()];
        for (int i = 0; i < byteWrapper.CurrentIndex(); i++)
        {
            exactSized[i] = allData[i];
        }

        return exactSized;
    }

    public void InitilizeFromByteArray(byte[] _viewStateData)
    {
        ByteWrap byteWrapper = new ByteWrap(_viewStateData);

        // Older data lacks the trailing sections, so the version checks below skip them and leave
        // stageTransforms and timeCreated unchanged.
        int version = byteWrapper.GetSInt();

        CampaignName = new string(byteWrapper.GetCharArray());
        CampaignDescription = new string(byteWrapper.GetCharArray());
        int numberOfSessions = byteWrapper.GetSInt();

        // Clearing first makes a load replace the sessions instead of merging them; a duplicate
        // sessionName within the data would make Add throw.
        m_sessionList.Clear();
        Debug.Log("Cleared Old Session List");
        for (int i = 0; i < numberOfSessions; i++)
        {
            Session loadedSession = new Session();
            loadedSession.InitilizeFromByteArray(byteWrapper.GetByteArray());
            m_sessionList.Add(loadedSession.sessionName, loadedSession);
        }
        if (version >= 20181106)
        {
            int count = byteWrapper.GetSInt();
            stageTransforms.Clear();

            for (int i = 0; i < count; i++)
            {
                Session.StageTransform transform = new Session.StageTransform();
                transform.InitilizeFromByteArray(byteWrapper.GetByteArray());
                stageTransforms.Add(transform);
            }
        }
        if (version >= 20190119)
        {
            timeCreated = byteWrapper.GetSLong();
        }
    }
}
