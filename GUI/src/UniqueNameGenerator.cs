using System.Collections.Generic;

namespace GUI
{
  public delegate System.Collections.Generic.List<object> GetMenuItemsDelegeta(bool includeSeperator);

  public delegate void SearchEventHandler(object sender, SearchEventArgs e);

  #region helpers
  /// <summary>
  /// Backed by uint because b and c exceed int.MaxValue.
  /// </summary>
  internal enum MD5InitializerConstant : uint
  {
    a = 1732584193,
    b = 4023233417,
    c = 2562383102,
    d = 271733878
  }
  #endregion
}
