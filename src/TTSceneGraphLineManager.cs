/*
 * An empty KGFObject subclass that declares no fields or methods.
 */
using UnityEngine;


public class TTSceneGraphLineManager : KGFObject
{
}
