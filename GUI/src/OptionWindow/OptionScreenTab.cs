namespace GUI.OptionWindow
{
  /// <summary>
  /// Option tabs implement this: SaveNeeded reports unsaved edits, SaveChanges persists them.
  /// </summary>
  public interface OptionScreenTab
  {
    bool SaveNeeded();

    void SaveChanges();
  }
}
