namespace MicPen.Core;

/// <summary>ログインで受け取ったもの。Token はそのまま保存せず、Secret で守ってから持つ。</summary>
public sealed record LoginResult(string Token, string Email, bool Active);
