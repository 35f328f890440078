/*
 * Declares validation that turns decoded save data into a document or a failure.
 */
using Raid.Core.Results;

namespace Raid.Application.Save
{
    public interface IRunSaveValidator
    {
        Result<RunSaveDocument, RunSaveValidationFailure> Validate(RunSaveData data);
    }
}
