using System.Diagnostics;

/// <summary>
/// Development-only performance marks. Calls are compiled only in the editor and in
/// development builds; release player builds strip every call site.
/// </summary>
public static class TTPerfCapture
{
  /// <summary>
  /// The attributes are combined with OR, so a call survives when either symbol is defined. Its
  /// arguments are not evaluated when the call is stripped.
  /// </summary>
  [Conditional("UNITY_EDITOR")]
  [Conditional("DEVELOPMENT_BUILD")]
  public static void Mark(string theEvent, string theDetail = null)
  {
  }
}
