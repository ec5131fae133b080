namespace nCrunch.Client.UI
{
  /// <summary>
  /// Values run 0 to 8, then BuildFailed is pinned to 11, leaving 9 and 10 unused; keep stored
  /// numbers stable.
  /// </summary>
  public enum ModelTestStatus
  {
      NotRun,
      Ignored,
      RunningForFirstTime,
      Pass,
      PassAndOutOfDate,
      PassAndRunning,
      Fail,
      FailAndOutOfDate,
      FailAndRunning,
      BuildFailed = 11,
      /// <summary>
      /// The image after the error rows' (12).
      /// </summary>
      Warning = 13
  }
}
