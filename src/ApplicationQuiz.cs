namespace MidgardPlusLauncher.Core;

/// <summary>One choice on a quiz question, with the setting values it stands for.</summary>
public sealed class QuizAnswer
{
    public string Key = "";
    public string Label = "";
    public Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class QuizQuestion
{
    public string Key = "";
    public string Ask = "";
    public List<QuizAnswer> Answers = new();
}
