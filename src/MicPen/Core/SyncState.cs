namespace MicPen.Core;

/// <summary>サーバーにある同期の中身と、その版（まだ何も置いていなければ Data は null）</summary>
public sealed record SyncState(int Version, SyncData? Data);
