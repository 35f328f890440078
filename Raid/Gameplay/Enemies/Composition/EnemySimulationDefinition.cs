namespace Raid.Gameplay.Enemies.Composition;

/// <summary>
/// Общая часть боевой симуляции конкретного вида врага; каждый вид добавляет свои AI и оружие.
/// </summary>
public abstract class EnemySimulationDefinition
{
    protected EnemySimulationDefinition(EnemySimulationKind simulationKind)
    {
        SimulationKind = simulationKind;
    }

    /// <summary>
    /// Вид врага, по которому выбирается builder симуляции и runtime controller.
    /// </summary>
    public EnemySimulationKind SimulationKind { get; }
}
