using System;

namespace torraVik.Updater
{
    /// <summary>
    /// Сравнение времени запуска процесса с плановым с допуском в одну секунду.
    /// </summary>
    internal static class StartTimes
    {
        /// <summary>
        /// A difference of exactly one second still matches. For example, 0.9 s apart matches and
        /// 1.1 s apart does not.
        /// </summary>
        private static readonly long ToleranceTicks = TimeSpan.TicksPerSecond;

        public static bool Matches(long actualUtcTicks, long plannedUtcTicks)
        {
            return Math.Abs(actualUtcTicks - plannedUtcTicks) <= ToleranceTicks;
        }
    }
}
