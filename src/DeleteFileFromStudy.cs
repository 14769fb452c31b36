using FluentResults;
using Mediator;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs;

/// <summary>
/// Matches the file by FilePath against the command's FileId, not by an id.
/// </summary>
public class DeleteFileFromStudy : ICommandHandler<DeleteFileFromStudyCommand, Result>
{
    private readonly IRepository<Study, Guid> Repository;
    
    public DeleteFileFromStudy(IRepository<Study, Guid> repository)
    {
        Repository = repository;
    }
    
    public async ValueTask<Result> Handle(DeleteFileFromStudyCommand command, CancellationToken cancellationToken)
    {
        // Get the study with all its aggregate data
        var study = await Repository.FirstOrDefaultAsync(x => x.Id == command.StudyId, cancellationToken).ConfigureAwait(false);
        
        // Both failures return fixed English text, not localized messages.
        if (study == null)
        {
            return Result.Fail("study not found");
        }
        
        // Find the file in the study's aggregate files
        var fileToRemove = study.GetStudyFiles().FirstOrDefault(x => x.FilePath == command.FileId);
        
        if (fileToRemove == null)
        {
            return Result.Fail("File not found");
        }
        
        // Remove the file from the study
        study.RemoveStudyFile(fileToRemove);
        
        return Result.Ok();
    }
}
