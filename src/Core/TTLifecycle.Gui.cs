using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>The GUI start of TTGuiControls: skin, start-up visibility and their own start hooks.</summary>
public static partial class TTLifecycle
{
    // Scene-placed controls that were not awake when the scene started; each starts once it wakes.
    static HashSet<TTGuiControl> itsWaitingControls = new HashSet<TTGuiControl>();

    /// <summary>
    /// Starts a control and the controls inside it (a clone with its buttons) once, each step
    /// across all of them before the next: OnBeforeGuiStart, the skin, start-up visibility,
    /// OnGuiStarted. So a control's OnGuiStarted finds its inner controls skinned.
    /// </summary>
    public static void StartGuiControl(TTGuiControl theControl)
    {
        if (theControl != null)
            StartGuiControls(new List<TTGuiControl>(theControl.GetComponentsInChildren<TTGuiControl>(true)), true);
    }

    static void StartGuiControls(List<TTGuiControl> theControls, bool theApplyActiveOnStart)
    {
        theControls.RemoveAll(c => !c.MarkGuiStarted());
        foreach (TTGuiControl aControl in theControls)
            aControl.OnBeforeGuiStart();
        TTGuiSkinManager aSkins = KGFAccessor.GetObject<TTGuiSkinManager>();
        if (aSkins != null)
        {
            foreach (TTGuiControl aControl in theControls)
                aControl.ApplyGuiSkin(aSkins);
        }
        // Only hides: a control that is to show on start is already where the scene put it.
        foreach (TTGuiControl aControl in theControls)
        {
            if (theApplyActiveOnStart && !aControl.itsIsActiveOnStart)
                aControl.gameObject.SetActive(false);
        }
        foreach (TTGuiControl aControl in theControls)
            aControl.OnGuiStarted();
    }

    // At the scene start every control of the scene; later only those that were asleep then, and
    // without the start-up hiding, since something has just opened them. Clones are started by
    // the code that makes them.
    static partial void StartGuiControls(bool theSceneStart)
    {
        if (theSceneStart)
            itsWaitingControls = new HashSet<TTGuiControl>(Resources.FindObjectsOfTypeAll<TTGuiControl>());
        foreach (TTGuiControl aControl in KGFAccessor.GetObjects<TTGuiControl>())
        {
            if (itsWaitingControls.Remove(aControl))
                StartGuiControls(new List<TTGuiControl> { aControl }, theSceneStart);
        }
    }

    /// <summary>
    /// A control made in code holds what the editor's serializer leaves in a scene or prefab: each
    /// serialized array (public or [SerializeField], its own and inherited) that is null becomes empty.
    /// </summary>
    public static T EmptyArrays<T>(T theComponent) where T : Component
    {
        for (Type t = theComponent.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
        {
            foreach (FieldInfo aField in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (aField.FieldType.IsArray && (aField.IsPublic || aField.GetCustomAttribute<SerializeField>() != null) && aField.GetValue(theComponent) == null)
                    aField.SetValue(theComponent, Array.CreateInstance(aField.FieldType.GetElementType(), 0));
            }
        }
        return theComponent;
    }
}
