namespace Raid.Application.Lifetime
{
    /// <summary>
    /// Время жизни приложения: отменяется при его завершении.
    /// </summary>
    public sealed class AppLifetime : LifetimeContext
    {
    }
}
