namespace Raid.Application.Lifetime
{
    /// <summary>
    /// Время жизни одного run: отменяется, когда его scope завершается.
    /// </summary>
    public sealed class RunLifetime : LifetimeContext
    {
    }
}
