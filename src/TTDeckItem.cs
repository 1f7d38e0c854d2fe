using System;
using UnityEngine;

[Serializable]
public class TTDeckItem
{
    public static readonly int itsSerializerVersion = 1;
    public int itsVersion;
    public string itsID;
    int itsOrder;
    bool itsIsMain;
    public Guid itsRootCommandID;

    [NonSerialized] TTDeck itsDeck;
    [NonSerialized] Texture2D itsTexture;
    [NonSerialized] string itsScreenshotPath;
    
    [NonSerialized] public System.Action<TTDeckItem, TTDeck> ActionDestroy;
    [NonSerialized] public System.Action<TTDeckItem, Vector2, TTDataStore.eLoadType> ActionSelect;
    [NonSerialized] public System.Action<TTDeckItem> ActionSetMain;
    [NonSerialized] public System.Action<TTDeckItem> ActionSetNotMain;

    public void SetDeck(TTDeck theDeck)
    {
        this.itsDeck = theDeck;
    }

    public TTDeck GetDeck()
    {
        return this.itsDeck;
    }

    public void SetOrder(int theOrder)
    {
        this.itsOrder = theOrder;
    }

    public int GetOrder()
    {
        return this.itsOrder;
    }


    public void Destroy()
    {
        if (this.ActionDestroy != null)
        {
            this.ActionDestroy(this, this.GetDeck());
        }
    }

    public void SetTexture(Texture2D theTexture)
    {
        this.itsTexture = theTexture;
        this.itsScreenshotPath = null;
    }
    
    // NOTE: The texture is loaded from this path on demand if it is valid
    public void SetScreenshotPath(string thePath)
    {
        this.itsScreenshotPath = thePath;
    }
    
    public Texture2D GetTexture()
    {
        // NOTE: Load on demand to avoid locking the files if we scroll up and down or something
        if (this.itsTexture == null && this.itsScreenshotPath != null)
        {
            try
            {
                byte[] aBytes = System.IO.File.ReadAllBytes(itsScreenshotPath);
                this.itsTexture = new Texture2D(0, 0);
                this.itsTexture.LoadImage(aBytes);
                this.itsTexture.wrapMode = TextureWrapMode.Clamp;
            }
            catch (Exception)
            {
                this.itsScreenshotPath = null;
            }
        }
        
        return this.itsTexture;
    }

    public void Select(Vector2 theWorldPosition, TTDataStore.eLoadType theLoadType)
    {
#if UNITY_EDITOR
        Debug.Log("---DECK ITEM SELECTED: " + itsID);
#endif        
        
        if (this.ActionSelect != null)
        {
            this.ActionSelect(this, theWorldPosition, theLoadType);
        }
    }

    public void SetMain(bool theIsMain)
    {
        this.itsIsMain = theIsMain;
        
        // set status for ui representation
        if(theIsMain == true)
        {
            if (this.ActionSetMain != null)
            {
                this.ActionSetMain(this);
            }
        }
        else
        {
            if (this.ActionSetNotMain != null)
            {
                this.ActionSetNotMain(this);
            }
        }
    }

    public bool GetIsMain()
    {
        return this.itsIsMain;
    }
    
    public void SetVersion(int theVersion)
    {
        this.itsVersion = theVersion;
    }

    public int GetVersion()
    {
        return this.itsVersion;
    }
}
