namespace MicPen.Core;

/// <summary>いまのレベルと、次のレベルまでの進み具合。</summary>
public sealed record LevelState(int Level, int Into, int Needed)
{
    /// <summary>もう上がらないレベルに着いたか。</summary>
    public bool IsMax => Level >= PracticeBook.MaxLevel;
}
