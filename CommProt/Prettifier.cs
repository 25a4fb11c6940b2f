using System;

namespace CommProt
{
    /// <summary>
    /// Rounds range limits to whole steps of 1/factor, the resolution a value is stored with
    /// (factor 100 gives steps of 0.01). A minimum is rounded down and a maximum up, so the range
    /// never shrinks; a value that lies on a step except for float noise is kept on that step.
    /// </summary>
    public static class Prettifier
    {
        // relative distance from a step that still counts as on the step (float noise)
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Example: PrettifyMin(-40.0372, 100) gives -40.04.
        /// </summary>
        public static double PrettifyMin(double value, double factor)
        {
            return prettify(value, factor, Math.Floor);
        }

        /// <summary>
        /// Example: PrettifyMax(140.0028, 100) gives 140.01.
        /// </summary>
        public static double PrettifyMax(double value, double factor)
        {
            return prettify(value, factor, Math.Ceiling);
        }

        private static double prettify(double value, double factor, Func<double, double> outward)
        {
            double steps = value * factor;
            double nearest = Math.Round(steps);
            if (Math.Abs(steps - nearest) > Tolerance * Math.Max(1.0, Math.Abs(steps)))
                nearest = outward(steps);
            return nearest / factor;
        }
    }
}
