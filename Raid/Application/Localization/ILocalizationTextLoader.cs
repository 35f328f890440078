using System.Threading.Tasks;

namespace Raid.Application.Localization
{
    /// <summary>
    /// Asynchronously loads a localized text entry with a fallback.
    /// </summary>
    public interface ILocalizationTextLoader
    {
        /// <summary>
        /// The fallback stands in for a missing entry.
        /// </summary>
        Task<string> LoadAsync(string table, string key, string fallback);
    }
}
