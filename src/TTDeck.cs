using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

[Serializable]
public class TTDeck
{
    private List<TTDeckItem> itsDeckItems = new List<TTDeckItem>();
    [NonSerialized] private List<TTDeckItem> itsDeckItemsNew = new List<TTDeckItem>();

    public int itsSerializerVersion;
    public string itsID;
    public string itsName;
    bool itsIsSelected;
    int itsOrder;
    [OptionalField] public bool IsMyDeck;
    
    [NonSerialized] public System.Action<TTDeck> ActionDestroy;
    [NonSerialized] public System.Action<TTDeck> ActionSelect;
    [NonSerialized] public System.Action<TTDeck> ActionDeselect;

    public void SetOrder(int theOrder)
    {
        this.itsOrder = theOrder;
    }

    public int GetOrder()
    {
        return this.itsOrder;
    }


    public void SetSelected()
    {
#if UNITY_EDITOR
        Debug.Log("---DECK SELECTED: " + this.GetName());
#endif        
        
        this.itsIsSelected = true;

        if (ActionSelect != null)
        {
            ActionSelect(this);
        }
    }
    
    public void SetDeselected()
    {
#if UNITY_EDITOR
        Debug.Log("---DECK DESELECTED: " + this.GetName());
#endif          
        
        this.itsIsSelected = false;

        if (ActionDeselect != null)
        {
            ActionDeselect(this);
        }
    }
    
    public bool GetSelected()
    {
        return this.itsIsSelected;
    }

    public void Destroy()
    {
        if (this.ActionDestroy != null)
        {
            this.ActionDestroy(this);
        }
    }

    public List<TTDeckItem> GetDeckItemsForConverter()
    {
        return this.itsDeckItems;
    }

    public List<TTDeckItem> GetDeckItems()
    {
        if (this.itsDeckItemsNew == null)
        {
            this.itsDeckItemsNew = new List<TTDeckItem>();
        }

        return this.itsDeckItemsNew;
    }
    
    

    public string GetName()
    {
        return this.itsName;
    }

    public void SetName(string theName)
    {
        this.itsName = theName;
    }
}
