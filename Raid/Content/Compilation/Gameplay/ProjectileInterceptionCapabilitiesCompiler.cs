/*
 * Translates an authored interception flag set into runtime ProjectileInterceptionCapabilities bit
 * by bit. Only Destructible and Reflectable are accepted, and the all-bits value is treated as
 * both.
 */
using Raid.Content.Gameplay.Definitions;
using Raid.Gameplay.Projectiles;

namespace Raid.Content.Compilation.Gameplay
{
    /// <summary>
    /// Преобразует authored-флаги перехвата в canonical runtime-порядок.
    ///
    /// Authoring-представление не становится частью runtime-типа: редактор может
    /// использовать удобные галочки, а gameplay-код получает фиксированную доменную модель.
    /// </summary>
    internal static class ProjectileInterceptionCapabilitiesCompiler
    {
        /// <summary>
        /// -1 is the all-bits value a Unity flags field stores for "Everything". It is checked
        /// before the unknown-bit test, which it would otherwise fail.
        /// </summary>
        private const int UnityEverythingValue = -1;

        /// <summary>
        /// Mask of the authoring bits this compiler knows how to map; every other bit is rejected.
        /// </summary>
        private const ProjectileInterceptionCapabilitiesAuthoring SupportedCapabilities =
            ProjectileInterceptionCapabilitiesAuthoring.Destructible |
            ProjectileInterceptionCapabilitiesAuthoring.Reflectable;

        public static ProjectileInterceptionCapabilities Compile(
            ProjectileInterceptionCapabilitiesAuthoring source)
        {
            if ((int)source == UnityEverythingValue)
            {
                source = SupportedCapabilities;
            }

            // Any bit outside Destructible and Reflectable fails instead of being dropped.
            if (((int)source & ~(int)SupportedCapabilities) != 0)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(source),
                    source,
                    "Authoring содержит неизвестные projectile interception capabilities.");
            }

            // Starts empty, so an authored value of zero compiles to None. Each supported flag
            // then sets its runtime counterpart, so Destructible | Reflectable yields both
            // regardless of the two enums' numeric values.
            var result = ProjectileInterceptionCapabilities.None;

            if ((source & ProjectileInterceptionCapabilitiesAuthoring.Destructible) != 0)
            {
                result |= ProjectileInterceptionCapabilities.Destructible;
            }

            if ((source & ProjectileInterceptionCapabilitiesAuthoring.Reflectable) != 0)
            {
                result |= ProjectileInterceptionCapabilities.Reflectable;
            }

            return result;
        }
    }
}
