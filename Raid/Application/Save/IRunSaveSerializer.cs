using Raid.Core.Results;

namespace Raid.Application.Save
{
    /// <summary>
    /// Serializes a complete run-save document to a store-agnostic payload and back.
    /// </summary>
    public interface IRunSaveSerializer
    {
        /// <summary>
        /// Failures are reported as results rather than exceptions.
        /// </summary>
        Result<string, RunSaveSerializationFailure> Serialize(RunSaveDocument document);

        /// <summary>
        /// Produces raw data that IRunSaveValidator still has to check.
        /// </summary>
        Result<RunSaveData, RunSaveSerializationFailure> Deserialize(string payload);
    }
}
