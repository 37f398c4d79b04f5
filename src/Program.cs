using System.Drawing.Printing;
using System.Web.Script.Serialization;


/// <summary>
/// Request fields are lowercase public fields, not properties, so the JavaScriptSerializer can bind
/// incoming JSON keys to them by name.
/// </summary>
public sealed class Request {
  public string action;
  public string printer;
  public string state;
  public string paperKey;
  public string parent;
  public string name;
  public string cancelFile;
  public string[] pages;
  public double expectedWidth;
  public double expectedHeight;
  public bool testAutoCancel;
  public bool appManagedColor;
  public PageMode[] pageModes;
  /// <summary>
  /// Each entry selects an element of pageModes, so its values must be valid indices into that
  /// array.
  /// </summary>
  public int[] pageModeIndices;
}

public sealed class PageMode {
  public string state;
  public double width;
  public double height;
}

public sealed class Paper {
  public string key;
  public string name;
  public int id;
  public double width;
  public double height;
}
