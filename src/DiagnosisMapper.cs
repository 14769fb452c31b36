/*
 * Copies a Diagnosis's id, title and details into a new DiagnosisDto.
 */
namespace Melteria.Pacs;

public static class DiagnosisMapper
{
    public static DiagnosisDto ToDiagnosisDto(this Diagnosis input) => new() { Id = input.Id, Title = input.Title, Details = input.Details };
}
