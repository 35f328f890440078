using System;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Motion
{
    /// <summary>
    /// Намерение одной фиксированной итерации движения существа.
    /// Команда описывает только движение.
    /// </summary>
    public readonly partial struct MotionIntent : IEquatable<MotionIntent>
    {
        /// <summary>
        /// Создаёт горизонтальное и вертикальное намерение движения без подачи существом.
        /// </summary>
        /// <param name="entityId">Существо, чьё движение описывает команда.</param>
        /// <param name="targetHorizontalSpeed">Целевая горизонтальная скорость в юнитах за секунду.</param>
        /// <param name="horizontalAcceleration">
        /// Горизонтальное ускорение в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="jumpRequested">Запрошен ли прыжок текущей фиксированной итерацией.</param>
        /// <param name="jumpSpeed">Положительная вертикальная скорость прыжка в юнитах за секунду.</param>
        /// <param name="facing">Направление тела существа, сохраняемое независимо от нулевой подачи.</param>
        public MotionIntent(
            EntityId entityId,
            float targetHorizontalSpeed,
            float horizontalAcceleration,
            bool jumpRequested,
            float jumpSpeed,
            HorizontalFacing facing)
            : this(
                entityId,
                targetHorizontalSpeed,
                horizontalAcceleration,
                jumpRequested,
                jumpSpeed,
                false,
                1f,
                0f,
                float.MaxValue,
                false,
                false,
                default,
                false,
                default,
                false,
                facing)
        {
        }

        /// <summary>
        /// Создаёт вертикальное намерение движения без подачи существом.
        /// </summary>
        /// <param name="entityId">Существо, чьё движение описывает команда.</param>
        /// <param name="targetHorizontalSpeed">Целевая горизонтальная скорость в юнитах за секунду.</param>
        /// <param name="horizontalAcceleration">
        /// Горизонтальное ускорение в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="jumpRequested">Запрошен ли прыжок текущей фиксированной итерацией.</param>
        /// <param name="jumpSpeed">Положительная вертикальная скорость прыжка в юнитах за секунду.</param>
        /// <param name="jumpCutRequested">
        /// Запрошено ли обрезание взлёта в текущей фиксированной итерации.
        /// </param>
        /// <param name="jumpCutMultiplier">
        /// Множитель обрезания положительной скорости взлёта от 0 до 1.
        /// </param>
        /// <param name="additionalFallAcceleration">
        /// Дополнительное вертикальное ускорение падения в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="maximumFallSpeed">
        /// Положительный предел вертикальной скорости падения для этой итерации.
        /// </param>
        /// <param name="facing">Направление тела существа, сохраняемое независимо от нулевой подачи.</param>
        public MotionIntent(
            EntityId entityId,
            float targetHorizontalSpeed,
            float horizontalAcceleration,
            bool jumpRequested,
            float jumpSpeed,
            bool jumpCutRequested,
            float jumpCutMultiplier,
            float additionalFallAcceleration,
            float maximumFallSpeed,
            HorizontalFacing facing)
            : this(
                entityId,
                targetHorizontalSpeed,
                horizontalAcceleration,
                jumpRequested,
                jumpSpeed,
                jumpCutRequested,
                jumpCutMultiplier,
                additionalFallAcceleration,
                maximumFallSpeed,
                false,
                false,
                default,
                false,
                default,
                false,
                facing)
        {
        }

        /// <summary>
        /// Создаёт намерение с флагом активности рывка без подачи существом.
        /// </summary>
        /// <param name="entityId">Существо, чьё движение описывает команда.</param>
        /// <param name="targetHorizontalSpeed">Целевая горизонтальная скорость в юнитах за секунду.</param>
        /// <param name="horizontalAcceleration">
        /// Горизонтальное ускорение в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="jumpRequested">Запрошен ли прыжок текущей фиксированной итерацией.</param>
        /// <param name="jumpSpeed">Положительная вертикальная скорость прыжка в юнитах за секунду.</param>
        /// <param name="jumpCutRequested">
        /// Запрошено ли обрезание взлёта в текущей фиксированной итерации.
        /// </param>
        /// <param name="jumpCutMultiplier">
        /// Множитель обрезания положительной скорости взлёта от 0 до 1.
        /// </param>
        /// <param name="additionalFallAcceleration">
        /// Дополнительное вертикальное ускорение падения в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="maximumFallSpeed">
        /// Положительный предел вертикальной скорости падения для этой итерации.
        /// </param>
        /// <param name="isDashActive">
        /// Выполняется ли фиксированная итерация внутри активного рывка.
        /// </param>
        /// <param name="facing">Направление тела существа, сохраняемое независимо от нулевой подачи.</param>
        public MotionIntent(
            EntityId entityId,
            float targetHorizontalSpeed,
            float horizontalAcceleration,
            bool jumpRequested,
            float jumpSpeed,
            bool jumpCutRequested,
            float jumpCutMultiplier,
            float additionalFallAcceleration,
            float maximumFallSpeed,
            bool isDashActive,
            HorizontalFacing facing)
            : this(
                entityId,
                targetHorizontalSpeed,
                horizontalAcceleration,
                jumpRequested,
                jumpSpeed,
                jumpCutRequested,
                jumpCutMultiplier,
                additionalFallAcceleration,
                maximumFallSpeed,
                isDashActive,
                false,
                default,
                false,
                default,
                false,
                facing)
        {
        }

        /// <summary>
        /// Создаёт намерение без внешней velocity impulse.
        /// </summary>
        /// <param name="entityId">Существо, чьё движение описывает команда.</param>
        /// <param name="targetHorizontalSpeed">Целевая горизонтальная скорость в юнитах за секунду.</param>
        /// <param name="horizontalAcceleration">
        /// Горизонтальное ускорение в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="jumpRequested">Запрошен ли прыжок текущей фиксированной итерацией.</param>
        /// <param name="jumpSpeed">Положительная вертикальная скорость прыжка в юнитах за секунду.</param>
        /// <param name="jumpCutRequested">
        /// Запрошено ли обрезание взлёта в текущей фиксированной итерации.
        /// </param>
        /// <param name="jumpCutMultiplier">
        /// Множитель обрезания положительной скорости взлёта от 0 до 1.
        /// </param>
        /// <param name="additionalFallAcceleration">
        /// Дополнительное вертикальное ускорение падения в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="maximumFallSpeed">
        /// Положительный предел вертикальной скорости падения для этой итерации.
        /// </param>
        /// <param name="isDashActive">
        /// Выполняется ли фиксированная итерация внутри активного рывка.
        /// </param>
        /// <param name="oneWayPlatformDropRequested">
        /// Запрошен ли спуск сквозь одностороннюю платформу в текущей фиксированной итерации.
        /// </param>
        /// <param name="facing">Направление тела существа, сохраняемое независимо от нулевой подачи.</param>
        public MotionIntent(
            EntityId entityId,
            float targetHorizontalSpeed,
            float horizontalAcceleration,
            bool jumpRequested,
            float jumpSpeed,
            bool jumpCutRequested,
            float jumpCutMultiplier,
            float additionalFallAcceleration,
            float maximumFallSpeed,
            bool isDashActive,
            bool oneWayPlatformDropRequested,
            HorizontalFacing facing)
            : this(
                entityId,
                targetHorizontalSpeed,
                horizontalAcceleration,
                jumpRequested,
                jumpSpeed,
                jumpCutRequested,
                jumpCutMultiplier,
                additionalFallAcceleration,
                maximumFallSpeed,
                isDashActive,
                oneWayPlatformDropRequested,
                default,
                false,
                default,
                false,
                facing)
        {
        }

        /// <summary>
        /// Создаёт намерение движения с внешней velocity impulse без override или suppression gravity.
        /// </summary>
        /// <param name="entityId">Существо, чьё движение описывает команда.</param>
        /// <param name="targetHorizontalSpeed">Целевая горизонтальная скорость в юнитах за секунду.</param>
        /// <param name="horizontalAcceleration">
        /// Горизонтальное ускорение в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="jumpRequested">Запрошен ли прыжок текущей фиксированной итерацией.</param>
        /// <param name="jumpSpeed">Положительная вертикальная скорость прыжка в юнитах за секунду.</param>
        /// <param name="jumpCutRequested">
        /// Запрошено ли обрезание взлёта в текущей фиксированной итерации.
        /// </param>
        /// <param name="jumpCutMultiplier">
        /// Множитель обрезания положительной скорости взлёта от 0 до 1.
        /// </param>
        /// <param name="additionalFallAcceleration">
        /// Дополнительное вертикальное ускорение падения в юнитах за секунду в квадрате.
        /// </param>
        /// <param name="maximumFallSpeed">
        /// Положительный предел вертикальной скорости падения для этой итерации.
        /// </param>
        /// <param name="isDashActive">
        /// Выполняется ли фиксированная итерация внутри активного рывка.
        /// </param>
        /// <param name="oneWayPlatformDropRequested">
        /// Запрошен ли спуск сквозь одностороннюю платформу в текущей фиксированной итерации.
        /// </param>
        /// <param name="velocityImpulse">
        /// Единовременная внешняя скорость.
        /// </param>
        /// <param name="facing">Направление тела существа, сохраняемое независимо от нулевой подачи.</param>
        public MotionIntent(
            EntityId entityId,
            float targetHorizontalSpeed,
            float horizontalAcceleration,
            bool jumpRequested,
            float jumpSpeed,
            bool jumpCutRequested,
            float jumpCutMultiplier,
            float additionalFallAcceleration,
            float maximumFallSpeed,
            bool isDashActive,
            bool oneWayPlatformDropRequested,
            LinearVelocity2D velocityImpulse,
            HorizontalFacing facing)
            : this(
                entityId,
                targetHorizontalSpeed,
                horizontalAcceleration,
                jumpRequested,
                jumpSpeed,
                jumpCutRequested,
                jumpCutMultiplier,
                additionalFallAcceleration,
                maximumFallSpeed,
                isDashActive,
                oneWayPlatformDropRequested,
                velocityImpulse,
                false,
                default,
                false,
                facing)
        {
        }

        /// <summary>
        /// Создаёт полное намерение движения; все остальные конструкторы и With-копии сводятся к нему.
        /// </summary>
        /// <param name="hasVelocityOverride">Задана ли прямая скорость вместо обычного расчёта.</param>
        /// <param name="velocityOverride">Прямая скорость; учитывается только вместе с флагом.</param>
        /// <param name="suppressGravity">Запрошено ли подавление гравитации.</param>
        public MotionIntent(
            EntityId entityId,
            float targetHorizontalSpeed,
            float horizontalAcceleration,
            bool jumpRequested,
            float jumpSpeed,
            bool jumpCutRequested,
            float jumpCutMultiplier,
            float additionalFallAcceleration,
            float maximumFallSpeed,
            bool isDashActive,
            bool oneWayPlatformDropRequested,
            LinearVelocity2D velocityImpulse,
            bool hasVelocityOverride,
            LinearVelocity2D velocityOverride,
            bool suppressGravity,
            HorizontalFacing facing)
        {
            EnsureFinite(targetHorizontalSpeed, nameof(targetHorizontalSpeed));
            EnsureNonNegativeFinite(horizontalAcceleration, nameof(horizontalAcceleration));
            EnsureNonNegativeFinite(jumpSpeed, nameof(jumpSpeed));
            EnsureUnitInterval(jumpCutMultiplier, nameof(jumpCutMultiplier));
            EnsureNonNegativeFinite(additionalFallAcceleration, nameof(additionalFallAcceleration));
            EnsurePositiveFinite(maximumFallSpeed, nameof(maximumFallSpeed));
            EnsureFinite(velocityImpulse.X, nameof(velocityImpulse));
            EnsureFinite(velocityImpulse.Y, nameof(velocityImpulse));
            EnsureFinite(velocityOverride.X, nameof(velocityOverride));
            EnsureFinite(velocityOverride.Y, nameof(velocityOverride));
            EnsureFacing(facing);

            EntityId = entityId;
            TargetHorizontalSpeed = targetHorizontalSpeed;
            HorizontalAcceleration = horizontalAcceleration;
            JumpRequested = jumpRequested;
            JumpSpeed = jumpSpeed;
            JumpCutRequested = jumpCutRequested;
            JumpCutMultiplier = jumpCutMultiplier;
            AdditionalFallAcceleration = additionalFallAcceleration;
            MaximumFallSpeed = maximumFallSpeed;
            IsDashActive = isDashActive;
            OneWayPlatformDropRequested = oneWayPlatformDropRequested;
            VelocityImpulse = velocityImpulse;
            HasVelocityOverride = hasVelocityOverride;
            VelocityOverride = velocityOverride;
            SuppressGravity = suppressGravity;
            Facing = facing;
        }

        /// <summary>
        /// Идентификатор существа, для которого предназначено это намерение.
        /// </summary>
        public EntityId EntityId { get; }

        /// <summary>
        /// Целевая горизонтальная скорость в юнитах за секунду; отрицательное значение смотрит влево.
        /// </summary>
        public float TargetHorizontalSpeed { get; }

        /// <summary>
        /// Горизонтальное ускорение и торможение в юнитах за секунду в квадрате.
        /// </summary>
        public float HorizontalAcceleration { get; }

        /// <summary>
        /// Запрошен ли прыжок в этой фиксированной итерации.
        /// </summary>
        public bool JumpRequested { get; }

        /// <summary>
        /// Положительная вертикальная скорость прыжка в юнитах за секунду.
        /// </summary>
        public float JumpSpeed { get; }

        /// <summary>
        /// Запрошено ли обрезание взлёта.
        /// </summary>
        public bool JumpCutRequested { get; }

        /// <summary>
        /// Множитель обрезания положительной скорости взлёта.
        /// </summary>
        public float JumpCutMultiplier { get; }

        /// <summary>
        /// Дополнительное вертикальное ускорение падения.
        /// </summary>
        public float AdditionalFallAcceleration { get; }

        /// <summary>
        /// Положительный лимит вертикальной скорости падения этой фиксированной итерации.
        /// </summary>
        public float MaximumFallSpeed { get; }

        /// <summary>
        /// Выполняется ли фиксированная итерация внутри активного рывка.
        /// </summary>
        public bool IsDashActive { get; }

        /// <summary>
        /// Запрошен ли спуск сквозь одностороннюю платформу для этой фиксированной итерации.
        /// </summary>
        public bool OneWayPlatformDropRequested { get; }

        /// <summary>
        /// Единовременная внешняя скорость этой команды.
        /// </summary>
        public LinearVelocity2D VelocityImpulse { get; }

        /// <summary>
        /// Задана ли прямая скорость вместо обычного расчёта.
        /// </summary>
        public bool HasVelocityOverride { get; }

        /// <summary>
        /// Прямая скорость команды; учитывается вместе с флагом HasVelocityOverride.
        /// </summary>
        public LinearVelocity2D VelocityOverride { get; }

        /// <summary>
        /// Запрошено ли подавление гравитации.
        /// </summary>
        public bool SuppressGravity { get; }

        /// <summary>
        /// Направление существа, сохраняемое отдельно от скорости.
        /// </summary>
        public HorizontalFacing Facing { get; }

        /// <summary>
        /// Запрошено ли ненулевое горизонтальное движение этой фиксированной итерации.
        /// </summary>
        public bool IsHorizontalMovementRequested => TargetHorizontalSpeed != 0f;

        /// <summary>
        /// Возвращает копию намерения с указанным горизонтальным ускорением.
        /// </summary>
        /// <param name="horizontalAcceleration">Новое горизонтальное ускорение и торможение в юнитах за секунду в квадрате.</param>
        public MotionIntent WithHorizontalAcceleration(float horizontalAcceleration) =>
            new MotionIntent(
                EntityId,
                TargetHorizontalSpeed,
                horizontalAcceleration,
                JumpRequested,
                JumpSpeed,
                JumpCutRequested,
                JumpCutMultiplier,
                AdditionalFallAcceleration,
                MaximumFallSpeed,
                IsDashActive,
                OneWayPlatformDropRequested,
                VelocityImpulse,
                HasVelocityOverride,
                VelocityOverride,
                SuppressGravity,
                Facing);

        /// <summary>
        /// Возвращает копию намерения с новыми вертикальными параметрами: запросом прыжка, обрезанием,
        /// дополнительным ускорением падения и пределом падения.
        /// </summary>
        /// <param name="jumpRequested">Новое состояние разового запроса прыжка.</param>
        /// <param name="jumpSpeed">Положительная вертикальная скорость прыжка в юнитах за секунду.</param>
        /// <param name="jumpCutRequested">Новое состояние запроса обрезания взлёта.</param>
        /// <param name="jumpCutMultiplier">Множитель обрезания от 0 до 1.</param>
        /// <param name="additionalFallAcceleration">Дополнительное вертикальное ускорение падения, положительное или нулевое.</param>
        /// <param name="maximumFallSpeed">Положительный предел фиксированной вертикальной скорости падения.</param>
        public MotionIntent WithVerticalMotion(
            bool jumpRequested,
            float jumpSpeed,
            bool jumpCutRequested,
            float jumpCutMultiplier,
            float additionalFallAcceleration,
            float maximumFallSpeed) =>
            new MotionIntent(
                EntityId,
                TargetHorizontalSpeed,
                HorizontalAcceleration,
                jumpRequested,
                jumpSpeed,
                jumpCutRequested,
                jumpCutMultiplier,
                additionalFallAcceleration,
                maximumFallSpeed,
                IsDashActive,
                OneWayPlatformDropRequested,
                VelocityImpulse,
                HasVelocityOverride,
                VelocityOverride,
                SuppressGravity,
                Facing);

        /// <summary>
        /// Строит намерение активного горизонтального рывка без ускорения, прыжка, обрезания,
        /// дополнительного падения и запроса спуска.
        /// </summary>
        /// <param name="horizontalSpeed">Скорость рывка.</param>
        /// <param name="facing">Направление тела на время рывка.</param>
        public MotionIntent WithDashMotion(float horizontalSpeed, HorizontalFacing facing) =>
            new MotionIntent(
                EntityId,
                horizontalSpeed,
                0f,
                false,
                JumpSpeed,
                false,
                JumpCutMultiplier,
                0f,
                MaximumFallSpeed,
                true,
                false,
                VelocityImpulse,
                HasVelocityOverride,
                VelocityOverride,
                SuppressGravity,
                facing);

        /// <summary>
        /// Возвращает копию намерения с флагом запроса спуска.
        /// </summary>
        /// <param name="isRequested">Запрос спуска текущей фиксированной итерации.</param>
        public MotionIntent WithOneWayPlatformDrop(bool isRequested) =>
            new MotionIntent(
                EntityId,
                TargetHorizontalSpeed,
                HorizontalAcceleration,
                JumpRequested,
                JumpSpeed,
                JumpCutRequested,
                JumpCutMultiplier,
                AdditionalFallAcceleration,
                MaximumFallSpeed,
                IsDashActive,
                isRequested,
                VelocityImpulse,
                HasVelocityOverride,
                VelocityOverride,
                SuppressGravity,
                Facing);

        /// <summary>
        /// Возвращает копию намерения, в которой к текущей внешней скорости покомпонентно прибавлена указанная.
        /// </summary>
        /// <param name="velocityImpulse">Добавочная внешняя скорость.</param>
        public MotionIntent WithAddedVelocityImpulse(LinearVelocity2D velocityImpulse) =>
            new MotionIntent(
                EntityId,
                TargetHorizontalSpeed,
                HorizontalAcceleration,
                JumpRequested,
                JumpSpeed,
                JumpCutRequested,
                JumpCutMultiplier,
                AdditionalFallAcceleration,
                MaximumFallSpeed,
                IsDashActive,
                OneWayPlatformDropRequested,
                new LinearVelocity2D(VelocityImpulse.X + velocityImpulse.X, VelocityImpulse.Y + velocityImpulse.Y),
                HasVelocityOverride,
                VelocityOverride,
                SuppressGravity,
                Facing);

        /// <summary>
        /// Возвращает копию намерения с прямой скоростью и запросом подавления гравитации.
        /// </summary>
        /// <param name="velocityOverride">Прямая скорость.</param>
        /// <param name="suppressGravity">Запрос подавления гравитации.</param>
        public MotionIntent WithVelocityOverride(LinearVelocity2D velocityOverride, bool suppressGravity = false) =>
            new MotionIntent(
                EntityId,
                TargetHorizontalSpeed,
                HorizontalAcceleration,
                JumpRequested,
                JumpSpeed,
                JumpCutRequested,
                JumpCutMultiplier,
                AdditionalFallAcceleration,
                MaximumFallSpeed,
                IsDashActive,
                OneWayPlatformDropRequested,
                VelocityImpulse,
                true,
                velocityOverride,
                suppressGravity,
                Facing);

        /// <summary>
        /// Сравнивает идентичность команды, запросы движения, обрезание, лимит падения и внешние состояния.
        /// </summary>
        public bool Equals(MotionIntent other) =>
            EntityId.Equals(other.EntityId)
            && TargetHorizontalSpeed.Equals(other.TargetHorizontalSpeed)
            && HorizontalAcceleration.Equals(other.HorizontalAcceleration)
            && JumpRequested == other.JumpRequested
            && JumpSpeed.Equals(other.JumpSpeed)
            && JumpCutRequested == other.JumpCutRequested
            && JumpCutMultiplier.Equals(other.JumpCutMultiplier)
            && AdditionalFallAcceleration.Equals(other.AdditionalFallAcceleration)
            && MaximumFallSpeed.Equals(other.MaximumFallSpeed)
            && IsDashActive == other.IsDashActive
            && OneWayPlatformDropRequested == other.OneWayPlatformDropRequested
            && VelocityImpulse.Equals(other.VelocityImpulse)
            && HasVelocityOverride == other.HasVelocityOverride
            && VelocityOverride.Equals(other.VelocityOverride)
            && SuppressGravity == other.SuppressGravity
            && Facing == other.Facing;

        /// <summary>
        /// Сравнивает только другие структуры намерений.
        /// </summary>
        public override bool Equals(object obj) => obj is MotionIntent other && Equals(other);

        /// <summary>
        /// Возвращает детерминированный хэш по всем полям.
        /// </summary>
        public override int GetHashCode() =>
            ((((((((((((((EntityId.GetHashCode() * 397 ^ TargetHorizontalSpeed.GetHashCode()) * 397
                ^ HorizontalAcceleration.GetHashCode()) * 397 ^ JumpRequested.GetHashCode()) * 397
                ^ JumpSpeed.GetHashCode()) * 397 ^ JumpCutRequested.GetHashCode()) * 397
                ^ JumpCutMultiplier.GetHashCode()) * 397 ^ AdditionalFallAcceleration.GetHashCode()) * 397
                ^ MaximumFallSpeed.GetHashCode()) * 397 ^ IsDashActive.GetHashCode()) * 397
                ^ OneWayPlatformDropRequested.GetHashCode()) * 397 ^ VelocityImpulse.GetHashCode()) * 397
                ^ HasVelocityOverride.GetHashCode()) * 397 ^ VelocityOverride.GetHashCode()) * 397
                ^ SuppressGravity.GetHashCode()) * 397 ^ Facing.GetHashCode();

        /// <summary>
        /// Сравнивает все поля и внешние состояния двух команд.
        /// </summary>
        public static bool operator ==(MotionIntent left, MotionIntent right) => left.Equals(right);

        /// <summary>
        /// Сравнивает все поля и внешние состояния двух команд на неравенство.
        /// </summary>
        public static bool operator !=(MotionIntent left, MotionIntent right) => !left.Equals(right);

        /// <summary>
        /// Only throws, and returns without effect when the value is finite. It never clamps,
        /// rounds or replaces the value, so an out-of-range argument surfaces as an exception at
        /// the caller rather than being silently adjusted.
        /// </summary>
        private static void EnsureFinite(float value, string parameterName)
        {
            // Finite means neither NaN nor either infinity. Sign and zero are not checked, so
            // -3.5f, 0f, -0f and float.MaxValue all pass. Use this check for values whose sign
            // carries meaning, such as a direction.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                // parameterName becomes the exception's ParamName, so callers should pass the
                // public parameter's name through nameof to point the error at the right argument.
                // This overload does not record the rejected value, and the message names only the
                // rule.
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Параметр движения должен быть конечным числом.");
            }
        }

        /// <summary>
        /// Accepts the range from zero up to float.MaxValue inclusive. Zero is allowed, so use this
        /// check for quantities where zero means "none" rather than an error.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            // Negative zero is not less than 0f, so -0f passes as a valid zero, the same as 0f.
            // NaN needs its own test because "value < 0f" is false for NaN and would not catch it.
            // For example, 0f, 12.5f and float.MaxValue pass, while -0.001f, NaN and
            // PositiveInfinity throw.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                // The ParamName comes from the caller, as in the other checks. The rejected value
                // is not included, so the message states only the required range, finite and not
                // below zero.
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Параметр движения должен быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Strictly positive, so zero is rejected here, unlike in the non-negative check. The
        /// accepted range runs from float.Epsilon up to float.MaxValue inclusive. Use this check
        /// where a zero would be meaningless, rather than the non-negative one.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            // The separate IsNaN test is required because every comparison with NaN is false, so
            // "value <= 0f" alone would let NaN through. Negative zero compares equal to zero and
            // is rejected here along with 0f. The smallest positive float, float.Epsilon, passes,
            // and so does float.MaxValue. At the top of the range only PositiveInfinity is
            // refused.
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
            {
                // The message differs from the non-negative check only in requiring a positive
                // value. Zero and -0f land here as well, even though they pass the non-negative
                // check.
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Параметр движения должен быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Accepts the closed interval from 0 to 1 and throws for everything else. A factor in this
        /// range never enlarges a value or flips its sign. For example, 0.5 times 8 is 4, 1 times 8
        /// stays 8, and 0 times 8 is 0.
        /// </summary>
        private static void EnsureUnitInterval(float value, string parameterName)
        {
            // Both ends are inclusive, so 0f and 1f pass, and so does -0f because it compares
            // equal to 0f. 1.0001f and -0.0001f throw. NaN fails neither bound comparison, so the
            // IsNaN test is what keeps it out of the range.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
            {
                // The message names the 0 to 1 range, which also covers NaN and the infinities
                // rejected by the same condition.
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Множитель должен находиться в диапазоне от 0 до 1.");
            }
        }

        /// <summary>
        /// Only the two named directions are valid, and this check accepts no neutral value. A
        /// caller must therefore always supply Left or Right, even when the requested horizontal
        /// speed is zero.
        /// </summary>
        private static void EnsureFacing(HorizontalFacing facing)
        {
            // A HorizontalFacing variable can hold any value of the enum's underlying type through
            // a cast. Naming the two accepted members is what rejects such values. Any other value
            // throws, and that includes any further member of HorizontalFacing until it is listed
            // here.
            if (facing != HorizontalFacing.Left && facing != HorizontalFacing.Right)
            {
                // nameof(facing) always reports "facing" as ParamName, whatever the calling method
                // named its own argument, because this helper does not take a parameter name from
                // the caller.
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    "Направление взгляда должно быть Left или Right.");
            }
        }
    }
}
