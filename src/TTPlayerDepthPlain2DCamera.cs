/*
 * Declares Layer and Viewport as Node subtypes that only pass their Guid to the base constructor.
 */
using System;
using UnityEngine;


public class Layer : Node
{
  public Layer(Guid theID) : base(theID)
  {
  }
}

public class Viewport : Node
{
  public Viewport(Guid theID) : base(theID)
  {
  }
}
