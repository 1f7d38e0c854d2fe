// Stand-in for Object.Instantiate: copies a GameObject tree with its components and remaps
// references that point into the copied tree, as Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static partial class Engine
    {
        static readonly Dictionary<Type, FieldInfo[]> sFields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object theOriginal, Transform theParent, bool theWorldPositionStays)
        {
            if (!theOriginal) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject aSource = theOriginal as GameObject ?? (theOriginal as Component)?.gameObject;
            if (aSource == null)
            {
                Object aClone = theOriginal.CloneForInstantiate();
                aClone.name = theOriginal.name + "(Clone)";
                return aClone;
            }

            Dictionary<Object, Object> aMap = new Dictionary<Object, Object>();
            GameObject aCopy = CopyTree(aSource, aMap);
            foreach (KeyValuePair<Object, Object> aPair in aMap)
            {
                if (aPair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)aPair.Value, aMap);
            }
            aCopy.name = aSource.name + "(Clone)";
            bool aActive = aCopy.itsActiveSelf;
            aCopy.itsActiveSelf = false;
            if (theParent != null) aCopy.itsTransform.SetParent(theParent, theWorldPositionStays);
            aCopy.itsActiveSelf = aActive;
            if (aCopy.activeInHierarchy) Propagate(aCopy, true);
            return aMap[theOriginal];
        }

        // Builds the copy without running any message: Awake/OnEnable come once the whole tree exists.
        static GameObject CopyTree(GameObject theSource, Dictionary<Object, Object> theMap)
        {
            GameObject aCopy = new GameObject(theSource.name, theSource.itsTransform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            aCopy.itsActiveSelf = theSource.itsActiveSelf;
            aCopy.layer = theSource.layer;
            aCopy.itsTransform.CopyLocal(theSource.itsTransform);
            theMap[theSource] = aCopy;
            theMap[theSource.itsTransform] = aCopy.itsTransform;
            foreach (Component c in theSource.itsComponents)
            {
                if (c is Transform || c.itsDestroyed) continue;
                Component aClone = (Component)Activator.CreateInstance(c.GetType(), true);
                aCopy.Attach(aClone);
                if (c is Behaviour b) ((Behaviour)aClone).CopyEnabled(b);
                theMap[c] = aClone;
            }
            foreach (Transform t in theSource.itsTransform.itsChildren)
            {
                GameObject aChild = CopyTree(t.itsGameObject, theMap);
                aChild.itsTransform.itsParent = aCopy.itsTransform;
                aCopy.itsTransform.itsChildren.Add(aChild.itsTransform);
                sRootOrder.Remove(aChild);
            }
            return aCopy;
        }

        static FieldInfo[] SerializedFields(Type theType)
        {
            if (sFields.TryGetValue(theType, out FieldInfo[] aFields)) return aFields;
            List<FieldInfo> aList = new List<FieldInfo>();
            Assembly anEngine = typeof(Object).Assembly;
            for (Type t = theType; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsInitOnly) continue;
                    // Stand-ins keep their state in private fields; script fields follow Unity's serialization rules.
                    bool aSerialized = t.Assembly == anEngine
                        || (f.IsPublic && !f.IsNotSerialized) || f.IsDefined(typeof(SerializeField), false);
                    if (aSerialized) aList.Add(f);
                }
            }
            aFields = aList.ToArray();
            sFields[theType] = aFields;
            return aFields;
        }

        static void CopyFields(object theSource, object theTarget, Dictionary<Object, Object> theMap)
        {
            foreach (FieldInfo f in SerializedFields(theSource.GetType()))
            {
                object aValue = f.GetValue(theSource);
                if (CopyValue(aValue, theMap, out object aCopy)) f.SetValue(theTarget, aCopy);
            }
        }

        // False when the value is not something Unity serializes: the target keeps its initial value.
        static bool CopyValue(object theValue, Dictionary<Object, Object> theMap, out object theCopy)
        {
            theCopy = theValue;
            if (theValue == null) return true;
            Type aType = theValue.GetType();
            if (theValue is Object o)
            {
                if (theMap.TryGetValue(o, out Object aMapped)) theCopy = aMapped;
                return true;
            }
            // Every value type is copied whole, so a custom struct without [Serializable] keeps
            // its value in the copy; Unity does not serialize such a struct, so its clone would
            // get the default.
            if (aType.IsPrimitive || aType.IsEnum || theValue is string || aType.IsValueType) return true;
            if (theValue is Events.UnityEventBase) { theCopy = Activator.CreateInstance(aType, true); return true; }
            if (theValue is Array anArray)
            {
                Array aNew = Array.CreateInstance(aType.GetElementType(), anArray.Length);
                for (int i = 0; i < anArray.Length; i++)
                {
                    CopyValue(anArray.GetValue(i), theMap, out object anItem);
                    aNew.SetValue(anItem, i);
                }
                theCopy = aNew;
                return true;
            }
            if (aType.IsGenericType && aType.GetGenericTypeDefinition() == typeof(List<>))
            {
                // Nested lists and jagged arrays are copied element by element too, though Unity's
                // serializer skips them.
                IList aNew = (IList)Activator.CreateInstance(aType);
                foreach (object anItem in (IList)theValue)
                {
                    CopyValue(anItem, theMap, out object aCopy);
                    aNew.Add(aCopy);
                }
                theCopy = aNew;
                return true;
            }
            if (aType.IsDefined(typeof(SerializableAttribute), false) && aType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                theCopy = Activator.CreateInstance(aType, true);
                CopyFields(theValue, theCopy, theMap);
                return true;
            }
            return aType.Assembly == typeof(Object).Assembly;
        }
    }
}
