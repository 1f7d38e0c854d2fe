using System;
using System.Collections.Generic;
using UnityEngine;


public class TTPhantomLine
{
  public Guid itsLineID;
  public bool itsHasStartEnding;
  public TTData.eBrush itsBrush;
  public float itsStartDepth;
  /// <summary>
  /// every point-add issued for this line in the current phantom window — the
  /// generative aggregate line presented while the real drawing catches up
  /// </summary>
  public List<TTDrawCommandLineAddPoint> itsPointCommands;

  public TTPhantomLine(Guid theLineID, bool theHasStartEnding, TTData.eBrush theBrush,
                       float theStartDepth, int theCapacity)
  {
    itsLineID = theLineID;
    itsHasStartEnding = theHasStartEnding;
    itsBrush = theBrush;
    itsStartDepth = theStartDepth;
    itsPointCommands = new List<TTDrawCommandLineAddPoint>(theCapacity);
  }
}
