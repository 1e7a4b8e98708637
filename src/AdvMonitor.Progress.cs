using System;

namespace BrimeRel
{
    partial class AdvMonitor
    {
        /// <summary>
        /// Seconds left at the rate seen so far: elapsed × (total − completed) / completed, from the
        /// raw size strings of a progress file. Nothing completed yet, or unreadable sizes, give 0.
        /// </summary>
        private decimal CalculateEstimatedTime(string totalSize, string completedSize, TimeSpan elapsed)
        {
            decimal estTime = 0;
            try
            {
                decimal total = Convert.ToDecimal(totalSize);
                decimal completed = Convert.ToDecimal(completedSize);
                if (completed > 0 && total > completed)
                {
                    estTime = Math.Round((decimal)elapsed.TotalSeconds * (total - completed) / completed);
                }
            }
            catch (Exception)
            {
            }
            return estTime;
        }
    }
}
