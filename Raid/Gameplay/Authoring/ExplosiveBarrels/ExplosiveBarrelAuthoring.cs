/*
 * Supplies an explosive barrel definition by compiling its assigned settings asset through
 * ExplosiveBarrelDefinitionCompiler, and throws InvalidOperationException when no settings are
 * assigned.
 */
using Raid.Content.Compilation.Gameplay;
using Raid.Content.Gameplay.ExplosiveBarrels;
using Raid.Gameplay.ExplosiveBarrels;
using Raid.Gameplay.Unity.ExplosiveBarrels;
using System;
using UnityEngine;

namespace Raid.Gameplay.Authoring.ExplosiveBarrels
{
    [DisallowMultipleComponent]
    public sealed class ExplosiveBarrelAuthoring
        : MonoBehaviour,
          IExplosiveBarrelDefinitionProvider
    {
        [SerializeField]
        ExplosiveBarrelSettingsSO _settings;

        public ExplosiveBarrelDefinition CreateDefinition()
        {
            if (_settings == null)
            {
                throw new InvalidOperationException(
                    "ExplosiveBarrelAuthoring не содержит barrel settings."
                );
            }

            // Nothing is cached here, so each call runs the compiler again.
            return ExplosiveBarrelDefinitionCompiler.Compile(_settings);
        }
    }
}
