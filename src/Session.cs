/*
 * Stores a session's stages keyed by marker name and converts them to and from a custom byte
 * layout. ToByteArray writes a version integer, the name, the description and each
 * StageTransform's own byte block. InitilizeFromByteArray reads them back in the same order and
 * rebuilds the dictionary keyed by each stage's image target name. The lookup methods scan the
 * dictionary linearly with case-insensitive matches and return null when nothing fits.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using UnityEngine;

using ByteWrap = Evleren.Core.Utils.ByteWrap;

[System.Serializable]
public class Session
{
    /// <summary>
    /// Keys are marker names from CreateStage, or image target names after loading from bytes.
    /// </summary>
    private Dictionary<string, StageTransform> storedStageTransform = new Dictionary<string, StageTransform>();
    public string sessionName { get; set; }
    public string sessionDescription { get; set; }

    [System.Serializable]
    public class StageTransform
    {
        public bool isVisible;
        public string name = string.Empty, prefabUsed = string.Empty, assetBundleUsed = string.Empty, imageTargetName = string.Empty, datasetName = string.Empty;

        public List<Tag> tags = new List<Tag>();
        public List<ChosenStageData> approachData = new List<ChosenStageData>(), viewData = new List<ChosenStageData>(), revealData = new List<ChosenStageData>(), resolveData = new List<ChosenStageData>();

        public byte[] ToByteArray()
        {
            System.IO.Stream stream = new System.IO.MemoryStream();
            // The BinaryFormatter output is used only to size the buffer. Three times its length
            // is allocated, and the bytes actually written are copied out at the end.
            IFormatter formatter = new BinaryFormatter();
            formatter.Serialize(stream, this);
            byte[] allData = new byte[stream.Length * 3];
            ByteWrap byteWrap = new ByteWrap(allData);
            // Field order here must match InitilizeFromByteArray exactly: version, six strings,
            // then tags and the four state lists, each preceded by its count.
            byteWrap.SetSInt(CampaignManager.saveVersionDate);
            byteWrap.SetCharArray(this.imageTargetName.ToCharArray());
            byteWrap.SetCharArray(this.name.ToCharArray());
            byteWrap.SetCharArray(this.prefabUsed.ToCharArray());
            byteWrap.SetCharArray(this.assetBundleUsed.ToCharArray());
            byteWrap.SetCharArray(this.imageTargetName.ToCharArray());
            byteWrap.SetCharArray(this.datasetName.ToCharArray());
            byteWrap.SetSInt(this.tags.Count);
            foreach (Tag tag in this.tags)
            {
                byteWrap.JoinByteArray(tag.ToByteArray());
            }
            byteWrap.SetSInt(this.approachData.Count);
            foreach (ChosenStageData stateData in this.approachData)
            {
                byteWrap.JoinByteArray(stateData.ToByteArray());
            }
            byteWrap.SetSInt(this.viewData.Count);
            foreach (ChosenStageData stateData in this.viewData)
            {
                byteWrap.JoinByteArray(stateData.ToByteArray());
            }
            byteWrap.SetSInt(this.revealData.Count);
            foreach (ChosenStageData stateData in this.revealData)
            {
                byteWrap.JoinByteArray(stateData.ToByteArray());
            }
            byteWrap.SetSInt(this.resolveData.Count);
            foreach (ChosenStageData stateData in this.resolveData)
            {
                byteWrap.JoinByteArray(stateData.ToByteArray());
            }
            // Only the CurrentIndex bytes written so far are copied, so the returned array has no
            // unused tail.
            byte[] exactSized = new byte[byteWrap.CurrentIndex()];
            for (int i = 0; i < byteWrap.CurrentIndex(); i++)
            {
                exactSized[i] = allData[i];
            }
            return exactSized;
        }
        public void InitilizeFromByteArray(byte[] _viewStateData)
        {
            // Lists are cleared first so that reading into an existing object replaces its
            // contents rather than appending to them.
            this.tags.Clear();
            this.approachData.Clear();
            this.viewData.Clear();
            this.revealData.Clear();
            this.resolveData.Clear();
            ByteWrap byteWrap = new ByteWrap(_viewStateData);
            // The version integer is read only to move past it; its value is not compared.
            byteWrap.GetSInt();
            // The image target's name comes first and again after the prefab's bundle.
            byteWrap.GetCharArray();
            this.name = new string(byteWrap.GetCharArray());
            this.prefabUsed = new string(byteWrap.GetCharArray());
            this.assetBundleUsed = new string(byteWrap.GetCharArray());
            this.imageTargetName = new string(byteWrap.GetCharArray());
            this.datasetName = new string(byteWrap.GetCharArray());
            // Each count is followed by that many blocks, each read with GetByteArray and decoded
            // by its own type.
            int count = byteWrap.GetSInt();
            for (int i = 0; i < count; i++)
            {
                Tag tag = new Tag();
                tag.InitilizeFromByteArray(byteWrap.GetByteArray());
                this.tags.Add(tag);
            }
            count = byteWrap.GetSInt();
            for (int i = 0; i < count; i++)
            {
                ChosenStageData chosenStageData = new ChosenStageData();
                chosenStageData.InitilizeFromByteArray(byteWrap.GetByteArray());
                this.approachData.Add(chosenStageData);
            }
            count = byteWrap.GetSInt();
            for (int i = 0; i < count; i++)
            {
                ChosenStageData chosenStageData = new ChosenStageData();
                chosenStageData.InitilizeFromByteArray(byteWrap.GetByteArray());
                this.viewData.Add(chosenStageData);
            }
            count = byteWrap.GetSInt();
            for (int i = 0; i < count; i++)
            {
                ChosenStageData chosenStageData = new ChosenStageData();
                chosenStageData.InitilizeFromByteArray(byteWrap.GetByteArray());
                this.revealData.Add(chosenStageData);
            }
            count = byteWrap.GetSInt();
            for (int i = 0; i < count; i++)
            {
                ChosenStageData chosenStageData = new ChosenStageData();
                chosenStageData.InitilizeFromByteArray(byteWrap.GetByteArray());
                this.resolveData.Add(chosenStageData);
            }
        }
    }

    /// <summary>
    /// Copies the fields into a new StageTransform, but the lists are shared with _toCreate, not
    /// copied. Dictionary.Add throws an ArgumentException if _markerName is already stored.
    /// </summary>
    public void CreateStage(string _markerName, StageTransform _toCreate)
    {
        StageTransform stageTransform = new StageTransform();
        stageTransform.approachData = _toCreate.approachData;
        stageTransform.viewData = _toCreate.viewData;
        stageTransform.revealData = _toCreate.revealData;
        stageTransform.resolveData = _toCreate.resolveData;
        stageTransform.assetBundleUsed = _toCreate.assetBundleUsed;
        stageTransform.datasetName = _toCreate.datasetName;
        stageTransform.imageTargetName = _toCreate.imageTargetName;
        stageTransform.isVisible = _toCreate.isVisible;
        stageTransform.name = _toCreate.name;
        stageTransform.prefabUsed = _toCreate.prefabUsed;
        stageTransform.tags = _toCreate.tags;

        Debug.LogFormat("Storing name: {0}.", _markerName);

        storedStageTransform.Add(_markerName, stageTransform);
    }

    public StageTransform GetStageTransform(string _markerId)
    {
        StageTransform stageTransform = null;

        // TryGetValue leaves stageTransform null when the marker is unknown, so callers get null
        // rather than an exception.
        storedStageTransform.TryGetValue(_markerId, out stageTransform);

        return stageTransform;
    }

    public StageTransform GetStageTransformFromStageName(string _stageName)
    {
        // Returns the first case-insensitive name match the dictionary enumeration yields. For
        // example, "Cave" matches a stage named "cave".
        foreach (KeyValuePair<string, StageTransform> entry in storedStageTransform)
        {
            if (string.Equals(entry.Value.name, _stageName, System.StringComparison.OrdinalIgnoreCase))
            {
                return (entry.Value);
            }
        }
        Debug.LogErrorFormat("Unable to find stage transform with stage name: {0}", _stageName);

        return null;
    }

    /// <summary>
    /// Returns the live dictionary, so changes made by the caller alter this session.
    /// </summary>
    public Dictionary<string, StageTransform> GetStageTransforms()
    {
        return storedStageTransform;
    }

    public StageTransform GetFirstStageTransform()
    {
        // Returns the first entry enumerated, or null for an empty session.
        foreach (KeyValuePair<string, StageTransform> entry in storedStageTransform)
        {
            return entry.Value;
        }
        return null;
    }

    public List<string> GetStageNames()
    {
        List<string> ret = new List<string>();

        foreach (KeyValuePair<string, StageTransform> entry in storedStageTransform)
        {
            ret.Add(entry.Value.name);
        }
        return ret;
    }

    /// <summary>
    /// Bundle and dataset names share one list with duplicates removed. For example, two stages
    /// using bundle b with datasets d1 and d2 give [b, d1, d2].
    /// </summary>
    public List<string> GetStageAssetBundles()
    {
        List<string> ret = new List<string>();

        foreach (KeyValuePair<string, StageTransform> entry in storedStageTransform)
        {
            if (ret.Contains(entry.Value.assetBundleUsed) == false)
            {
                ret.Add(entry.Value.assetBundleUsed);
            }

            if (ret.Contains(entry.Value.datasetName) == false)
            {
                ret.Add(entry.Value.datasetName);
            }
        }

        return ret;
    }

    public string GetMarkerNameFromPrefab(string _prefabName)
    {
        foreach (KeyValuePair<string, StageTransform> entry in storedStageTransform)
        {
            if (string.Equals(entry.Value.prefabUsed, _prefabName, System.StringComparison.OrdinalIgnoreCase))
            {
                // Returns the stage's imageTargetName field, not the dictionary key; the two can
                // differ for stages added through CreateStage.
                return (entry.Value.imageTargetName);
            }
        }
        Debug.LogFormat("Couldn't find Marker match with prefab: {0}", _prefabName);
        return null;
    }

    public string GetPrefabNameFromStageName(string _stageName)
    {
        foreach (KeyValuePair<string, StageTransform> entry in storedStageTransform)
        {
            if (string.Equals(entry.Value.name, _stageName, System.StringComparison.OrdinalIgnoreCase))
            {
                return (entry.Value.prefabUsed);
            }
        }
        Debug.LogFormat("Couldn't find Prefab match with stage name: {0}", _stageName);
        return null;
    }

    public List<string> GetDataSetsRequired()
    {
        List<string> ret = new List<string>();
        
        foreach (KeyValuePair<string, StageTransform> entry in storedStageTransform)
        {
            // Each dataset name appears once, in the order it is first met.
            if(ret.Contains(entry.Value.datasetName) == false)
            {
                ret.Add(entry.Value.datasetName);
            }
        }

        return ret;
    }

    public byte[] ToByteArray()
    {
        System.IO.Stream stream = new System.IO.MemoryStream();
        IFormatter formatter = new BinaryFormatter();
        formatter.Serialize(stream, this);
        // The buffer is sized as in StageTransform.ToByteArray. sessionName and sessionDescription
        // must be non-null, since ToCharArray is called on them.
        byte[] allData = new byte[stream.Length * 3];
        ByteWrap byteWrap = new ByteWrap(allData);
        byteWrap.SetSInt(CampaignManager.saveVersionDate);
        byteWrap.SetCharArray(this.sessionName.ToCharArray());
        byteWrap.SetCharArray(this.sessionDescription.ToCharArray());
        // The stage count comes before the stage blocks so the reader knows how many GetByteArray
        // calls to make.
        byteWrap.SetSInt(GetStageTransforms().Count);
        foreach (string markerName in GetStageTransforms().Keys)
        {
                StageTransform allStates = GetStageTransforms()[markerName];
                byteWrap.JoinByteArray(allStates.ToByteArray());            
        }
        byte[] exactSized = new byte[byteWrap.CurrentIndex()];
        for (int i = 0; i < byteWrap.CurrentIndex(); i++)
        {
              exactSized[i] = allData[i];
         }

        return exactSized;
    }

    public void InitilizeFromByteArray(byte[] _viewStateData)
    {
        ByteWrap byteWrap = new ByteWrap(_viewStateData);

        try
        {
            // Any exception while reading the version, such as from too short an array, logs and
            // returns before the name, description or stages change.
            byteWrap.GetSInt();
        }
        catch(System.Exception e)
        {
            Debug.LogError("Version Failure Exception, Clearing Data: " + e);
            return;
        }

        this.sessionName = new string(byteWrap.GetCharArray());
        this.sessionDescription = new string(byteWrap.GetCharArray());

        // Existing stages are dropped only after the version and both strings have been read.
        storedStageTransform.Clear();
        int count = byteWrap.GetSInt();
        for (int i = 0; i < count; i++)
        {  
             StageTransform stageTransform = new StageTransform();             
             stageTransform.InitilizeFromByteArray(byteWrap.GetByteArray());            

            // Stages are keyed by imageTargetName. When two stages share one, the first is kept
            // and the later one is only logged.
            if (storedStageTransform.ContainsKey(stageTransform.imageTargetName) == false)
             {
                 storedStageTransform.Add(stageTransform.imageTargetName, stageTransform);
            }
            else
            {
                StageTransform secondaryStageTransform = new StageTransform();
                storedStageTransform.TryGetValue(stageTransform.imageTargetName, out secondaryStageTransform);

                Debug.LogWarningFormat("Attempted to save a stage transform with an already used marker.\nAttempted Marker: {0}. Attempted StageTransform Name: {1}. Marker already in dictionary: {2}. Stage Transform already in dictionary: {3}.",
                    stageTransform.imageTargetName, stageTransform.name, secondaryStageTransform.imageTargetName, secondaryStageTransform.name);
            }
         }
    }
}
