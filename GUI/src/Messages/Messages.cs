namespace GUI.Messages
{
  /// <summary>
  /// Values count from zero in declaration order, so reordering members changes their numbers.
  /// </summary>
  public enum Messages
  {
    TrialEnded,
    Format,
    Quality,
    Tags,
    Private,
    Subtitles,
    Playlist,
    LicenseExpired,
    CtrlCExtream,
    ByName,
    MP3Cutter,
    ConvertLocal,
    SpeedLimit,
  }
}
