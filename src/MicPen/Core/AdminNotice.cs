namespace MicPen.Core;

/// <summary>お知らせ機能からの通知。題、本文、優先度、タグ、クリック先を持つ。</summary>
public sealed record AdminNotice(
    string Title,
    string Message,
    int Priority = 3,
    IReadOnlyList<string>? Tags = null,
    string? ClickUrl = null);
