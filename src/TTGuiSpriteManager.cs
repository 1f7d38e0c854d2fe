/*
 * Holds sprites assigned in the inspector. Initialize registers the object as ISpriteManager with
 * Locator so other code can fetch the sprites through that interface. Each getter returns its
 * field as assigned, which is null if it was left empty.
 */
using UnityEngine;
using KGFramework;
using Random = UnityEngine.Random;

public class TTGuiSpriteManager : KGFObject, IInitializable, ISpriteManager
{
    public Sprite itsSpriteDeck;
    public Sprite itsSpriteWlan;
    public Sprite itsSpritePerson;
    public Sprite itsSpriteTrash;
    public Sprite itsSpritePro;
    public Sprite itsSpriteMessage;
    public Sprite itsSpriteCheckmark;
    public Sprite itsSpriteFullscreen;

    public void Initialize()
    {
        Locator.Register<ISpriteManager>(this);
    }

    public Sprite GetSpriteCheckmark()
    {
        return itsSpriteCheckmark;
    }
    
    public Sprite GetSpritePro()
    {
        return itsSpritePro;
    }

    public Sprite GetSpriteDeck()
    {
        return itsSpriteDeck;
    }

    public Sprite GetSpriteWlan()
    {
        return itsSpriteWlan;
    }

    public Sprite GetSpritePerson()
    {
        return itsSpritePerson;
    }

    public Sprite GetSpriteTrash()
    {
        return itsSpriteTrash;
    }

    public Sprite GetSpriteMessage()
    {
        return itsSpriteMessage;
    }

    public Sprite GetSpriteFullscreen()
    {
        return itsSpriteFullscreen;
    }
    
}
