/*
 * Serializable holder for the last opened deck's ID, an empty string until set.
 */
using System;

[Serializable]
public class TTDeckListSaveData
{
    string itsLastOpenedDeckID = "";

    public void SetLastOpenedDeckID(string theLastOpenedDeckID)
    {
        this.itsLastOpenedDeckID = theLastOpenedDeckID;
    }
    
    public string GetLastOpenedDeckID()
    {
        return this.itsLastOpenedDeckID;
    }

    public TTDeckListSaveData()
    {
    }
}
