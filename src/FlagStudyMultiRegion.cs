/*
 * Mediator command naming a study and its regions, answered with a Result.
 */
using FluentResults;
using Mediator;

namespace Melteria.Pacs;

public record FlagStudyMultiRegion(Guid StudyId,IReadOnlyList<string> Regions) : ICommand<Result>;
