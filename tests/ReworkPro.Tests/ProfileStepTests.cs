/*
 * Checks ProfileStep.IsValid against a table of cases. The passing rows have a non-empty name, a
 * ramp between 0.01 and 5, a temperature between 1 and 280, a dwell between 1 and 900 and, when
 * WaitForBed is set, a bed temperature between 1 and 280. Empty, out-of-range and non-numeric
 * values fail, as does a ramp written with a decimal comma.
 */
using IR6500Com.Entities;
using Xunit;

namespace ReworkPro.Tests
{
    public class ProfileStepTests
    {
        /// <summary>
        /// Bounds are tried on both sides; for example, dwell 900 passes but 901 fails, and ramp
        /// 0.01 passes but 0.009 fails.
        /// </summary>
        [Theory]
        [InlineData("Reflow", "1.5", "220", "60", false, "", true)]
        [InlineData("Reflow", "0.01", "1", "1", false, "", true)]
        [InlineData("Reflow", "5", "280", "900", true, "280", true)]
        [InlineData("", "1.5", "220", "60", false, "", false)]
        [InlineData("Reflow", "", "220", "60", false, "", false)]
        [InlineData("Reflow", "1.5", "", "60", false, "", false)]
        [InlineData("Reflow", "1.5", "220", "", false, "", false)]
        [InlineData("Reflow", "1.5", "220", "0", false, "", false)]
        [InlineData("Reflow", "1.5", "220", "901", false, "", false)]
        [InlineData("Reflow", "0.009", "220", "60", false, "", false)]
        [InlineData("Reflow", "5.01", "220", "60", false, "", false)]
        [InlineData("Reflow", "1,5", "220", "60", false, "", false)]
        [InlineData("Reflow", "1.5", "0", "60", false, "", false)]
        [InlineData("Reflow", "1.5", "281", "60", false, "", false)]
        [InlineData("Reflow", "1.5", "220", "60", true, "", false)]
        [InlineData("Reflow", "1.5", "220", "60", true, "0", false)]
        [InlineData("Reflow", "1.5", "220", "60", true, "281", false)]
        [InlineData("Reflow", "fast", "220", "60", false, "", false)]
        [InlineData("Reflow", "1.5", "hot", "60", false, "", false)]
        [InlineData("Reflow", "1.5", "220", "long", false, "", false)]
        [InlineData("Reflow", "1.5", "220", "60", true, "warm", false)]
        public void IsValidFollowsTheProfileRules(string step, string ramp, string temperature, string dwell, bool waitForBed, string bed, bool expected)
        {
            // An empty bed temperature is allowed only while WaitForBed is false.
            var profileStep = new ProfileStep
            {
                Step = step,
                Ramp = ramp,
                Temperature = temperature,
                Dwell = dwell,
                WaitForBed = waitForBed,
                BedTemperature = bed
            };

            Assert.Equal(expected, profileStep.IsValid());
        }
    }
}
