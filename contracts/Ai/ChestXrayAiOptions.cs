namespace Melteria.Pacs.Ai;

/// <summary>Bound from the ChestXrayAi section.</summary>
public class ChestXrayAiOptions
{
    /// <summary>After this many minutes an unanswered claim may be taken again.</summary>
    public int StaleClaimMinutes { get; set; } = 30;

    public ChestXrayAiEligibility Eligibility { get; set; } = new();
}

/// <summary>Which studies the chest X-ray AI worker may take.</summary>
public class ChestXrayAiEligibility
{
    public List<string> Modalities { get; set; } = new();
    public List<string> BodyParts { get; set; } = new();
    public bool AllowBlankBodyPart { get; set; }
}
